/*
 * Builds the activity message for a checklist item update event. CreateSystemMessage reads the
 * acting user's name from the current HTTP context's claims and compares the event's old and new
 * items. It appends one line when Content differs and one when IsChecked differs. It returns a
 * WorkOrderTaskMessage whose ItemId is the old item's WorkOrderTaskId.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Http;
using NLog;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Authentication;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Notifications.CheckListItems
{
    internal class CheckListItemUpdateEventHandler : BaseUpdateEventHandler<WorkOrderTaskCheckListItem, WorkOrderTaskMessage>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public CheckListItemUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOFWork) : base(accessor, unitOFWork)
        {
        }

        public override WorkOrderTaskMessage CreateSystemMessage(UpdateEvent<WorkOrderTaskCheckListItem> notification)
        {
            ClaimsPrincipal? principal = _accessor.HttpContext?.User;
            ClaimsPrincipalExtensions.UserClaims? userClaims = principal?.GetUserClaims();

            // With no HTTP context, user or claims, the prefix is empty and the message starts
            // with " has updated". Otherwise the prefix has the form "LastName, FirstName".
            string userMessagePrefix = userClaims == null ? "" : userClaims.LastName + ", " + userClaims.FirstName;

            WorkOrderTaskCheckListItem newItem = notification.NewItem;
            WorkOrderTaskCheckListItem oldItem = notification.OldItem;

            string message = userMessagePrefix + " has updated a checklist item.\n";
            // When both references point at the same instance no comparison can find a difference,
            // so only the header line is produced.
            if (!ReferenceEquals(oldItem, newItem))
            {
                // A changed Content adds a line that quotes the old text and then the new text.
                if (oldItem.Content != newItem.Content)
                {
                    message += "\"" + oldItem.Content + "\" was changed to \"" + newItem.Content + "\".\n";
                }
                if (oldItem.IsChecked != newItem.IsChecked)
                {
                    // IsChecked going from false to true gives "was checked", and from true to
                    // false gives "was unchecked". The line quotes the new Content, so when both
                    // fields change, the text follows the new value.
                    string prefix = newItem.IsChecked ? "" : "un";
                    message += "\"" + newItem.Content + "\" was " + prefix + "checked.\n";
                }
            }
            

            return new WorkOrderTaskMessage()
            {
                Content = message,
                ItemId = oldItem.WorkOrderTaskId
            };
        }
    }
}
