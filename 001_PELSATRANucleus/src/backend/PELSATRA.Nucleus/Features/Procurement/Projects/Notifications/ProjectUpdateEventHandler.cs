/*
 * Builds a system message for a project update, but only when the status changed. An unchanged
 * status returns null, so edits to other fields produce no message. Otherwise the message carries
 * the project id and the base class's UpdatedMessage text.
 */
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Repositories;
using Microsoft.AspNetCore.Http;

namespace PELSATRA.Nucleus.Features.Procurement.Projects.Notifications;

class ProjectUpdateEventHandler : BaseUpdateEventHandler<Project, ProjectMessage>
{
    public ProjectUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    public override ProjectMessage? CreateSystemMessage(UpdateEvent<Project> notification)
    {
        if(notification.OldItem.StatusId == notification.NewItem.StatusId)
        {
            return null;
        }

        return new ProjectMessage()
        {
            ItemId = notification.NewItem.Id,
            Content = UpdatedMessage()
        };
    }
}
