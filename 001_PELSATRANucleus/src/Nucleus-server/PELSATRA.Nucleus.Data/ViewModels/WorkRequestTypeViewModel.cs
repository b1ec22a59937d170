/*
 * Extends WorkOrderTypeViewModel with request requirements, a charge number, permission and time
 * flags, default reviewer and acceptor ids, and batch approval flags. It keeps the base class's
 * equality by Id.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.ViewModels;

/// <summary>
/// There is no ReverseMap here, so AutoMapper only gets the direction from WorkRequestType to this
/// view model.
/// </summary>
[AutoMap(typeof(WorkRequestType))]
public class WorkRequestTypeViewModel : WorkOrderTypeViewModel
{
    public string WorkOrderRequirements { get; set; } = "";
    public string FixedPriceChargeNumber { get; set; } = "";
    public bool NeedsRequestModifierPermission { get; set; }
    public bool NeedsTaskCreatorPermissions { get; set; }
    public bool NeedsTaskModifierPermission { get; set; }
    public bool RequiresTime { get; set; }
    public ICollection<int> DefaultReviewer { get; set; } = new List<int>();
    public ICollection<int> DefaultAcceptors { get; set; } = new List<int>();
    public bool BatchRequiresApprover { get; set; }
    public bool BatchRequiresAccepter { get; set; } 
}
