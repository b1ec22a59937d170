using AutoMapper;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs;

/// <summary>What the work request PDF (invoice) is made from: the work request as its detail page shows it, with its tasks.</summary>
[AutoMap(typeof(WorkOrderUpdateViewModel))]
public class WorkOrderPdfInput : WorkOrderUpdateViewModel
{
}
