/*
 * Forbids deleting timesheets through an update. Any update that sets IsDeleted to true throws a
 * plain Exception, whatever the status or the user. Every other update passes unchecked.
 */
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Timesheets.Commands.UpdateBehaviors.PreUpdate;

internal class OldDeleted : UpdatePreProcessor<Timesheet, Timesheet, Timesheet>
{
    public OldDeleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Timesheet request, Timesheet oldItem, User currentUser)
    {
        // Only a value of true triggers the refusal.
        if (request.IsDeleted == true)
        {
            throw new Exception("Cannot delete a timesheet");
        }
    }
}
