/*
 * Guards updates that move a timesheet out of status 30. Only moves to status 20 or 40 are
 * allowed, and each needs CanApproveTimesheet. The timesheet's owner may make either move only
 * when also holding AccessAll. Any other target status from 30 throws StatusChangeException.
 * Updates that keep the status unchanged, or that start from another status, pass through
 * untouched.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate
{
    internal class AwaitingApproval : UpdatePreProcessor<Timesheet, TimesheetUpdateInput, TimesheetViewModel>
    {
        public AwaitingApproval(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, TimesheetUpdateInput request)
        {
            if (!user!.HasPermission(Permissions.CanApproveTimesheet))
            {
                throw new PermissionsException(Permissions.CanApproveTimesheet);
            }

            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, TimesheetUpdateInput request, Timesheet oldItem, User currentUser)
        {
            // Both conditions must hold, so an edit that keeps status 30 is not checked here at
            // all.
            if (oldItem.StatusId == 30 && oldItem.StatusId != request.StatusId)
            {
                switch(request.StatusId)
                {
                    case 20:
                        await CheckPermissions(user, request);
                        // If currentUser is null, currentUser?.Id is null, so the owner test
                        // matches only when OwnerId is also null. Example: owner 5 moving their
                        // own timesheet from 30 to 20 without AccessAll throws.
                        if (oldItem.OwnerId == currentUser?.Id && !user.HasPermission(Permissions.AccessAll))
                        {
                            throw new PermissionsException("Owner cannot redirect their own Timesheet");
                        }
                        break;
                    case 40:
                        await CheckPermissions(user, request);
                        if (oldItem.OwnerId == currentUser?.Id && !user.HasPermission(Permissions.AccessAll))
                        {
                            throw new PermissionsException("Owner cannot approve their own Timesheet");
                        }
                        break;
                    // For example, a move from 30 to 10 or from 30 to 50 ends here.
                    default:
                        throw new StatusChangeException<TimesheetStatus>(oldItem.StatusId, request.StatusId);
                }
            }
        }
    }
}
