/*
 * Builds the system message for a checklist item that has been removed from a work order task. The
 * text names the current user and quotes the deleted item's content. The message is filed under
 * the item's parent task, so the note stays with the task after the item is gone.
 */
using Microsoft.AspNetCore.Http;
using MediatR;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using System.Security.Claims;
using NLog;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Notifications.CheckListItems;

internal class CheckListItemDeleteEventHandler : BaseDeleteEventHandler<WorkOrderTaskCheckListItem, WorkOrderTaskMessage>
{
    
    private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    public CheckListItemDeleteEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOFWork) : base(accessor, unitOFWork)
    {
      
    }

    public override WorkOrderTaskMessage CreateSystemMessage(DeleteEvent<WorkOrderTaskCheckListItem> notification)
    {
        var userClaims = _accessor.HttpContext?.User.GetUserClaims();
        // With no HTTP context the text begins with a bare space. Otherwise it reads "Last, First
        // has deleted checklist item: ...".
        var byUser = (userClaims == null ? "" : userClaims.LastName + ", " + userClaims.FirstName);
        var item = notification.Item;
        var content = byUser + " has deleted checklist item: \"" + item.Content + "\" from the checklist.\n";

        // ItemId is the owning task's id, not the deleted item's id.
        return new WorkOrderTaskMessage()
        {
            Content = content,
            ItemId = item.WorkOrderTaskId
        };
    }
}
