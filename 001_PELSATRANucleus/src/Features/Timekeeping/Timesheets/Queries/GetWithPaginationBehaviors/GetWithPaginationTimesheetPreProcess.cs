/*
 * Guards paged timesheet listings with the same rule as the single-timesheet read. Holding either
 * CanReadTimesheet or the broader CanRead is enough; without both, a PermissionsException is
 * thrown before the completed task is returned.
 */
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Queries.Behaviors.Pre;
using PELSATRA.Repositories;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Features.Timekeeping.Timesheets.Queries.GetWithPaginationBehaviors.PreGet
{
    internal class BaseGetWithPaginationTimesheetPreProcess : GetWithPaginationPreProcessor<Timesheet, TimesheetViewModel>
    {
        public BaseGetWithPaginationTimesheetPreProcess(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user)
        {
            // Either permission alone passes. The completed ValueTask is returned synchronously
            // because no lookup is needed.
            if (!user.HasPermission(Nucleus.Authorization.Permissions.CanReadTimesheet) && !user.HasPermission(Nucleus.Authorization.Permissions.CanRead))
            {
                throw new PermissionsException(Nucleus.Authorization.Permissions.CanReadTimesheet);
            }
            return ValueTask.CompletedTask;
        }
    }
}
