/*
 * Refuses any update to a timesheet whose stored status is 50, for the entity-typed update
 * pipeline, and keeps the inherited CheckPermissions.
 */
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.UpdateBehaviors.PreUpdate
{
    internal class OldLocked : UpdatePreProcessor<Timesheet, Timesheet, Timesheet>
    {
        public OldLocked(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask ShouldUpdate(ClaimsPrincipal user, Timesheet request, Timesheet oldItem, User currentUser)
        {
            // The stored status decides, so even a request that changes the status away from 50 is
            // rejected with a plain Exception.
            if (oldItem.StatusId == 50)
            {
                throw new Exception("This timesheet is locked and cannot be modified");
            }

            return ValueTask.CompletedTask;
        }
    }
}
