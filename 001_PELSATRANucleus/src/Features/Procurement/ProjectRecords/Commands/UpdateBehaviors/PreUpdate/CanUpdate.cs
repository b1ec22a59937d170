/*
 * Restricts updates to project records. A record in Pending status can't be updated at all. A
 * record in any other status may only be moved to a different task while its status and timesheet
 * record stay the same. For that move, the caller needs a permission chosen from the company type
 * of the target task's project. Every other change throws a plain exception.
 */
using System.Security.Claims;
using Humanizer;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Features.Procurement.Projects;

namespace PELSATRA.Nucleus.Features.Procurement.ProjectRecords.Commands.UpdateBehaviors.PreUpdate
{
    internal class CanUpdate : UpdatePreProcessor<ProjectRecord, ProjectRecordInput, ProjectRecordViewModel>
    {
        public CanUpdate(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
            : base(accessor, unitOfWork)
        {
        }

        protected override async ValueTask CheckPermissions(ClaimsPrincipal user,
            ProjectRecordInput request)
        {
            // Loads the task named by the request, which is the new task because this only runs
            // when TaskId changes. A null TaskId falls back to 0.
            var task = await _unitOfWork.Repository<TimesheetTask>().GetById(request.TaskId.GetValueOrDefault(), true);
            // ProjectUtilities classifies the project's company type, and the result picks one of
            // the two record-modification permissions.
            Permissions permission =
                ProjectUtilities.IsSiemensProject(task.Project.CompanyType)
                    ? Permissions.CanModifySiemensProjectRecords
                    : Permissions.CanModifyViableProjectRecords;
            if (!user.HasPermission(permission))
            {
                throw new PermissionsException(permission);
            }
        }

        protected override async ValueTask ShouldUpdate(
            ClaimsPrincipal user,
            ProjectRecordInput request,
            ProjectRecord oldItem,
            User? currentUser)
        {
            if (oldItem.StatusId != (int)ProjectRecordStatus.Pending)
            {
                // For example, a non-Pending record with the same status and the same timesheet
                // record, whose TaskId changes from 5 to 7, reaches the permission check. Keeping
                // the same TaskId, or changing the status, throws.
                if (oldItem.StatusId == request.StatusId && oldItem.TimesheetRecordId == request.TimesheetRecordId &&
                    oldItem.TaskId != request.TaskId)
                {
                    await CheckPermissions(user, request);
                }
                else
                {
                    throw new Exception($"Cannot update {nameof(ProjectRecord).Humanize().ToLower()}");
                }
            }
            else
            {
                throw new Exception($"Cannot update {nameof(ProjectRecord).Humanize().ToLower()} when status is " +
                                    $"{nameof(ProjectRecordStatus.Pending)}");
            }
        }
    }
}
