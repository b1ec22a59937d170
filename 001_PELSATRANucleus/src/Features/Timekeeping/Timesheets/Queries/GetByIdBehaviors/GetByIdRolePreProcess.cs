/*
 * Guards single-timesheet reads. The override lets the caller through if they hold either the
 * timesheet-specific read permission or the general read permission, and otherwise stops the
 * request with a permissions error.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries.Behaviors.Pre;
using PELSATRA.Repositories;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries.GetByIdBehaviors.PreGet
{
    internal class GetByIdTimesheetPreProcess : GetByIdPreProcessor<Timesheet, TimesheetViewModel>
    {
        public GetByIdTimesheetPreProcess(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user)
        {
            // The check fails only when both permissions are missing. The exception names
            // CanReadTimesheet even when the caller lacked both.
            if (!user.HasPermission(Authorization.Permissions.CanReadTimesheet) && !user.HasPermission(Authorization.Permissions.CanRead))
            {
                throw new PermissionsException(Authorization.Permissions.CanReadTimesheet);
            }
            return ValueTask.CompletedTask;
        }
    }
}
