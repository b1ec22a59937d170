/*
 * Guards updates to work requests before they are applied. CheckPermissions requires the
 * CanModifyRequest permission and throws PermissionsException when the user lacks it. ShouldUpdate
 * chooses between two rule sets based on the request type of the existing record. When a pipeline
 * is configured for that type and the status is changing, the pipeline service alone decides
 * whether the transition is allowed. Otherwise, ownership, assignment and the type's
 * NeedsRequestModifierPermission flag decide whether the permission check runs.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Repositories;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Utilities;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Commands.Update.PreUpdate
{
    internal class CanUpdateRequest : UpdatePreProcessor<WorkOrder, WorkOrderInput, WorkOrderViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;
        private readonly IWorkRequestPipelineService _workRequestPipelineService;
        public CanUpdateRequest(IHttpContextAccessor accessor, IUnitOfWork unitOfWork, ITaskingTypeService taskingTypeService, IWorkRequestPipelineService workRequestPipelineService)
            : base(accessor, unitOfWork)
        {
            _taskingTypeService = taskingTypeService;
            _workRequestPipelineService = workRequestPipelineService;
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal? user, WorkOrderInput request)
        {
            if (!user.HasPermission(Permissions.CanModifyRequest))
            {
                throw new PermissionsException(Permissions.CanModifyRequest);
            }
            return ValueTask.CompletedTask;
        }

        protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, WorkOrderInput request, WorkOrder oldItem, User currentUser)
        {

            // The type is resolved from the stored record, not from the incoming input, so the
            // rules that apply follow the saved WorkOrderTypeId even if the request carries a
            // different one.
            var requestType = await _taskingTypeService.GetType<WorkRequestType>(oldItem.WorkOrderTypeId);
            // If the work request uses new pipelines and the status changes.
            if ((await _taskingTypeService.GetRequestTypePipelines()).FirstOrDefault(x => x.WorkRequestTypeId == requestType.Id) != null && request.StatusId != oldItem.StatusId)
            {
                // A refused transition is raised as a plain Exception rather than
                // PermissionsException. In this branch the owner and assignee permission check
                // below is never reached.
                if (!await _workRequestPipelineService.ShouldUpdateStatus(oldItem.StatusId, request.StatusId, requestType.Id))
                {
                    throw new Exception("Cannot update status.");
                }
            }
            else if (requestType.NeedsRequestModifierPermission && !user.IsSameUserId(oldItem.OwnerId, currentUser.Id) && !oldItem.Assignees.Any(a => a.Id == currentUser.Id))
            {
                // Standard modification permissions
                await CheckPermissions(user, request);
            }
        }
    }
}
