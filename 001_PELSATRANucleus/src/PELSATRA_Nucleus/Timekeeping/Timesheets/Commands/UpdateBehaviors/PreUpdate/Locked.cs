/*
 * Blocks every update to a timesheet whose stored status is 50, whatever the request contains and
 * whoever sends it. It adds no permission requirement of its own, so CheckPermissions completes
 * immediately.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate
{
    internal class Locked : UpdatePreProcessor<Timesheet, TimesheetUpdateInput, TimesheetViewModel>
    {
        public Locked(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, TimesheetUpdateInput request)
        {
            return ValueTask.CompletedTask;
        }

        protected override ValueTask ShouldUpdate(ClaimsPrincipal user, TimesheetUpdateInput request, Timesheet oldItem, User currentUser)
        {
            // The check reads oldItem, the stored state, so even a request that moves the status
            // away from 50 is refused. The failure is a plain Exception rather than a
            // PermissionsException.
            if (oldItem.StatusId == 50)
            {
                throw new Exception("This timesheet is locked and cannot be modified");
            }

            return ValueTask.CompletedTask;
        }
    }
}
