/*
 * A Blazor page for the work request archive route. It loads typed, non-archived, non-batch work
 * orders, the per-type statuses and the request types through model services. It filters them by
 * the selected request type, and by assignee when Self is set, for the list and kanban views. The
 * chosen type name and a toggle flag are saved as one JSON dictionary in browser storage, keyed by
 * the page's relative URL, and restored after the data loads. Archive and delete update a work
 * order and its tasks, then drop the order from the local list.
 */
using System.Collections;
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Utilities;
using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;

[Route("/workrequests/archive")]
[Authorize]
public partial class WorkRequests : ComponentBase, IDisposable
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Built once in OnInitialized from the WorkOrderStatus constants. GetRequestStatuses uses it
    /// only when the selected request type has Id 0.
    /// </summary>
    private IEnumerable<WorkOrderStatus> _defaultStatuses = Enumerable.Empty<WorkOrderStatus>();

    private bool _isLoading = true;
    /// <summary>
    /// Request type name restored from storage and matched against _workRequestTypes by Name; empty
    /// means no type is selected.
    /// </summary>
    private string _loadedType = "";
    private IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
    /// <summary>
    /// Persisted whole under _storageKey each time it changes; the keys used are "WorkRequestType"
    /// and "Toggled".
    /// </summary>
    private Dictionary<string, object> _storage = new();
    /// <summary>
    /// Base-relative path of the current URI, including the query, so "workrequests/archive" and
    /// "workrequests/archive?self=true" keep separate saved settings.
    /// </summary>
    private string _storageKey = "";

    /// <summary>
    /// Replaced by ViewableModelsChanged and narrowed further by GetViewableModels.
    /// </summary>
    private IEnumerable<WorkOrderViewModel> _viewableWorkOrders = Enumerable.Empty<WorkOrderViewModel>();

    /// <summary>
    /// Filled by GetViewModels; OnArchive and OnDelete remove entries locally instead of reloading.
    /// </summary>
    private IEnumerable<WorkOrderViewModel> _workOrders = Enumerable.Empty<WorkOrderViewModel>();
    private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();

    private bool _showAdditionalData;
    private Timer? _timer;
    private bool _toggled;
    private Kanban<WorkOrder, WorkOrderViewModel, WorkOrderInput, WorkRequestTypeStatusViewModel>? _workOrderKanban;
    private WorkRequestTypeViewModel? _workRequestType;

    [Parameter]
    [SupplyParameterFromQuery(Name = "lb")]
    public string? BoardOrList { get; set; }

    /// <summary>
    /// When true, GetViewableModels keeps only orders assigned to the current user, and
    /// SelectionChanged keeps self=true in the task archive URL.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery]
    public bool Self { get; set; }

    // Services //
    [Inject]
    public NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    public IModelService<WorkOrder> WorkOrderService { get; set; } = default!;

    [Inject]
    public IModelService<WorkOrderTask> WorkOrderTaskService { get; set; } = default!;

    [Inject]
    private IModelService<WorkRequestType> RequestTypeService { get; set; } = default!;

    [Inject]
    private IModelService<WorkRequestTypeStatus> StatusService { get; set; } = default!;

    [Inject]
    private IBrowserStorageService StorageService { get; set; } = default!;

    [Inject]
    private IMapper Mapper { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [CascadingParameter]
    public SessionState SessionState { get; set; } = default!;

    public void Dispose()
    {
        // Setting the field to null after disposing makes a second Dispose call do nothing.
        _timer?.Dispose();
        _timer = null;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Setup default statuses //
        var statusFields = typeof(WorkOrderStatus).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy).Where(fi => fi.IsLiteral && !fi.IsInitOnly).Where(fi => fi.Name.Contains("Id"));
        var statuses = new List<WorkOrderStatus>();
        foreach (var statusField in statusFields) {
            statuses.Add(new WorkOrderStatus
            {
                Id = Convert.ToInt32(statusField.GetValue(null)),
                Name = statusField.Name.Replace("Id", "")
            });
        }

        // Ordered by Id so the default columns follow the numeric status order.
        _defaultStatuses = statuses.OrderBy(s => s.Id);
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Runs before storage is read, so _loadedType is still empty here and the stored type is
        // matched below instead.
        await GetViewModels();

        // Initialize storage //
        _storageKey = NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";
        // The raw read only checks whether anything is stored; the typed read follows only when it
        // is non-empty.
        var json = await StorageService.Get(_storageKey, true);
        _logger.Trace("StorageJson: " + json);
        if (string.IsNullOrEmpty(json) == false) {
            var storageObj = await StorageService.Get<Dictionary<string, object>>(_storageKey, true);
            _storage = storageObj ?? new Dictionary<string, object>();

            // Request Type
            if (_storage.TryGetValue("WorkRequestType", out var type)) _loadedType = type?.ToString() ?? "";

            // An empty stored name resets the selection, the toggle and the additional-data flag
            // together.
            if (string.IsNullOrEmpty(_loadedType)) {
                _toggled = false;
                _workRequestType = null;
                _showAdditionalData = false;
            }
            else {
                // Set Toggle
                if (_storage.TryGetValue("Toggled", out var toggled)) _toggled = Convert.ToBoolean(toggled);

                // Set request type
                _workRequestType = _workRequestTypes.FirstOrDefault(t => t.Name == _loadedType);
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    private IEnumerable<WorkRequestTypeStatusViewModel> GetRequestStatuses()
    {
        // No selection gets the default stuff //
        if (_workRequestType?.Id == 0)
            return _defaultStatuses.Select(s => new WorkRequestTypeStatusViewModel
            {
                StatusId = s.Id,
                Name = s.Name,
                WorkRequestTypeId = 0
            });

        // Statuses of the selected type only, in StatusId order.
        return _requestStatuses.Where(s => s.WorkRequestTypeId == _workRequestType?.Id).OrderBy(s => s.StatusId);
    }

    private string GetStatusName(WorkOrderViewModel viewModel)
    {
        // Type id 0 uses the built-in status names; batch requests show no status; otherwise both
        // the type id and the status id must match a loaded status, else "".
        if (viewModel.WorkOrderTypeId == 0) return WorkOrderStatus.StatusIdToName(viewModel.StatusId);

        if (viewModel.RequestType == "BatchRequest") return "";

        var requestStatus = _requestStatuses.Where(s => s.WorkRequestTypeId == viewModel.WorkOrderTypeId).FirstOrDefault(s => s.StatusId == viewModel.StatusId);

        return requestStatus?.Name ?? "";
    }

    private IEnumerable<WorkOrderViewModel> GetViewableModels(bool kanban = false)
    {
        _logger.Trace($"Getting viewable work orders for type {_workRequestType?.Name}");
        // With no selected type, every viewable order passes.
        var orders = _viewableWorkOrders.Where(w => _workRequestType == null || w.WorkOrderTypeId == _workRequestType.Id);

        // Keeps orders that have at least one assignee whose Id equals the current user's Id.
        if (Self) orders = orders.Where(w => w.Assignees.Any(a => a.Id == SessionState.CurrentUser?.Id));

        return orders;
    }

    private IEnumerable<WorkOrderViewModel> GetAllRequestsOfCurrentType()
    {
        // Applies the same type filter as GetViewableModels, but to all loaded orders rather than
        // the viewable subset.
        return _workOrders.Where(w => _workRequestType != null ? w.WorkOrderTypeId == _workRequestType.Id : true);
    }

    private async ValueTask GetViewModels()
    {
        // Renders the loading state before the first request is awaited.
        _isLoading = true;
        await InvokeAsync(StateHasChanged);

        var workOrders = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest());
        if (workOrders?.Result is not null) {
            // Orders with type id 0, archived orders and batch requests are excluded. Statuses are
            // fetched only when this call returned a result.
            _workOrders = workOrders.Result.Where(w => w.WorkOrderTypeId != 0 && (w.IsArchived == null || w.IsArchived == false) && w.RequestType != "BatchRequest");
            await InvokeAsync(StateHasChanged);

            var statuses = await StatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
            if (statuses is not null && statuses.Succeeded && statuses.Result is not null) {
                _requestStatuses = statuses.Result.OrderByDirection(SortDirection.Ascending, s => s.StatusId);
                await InvokeAsync(StateHasChanged);
            }
        }

        var workRequestTypes = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());
        if (workRequestTypes is not null && workRequestTypes.Succeeded && workRequestTypes.Result is not null) {
            var types = new List<WorkRequestTypeViewModel>();
            types.AddRange(workRequestTypes.Result);
            // Types are copied into a list and sorted ascending by Id.
            _workRequestTypes = types.OrderByDirection(SortDirection.Ascending, s => s.Id);

            // Get the request type //
            if (_workRequestType == null && string.IsNullOrEmpty(_loadedType) == false) _workRequestType = _workRequestTypes.FirstOrDefault(t => t.Name == _loadedType);
        }

        _isLoading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clearing the type also forces the toggle off and stores an empty name; the whole dictionary
    /// is then serialized and saved under _storageKey.
    /// </summary>
    private async void RequestType_Changed(WorkRequestTypeViewModel workRequestType)
    {
        _workRequestType = workRequestType;
        // Additional data is shown whenever a type is selected.
        _showAdditionalData = _workRequestType != null;

        if (workRequestType is null) {
            _loadedType = "";
            // Toggle List //
            _toggled = false;
            _storage["Toggled"] = _toggled;
        }

        _storage["WorkRequestType"] = workRequestType?.Name ?? "";

        await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage), true);
        await InvokeAsync(StateHasChanged);
    }

    private void SelectionChanged(Type workOrderType)
    {
        // Only the task type navigates; any other type leaves the page as it is.
        if (workOrderType == typeof(WorkOrderTask)) {
            if (Self)
                NavigationManager.NavigateTo("/workrequests/tasks/archive?self=true");
            else
                NavigationManager.NavigateTo("/workrequests/tasks/archive");
        }
    }

    private async void Toggle_Changed(bool toggle)
    {
        _toggled = toggle;
        // Saved together with the rest of the storage dictionary so the toggle survives a reload
        // of this URL.
        _storage["Toggled"] = _toggled;
        await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage), true);
        await InvokeAsync(StateHasChanged);
    }

    private void ViewableModelsChanged(IEnumerable<WorkOrderViewModel>? viewableModels)
    {
        // Count() enumerates the incoming sequence once, only for this trace.
        _logger.Trace($"ViewableModelsChanged: {viewableModels?.Count()}");
        _viewableWorkOrders = viewableModels ?? Enumerable.Empty<WorkOrderViewModel>();
        StateHasChanged();
        // The kanban is refreshed after the re-render so the board reflects the new set.
        _workOrderKanban?.Refresh();
    }

    /// <summary>
    /// The order is archived first, then its tasks. Any failed step throws into the single catch,
    /// so an order can stay archived while some tasks are not. The local list changes only when
    /// every step succeeds.
    /// </summary>
    private async Task OnArchive(WorkOrderViewModel viewModel)
    {
        try {
            // Get the full workorder //
            var workOrder = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int> { Value = viewModel.Id });
            if (workOrder?.Result is not { } result) throw new Exception("Work request not found");

            // Archive work request //
            var input = Mapper.Map<WorkOrderInput>(result);
            input.IsArchived = true;
            var response = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput> { Value = input });
            if (response is null || !response.Succeeded) throw new Exception("There was an error archiving the work request");

            // Get tasks assigned to work request //
            var tasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
            // With no task result, tasks are skipped and success is still reported.
            if (tasks?.Result is not null) {
                // All tasks are fetched, then filtered here by WorkOrderId.
                var dependentTasks = tasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
                foreach (var task in dependentTasks) {
                    var taskInput = Mapper.Map<WorkOrderTaskInput>(task);
                    taskInput.IsArchived = true;
                    var taskResponse = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput> { Value = taskInput });
                    if (taskResponse is null || !taskResponse.Succeeded) throw new Exception("There was an error archiving associated tasks");
                }
            }

            Snackbar.Add("Work request and associated tasks have been archived!", Severity.Success);
            _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e) {
            _logger.Error(@"WorkRequests: " + e.Message);
            Snackbar.Add("There was an error archiving the work request and its associated tasks.", Severity.Error);
        }
    }

    /// <summary>
    /// Deletion is a flag set through Update. Tasks are marked first and the order last, and a
    /// missing task result aborts before the order is touched.
    /// </summary>
    private async Task OnDelete(WorkOrderViewModel viewModel)
    {
        try {
            // Get all tasks //
            var tasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
            if (tasks?.Result is null) throw new Exception("Tasks not found");

            var dependentTasks = tasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
            foreach (var task in dependentTasks) {
                // Delete task associated with this request //
                var taskInput = Mapper.Map<WorkOrderTaskInput>(task);
                taskInput.IsDeleted = true;
                var taskResponse = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput> { Value = taskInput });
                if (taskResponse is null || !taskResponse.Succeeded) throw new Exception("There was an error deleting associated tasks");
            }

            // Get the full workorder //
            var workOrder = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int> { Value = viewModel.Id });
            if (workOrder?.Result is not { } result) throw new Exception("Work request not found");

            var input = Mapper.Map<WorkOrderInput>(result);
            input.IsDeleted = true;
            var response = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput> { Value = input });
            if (response is null || !response.Succeeded) throw new Exception("There was an error deleting the work request");

            Snackbar.Add("Work request and associated tasks have been deleted!", Severity.Success);
            _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e) {
            _logger.Error(@"WorkRequests: " + e.Message);
            Snackbar.Add("There was an error deleting the work request and its associated tasks.", Severity.Error);
        }
    }

    /// <summary>
    /// Returns true to disable the menu. Orders with type id 0 or an unknown type are disabled
    /// before the cancelled check is reached.
    /// </summary>
    private bool DisableMenu(WorkOrderViewModel viewModel)
    {
        if (viewModel.WorkOrderTypeId == 0) return true;

        var workRequestType = _workRequestTypes.FirstOrDefault(wrt => wrt.Id == viewModel.WorkOrderTypeId);
        if (workRequestType is null) return true;

        var isRequestComplete = viewModel.StatusId == WorkOrderStatus.CompletedId || viewModel.StatusId >= 5000;
        // The "== true" comparison treats a missing user or DataKey as no permission.
        var canModify = SessionState.HasPermissions(Roles.RequestModifier) && SessionState.CurrentUser?.DataKey?.Contains(workRequestType.Department) == true;

        // Ignore cancelled orders //
        if (viewModel.StatusId == WorkOrderStatus.CancelledId) return false;

        // For example, a completed order of a type that needs the modifier permission is enabled
        // only for a RequestModifier whose DataKey contains the type's department; otherwise it
        // falls through to true.
        if (workRequestType.NeedsRequestModifierPermission && canModify && isRequestComplete) return false;

        if (workRequestType.NeedsRequestModifierPermission == false && isRequestComplete) return false;

        return true;
    }

    private bool ShouldShowKanban(WorkOrderViewModel viewModel, int statusId)
    {
        var utcNow = DateTime.UtcNow;
        // A missing CompletedOn counts as now, so such an order stays visible.
        var completedOn = viewModel.CompletedOn ?? utcNow;
        // For example, an order completed 8 days ago gives 8 >= 7, so it is hidden; at 6 days it
        // still shows.
        if (statusId >= 5000) // Show if within 7 days of request complete date
            if ((utcNow - completedOn).TotalDays >= 7)
                return false;

        return true;
    }

    public WorkOrderInput SetupInputKanban(WorkOrderViewModel viewModel, int statusId)
    {
        var input = Mapper.Map<WorkOrderInput>(viewModel);
        input.StatusId = statusId;
        // Moving into a status of 5000 or above stamps the completion time; lower statuses keep
        // the mapped CompletedOn.
        if (statusId >= 5000) input.CompletedOn = DateTime.UtcNow;
        return input;
    }

    private void OnRowClick(WorkOrderViewModel request)
    {
        NavigationManager.NavigateTo(Routes.WorkRequest(request.Id));
    }

    private string MultiSelectText(IEnumerable<string> selectedTypes)
    {
        // For example, three selected types give "3 selected".
        return $"{selectedTypes.Count()} selected";
    }
}
