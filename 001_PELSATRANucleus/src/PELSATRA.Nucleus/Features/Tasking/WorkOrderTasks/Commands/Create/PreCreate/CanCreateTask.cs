/*
 * Checks permissions before a work order task is created. If the input names a task type, it loads
 * that type and its parent request type. When that request type needs task-creator permission, the
 * user must hold CanCreateTask or a PermissionsException is thrown, and the base check is skipped.
 * In every other case the base processor's check decides.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Create.PreCreate
{
    internal class CanCreateTask : CreatePreProcessor<WorkOrderTask, WorkOrderTaskInput, WorkOrderTaskViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;

        public CanCreateTask(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService) 
            : base(accessor, unitOfWork)
        {
            _taskingTypeService = taskingTypeService;
        }
        protected override async ValueTask CheckPermissions(ClaimsPrincipal user, WorkOrderTaskInput request)
        {
            // A WorkTaskTypeId of 0 skips both type lookups and falls through to the base check.
            if (request.WorkTaskTypeId != 0)
            {
                WorkTaskType type = await _taskingTypeService.GetType<WorkTaskType>(request.WorkTaskTypeId);
                WorkRequestType requestType = await _taskingTypeService.GetType<WorkRequestType>(type.WorkRequestTypeId);
                if (requestType.NeedsTaskCreatorPermissions)
                {
                    if (!user.HasPermission(Permissions.CanCreateTask))
                    {
                        throw new PermissionsException(Permissions.CanCreateTask);
                    }
                    // Returning here skips base.CheckPermissions, so for these request types
                    // holding CanCreateTask is enough.
                    return;
                }
            }
            await base.CheckPermissions(user, request);
        }
    }
}
