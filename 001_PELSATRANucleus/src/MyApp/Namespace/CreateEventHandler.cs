/*
 * Builds the system message for a checklist item that has been added to a work order task. The
 * text names the current user and quotes the item's content. The message is attached to the item's
 * parent task, not to the checklist item.
 */
using Microsoft.AspNetCore.Http;
using MediatR;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using System.Security.Claims;
using PELSATRA.Nucleus.Services.TaskingTypeService;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Notifications.CheckListItems;

internal class CheckListItemCreateEventHandler : BaseCreateEventHandler<WorkOrderTaskCheckListItem, WorkOrderTaskMessage>
{

   
    public CheckListItemCreateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOFWork) : base(accessor, unitOFWork)
    {
        
    }

    public override WorkOrderTaskMessage CreateSystemMessage(CreateEvent<WorkOrderTaskCheckListItem> notification)
    {
        var userClaims = _accessor.HttpContext?.User.GetUserClaims();
        // Without an HTTP context the name part is empty, so the text starts with a space, as in "
        // has added item: ...". Otherwise it reads "Last, First has added item: ...".
        var byUser = (userClaims == null ? "" : userClaims.LastName + ", " + userClaims.FirstName);
        var item = notification.Item;
        var content = byUser + " has added item: \"" + item.Content + "\" to the checklist.\n";
        
        // ItemId takes the parent task id.
        return new WorkOrderTaskMessage()
        {
            Content = content,
            ItemId = item.WorkOrderTaskId
        };
    }
}
