/*
 * Rejects timesheet creation unless the current user holds the CanModifyHoursViableProjects
 * permission. It does this by overriding the CheckPermissions hook of the generic create
 * pre-processor for timesheet input and view model types.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Commands.CreateBehaviors.PreCreate
{
        internal class CanCreateTimesheet : CreatePreProcessor<Timesheet, TimesheetCreateInput, TimesheetViewModel>
    {
        public CanCreateTimesheet(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, TimesheetCreateInput request)
        {
            // A missing permission throws instead of returning, which aborts the request. The
            // null-forgiving user! only silences the compiler and does not guard against a null
            // principal.
            if (!user!.HasPermission(Permissions.CanModifyHoursViableProjects))
            {
                throw new PermissionsException(Permissions.CanModifyHoursViableProjects);
            }

            return ValueTask.CompletedTask;
        }
    }
}
