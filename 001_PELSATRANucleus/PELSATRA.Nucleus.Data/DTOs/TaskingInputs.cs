/*
 * Input shapes for work requests, jobs and their part requests, tasks, check lists, request and
 * task types, statuses, pipelines, files, messages, tags, scheduled events and users, mapped by
 * AutoMapper to and from models and view models. The PELSATRA.Client attributes give the work
 * request and task fields their labels, order, grid width and groups. Collections start as empty
 * lists, so an input that sends none maps to an empty collection rather than null.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.DTOs;

[AutoMap(typeof(WorkOrder), ReverseMap = true)]
public class WorkOrderInput : IModel
{
    public int Id { get; set; }
    /// <summary>
    /// The Order values lay out the request form as Project (0), Department (1), name (2) and
    /// assignees (4), then hours, dates, description, links, files and specifications (5 to 17).
    /// </summary>
    [PELSATRA.Client.Display(Name = "Request Name", Order = 2, GridSize = 8)]
    [Required]
    public string Name { get; set; }
    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    public string Description { get; set; }
    [PELSATRA.Client.Display(Name = "Request Specifications", Order = 17, GroupName = "Request Specifications")]
    [Json]
    public string AdditionalData { get; set; }
    /// <summary>
    /// DepreciatedData has no Display attribute, unlike the form fields around it, but it still
    /// maps to and from the work order.
    /// </summary>
    public string DepreciatedData { get; set; }
    [PELSATRA.Client.Display(Order = 8, GridSize = 4)]
    public DateTime? DueDate { get; set; }
    [PELSATRA.Client.Display(Order = 7, GridSize = 4)]
    public DateTime? StartDate { get; set; }
    [PELSATRA.Client.Display(Order = 11, GridSize = 4)]
    public DateTime? EstimatedCompletionDate { get; set; }
    public DateTime? CompletedOn { get; set; }
    [PELSATRA.Client.Display(Order = 5, GridSize = 4, Format = "N2")]
    public decimal? EstimatedHours { get; set; }
    public int OwnerId { get; set; }
    public int? ParentId { get; set; }
    public int PriorityId { get; set; }
    [PELSATRA.Client.Input(typeof(Project))]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, GridSize = 6)]
    [Required]
    public int ProjectId { get; set; }
    public int StatusId { get; set; }
    /// <summary>
    /// WorkOrderTypeId is shown under the label Department and is tied by Input to WorkRequestType
    /// records.
    /// </summary>
    [PELSATRA.Client.Input(typeof(WorkRequestType))]
    [PELSATRA.Client.Display(Name = "Department", Order = 1, GridSize = 6)]
    [Required]
    public int WorkOrderTypeId { get; set; }
    /// <summary>
    /// The archive and delete flags start false, so a new work request is neither archived nor
    /// deleted.
    /// </summary>
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
    [PELSATRA.Client.Display(Name = "Lan Links", Order = 15, GroupName = "Lan Links")]
    public ICollection<string> LanLinks { get; set; } = new List<string>();
    [PELSATRA.Client.Input(typeof(User))]
    [PELSATRA.Client.Display(Name = "Assignees", Order = 4, GridSize = 12)]
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();
    /// <summary>
    /// AutoMapper's Ignore leaves Files unfilled when a work order is mapped into this input.
    /// </summary>
    [AutoMapper.Configuration.Annotations.Ignore]
    [PELSATRA.Client.Display(Order = 16, GroupName = "Files")]
    public ICollection<HubFileInput> Files { get; set; } = new List<HubFileInput>();
}

/// <summary>A job: a work request that holds the part requests its child work requests are made from.</summary>
[AutoMap(typeof(BatchRequest), ReverseMap = true)]
[AutoMap(typeof(WorkOrderInput))]
public class BatchRequestInput : WorkOrderInput
{
    /// <summary>
    /// The class also maps one way from WorkOrderInput, so a plain work request input can become a
    /// job input. The shared members are copied, and BillingType, FixedPrice, RedirectChargeNumber
    /// and Requests keep their defaults.
    /// </summary>
    public BillingType BillingType { get; set; }
    public decimal? FixedPrice { get; set; }
    public string RedirectChargeNumber { get; set; }
    /// <summary>
    /// Each part request maps to RequestSpecs or RequestSpecsViewModel through RequestInput's own
    /// maps.
    /// </summary>
    public ICollection<RequestInput> Requests { get; set; } = new List<RequestInput>();
}

/// <summary>One part request of a job.</summary>
[AutoMap(typeof(RequestSpecs), ReverseMap = true)]
[AutoMap(typeof(RequestSpecsViewModel), ReverseMap = true)]
public class RequestInput
{
    /// <summary>
    /// A part request carries no Id of its own; it holds a name, specifications, due date, links
    /// and assignees.
    /// </summary>
    public string Name { get; set; }
    public string AdditionalData { get; set; }
    public DateTime? DueDate { get; set; }
    public ICollection<string> LanLinks { get; set; } = new List<string>();
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();
    /// <summary>
    /// Assignees carries user view models beside the bare ids in AssigneesIds.
    /// </summary>
    public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();
}

[AutoMap(typeof(WorkOrderTask), ReverseMap = true)]
public class WorkOrderTaskInput : IModel
{
    public int Id { get; set; }
    [PELSATRA.Client.Display(Name = "Task Name", Order = 2, GridSize = 6)]
    [Required]
    public string Name { get; set; }
    [PELSATRA.Client.Display(Order = 13, GroupName = "Description")]
    public string Description { get; set; }
    [PELSATRA.Client.Display(Name = "Task Specifications", Order = 14, GroupName = "Task Specifications")]
    [Json]
    public string AdditionalData { get; set; }
    public string DepreciatedData { get; set; }
    /// <summary>
    /// DueDate is nullable, so [Required] rejects a task that is sent without one.
    /// </summary>
    [PELSATRA.Client.Display(Order = 6, GridSize = 6)]
    [Required]
    public DateTime? DueDate { get; set; }
    [PELSATRA.Client.Display(Order = 5, GridSize = 6)]
    [Required]
    public DateTime StartDate { get; set; }
    [PELSATRA.Client.Display(Order = 9, GridSize = 6)]
    public DateTime? EstimatedCompletionDate { get; set; }
    public DateTime? CompletedOn { get; set; }
    [PELSATRA.Client.Display(Order = 7, GridSize = 6, Format = "N2")]
    [Required]
    public decimal EstimatedHours { get; set; }
    public int OwnerId { get; set; }
    [PELSATRA.Client.Input(typeof(Project))]
    [PELSATRA.Client.Display(Name = "Project", Order = 0, GridSize = 6)]
    [Required]
    public int ProjectId { get; set; }
    /// <summary>A new task starts Open: the task forms send none, and the model's own default (HubStatus.Active) is no work order status.</summary>
    public int StatusId { get; set; } = WorkOrderStatus.OpenId;
    [PELSATRA.Client.Input(typeof(WorkOrder), FilterByProperty = "ProjectId")]
    [PELSATRA.Client.Display(Name = "Work Request", Order = 1, GridSize = 6)]
    [Required]
    public int WorkOrderId { get; set; }
    public int WorkTaskTypeId { get; set; }
    /// <summary>
    /// As for work requests, a new task starts neither archived nor deleted.
    /// </summary>
    public bool? IsArchived { get; set; } = false;
    public bool? IsDeleted { get; set; } = false;
    [PELSATRA.Client.Display(Name = "Lan Links", Order = 15, GroupName = "Lan Links")]
    public ICollection<string> LanLinks { get; set; } = new List<string>();
    [PELSATRA.Client.Input(typeof(User))]
    [PELSATRA.Client.Display(Name = "Assignees", Order = 4, GridSize = 12)]
    public ICollection<int> AssigneesIds { get; set; } = new List<int>();
    /// <summary>
    /// The check list is carried as view models. WorkOrderTaskCheckListItemInput maps both to the
    /// model item and to this view model.
    /// </summary>
    public ICollection<WorkOrderTaskCheckListItemViewModel> CheckList { get; set; } = new List<WorkOrderTaskCheckListItemViewModel>();
    public ICollection<WorkOrderTaskTagInput> Tags { get; set; } = new List<WorkOrderTaskTagInput>();
}

[AutoMap(typeof(WorkOrderTaskCheckListItem), ReverseMap = true)]
[AutoMap(typeof(WorkOrderTaskCheckListItemViewModel), ReverseMap = true)]
public class WorkOrderTaskCheckListItemInput
{
    public int Id { get; set; }
    public string Content { get; set; }
    public bool IsChecked { get; set; }
    public int WorkOrderTaskId { get; set; }
}

[AutoMap(typeof(WorkOrderType), ReverseMap = true)]
public class WorkOrderTypeInput
{
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Department starts as an empty string, so a type without a department maps "" rather than
    /// null.
    /// </summary>
    public string Department { get; set; } = "";
    public string AdditionalData { get; set; }
    public bool IsRequired { get; set; }
}

[AutoMap(typeof(WorkRequestType), ReverseMap = true)]
[AutoMap(typeof(WorkRequestTypeViewModel), ReverseMap = true)]
public class WorkRequestTypeInput : WorkOrderTypeInput
{
    public bool NeedsRequestModifierPermission { get; set; }
    public bool NeedsTaskCreatorPermissions { get; set; }
    public bool NeedsTaskModifierPermission { get; set; }
    public bool RequiresTime { get; set; }
    public bool BatchRequiresApprover { get; set; }
    public bool BatchRequiresAccepter { get; set; }
    /// <summary>
    /// The requirement and fixed-price charge-number strings start empty, and the default reviewer
    /// and acceptor id lists start with no users.
    /// </summary>
    public string WorkOrderRequirements { get; set; } = "";
    public string FixedPriceChargeNumber { get; set; } = "";
    public ICollection<int> DefaultReviewer { get; set; } = new List<int>();
    public ICollection<int> DefaultAcceptors { get; set; } = new List<int>();
}

[AutoMap(typeof(WorkTaskType), ReverseMap = true)]
[AutoMap(typeof(WorkTaskTypeViewModel), ReverseMap = true)]
public class WorkTaskTypeInput : WorkOrderTypeInput
{
    /// <summary>
    /// A task type belongs to one request type through WorkRequestTypeId. It inherits its name,
    /// department, additional data and required flag from WorkOrderTypeInput.
    /// </summary>
    public int WorkRequestTypeId { get; set; }
}

[AutoMap(typeof(WorkRequestTypeStatus), ReverseMap = true)]
[AutoMap(typeof(WorkRequestTypeStatusViewModel), ReverseMap = true)]
public class WorkRequestTypeStatusInput
{
    /// <summary>
    /// Links a status id to a request type under a name of its own.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
    public int StatusId { get; set; }
    public int WorkRequestTypeId { get; set; }
}

[AutoMap(typeof(WorkRequestTypePipeline), ReverseMap = true)]
[AutoMap(typeof(WorkRequestTypePipelineViewModel), ReverseMap = true)]
public class WorkRequestTypePipelineInput
{
    public int Id { get; set; }
    public int WorkRequestTypeId { get; set; }
    /// <summary>
    /// Both behavior lists of a pipeline start empty, so a pipeline sent without behaviors maps
    /// with none.
    /// </summary>
    public ICollection<RequestUpdateBehaviorInput> RequestUpdateBehaviors { get; set; } = new List<RequestUpdateBehaviorInput>();
    public ICollection<StatusUpdateBehaviorInput> StatusUpdateBehaviors { get; set; } = new List<StatusUpdateBehaviorInput>();
}

[AutoMap(typeof(HubFile), ReverseMap = true)]
public class HubFileInput
{
    /// <summary>
    /// The nullable ids are the records a file can belong to: order, invoice, project, shipment,
    /// supplier or work request. OwnerId is the only link that is not nullable.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; }
    public string Extension { get; set; }
    public string ObjectKey { get; set; }
    public int OwnerId { get; set; }
    public int? OrderId { get; set; }
    public int? OrderInvoiceId { get; set; }
    public int? ProjectId { get; set; }
    public int? ShipmentId { get; set; }
    public int? SupplierId { get; set; }
    public int? WorkOrderId { get; set; }
}

/// <summary>A message on a record; the record's own message input derives from it.</summary>
public record MessageInput
{
    /// <summary>
    /// A message carries no AutoMap of its own. Content starts empty, OwnerId may be left null, and
    /// ItemId names the record the message belongs to.
    /// </summary>
    public int Id { get; set; }
    public string Content { get; set; } = "";
    public int? OwnerId { get; set; }
    public int ItemId { get; set; }
}

public record TagInput : ITagInput
{
    public int Id { get; set; }
    public string Name { get; set; }
}

[AutoMap(typeof(Models.Scheduling.ScheduledEvent), ReverseMap = true)]
public class ScheduledEventInput
{
    /// <summary>
    /// An event spans Start to End for one project. UserIds starts empty, so an event sent without
    /// users maps with none.
    /// </summary>
    public int Id { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public decimal Hours { get; set; }
    public int ProjectId { get; set; }
    public bool Approved { get; set; }
    public bool IncludeWeekends { get; set; }
    public ICollection<int> UserIds { get; set; } = new List<int>();
}

[AutoMap(typeof(User), ReverseMap = true)]
public class UserInput
{
    /// <summary>
    /// No condition applies to this map, unlike ShipmentInput's, so every member, including a null
    /// flag or a 0 status, is copied as it stands.
    /// </summary>
    public int Id { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string EmployeeKey { get; set; }
    public bool? IsDisabled { get; set; }
    public bool? ShouldCreateTimesheet { get; set; }
    public int StatusId { get; set; }
}
