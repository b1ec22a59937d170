/*
 * Reacts to a newly created work order task in two steps. First the base create-event handling
 * runs, which uses the system message built here. Then an assignment email goes to every assignee.
 * The email carries the task's id, name, due date and a readable, lower-case name for its work
 * task type, which the tasking type service looks up.
 */
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Notifications;

internal class TaskCreateEventHandler : BaseCreateEventHandler<WorkOrderTask, WorkOrderTaskMessage>
{
    private readonly ITaskingTypeService _taskingTypeService;
    private readonly IEmailService _emailService;
    private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    public TaskCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService, IEmailService emailService) : base(accessor, unitOfWork)
    {
        _taskingTypeService = taskingTypeService;
        _emailService = emailService;
    }

    public override WorkOrderTaskMessage CreateSystemMessage(CreateEvent<WorkOrderTask> notification)
    {
        // The message text comes from CreatedMessage; only the task id is filled in here.
        var sysMessage = new WorkOrderTaskMessage()
        {
            Content = CreatedMessage()
        };

        // If the event has no item, ItemId keeps its default value.
        if (notification.Item != null)
        {
            sysMessage.ItemId = notification.Item.Id;
        }

        return sysMessage;
    }

    public override async Task Handle(CreateEvent<WorkOrderTask> notification, CancellationToken cancellationToken)
    {
        // The base handling is awaited first, so the email is sent only after it finishes without
        // throwing.
        await base.Handle(notification, cancellationToken);

        // Each assignee contributes one address. This line reads Item and Assignees directly.
        var assigneeEmails = notification.Item.Assignees.Select(a => a.Email).ToList();


        // A type id of 0 skips the service lookup and uses "Default". Any other id takes the Name
        // of the WorkTaskType the service returns. Humanize followed by ToLower turns a name such
        // as "BugFix" into "bug fix".
        var requestItemTypeName = notification.Item.WorkTaskTypeId == 0 ? "Default" : (await _taskingTypeService.GetType<WorkTaskType>(notification.Item.WorkTaskTypeId)).Name;
        var emailNotification = new EmailWorkOrderRequest()
        {
            Id = notification.Item.Id,
            DueDate = notification.Item.DueDate,
            Name = notification.Item.Name,
            Type = requestItemTypeName.Humanize().ToLower(),
            ToAddresses = assigneeEmails
        };
        await _emailService.TaskAssigned(emailNotification);
    }
}
