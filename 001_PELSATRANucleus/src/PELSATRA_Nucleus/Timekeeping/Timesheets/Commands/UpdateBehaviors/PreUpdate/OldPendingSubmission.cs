/*
 * Controls updates to a timesheet whose stored status is 10. The editor must hold either of two
 * hour-modification permissions or be the timesheet's owner. With that, the status may stay at 10
 * or move to 30, and any other target throws StatusChangeException. Timesheets in other statuses
 * pass through.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate
{
    internal class OldPendingSubmission : UpdatePreProcessor<Timesheet, Timesheet, Timesheet>
    {
        public OldPendingSubmission(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask ShouldUpdate(ClaimsPrincipal user, Timesheet request, Timesheet oldItem, User currentUser)
        {
            if (oldItem.StatusId == 10)
            {
                // Computed once and shared by both branches. If currentUser is null, the owner
                // part matches only when OwnerId is also null.
                var hasPermission = user.HasPermission(Permissions.CanModifyHoursViableProjects) ||
                                    user.HasPermission(Permissions.CanModifyHoursSiemensProjects) ||
                                    oldItem.OwnerId == currentUser?.Id;

                // Example: an owner without either permission moving from 10 to 30 passes, and a
                // non-owner without them gets PermissionsException. Anyone moving from 10 to 20
                // gets StatusChangeException whatever their permissions.
                if (oldItem.StatusId != request.StatusId)
                {
                    switch (request.StatusId)
                    {
                        case 30:
                            if (!hasPermission)
                            {
                                throw new PermissionsException("User doesn't have the correct permissions.");
                            }
                            break;
                        default:
                            throw new StatusChangeException<TimesheetStatus>(oldItem.StatusId, request.StatusId);
                    }
                }
                else if (!hasPermission)
                {
                    throw new PermissionsException("Don't have permissions to modify this Timesheet");
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
