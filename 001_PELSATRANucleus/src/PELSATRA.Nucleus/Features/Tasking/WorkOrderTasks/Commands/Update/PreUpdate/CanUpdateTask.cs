/*
 * Enforces rules before a work order task is updated, using the request, the stored task and the
 * current user. A missing stored task is rejected. If the stored task has a type whose request
 * type needs modifier permission, the user must hold CanModifyTask or be one of the task's
 * assignees. If the request moves the task to another work order, the move is refused when the new
 * order's type id is 0 or when the two orders resolve to different request types. Each rule throws
 * an exception, and returning normally means no rule was broken.
 */
using System;
using System.Linq;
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

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Update.PreUpdate
{
    internal class CanUpdateTask : 
        UpdatePreProcessor<WorkOrderTask, WorkOrderTaskInput, WorkOrderTaskViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;

        public CanUpdateTask(
            IHttpContextAccessor accessor, 
            IUnitOfWork unitOfWork, 
            ITaskingTypeService taskingTypeService) : 
            base(accessor, unitOfWork)
        {
            _taskingTypeService = taskingTypeService;
        }

        protected override async ValueTask ShouldUpdate(System.Security.Claims.ClaimsPrincipal user, WorkOrderTaskInput request, WorkOrderTask? oldItem, User currentUser)
        {
            if(oldItem is null)
                throw new Exception("Task does not exist.");

            // Returning here also skips the work order move check below, so a task with type id 0
            // can move to any work order.
            if (oldItem.WorkTaskTypeId == 0)
                return;

            WorkTaskType type = await _taskingTypeService.GetType<WorkTaskType>(oldItem.WorkTaskTypeId);
            WorkRequestType requestType = await _taskingTypeService.GetType<WorkRequestType>(type.WorkRequestTypeId);
            // All three conditions must hold to throw. A user without CanModifyTask who is listed
            // in Assignees passes, and so does any user with CanModifyTask. A user who has neither
            // is refused.
            if (requestType.NeedsTaskModifierPermission &&
                !user.HasPermission(Permissions.CanModifyTask) &&
                oldItem.Assignees.FirstOrDefault(a => a.Id == currentUser.Id) == null)
            {
                throw new PermissionsException(Permissions.CanModifyTask);
            }
            
            if (request.WorkOrderId != oldItem.WorkOrderId)
            {
                WorkOrder? oldWorkOrder = await _unitOfWork.Repository<WorkOrder>().GetById(oldItem.WorkOrderId, true);
                WorkOrder? newWorkOrder = await _unitOfWork.Repository<WorkOrder>().GetById(request.WorkOrderId, true);
                // If either work order is not found, the move check is skipped and no error is
                // raised.
                if (oldWorkOrder != null && newWorkOrder != null)
                {
                    if(newWorkOrder.WorkOrderTypeId == 0)
                        throw new PermissionsException("Cannot change task type.");
                    
                    // Each order's WorkOrderTypeId is looked up as a WorkRequestType, and the move
                    // is allowed only when both lookups give the same Id.
                    WorkRequestType oldType = await _taskingTypeService.GetType<WorkRequestType>(oldWorkOrder.WorkOrderTypeId);
                    WorkRequestType newType = await _taskingTypeService.GetType<WorkRequestType>(newWorkOrder.WorkOrderTypeId);

                    if (oldType.Id != newType.Id)
                        throw new PermissionsException("Cannot change task type.");
                }
            }
        }
    }
}
