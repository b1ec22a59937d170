/*
 * Shapes one work-order task for the client, and AutoMapper copies it both ways with WorkOrderTask
 * and WorkOrderTaskInput. Its attributes give the client display order, grid size, grouping and
 * validation rules for each member. Stored members carry the task data, while read-only members
 * derive names and hour totals from the Assignees and Records collections. Those derived values
 * are computed again on every read, so they reflect whatever the collections hold at that moment.
 * The collections start as empty lists, so the computed members work on a fresh instance with no
 * setup.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(WorkOrderTask), ReverseMap = true)]
[AutoMap(typeof(DTOs.WorkOrderTaskInput), ReverseMap = true)]
public class WorkOrderTaskViewModel : BaseViewModel
{
    [PELSATRA.Client.Display(Order = 14, GroupName = "Task Specifications")]
    [PELSATRA.Client.DataGridView]
    [Json]
    public string AdditionalData { get; set; }

    /// <summary>
    /// Rebuilt on every read as "First Last" for each assignee, joined by ", ". Ann Lee and Bo Kim
    /// give "Ann Lee, Bo Kim", and no assignees give an empty string. A null name part concatenates
    /// as empty and leaves a stray space.
    /// </summary>
    [Filterable]
    [PELSATRA.Client.DataGridView]
    [CardView]
    [PELSATRA.Client.Display(Name = "Assigned To", Order = 4)]
    public string AssigneesFullNames => string.Join(", ", Assignees.Select(a => a.FirstName + " " + a.LastName));

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 12, GridSize = 4, Editable = false)]
    [SystemMessage]
    public DateTime? CompletedOn { get; set; }

    [Filterable]
    [PELSATRA.Client.Display(Name = "Submitted On", Order = 10, GridSize = 6, Editable = false)]
    public DateTime CreatedOn { get; set; }
    [Json]
    public string DepreciatedData { get; set; }

    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    [SystemMessage]
    public string Description { get; set; }

    [Filterable]
    [CardView]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 6, GridSize = 6)]
    [Required]
    [SystemMessage]
    public DateTime DueDate { get; set; }

    [PELSATRA.Client.Display(Order = 9, GridSize = 6)]
    [PELSATRA.Client.DataGridView]
    [SystemMessage]
    [CardView]
    public DateTime? EstimatedCompletionDate { get; set; }

    /// <summary>
    /// The upper bound is double.MaxValue, so in effect the range check only rejects negative
    /// hours.
    /// </summary>
    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 7, GridSize = 6, Format = "N2")]
    [Range(0d, 1.7976931348623157E+308)]
    [Required]
    [SystemMessage]
    public decimal EstimatedHours { get; set; }

    /// <summary>
    /// The getter returns a new list sorted newest first by CreatedOn, so items added to that
    /// returned list are not stored. To change the messages, assign a whole collection through the
    /// setter. The setter keeps the given reference as it is, and a null would make the next read
    /// throw.
    /// </summary>
    public ICollection<MessageViewModel> Messages
    {
        get => _messages.OrderByDescending(m => m.CreatedOn).ToList();
        set => _messages = value;
    }

    [Filterable]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Task Name", Order = 2, GridSize = 6)]
    [Required]
    [SystemMessage]
    public string Name { get; set; }

    public string OwnerFirstName { get; set; }

    /// <summary>
    /// Joins first and last name with a space, so "Ann" with a null last name yields "Ann ".
    /// </summary>
    [Filterable]
    [PELSATRA.Client.Display(Name = "Requestor", Order = 8, GridSize = 6, Editable = false)]
    public string OwnerFullName => OwnerFirstName + " " + OwnerLastName;

    public int OwnerId { get; set; }

    public string OwnerLastName { get; set; }

    public int ProjectEngineeringLeadId { get; set; }
    [Required]
    public int ProjectId { get; set; }

    [Filterable]
    [CardView]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, GridSize = 6, Editable = false)]
    public string ProjectName { get; set; }

    public int ProjectProjectManagerId { get; set; }

    [Filterable]
    [CardView]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Display(Order = 5, GridSize = 6)]
    [Required]
    [SystemMessage]
    public DateTime? StartDate { get; set; }

    [Filterable]
    [CardView]
    [PELSATRA.Client.DataGridView]
    [PELSATRA.Client.Input(typeof(WorkOrderStatus))]
    [PELSATRA.Client.Display(Name = "Status", Order = 3, GridSize = 6)]
    [SystemMessage]
    public int StatusId { get; set; }

    [PELSATRA.Client.Display(Order = 11, GridSize = 6, Editable = false)]
    public DateTime UpdatedOn { get; set; }

    [PELSATRA.Client.Input(typeof(WorkOrder), FilterByProperty = "ProjectId")]
    [PELSATRA.Client.Display(Name = "Work Request", Order = 1, GridSize = 6)]
    [Required]
    public int WorkOrderId { get; set; }

    [CardView]
    [PELSATRA.Client.Display(Name = "Work Request", Order = 1, GridSize = 6)]
    public string WorkOrderName { get; set; }

    public int WorkOrderWorkOrderTypeId { get; set; }

    public int WorkTaskTypeId { get; set; }
    public int WorkOrderStatusId { get; set; }
    
    public override string ToString() => Name;
    /// <summary>
    /// Adds the regular and overtime totals, which both use the same filter on Records, and
    /// AutoMapper skips it because it is computed. Example: records with StatusId 30 holding 6
    /// regular and 2 overtime hours, plus a record with another status holding 4, give 8.
    /// Enumerable.Sum over decimal? ignores nulls and returns 0 when nothing matches, so an empty
    /// Records gives 0 rather than null.
    /// </summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    [PELSATRA.Client.Display(Name = "Hours Worked", Order = 8, GridSize = 6, Format = "N2")]
    public decimal? HoursWorked => STWorkedHours + OTWorkedHours;

    /// <summary>
    /// Counts overtime only from records whose StatusId is 30, and records with any other status
    /// add nothing.
    /// </summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    public decimal? OTWorkedHours =>
        Records.Where(r => r.StatusId.Equals(30)).Sum(r => r.OvertimeHours);

    /// <summary>
    /// Uses the same filter as OTWorkedHours but sums RegularHours.
    /// </summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    public decimal? STWorkedHours =>
        Records.Where(r => r.StatusId.Equals(30)).Sum(r => r.RegularHours);

    /// <summary>
    /// Defaults to false. ProjectedHours and TaskLanLinks in WorkOrderUpdateViewModel compare it
    /// with == false, so a task with null here is left out of both, just like an archived task.
    /// </summary>
    public bool? IsArchived { get; set; } = false;

    /// <summary>
    /// Holds only ids, and nothing here keeps it in step with Assignees, which is what
    /// AssigneesFullNames reads.
    /// </summary>
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();

    [SystemMessage]
    public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();

    [SystemMessage]
    public ICollection<WorkOrderTaskCheckListItemViewModel> CheckList { get; set; } = new List<WorkOrderTaskCheckListItemViewModel>(); 

    /// <summary>
    /// Backing store for Messages, initialised so that a read before any assignment returns an
    /// empty list.
    /// </summary>
    private ICollection<MessageViewModel> _messages = new List<MessageViewModel>();

    public ICollection<TimesheetRecordViewModel> Records { get; set; } = new List<TimesheetRecordViewModel>();

    [PELSATRA.Client.Display(Order = 15, GroupName = "Lan Links")]
    [SystemMessage]
    public ICollection<string> LanLinks { get; set; } = new List<string>();

    public ICollection<WorkOrderTaskTagViewModel> Tags { get; set; } = new List<WorkOrderTaskTagViewModel>();

    public bool? IsDeleted { get; set; } = false;
}
