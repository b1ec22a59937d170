/*
 * Represents a work order being edited, and AutoMapper maps it both ways with WorkOrder,
 * WorkOrderDuplicateViewModel and WorkOrderInput. It holds its Tasks, and several read-only
 * members roll them up on each read. Projected hours and task links come from non-archived tasks
 * only. Worked and billed hours come from all tasks and their timesheet records with StatusId 30.
 * These totals are marked Ignore, so AutoMapper does not try to map them.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(WorkOrder), ReverseMap = true)]
[AutoMap(typeof(WorkOrderDuplicateViewModel), ReverseMap = true)]
[AutoMap(typeof(DTOs.WorkOrderInput), ReverseMap = true)]
public class WorkOrderUpdateViewModel : BaseViewModel
{
    /// <summary>
    /// Joins "First Last" for each user in Assignees with ", ". It reads the user objects, not
    /// AssigneesIds, and gives an empty string when there are none.
    /// </summary>
    public string AssigneesFullNames => string.Join(", ", Assignees.Select(a => a.FirstName + " " + a.LastName));

    [PELSATRA.Client.Display(Name = "Request Specifications", Order = 17, GroupName = "Request Specifications")]
    [PELSATRA.Client.DataGridView]
    [Json]
    public string AdditionalData { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Submitted On", Order = 9, GridSize = 4, Editable = false)]
    public DateTime CreatedOn { get; set; }
    [Json]
    public string DepreciatedData { get; set; }

    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    [SystemMessage]
    public string Description { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 8, GridSize = 4)]
    [SystemMessage]
    [CardView]
    public DateTime? DueDate { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 11, GridSize = 4)]
    [SystemMessage]
    public DateTime? EstimatedCompletionDate { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 12, GridSize = 4, Editable = false)]
    [SystemMessage]
    public DateTime? CompletedOn { get; set; }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 5, GridSize = 4, Format = "N2")]
    [Range(0d, 1.7976931348623157E+308)]
    [SystemMessage]
    public decimal EstimatedHours { get; set; }

    public ICollection<MessageViewModel> Messages
    {
        // Returns a new list sorted newest first on every read, so changes made to that list are
        // lost. To change the messages, replace the whole collection through the setter.
        get => messages.OrderByDescending(m => m.CreatedOn).ToList();
        set => messages = value;
    }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Request Name", Order = 2, GridSize = 8)]
    [SystemMessage]
    [Required]
    public string Name { get; set; }
    public UserViewModel Owner { get; set; }

    /// <summary>
    /// Formats the name as "Last, First". With Owner null both parts are null, so the result is
    /// just ", " and never null.
    /// </summary>
    [Filterable]
    [PELSATRA.Client.DataGridView]
    [CardView]
    [AutoMapper.Configuration.Annotations.Ignore]
    [PELSATRA.Client.Display(Name = "Requestor", Order = 14, GridSize = 4, Editable = false)]
    public string? OwnerFullName => Owner?.LastName + ", " + Owner?.FirstName;

    public int OwnerId { get; set; }

    public int? ParentId { get; set; }
    public int? ParentStatusId { get; set; }

    public int PriorityId { get; set; }

    public string ProjectCustomerName { get; set; }

    /// <summary>
    /// Sums EstimatedHours of the tasks whose IsArchived is exactly false, so archived tasks and
    /// tasks with null IsArchived are excluded. Example: two open tasks estimated at 3.5 and 2,
    /// plus an archived task at 4, give 5.5. When no task qualifies the result is 0.
    /// </summary>
    [PELSATRA.Client.Display(Editable = false, Order = 6, GridSize = 4, Format = "N2")]
    public decimal? ProjectedHours => Tasks.Where(t => t.IsArchived == false).Sum(t => t.EstimatedHours);

    public int ProjectEngineeringLeadId { get; set; }

    [PELSATRA.Client.Input(typeof(PELSATRA.Nucleus.Data.Models.Project))]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, GridSize = 6)]
    [Required]
    public int ProjectId { get; set; }

    public string ProjectName { get; set; }

    public int ProjectProjectManagerId { get; set; }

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

    /// <summary>
    /// Flattens the LanLinks of tasks with IsArchived false into one new list, keeping task order
    /// and any duplicates.
    /// </summary>
    [PELSATRA.Client.Display(Name = "Task Links", Editable = false, Order = 16, GroupName = "Lan Links")]
    [AutoMapper.Configuration.Annotations.Ignore]
    public ICollection<string> TaskLanLinks => Tasks.Where(t => t.IsArchived == false).SelectMany(t => t.LanLinks).ToList();

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 10, GridSize = 4, Editable = false)]
    public DateTime UpdatedOn { get; set; }
    public int WorkOrderTypeId { get; set; }

    [PELSATRA.Client.Display(Name = "Department", Order = 1, GridSize = 6, Editable = false)]
    [PELSATRA.Client.DataGridView]
    [AutoMapper.Configuration.Annotations.Ignore]
    public string WorkOrderTypeName { get; set; }

    /// <summary>
    /// Gives "Name (Department)", and an unset WorkOrderTypeName makes it read "Name ()".
    /// </summary>
    public override string ToString() => Name + " (" + WorkOrderTypeName + ")";
    public string WorkOrderType { get; set; } 
    
    [AutoMapper.Configuration.Annotations.Ignore]
    [PELSATRA.Client.Display(Editable = false, Order = 6, GridSize = 4, Format = "N2")]
    public decimal? HoursWorked => Tasks.Sum(x => x.HoursWorked);
    
    [AutoMapper.Configuration.Annotations.Ignore]
    public decimal? BilledHours => STBilledHours + OTBilledHours;

    [AutoMapper.Configuration.Annotations.Ignore]
    public decimal? OTBilledHours =>
        Tasks.Sum(t => t.Records.Where(r => r.StatusId.Equals(30)).Sum(r => r.OvertimeHours));

    [AutoMapper.Configuration.Annotations.Ignore]
    public decimal? STBilledHours =>
        Tasks.Sum(t => t.Records.Where(r => r.StatusId.Equals(30)).Sum(r => r.RegularHours));

    public bool? IsArchived { get; set; } = false;
    
    /// <summary>
    /// Backing field of Messages, which must hold a collection because the getter sorts it without
    /// a null check.
    /// </summary>
    private ICollection<MessageViewModel> messages = new List<MessageViewModel>();

    public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();

    /// <summary>
    /// This id list is marked as the User input for the client. Assignees, which AssigneesFullNames
    /// reads, is a separate list and is not updated from these ids here.
    /// </summary>
    [SystemMessage]
    [PELSATRA.Client.Input(typeof(Models.User))]
    [PELSATRA.Client.Display(Name = "Assignees", Order = 4, GridSize = 12)]
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();

    [SystemMessage]
    [PELSATRA.Client.Display(Name = "Request Links", Order = 15, GroupName = "Lan Links")]
    public ICollection<string> LanLinks { get; set; } = new List<string>();
    
    [PELSATRA.Client.Display(Order = 16, GroupName = "Files")]
    public ICollection<HubFileViewModel> Files { get; set; } = new List<HubFileViewModel>();
    
    public ICollection<WorkOrderTagViewModel> Tags { get; set; } = new List<WorkOrderTagViewModel>();
    
    public ICollection<WorkOrderTaskViewModel> Tasks { get; set; } = new List<WorkOrderTaskViewModel>();

    public bool? IsDeleted { get; set; } = false;
}
