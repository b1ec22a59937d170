/*
 * Authorized page that adds a WorkOrder from a WorkOrderInput through the AddModel base.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
namespace PELSATRA.Nucleus.Client.UI.Modules;

[Authorize]
public class WorkRequestForm : AddModel<WorkOrder, WorkOrderInput>
{
	private MudForm _form;
}
