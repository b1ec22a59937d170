/*
 * Guards updates that move a timesheet out of status 40, using the Timesheet entity itself as
 * request and result type. Only moves to 20 or 50 are allowed, and each needs CanLockTimesheet.
 * The owner may make either move only with AccessAll as well. Other targets from 40 throw
 * StatusChangeException. Updates from other statuses, or that keep status 40, are not checked
 * here.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate
{
    internal class OldApproved : UpdatePreProcessor<Timesheet, Timesheet, Timesheet>
    {
        public OldApproved(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, Timesheet request)
        {
            if (!user!.HasPermission(Permissions.CanLockTimesheet))
            {
                throw new PermissionsException(Permissions.CanLockTimesheet);
            }

            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Timesheet request, Timesheet oldItem, User currentUser)
        {
            // The permission check runs only inside the switch, so an edit that keeps status 40
            // needs no CanLockTimesheet.
            if (oldItem.StatusId == 40 && oldItem.StatusId != request.StatusId)
            {
                switch (request.StatusId)
                {
                    case 20:
                        await CheckPermissions(user, request);
                        // The same rule covers both allowed targets. Owner 5 without AccessAll
                        // moving their own timesheet from 40 to 20, or from 40 to 50, gets a
                        // PermissionsException with the matching message.
                        if (oldItem.OwnerId == currentUser?.Id && !user.HasPermission(Permissions.AccessAll))
                        {
                            throw new PermissionsException("Owner cannot redirect their own Timesheet");
                        }
                        break;
                    case 50:
                        await CheckPermissions(user, request);
                        if (oldItem.OwnerId == currentUser?.Id && !user.HasPermission(Permissions.AccessAll))
                        {
                            throw new PermissionsException("Owner cannot lock their own Timesheet");
                        }
                        break;
                    default:
                        throw new StatusChangeException<TimesheetStatus>(oldItem.StatusId, request.StatusId);
                }
            }
        }
    }
}
