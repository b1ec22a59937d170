using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Modules;

/// <summary>The "Work Request Type" tab of a request type: the type editor for work request types.</summary>
public class EditWorkRequestType : EditDynamicRequestTask<WorkRequestType, WorkRequestTypeInput, WorkRequestTypeViewModel>
{
}
