/*
 * Answers, for the signed-in user, whether a task may be added to a work order, whether a work
 * order may be edited in a status, which statuses a request may move to and whether a given move
 * is allowed. Each public method reads the stored types, statuses and pipelines through
 * ITaskingTypeService. Through Pipeline it finds the type's pipeline and then the behavior whose
 * CurrentStatusId matches. IsRequestModifierOf is the shared permission test; it needs the
 * CanModifyRequest permission plus a DataKey claim whose value contains the type's department. The
 * user is read from the HTTP context on every call.
 */
using PELSATRA.Nucleus.Services.TaskingTypeService;

namespace PELSATRA.Nucleus.Services.WorkRequestPipelineService;

/// <summary>
/// The pipeline rules of a work request type, for the signed-in user: which statuses a request may move to
/// and who may edit it in each status. The same rules as the client's WorkRequestPipelineService, read from
/// the stored types, statuses and pipelines and from the user's claims.
/// </summary>
public class WorkRequestPipelineService : IWorkRequestPipelineService
{
    private readonly IHttpContextAccessor _accessor;
    private readonly IMapper _mapper;
    private readonly ITaskingTypeService _taskingTypeService;
    private readonly IUnitOfWork _unitOfWork;

    public WorkRequestPipelineService(IHttpContextAccessor accessor, IMapper mapper, ITaskingTypeService taskingTypeService, IUnitOfWork unitOfWork)
    {
        _accessor = accessor;
        _mapper = mapper;
        _taskingTypeService = taskingTypeService;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Without an HTTP context this is an empty principal, so the claim checks run against a user
    /// with no claims rather than against null.
    /// </summary>
    private ClaimsPrincipal User => _accessor.HttpContext?.User ?? new ClaimsPrincipal();

    public async ValueTask<bool> CanAddTask(int workOrderId)
    {
        // Read only, so the entity is not tracked. An unknown id falls through to true.
        var workOrder = await _unitOfWork.Repository<WorkOrder>().Entities.AsNoTracking().FirstOrDefaultAsync(w => w.Id == workOrderId);
        if (workOrder != null)
        {
            var type = (await _taskingTypeService.GetTypes<WorkRequestType>()).FirstOrDefault(t => t.Id == workOrder.WorkOrderTypeId);
            // Only a type flagged NeedsTaskCreatorPermissions restricts adding tasks. A missing
            // work order or type allows it.
            if (type != null && type.NeedsTaskCreatorPermissions)
            {
                return User.HasPermission(Permissions.CanCreateTask);
            }
        }

        return true;
    }

    public async ValueTask<bool> CanEdit(int currentStatusId, WorkOrder workOrder)
    {
        var requestType = (await _taskingTypeService.GetTypes<WorkRequestType>()).FirstOrDefault(t => t.Id == workOrder.WorkOrderTypeId);
        var pipeline = await Pipeline(requestType?.Id);
        // workOrder.Project may not be loaded, so the project is queried by ProjectId; it can
        // still be null, hence the ?. below.
        var project = workOrder.Project ?? await _unitOfWork.Repository<Project>().Entities.AsNoTracking().FirstOrDefaultAsync(p => p.Id == workOrder.ProjectId);
        var userId = (await User.GetCurrentUserFromUnitOfWork(_unitOfWork))?.Id;

        if (requestType != null && pipeline != null)
        {
            // A behavior for the current status replaces the general rule at the end: only the
            // roles it flags, or a request modifier, may edit, and assignees are not considered.
            var requestUpdate = pipeline.RequestUpdateBehaviors.FirstOrDefault(b => b.CurrentStatusId == currentStatusId);
            if (requestUpdate != null)
            {
                if (requestUpdate.OwnerCanEdit && workOrder.OwnerId == userId)
                {
                    return true;
                }

                if (requestUpdate.ProjectEngineerCanEdit && project?.EngineeringLeadId == userId)
                {
                    return true;
                }

                if (requestUpdate.ProjectManagerCanEdit && project?.ProjectManagerId == userId)
                {
                    return true;
                }

                return IsRequestModifierOf(requestType);
            }

            // There is no behavior for this status, but the type demands modifier permission, so
            // no one else may edit.
            if (requestType.NeedsRequestModifierPermission)
            {
                return IsRequestModifierOf(requestType);
            }
        }

        // This is the fallback when there is no type, no pipeline, or no behavior and no flag. Any
        // connected person may edit: the owner, the engineering lead, the project manager, an
        // assignee or a modifier. Assignees must be loaded for this check.
        return workOrder.OwnerId == userId
               || project?.EngineeringLeadId == userId
               || project?.ProjectManagerId == userId
               || workOrder.Assignees.Any(a => a.Id == userId)
               || IsRequestModifierOf(requestType);
    }

    public async ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetAvailableWorkRequestStatues(int currentStatusId, int workRequestTypeId)
    {
        var requestType = (await _taskingTypeService.GetTypes<WorkRequestType>()).FirstOrDefault(t => t.Id == workRequestTypeId);
        var pipeline = await Pipeline(workRequestTypeId);
        var statuses = (await _taskingTypeService.GetWorkRequestTypeStatuses()).Where(s => s.WorkRequestTypeId == workRequestTypeId);

        // A null pipeline or no matching behavior leaves every status of the type available.
        var statusUpdate = pipeline?.StatusUpdateBehaviors.FirstOrDefault(b => b.CurrentStatusId == currentStatusId);
        if (statusUpdate != null)
        {
            // For example, with current status 2, NextStatusIds {3,5} and type statuses 1–5, this
            // gives 2, 3 and 5. A non-modifier under RequiresRequestModifierPermissions gets only
            // 2.
            var displayStatuses = statuses.Where(s => statusUpdate.NextStatusIds.Contains(s.StatusId) || s.StatusId == currentStatusId);
            statuses = !statusUpdate.RequiresRequestModifierPermissions || IsRequestModifierOf(requestType)
                ? displayStatuses
                : statuses.Where(s => s.StatusId == currentStatusId);
        }

        return _mapper.Map<IEnumerable<WorkRequestTypeStatusViewModel>>(statuses.OrderBy(s => s.StatusId).ToList());
    }

    /// <summary>
    /// Returns the statuses of every type, unfiltered and ordered by StatusId.
    /// </summary>
    public async ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetWorkRequestStatues() =>
        _mapper.Map<IEnumerable<WorkRequestTypeStatusViewModel>>((await _taskingTypeService.GetWorkRequestTypeStatuses()).OrderBy(s => s.StatusId).ToList());

    public async ValueTask<bool> ShouldUpdateStatus(int currentStatusId, int nextStatusId, int workRequestTypeId)
    {
        var statuses = (await _taskingTypeService.GetWorkRequestTypeStatuses()).Where(s => s.WorkRequestTypeId == workRequestTypeId);
        var requestType = (await _taskingTypeService.GetTypes<WorkRequestType>()).FirstOrDefault(t => t.Id == workRequestTypeId);
        if (requestType != null)
        {
            // The permission check runs only when the type exists. A null pipeline or behavior
            // skips it.
            var statusUpdate = (await Pipeline(workRequestTypeId))?.StatusUpdateBehaviors.FirstOrDefault(b => b.CurrentStatusId == currentStatusId);
            if (statusUpdate is { RequiresRequestModifierPermissions: true } && !IsRequestModifierOf(requestType))
            {
                return false;
            }
        }

        // Besides the permission check, the only test is that nextStatusId is one of the type's
        // statuses. NextStatusIds is not consulted here.
        return statuses.Any(s => s.StatusId == nextStatusId);
    }

    /// <summary>
    /// Takes the first pipeline whose WorkRequestTypeId equals the id, or null when none does.
    /// </summary>
    private async Task<WorkRequestTypePipeline?> Pipeline(int? workRequestTypeId) =>
        (await _taskingTypeService.GetRequestTypePipelines()).FirstOrDefault(p => p.WorkRequestTypeId == workRequestTypeId);

    /// <summary>The user may modify requests and belongs to the type's department.</summary>
    private bool IsRequestModifierOf(WorkRequestType? requestType) =>
        User.HasPermission(Permissions.CanModifyRequest)
        && User.FindFirst(CustomClaimTypes.DataKey)?.Value?.Contains(requestType?.Department ?? "") == true;
}
