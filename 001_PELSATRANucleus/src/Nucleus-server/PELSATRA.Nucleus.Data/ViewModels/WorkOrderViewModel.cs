/*
 * Represents a work order for listing and display, and AutoMapper maps it both ways with
 * WorkOrder, WorkOrderUpdateViewModel and WorkOrderDuplicateViewModel. Unlike
 * WorkOrderUpdateViewModel it has no hour totals over Tasks. Its Messages is a plain list with no
 * sorting. Computed members build display text from Assignees, Owner and RequestType on each read.
 * The attributes give the client display order, grid size, and which members are filterable or
 * shown on cards.
 */
using AutoMapper;
using Humanizer;
using PELSATRA.Nucleus.Data.Models;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(WorkOrder), ReverseMap = true)]
[AutoMap(typeof(WorkOrderUpdateViewModel), ReverseMap = true)]
[AutoMap(typeof(WorkOrderDuplicateViewModel), ReverseMap = true)]
public class WorkOrderViewModel : BaseViewModel
{
    /// <summary>
    /// Joins "First Last" for each user in Assignees with ", ", and an empty Assignees gives an
    /// empty string.
    /// </summary>
    [Filterable]
    [PELSATRA.Client.Display(Name = "Assigned To", Order = 4)]
    public string AssigneesFullNames => string.Join(", ", Assignees.Select(a => a.FirstName + " " + a.LastName));

    [PELSATRA.Client.Display(Name = "Request Specifications", Order = 17, GroupName = "Request Specifications")]
    [PELSATRA.Client.DataGridView]
    [Json]
    public string AdditionalData { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Submitted On", Order = 9, GridSize = 4, Editable = false)]
    public DateTime CreatedOn { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 8, GridSize = 4)]
    [SystemMessage]
    [CardView]
    public DateTime? DueDate { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 11, GridSize = 4)]
    [CardView]
    [SystemMessage]
    public DateTime? EstimatedCompletionDate { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 12, GridSize = 4)]
    [SystemMessage]
    public DateTime? CompletedOn { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 5, GridSize = 4, Format = "N2")]
    [Range(0d, 1.7976931348623157E+308)]
    [SystemMessage]
    public decimal EstimatedHours { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Request Name", Order = 2, GridSize = 8)]
    [SystemMessage]
    [Required]
    public string Name { get; set; }

    public UserViewModel Owner { get; set; }

    /// <summary>
    /// Formats the name as "Last, First", and a null Owner yields ", ". It is marked Ignore, so
    /// AutoMapper does not map it.
    /// </summary>
    [Filterable]
    [PELSATRA.Client.DataGridView]
    [CardView]
    [AutoMapper.Configuration.Annotations.Ignore]
    [PELSATRA.Client.Display(Name = "Requestor", Order = 14, GridSize = 4, Editable = false)]
    public string? OwnerFullName => Owner?.LastName + ", " + Owner?.FirstName;

    public int OwnerId { get; set; }

    public int? ParentId { get; set; }

    public int PriorityId { get; set; }
    public int ProjectId { get; set; }
    public int ProjectEngineeringLeadId { get; set; }
    public int ProjectProjectManagerId { get; set; }
    public ICollection<string> LanLinks { get; set; } = new List<string>();

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, Editable = false, GridSize = 6)]
    [CardView]
    public string ProjectName { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 7, GridSize = 4)]
    [CardView]
    [SystemMessage]
    public DateTime? StartDate { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Status", Order = 3, GridSize = 4)]
    [SystemMessage]
    [PELSATRA.Client.Input(typeof(WorkRequestTypeStatus))]
    [Required]
    [CardView]
    public int StatusId { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 10, GridSize = 4, Editable = false)]
    public DateTime UpdatedOn { get; set; }

    public int WorkOrderTypeId { get; set; }

    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    [SystemMessage]
    public string Description { get; set; }

    /// <summary>
    /// Marked Ignore, so AutoMapper leaves this member unmapped, and ToString shows it empty unless
    /// something else fills it.
    /// </summary>
    [PELSATRA.Client.Display(Name = "Department", Order = 1, GridSize = 6, Editable = false)]
    [PELSATRA.Client.DataGridView]
    [AutoMapper.Configuration.Annotations.Ignore]
    public string WorkOrderTypeName { get; set; }

    public string RequestType { get; set; }
    /// <summary>
    /// Shows "Work Request" only when RequestType equals "WorkOrder", the text that nameof
    /// produces. Any other value, null included, falls through to Humanizer's Titleize of
    /// "BatchRequest", which gives "Batch Request".
    /// </summary>
    [PELSATRA.Client.Display(Name = "Request Type", Order = 1, Editable = false)]
    [PELSATRA.Client.DataGridView]
    [AutoMapper.Configuration.Annotations.Ignore]
    public string RequestTypeName => RequestType == nameof(EWorkRequest.WorkOrder) ? "Work Request" : nameof(EWorkRequest.BatchRequest).Titleize();

    /// <summary>
    /// Yields "Name (Department)", and an unset WorkOrderTypeName gives "Name ()".
    /// </summary>
    public override string ToString() => Name + " (" + WorkOrderTypeName + ")";

    public bool? IsArchived { get; set; } = false;

    [SystemMessage]
    public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();

    /// <summary>
    /// This list is separate from Assignees, and nothing in this class keeps the two in step.
    /// </summary>
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();

    public ICollection<HubFileViewModel> Files { get; set; } = new List<HubFileViewModel>();

    /// <summary>
    /// A plain list kept in the order it was given, unlike the sorted Messages getter of
    /// WorkOrderUpdateViewModel.
    /// </summary>
    public ICollection<MessageViewModel> Messages { get; set; } = new List<MessageViewModel>();

    public ICollection<WorkOrderTaskViewModel> Tasks { get; set; } = new List<WorkOrderTaskViewModel>();
}
