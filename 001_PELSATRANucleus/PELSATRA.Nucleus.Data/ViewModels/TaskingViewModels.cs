/*
 * View models for the tasking screens: one message shape shared by every message entity, plus
 * files, checklist items, the work-request duplicate form, the task edit page and scheduled
 * events. AutoMapper maps each of them both ways, and members marked Ignore are computed here and
 * never mapped. The Display and Input attributes on the duplicate view model give the client its
 * field order, grid widths, groups and the model each picker draws from. A scheduled event's user
 * ids follow its Users list until they are set outright.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Scheduling;

namespace PELSATRA.Nucleus.Data.ViewModels;

/// <summary>A message as shown in a thread: user comments and system messages alike.</summary>
[AutoMap(typeof(WorkOrderMessage), ReverseMap = true)]
[AutoMap(typeof(WorkOrderTaskMessage), ReverseMap = true)]
[AutoMap(typeof(OrderMessage), ReverseMap = true)]
[AutoMap(typeof(ProjectMessage), ReverseMap = true)]
[AutoMap(typeof(ShipmentMessage), ReverseMap = true)]
[AutoMap(typeof(TimesheetMessage), ReverseMap = true)]
[AutoMap(typeof(TimesheetRecordMessage), ReverseMap = true)]
[AutoMap(typeof(ScheduledEventMessage), ReverseMap = true)]
[AutoMap(typeof(MessageInput), ReverseMap = true)]
public class MessageViewModel : BaseViewModel
{
    public string Content { get; set; }
    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// ItemId is the id of the record the message sits on, matching ItemId of
    /// IMessageModel&lt;TObj&gt;.
    /// </summary>
    public int ItemId { get; set; }
    public int? OwnerId { get; set; }
    public string OwnerFirstName { get; set; }
    public string OwnerLastName { get; set; }
    /// <summary>
    /// Computed, not mapped: first name, a space, then last name, so a system message with both
    /// names null reads as a single space.
    /// </summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    public string OwnerFullName => $"{OwnerFirstName} {OwnerLastName}";
    /// <summary>A message the system wrote (it has no owner).</summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    public bool IsSystemMessage => OwnerId == null;
}

[GraphQLObject]
[AutoMap(typeof(HubFile), ReverseMap = true)]
[AutoMap(typeof(HubFileInput), ReverseMap = true)]
public class HubFileViewModel : BaseViewModel
{
    public string Name { get; set; }
    public string Extension { get; set; }
    public string ObjectKey { get; set; }
    public int OwnerId { get; set; }
    /// <summary>
    /// A file may belong to no work order, since WorkOrderId is nullable.
    /// </summary>
    public int? WorkOrderId { get; set; }
    public DateTime CreatedOn { get; set; }
}

[AutoMap(typeof(WorkOrderTaskCheckListItem), ReverseMap = true)]
public class WorkOrderTaskCheckListItemViewModel : BaseViewModel
{
    public string Content { get; set; }
    public bool IsChecked { get; set; }
    public int WorkOrderTaskId { get; set; }
    /// <summary>
    /// A checklist item shown as text is just its content.
    /// </summary>
    public override string ToString() => Content;
}

/// <summary>A work request as the duplicate form starts from it.</summary>
[AutoMap(typeof(WorkOrder), ReverseMap = true)]
[AutoMap(typeof(WorkOrderInput), ReverseMap = true)]
public class WorkOrderDuplicateViewModel : BaseViewModel
{
    /// <summary>
    /// Order values rank the fields: Project 0, Department 1, this name 2, Assignees 4, estimated
    /// hours 5, start 7, due 8, estimated completion 11, then Description, Lan Links, Files and the
    /// specifications at 13, 15, 16 and 17.
    /// </summary>
    [PELSATRA.Client.Display(Name = "Request Name", Order = 2, GridSize = 8)]
    [System.ComponentModel.DataAnnotations.Required]
    public string Name { get; set; }
    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    public string Description { get; set; }
    [PELSATRA.Client.Display(Name = "Request Specifications", Order = 17, GroupName = "Request Specifications")]
    [Json]
    public string AdditionalData { get; set; }
    [PELSATRA.Client.Display(Order = 8, GridSize = 4)]
    public DateTime? DueDate { get; set; }
    [PELSATRA.Client.Display(Order = 7, GridSize = 4)]
    public DateTime? StartDate { get; set; }
    [PELSATRA.Client.Display(Order = 11, GridSize = 4)]
    public DateTime? EstimatedCompletionDate { get; set; }
    [PELSATRA.Client.Display(Order = 5, GridSize = 4, Format = "N2")]
    public decimal EstimatedHours { get; set; }
    /// <summary>
    /// ParentId, PriorityId, ProjectName, StatusId and CompletedOn carry no Display attribute,
    /// unlike the fields around them, but they are still mapped.
    /// </summary>
    public int? ParentId { get; set; }
    public int PriorityId { get; set; }
    [PELSATRA.Client.Input(typeof(Project))]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, GridSize = 6)]
    [System.ComponentModel.DataAnnotations.Required]
    public int ProjectId { get; set; }
    public string ProjectName { get; set; }
    public int StatusId { get; set; }
    /// <summary>
    /// Shown under the label Department, this field picks a WorkRequestType id.
    /// </summary>
    [PELSATRA.Client.Input(typeof(WorkRequestType))]
    [PELSATRA.Client.Display(Name = "Department", Order = 1, GridSize = 6)]
    [System.ComponentModel.DataAnnotations.Required]
    public int WorkOrderTypeId { get; set; }
    public DateTime? CompletedOn { get; set; }
    /// <summary>
    /// Assignees are held as user ids, not as user view models.
    /// </summary>
    [PELSATRA.Client.Input(typeof(User))]
    [PELSATRA.Client.Display(Name = "Assignees", Order = 4, GridSize = 12)]
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();
    [PELSATRA.Client.Display(Name = "Lan Links", Order = 15, GroupName = "Lan Links")]
    public ICollection<string> LanLinks { get; set; } = new List<string>();
    public ICollection<MessageViewModel> Messages { get; set; } = new List<MessageViewModel>();
    /// <summary>
    /// Files are kept in the HubFileInput shape rather than as HubFileViewModel.
    /// </summary>
    [PELSATRA.Client.Display(Order = 16, GroupName = "Files")]
    public ICollection<DTOs.HubFileInput> Files { get; set; } = new List<DTOs.HubFileInput>();
}

/// <summary>A task as its detail page edits it.</summary>
[AutoMap(typeof(WorkOrderTask), ReverseMap = true)]
[AutoMap(typeof(WorkOrderTaskInput), ReverseMap = true)]
[AutoMap(typeof(WorkOrderTaskViewModel), ReverseMap = true)]
public class WorkOrderTaskUpdateViewModel : WorkOrderTaskViewModel
{
    /// <summary>The duplicate form posts this as its input: a new task is Open unless copied from another.</summary>
    public WorkOrderTaskUpdateViewModel() => StatusId = WorkOrderStatus.OpenId;
}

[GraphQLObject]
[AutoMap(typeof(ScheduledEvent), ReverseMap = true)]
[AutoMap(typeof(ScheduledEventInput), ReverseMap = true)]
public class ScheduledEventViewModel : BaseViewModel
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public decimal Hours { get; set; }
    public int ProjectId { get; set; }
    public string ProjectName { get; set; }
    public bool Approved { get; set; }
    public bool IncludeWeekends { get; set; }
    public ICollection<UserViewModel> Users { get; set; } = new List<UserViewModel>();
    /// <summary>The ids of <see cref="Users"/>, unless set otherwise.</summary>
    public ICollection<int> UserIds
    {
        // Until a value is set, each read builds a new list from Users; for example, users 3 and 7
        // give [3, 7]. Adding to that list changes nothing that is kept, so assign UserIds
        // instead.
        get => _userIds ?? Users.Select(u => u.Id).ToList();
        // A set list is returned as it is, even if Users changes later; setting null goes back to
        // reading from Users.
        set => _userIds = value;
    }
    private ICollection<int>? _userIds;
    public ICollection<MessageViewModel> Messages { get; set; } = new List<MessageViewModel>();
}
