/*
 * Decides whether the signed-in user may add tasks to a work order, edit it, or move it to another
 * status, based on the pipeline configured for its work request type. Each public method loads
 * types, pipelines and statuses through the injected model services on every call, with no
 * caching. It then picks the pipeline whose WorkRequestTypeId matches and, within it, the behavior
 * whose CurrentStatusId equals the current status. Rights are granted by role on the order or by
 * CanModifyRequest combined with the request type's Department appearing in the user's DataKey.
 * Null or failed service responses count as missing data, and each method then falls back to a
 * default answer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services;

public class WorkRequestPipelineService : IWorkRequestPipelineService
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Supplies the current user and permission checks; it is read at call time, so each answer
    /// reflects the session at the moment of the call.
    /// </summary>
    private readonly SessionState _sessionState;
    private readonly IModelService<WorkOrder> _workOrderService;

    private readonly IModelService<WorkRequestTypePipeline> _workRequestTypePipelineService;
    private readonly IModelService<WorkRequestType> _workRequestTypeService;
    private readonly IModelService<WorkRequestTypeStatus> _workRequestTypeStatusService;
    private readonly IModelService<WorkTaskType> _workTaskTypeService;

    public WorkRequestPipelineService(SessionState sessionState,
        IModelService<WorkRequestTypePipeline> workRequestTypePipelineService,
        IModelService<WorkRequestType> workRequestTypeService,
        IModelService<WorkRequestTypeStatus> workRequestTypeStatusService,
        IModelService<WorkTaskType> workTaskTypeService,
        IModelService<WorkOrder> workOrderService)
    {
        _sessionState = sessionState;
        _workRequestTypePipelineService = workRequestTypePipelineService;
        _workRequestTypeService = workRequestTypeService;
        _workRequestTypeStatusService = workRequestTypeStatusService;
        _workTaskTypeService = workTaskTypeService;
        _workOrderService = workOrderService;
    }

    /// <summary>
    /// Defaults to true, including when the order or the type list cannot be loaded. Only when the
    /// order's type has NeedsTaskCreatorPermissions set does the answer depend on the CanModifyTask
    /// permission.
    /// </summary>
    public async ValueTask<bool> CanAddTask(int workOrderId)
    {
        var workOrderResponse = await _workOrderService.Get<WorkOrderViewModel>(new ModelRequest<int>
        {
            Value = workOrderId
        });
        if (workOrderResponse?.Result != null)
        {
            // Loads every request type with an empty request and matches on the order's
            // WorkOrderTypeId in memory, rather than fetching a single type by id.
            var typeResponse = await _workRequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());
            if (typeResponse?.Result != null)
            {
                var type = typeResponse.Result.FirstOrDefault(x => x.Id == workOrderResponse.Result.WorkOrderTypeId);
                if (type != null && type.NeedsTaskCreatorPermissions)
                {
                    return _sessionState.HasPermission(Permissions.CanModifyTask);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Decides in three tiers: a request update behavior for the current status, then the type's
    /// NeedsRequestModifierPermission flag, then default role rules. Callers must pass a workOrder
    /// whose Project and Assignees are non-null, because the role checks dereference them.
    /// </summary>
    public async ValueTask<bool> CanEdit(int currentStatusId, WorkOrder workOrder)
    {
        WorkRequestTypeViewModel requestType = null;
        WorkRequestTypePipelineViewModel pipeline = null;

        var typeResponse = await _workRequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
        {
            Value = workOrder.WorkOrderTypeId
        });
        if (typeResponse != null && typeResponse.Succeeded && typeResponse.Result != null)
        {
            requestType = typeResponse.Result;
        }

        var pipelineResponse = await _workRequestTypePipelineService.Get<WorkRequestTypePipelineViewModel>(new ModelRequest());
        if (pipelineResponse != null && pipelineResponse.Succeeded && pipelineResponse.Result != null)
        {
            var pipelineResult = pipelineResponse.Result;
            // The pipeline is matched on the loaded type's Id. When the type failed to load, the
            // combined null check below keeps the pipeline rules from being used.
            pipeline = pipelineResult.FirstOrDefault(x => x.WorkRequestTypeId == requestType?.Id);
        }

        if (requestType != null && pipeline != null)
        {
            // When a behavior exists for this status, its flags settle the answer and the default
            // rules below are never reached. Assignees get no access on this path.
            var requestUpdate = pipeline.RequestUpdateBehaviors.FirstOrDefault(x => x.CurrentStatusId == currentStatusId);
            if (requestUpdate != null)
            {
                _logger.Trace("Request update behavior found for current status " + currentStatusId);
                _logger.Trace("OwnerCanEdit: " + requestUpdate.OwnerCanEdit);
                _logger.Trace("ProjectEngineerCanEdit: " + requestUpdate.ProjectEngineerCanEdit);
                _logger.Trace("ProjectManagerCanEdit: " + requestUpdate.ProjectManagerCanEdit);
                if (requestUpdate.OwnerCanEdit && workOrder.OwnerId == _sessionState.CurrentUser?.Id)
                {
                    return true;
                }

                if (requestUpdate.ProjectEngineerCanEdit && workOrder.Project.EngineeringLeadId == _sessionState.CurrentUser?.Id)
                {
                    return true;
                }

                if (requestUpdate.ProjectManagerCanEdit && workOrder.Project.ProjectManagerId == _sessionState.CurrentUser?.Id)
                {
                    return true;
                }

                // DataKey?.Contains yields null when DataKey is null, so comparing with true turns
                // a missing DataKey into a refusal.
                return _sessionState.HasPermission(Permissions.CanModifyRequest) &&
                       _sessionState.CurrentUser?.DataKey?.Contains(requestType.Department) == true;
            }

            // Reached when the pipeline has no behavior for this status. A type flagged this way
            // is limited to request modifiers in its department; otherwise control falls through
            // to the default rules.
            _logger.Trace("Request type requires request modifier permission: " + requestType.NeedsRequestModifierPermission);
            if (requestType.NeedsRequestModifierPermission)
            {
                return _sessionState.HasPermission(Permissions.CanModifyRequest) &&
                       _sessionState.CurrentUser?.DataKey?.Contains(requestType.Department) == true;
            }
        }

        _logger.Trace("No request update behavior found");
        _logger.Trace("User Id: " + _sessionState.CurrentUser?.Id);
        _logger.Trace("User is owner: " + (workOrder.OwnerId == _sessionState.CurrentUser?.Id));
        // Default rules are checked in order: owner, engineering lead, project manager, any
        // assignee, then request modifier in the department. For example, with current user 7,
        // owner 3 and engineering lead 7, the second branch grants access.
        var can = false;
        if (workOrder.OwnerId == _sessionState.CurrentUser?.Id)
        {
            can = true;
        }
        else if (workOrder.Project.EngineeringLeadId == _sessionState.CurrentUser?.Id)
        {
            can = true;
        }
        else if (workOrder.Project.ProjectManagerId == _sessionState.CurrentUser?.Id)
        {
            can = true;
        }
        else if (workOrder.Assignees.Any(a => a.Id.Equals(_sessionState.CurrentUser?.Id)))
        {
            can = true;
        }
        else
        {
            can = _sessionState.HasPermission(Permissions.CanModifyRequest) &&
                  _sessionState.CurrentUser?.DataKey?.Contains(requestType?.Department ?? "") == true;
        }

        _logger.Trace("User can edit: " + can);
        return can;
    }

    /// <summary>
    /// Returns the statuses of the given type that the user can pick, sorted by StatusId. With
    /// current status 2 and NextStatusIds {3, 4}, statuses 2, 3 and 4 are returned. If the behavior
    /// requires modifier rights and the user lacks them, only status 2 is returned.
    /// </summary>
    public async ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetAvailableWorkRequestStatues(int currentStatusId, int workRequestTypeId)
    {
        WorkRequestTypeViewModel requestType = null;
        WorkRequestTypePipelineViewModel pipeline = null;

        // Stays empty when the status load fails, so the method then returns an empty list
        // whatever the pipeline says.
        var statuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();

        var typeResponse = await _workRequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
        {
            Value = workRequestTypeId
        });
        if (typeResponse != null && typeResponse.Succeeded && typeResponse.Result != null)
        {
            requestType = typeResponse.Result;
        }

        var pipelineResponse = await _workRequestTypePipelineService.Get<WorkRequestTypePipelineViewModel>(new ModelRequest());
        if (pipelineResponse != null && pipelineResponse.Succeeded && pipelineResponse.Result != null)
        {
            var pipelineResult = pipelineResponse.Result;
            pipeline = pipelineResult.FirstOrDefault(x => x.WorkRequestTypeId == workRequestTypeId);
        }

        var statusResponse = await _workRequestTypeStatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
        if (statusResponse != null && statusResponse.Succeeded && statusResponse.Result != null)
        {
            // A deferred LINQ filter over the response result, evaluated only when the caller
            // enumerates the returned sequence.
            statuses = statusResponse.Result.Where(s => s.WorkRequestTypeId == workRequestTypeId);
        }

        // Without a matching pipeline or a behavior for the current status, every status of the
        // type stays selectable.
        if (pipeline != null)
        {
            var statusUpdateBehavior = pipeline.StatusUpdateBehaviors.FirstOrDefault(b => b.CurrentStatusId == currentStatusId);

            if (statusUpdateBehavior != null)
            {
                // The current status is kept alongside the allowed next statuses, so a picker can
                // still show the order's present value.
                var displayStatuses = statuses.Where(s => statusUpdateBehavior.NextStatusIds.Contains(s.StatusId) || currentStatusId == s.StatusId);
                if (statusUpdateBehavior.RequiresRequestModifierPermissions)
                {
                    if (_sessionState.HasPermission(Permissions.CanModifyRequest) && _sessionState.CurrentUser?.DataKey?.Contains(requestType?.Department ?? "") == true)
                    {
                        statuses = displayStatuses;
                    }
                    else
                    {
                        statuses = statuses.Where(s => s.StatusId == currentStatusId);
                    }
                }
                else
                {
                    statuses = displayStatuses;
                }
            }
        }

        return statuses.OrderBy(s => s.StatusId);
    }

    /// <summary>
    /// Returns statuses for every request type together, unfiltered, ordered by StatusId; empty
    /// when the load fails.
    /// </summary>
    public async ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetWorkRequestStatues()
    {
        var requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        var statusResponse = await _workRequestTypeStatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
        if (statusResponse != null && statusResponse.Succeeded && statusResponse.Result != null)
        {
            requestStatuses = statusResponse.Result;
        }

        return requestStatuses.OrderBy(s => s.StatusId);
    }

    /// <summary>
    /// Answers true when nextStatusId is one of the type's statuses. It does not consult
    /// NextStatusIds, so any status of the type passes. The result becomes false only when the
    /// current status's behavior requires modifier rights the user lacks, or when the statuses did
    /// not load.
    /// </summary>
    public async ValueTask<bool> ShouldUpdateStatus(int currentStatusId, int nextStatusId, int workRequestTypeId)
    {
        WorkRequestTypeViewModel requestType = null;
        var statuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        WorkRequestTypePipelineViewModel pipeline = null;

        var statusResponse = await _workRequestTypeStatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
        if (statusResponse != null && statusResponse.Succeeded && statusResponse.Result != null)
        {
            statuses = statusResponse.Result.Where(s => s.WorkRequestTypeId == workRequestTypeId);
        }

        var typeResponse = await _workRequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
        {
            Value = workRequestTypeId
        });
        if (typeResponse != null && typeResponse.Succeeded && typeResponse.Result != null)
        {
            requestType = typeResponse.Result;

            // The pipeline is fetched only after the type loaded, because the permission check
            // needs the type's Department.
            var pipelineResponse = await _workRequestTypePipelineService.Get<WorkRequestTypePipelineViewModel>(new ModelRequest());
            if (pipelineResponse != null && pipelineResponse.Succeeded && pipelineResponse.Result != null)
            {
                var pipelineResult = pipelineResponse.Result;
                pipeline = pipelineResult.FirstOrDefault(x => x.WorkRequestTypeId == workRequestTypeId);
                if (pipeline != null)
                {
                    var statusUpdateBehavior = pipeline.StatusUpdateBehaviors.FirstOrDefault(b => b.CurrentStatusId == currentStatusId);
                    // A behavior without RequiresRequestModifierPermissions, or no behavior at
                    // all, skips this block and reaches the plain membership check at the end.
                    if (statusUpdateBehavior != null && statusUpdateBehavior.RequiresRequestModifierPermissions)
                    {
                        if (_sessionState.HasPermission(Permissions.CanModifyRequest) && _sessionState.CurrentUser?.DataKey?.Contains(requestType?.Department ?? "") == true)
                        {
                            return statuses.Any(s => s.StatusId == nextStatusId);
                        }
                        else
                        {
                            return false;
                        }

                    }
                }
            }
        }

        // For example, with type statuses {1, 2, 5}, moving to 5 returns true and moving to 4
        // returns false.
        return statuses.Any(s => s.StatusId == nextStatusId);
    }
}
