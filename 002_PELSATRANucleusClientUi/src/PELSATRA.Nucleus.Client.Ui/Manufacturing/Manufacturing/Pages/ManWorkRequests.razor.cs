/*
 * Blazor page that fetches work orders, batch requests, request statuses and request types through
 * injected model services and filters them for list and kanban views by the chosen request type,
 * the selected type names and the Self flag. OnInitialized builds fallback statuses by reflection.
 * OnInitializedAsync then loads all data before restoring UI state from browser storage, under a
 * key made from the page's relative URI. Handlers write every UI change back to that same stored
 * dictionary. Archive and delete set flags on a work order and its tasks through update calls,
 * then drop the order from the local list so it disappears without a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Blazor.UI.Models;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

[Route("/manufacturing/workrequests/archive")]
[Authorize]
public partial class ManWorkRequests : ComponentBase, IDisposable {
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Built once in OnInitialized from the constants of WorkOrderStatus; GetRequestStatuses
    /// returns these when the selected request type has Id 0.
    /// </summary>
    private IEnumerable<WorkOrderStatus> _defaultStatuses = Enumerable.Empty<WorkOrderStatus>();

    private bool _isLoading = true;
    /// <summary>
    /// Request type name read back from storage; an empty value means none was stored, and then
    /// Toggled is not restored.
    /// </summary>
    private string _loadedType = "";
    private bool _showAdditionalData;

    private IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses =
        Enumerable.Empty<WorkRequestTypeStatusViewModel>();

    /// <summary>
    /// Serialized as JSON under _storageKey on every change; the shown code writes the keys
    /// "WorkRequestType", "Toggled" and "SelectedType".
    /// </summary>
    private Dictionary<string, object?> _storage = new();
    private string _storageKey = "";

    private Timer? _timer;

    private bool _toggled;
    private IEnumerable<WorkOrderViewModel> _viewableWorkOrders = Enumerable.Empty<WorkOrderViewModel>();

    /// <summary>
    /// Refreshed whenever the viewable work orders or batch requests change, so its columns match
    /// the current filter.
    /// </summary>
    private Kanban<WorkOrder, WorkOrderViewModel, WorkOrderInput, WorkRequestTypeStatusViewModel>? _workOrderKanban;
    private IEnumerable<WorkOrderViewModel> _workOrders = Enumerable.Empty<WorkOrderViewModel>();
    private WorkRequestTypeViewModel? _workRequestType;

    private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();

    /// <summary>
    /// Type names compared against each work order's RequestTypeName in GetViewableModels; the
    /// default selection shows only work requests.
    /// </summary>
    private IEnumerable<string> _selectableTypes = new List<string> { "Work Request", "Batch Request" };
    private IEnumerable<string> _selectedTypes = new List<string> { "Work Request" };

    /// <summary>
    /// Bound to the "lb" query string parameter.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "lb")]
    public string? BoardOrList { get; set; }

    /// <summary>
    /// Read from the query string; when true, both viewable lists keep only items where the current
    /// user is among the assignees.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery]
    public bool Self { get; set; }

    [Inject] public NavigationManager NavigationManager { get; set; } = default!;

    [Inject] public IModelService<WorkOrder> WorkOrderService { get; set; } = default!;

    [Inject] public IModelService<Data.Models.BatchRequest> BatchRequestService { get; set; } = default!;

    [Inject] public IModelService<WorkOrderTask> WorkOrderTaskService { get; set; } = default!;
    [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; } = default!;
    [Inject] private IModelService<WorkRequestTypeStatus> StatusService { get; set; } = default!;
    [Inject] private IBrowserStorageService StorageService { get; set; } = default!;
    [Inject] private AutoMapper.IMapper Mapper { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [CascadingParameter] public SessionState SessionState { get; set; } = default!;

    private IEnumerable<BatchRequestViewModel> _viewableBatchRequests = Enumerable.Empty<BatchRequestViewModel>();
    private IEnumerable<BatchRequestViewModel> _batchRequests = Enumerable.Empty<BatchRequestViewModel>();

    /// <summary>
    /// Releases the timer and clears the field, so a second Dispose call does nothing.
    /// </summary>
    public void Dispose() {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Runs before OnInitializedAsync, so the default statuses exist before any data loads.
    /// </summary>
    protected override void OnInitialized() {
        base.OnInitialized();

        // Dynamically create the default statuses using the work order status model
        var props = typeof(WorkOrderStatus).GetFields(BindingFlags.Public | BindingFlags.Static |
                                                      BindingFlags.FlattenHierarchy)
            .Where(fi => fi.IsLiteral && !fi.IsInitOnly);
        // Only constants whose name contains "Id" become statuses; FlattenHierarchy also picks up
        // constants declared on base types.
        var ids = props.Where(fi => fi.Name.Contains("Id"));

        // Each constant's value becomes the Id and its name, with every "Id" removed, becomes the
        // Name, e.g. a constant OpenId = 1 would give status 1 named "Open".
        var statusses = new List<WorkOrderStatus>();
        foreach (var id in ids)
            statusses.Add(new WorkOrderStatus {
                Id = Convert.ToInt32(id.GetValue(null)),
                Name = id.Name.Replace("Id", "")
            });

        _defaultStatuses = statusses.OrderBy(s => s.Id);
    }

    /// <summary>
    /// Data is fetched before stored state is read, so that _workRequestTypes is already filled
    /// when the "Manufacturing" type is looked up below.
    /// </summary>
    protected override async Task OnInitializedAsync() {
        await base.OnInitializedAsync();

        await GetViewModels();

        // The relative path includes the query string, so each combination of lb and self keeps
        // its own stored state.
        _storageKey = NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";

        // The raw string is read first only to decide whether anything was stored; the typed read
        // below falls back to an empty dictionary if it yields null.
        var storageJson = await StorageService.Get(_storageKey, true);
        _logger.Trace("StorageJson: " + storageJson);
        if (!string.IsNullOrEmpty(storageJson)) {
            _storage = await StorageService.Get<Dictionary<string, object?>?>(_storageKey, true) ??
                       new Dictionary<string, object?>();

            if (_storage.TryGetValue("WorkRequestType", out var type)) _loadedType = type?.ToString() ?? "";

            if (string.IsNullOrEmpty(_loadedType)) {
                _toggled = false;
                _showAdditionalData = false;
            }
            else {
                // Convert.ToBoolean accepts either a deserialized bool or its string form.
                if (_storage.TryGetValue("Toggled", out var toggled)) _toggled = Convert.ToBoolean(toggled);

                // Whatever name was stored, the selection is set to the type named "Manufacturing"
                // here; the stored name only decides whether Toggled is restored.
                _workRequestType = _workRequestTypes.FirstOrDefault(t => t.Name == "Manufacturing");
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    protected override async Task OnParametersSetAsync() {
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// With no type selected, _workRequestType?.Id is null, which is not equal to 0, so the first
    /// branch is skipped.
    /// </summary>
    private IEnumerable<WorkRequestTypeStatusViewModel> GetRequestStatuses() {
        if (_workRequestType?.Id == 0)
            return _defaultStatuses.Select(s => new WorkRequestTypeStatusViewModel {
                StatusId = s.Id,
                Name = s.Name,
                WorkRequestTypeId = 0
            });

        return _requestStatuses.Where(s => s.WorkRequestTypeId == _workRequestType?.Id).OrderBy(s => s.StatusId);
    }

    /// <summary>
    /// Type 0 resolves names through the shared WorkOrderStatus table, batch requests get no name,
    /// and any other type looks up its own statuses; an unmatched status id gives an empty string.
    /// </summary>
    private string GetStatusName(WorkOrderViewModel viewModel) {
        if (viewModel.WorkOrderTypeId == 0) return BaseStatus<WorkOrderStatus>.StatusIdToName(viewModel.StatusId);

        if (viewModel.RequestType == "BatchRequest") return "";

        return _requestStatuses.Where(s => s.WorkRequestTypeId == viewModel.WorkOrderTypeId)
                   .FirstOrDefault(s => s.StatusId == viewModel.StatusId)?.Name ??
               "";
    }

    /// <summary>
    /// Filters the viewable batch requests that the list view reports, not all fetched ones; with
    /// no type selected, every type passes.
    /// </summary>
    private IEnumerable<BatchRequestViewModel> GetViewableBatchModels(bool kanban = false) {
        var models = _viewableBatchRequests.Where(b =>
            _workRequestType == null || b.WorkOrderTypeId == _workRequestType.Id);

        if (Self) models = models.Where(w => w.Assignees.Any(a => a.Id == SessionState.CurrentUser?.Id));

        return models;
    }

    /// <summary>
    /// An item must match the selected type (if any) and have a RequestTypeName among
    /// _selectedTypes; the kanban variant also drops batch requests.
    /// </summary>
    private IEnumerable<WorkOrderViewModel> GetViewableModels(bool kanban = false) {
        _logger.Trace($"Getting viewable work orders for type {_workRequestType?.Name}");
        var models = _viewableWorkOrders.Where(w => {
            var valid = _workRequestType == null || w.WorkOrderTypeId == _workRequestType.Id;
            valid &= _selectedTypes.Contains(w.RequestTypeName);
            if (kanban)
                valid &= w.RequestType != "BatchRequest";
            return valid;
        });

        if (Self) models = models.Where(w => w.Assignees.Any(a => a.Id == SessionState.CurrentUser?.Id));

        return models;
    }

    private IEnumerable<BatchRequestViewModel> GetAllBatchRequestsOfCurrentType()
        => _batchRequests.Where(b => _workRequestType != null ? b.WorkOrderTypeId == _workRequestType.Id : true);

    /// <summary>
    /// UnionBy keeps work orders first and adds only batch requests whose Id is not already
    /// present, e.g. a work order and a batch request both with Id 7 leave just the work order.
    /// </summary>
    private IEnumerable<WorkOrderViewModel> GetAllRequestsOfCurrentType() => _workOrders.UnionBy(_batchRequests, w => w.Id)
        .Where(w => _workRequestType != null ? w.WorkOrderTypeId == _workRequestType.Id : true);

    /// <summary>
    /// Re-renders after each fetch so that parts of the page can appear before the whole load
    /// finishes; _isLoading brackets the sequence.
    /// </summary>
    private async ValueTask GetViewModels() {
        _isLoading = true;
        await InvokeAsync(StateHasChanged);

        //Get WorkOrders
        var mr = new ModelRequest();
        var rWorkOrders = await WorkOrderService.Get<WorkOrderViewModel>(mr);
        if (rWorkOrders?.Result != null) {
            // The query is deferred, so it is re-evaluated each time _workOrders is enumerated; it
            // drops type-0 orders, archived ones and work orders of batch type.
            _workOrders = rWorkOrders.Result.Where(w =>
                w.WorkOrderTypeId != 0 && (w.IsArchived == null || w.IsArchived == false) &&
                w.RequestType != "BatchRequest");

            await InvokeAsync(StateHasChanged);

            // Statuses are only fetched when the work-order fetch returned a result.
            var rStatuses = await StatusService.Get<WorkRequestTypeStatusViewModel>(mr);
            if (rStatuses is { Succeeded: true, Result: { } }) {
                _requestStatuses = rStatuses.Result.OrderBy(s => s.StatusId);

                await InvokeAsync(StateHasChanged);
            }
        }

        var rBatchRequests = await BatchRequestService.Get<BatchRequestViewModel>(mr);
        if (rBatchRequests?.Result != null) {
            _batchRequests = rBatchRequests.Result.Where(w =>
                w.WorkOrderTypeId != 0 && (w.IsArchived == null || w.IsArchived == false));

            await InvokeAsync(StateHasChanged);
        }

        //Get WorkRequestType
        var rRequestTypes = await RequestTypeService.Get<WorkRequestTypeViewModel>(mr);
        if (rRequestTypes is { Succeeded: true, Result: { } }) {
            var result = rRequestTypes.Result;
            var list = new List<WorkRequestTypeViewModel>();
            list.AddRange(result);
            // Types are kept sorted by Id, and the selection defaults to the one named
            // "Manufacturing", or null if none has that name.
            _workRequestTypes = list.OrderBy(s => s.Id);
            _workRequestType = _workRequestTypes.FirstOrDefault(t => t.Name == "Manufacturing");
        }

        _isLoading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Humanizer's Titleize turns "BatchRequest" into "Batch Request", matching the entry in
    /// _selectableTypes; true only when that is the sole selection.
    /// </summary>
    private bool IsBatchRequest => _selectedTypes.Count() == 1 && _selectedTypes.Contains("BatchRequest".Titleize());
    private bool HasBatchRequest => _selectedTypes.Contains("BatchRequest".Titleize());

    /// <summary>
    /// Persists the selection but does not call StateHasChanged itself.
    /// </summary>
    private async void OnSelectedTypesChanged(IEnumerable<string> selectedTypes) {
        _selectedTypes = selectedTypes;
        _storage["SelectedType"] = _selectedTypes;
        await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage), true);
    }

    /// <summary>
    /// A null type clears the loaded name and resets Toggled in storage as well, so the next visit
    /// starts untoggled.
    /// </summary>
    private async void RequestType_Changed(WorkRequestTypeViewModel workRequestType) {
        _workRequestType = workRequestType;
        _showAdditionalData = _workRequestType != null;

        if (workRequestType == null) {
            _loadedType = "";
            _toggled = false;
            _storage["Toggled"] = _toggled;
        }

        _storage["WorkRequestType"] = workRequestType?.Name ?? "";
        await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage), true);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sends tasks and batch requests to their own archive pages and carries over self=true; any
    /// other type leaves the page as is.
    /// </summary>
    private void SelectionChanged(Type workOrderType) {
        if (workOrderType == typeof(WorkOrderTask))
            if (Self)
                NavigationManager.NavigateTo("/manufacturing/workrequests/tasks/archive?self=true");
            else
                NavigationManager.NavigateTo("/manufacturing/workrequests/tasks/archive");
        if (workOrderType == typeof(BatchRequest))
            if (Self)
                NavigationManager.NavigateTo("/manufacturing/jobs/archive?self=true");
            else
                NavigationManager.NavigateTo("/manufacturing/jobs/archive");
    }

    /// <summary>
    /// Stored immediately so the toggle survives a reload on the same URI.
    /// </summary>
    private async void Toggle_Changed(bool toggle) {
        _toggled = toggle;
        _storage["Toggled"] = _toggled;
        await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage), true);
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// Called with the rows the list view currently shows; null becomes an empty list, and the
    /// kanban is refreshed after the re-render.
    /// </summary>
    private void ViewableModelsChanged(IEnumerable<BatchRequestViewModel>? viewableModels) {
        _logger.Trace($"ViewableModelsChanged: {viewableModels?.Count()}");
        _viewableBatchRequests = viewableModels ?? Enumerable.Empty<BatchRequestViewModel>();
        StateHasChanged();
        _workOrderKanban?.Refresh();
    }

    private void ViewableModelsChanged(IEnumerable<WorkOrderViewModel>? viewableModels) {
        _logger.Trace($"ViewableModelsChanged: {viewableModels?.Count()}");
        _viewableWorkOrders = viewableModels ?? Enumerable.Empty<WorkOrderViewModel>();
        StateHasChanged();
        _workOrderKanban?.Refresh();
    }

    /// <summary>
    /// The order is fetched again by Id so the update starts from the stored record rather than the
    /// row's view model.
    /// </summary>
    private async Task OnArchive(WorkOrderViewModel viewModel) {
        try {
            var rWorkOrder = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int> {
                Value = viewModel.Id
            });
            if (rWorkOrder?.Result == null)
                throw new Exception("Work request not found");

            var input = Mapper.Map<WorkOrderInput>(rWorkOrder.Result);
            input.IsArchived = true;

            var rEdit = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                new ModelRequest<WorkOrderInput> { Value = input });

            if (rEdit == null || !rEdit.Succeeded) throw new Exception("There was an error archiving the work request");

            // All tasks are fetched and filtered locally by WorkOrderId. If that fetch returns
            // nothing, no tasks are archived, but the order stays archived.
            var rTasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
            if (rTasks?.Result != null) {
                var tasks = rTasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
                // Tasks are updated one at a time; the first failure throws, leaving earlier tasks
                // and the order already archived.
                foreach (var t in tasks) {
                    var taskInput = Mapper.Map<WorkOrderTaskInput>(t);
                    taskInput.IsArchived = true;
                    var rTaskEdit = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput> { Value = taskInput });

                    if (rTaskEdit == null || !rTaskEdit.Succeeded)
                        throw new Exception("There was an error archiving associated tasks");
                }
            }

            Snackbar.Add("Work request and associated tasks have been archived!", Severity.Success);
            // Removes the order locally only after every update succeeded; on any exception the
            // list is left unchanged.
            _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e) {
            _logger.Error("WorkRequests: " + e.Message);

            Snackbar.Add("There was an error archiving the work request and its associated tasks.", Severity.Error);
        }
    }

    /// <summary>
    /// Runs in the reverse order of OnArchive: tasks are flagged first, and the work order is
    /// flagged only if every task update succeeded.
    /// </summary>
    private async Task OnDelete(WorkOrderViewModel viewModel) {
        try {
            var rTasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
            // Unlike archiving, a missing task list aborts before anything is changed.
            if (rTasks?.Result == null)
                throw new Exception("Tasks not found");

            var tasks = rTasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
            foreach (var t in tasks) {
                var taskInput = Mapper.Map<WorkOrderTaskInput>(t);
                taskInput.IsDeleted = true;
                var rTaskEdit = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskInput> { Value = taskInput });

                if (rTaskEdit == null || !rTaskEdit.Succeeded)
                    throw new Exception("There was an error deleting associated tasks");
            }
            
            var rWorkOrder = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int> {
                Value = viewModel.Id
            });
            if (rWorkOrder?.Result == null)
                throw new Exception("Work request not found");

            var input = Mapper.Map<WorkOrderInput>(rWorkOrder.Result);
            input.IsDeleted = true;

            var rEdit = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                new ModelRequest<WorkOrderInput> { Value = input });

            if (rEdit == null || !rEdit.Succeeded)
                throw new Exception("There was an error deleting the work request");

            Snackbar.Add("Work request and associated tasks have been deleted!", Severity.Success);
            _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e) {
            _logger.Error("WorkRequests: " + e.Message);

            Snackbar.Add("There was an error deleting the work request and its associated tasks.", Severity.Error);
        }
    }

    /// <summary>
    /// Returns true to disable the menu; type 0 and types missing from _workRequestTypes are always
    /// disabled.
    /// </summary>
    private bool DisableMenu(WorkOrderViewModel viewModel) {
        if (viewModel.WorkOrderTypeId == 0) return true;

        var wrt = _workRequestTypes.FirstOrDefault(wrt => wrt.Id == viewModel.WorkOrderTypeId);
        if (wrt == null) return true;

        // Statuses at or above AcknowledgedByRequestor count as complete along with Completed
        // itself.
        var isComplete = viewModel.StatusId == (int)StatusEnum.Completed ||
                         viewModel.StatusId >= (int)StatusEnum.AcknowledgedByRequestor;
        // Permission needs the RequestModifier role and a user DataKey that contains the type's
        // department; a missing user or DataKey yields false.
        var hasPermission = SessionState.HasPermissions(Roles.RequestModifier) &&
                            (SessionState.CurrentUser?.DataKey?.Contains(wrt.Department) ?? false);

        // Completed enables the menu outright. Other complete statuses need permission only if the
        // type requires it, e.g. AcknowledgedByRequestor on such a type stays disabled for a user
        // without the role.
        if (viewModel.StatusId == (int)StatusEnum.Completed) return false;
        if (wrt.NeedsRequestModifierPermission && hasPermission && isComplete) return false;
        if (!wrt.NeedsRequestModifierPermission && isComplete) return false;

        return true;
    }

    /// <summary>
    /// Cards at status 5000 or above are hidden once completed seven or more days ago, e.g. 8 days
    /// hides and 6 days shows; a missing CompletedOn counts as now, so the card shows.
    /// </summary>
    private bool ShouldShowKanban(WorkOrderViewModel viewModel, int statusId) {
        var now = DateTime.UtcNow;
        var completeDate = viewModel.CompletedOn ?? now;
        if (statusId >= 5000)
            if ((now - completeDate).TotalDays >= 7)
                return false;
        return true;
    }

    /// <summary>
    /// Moving a card to status 5000 or above stamps CompletedOn with the current UTC time, which
    /// starts the seven-day window in ShouldShowKanban; each such move restamps it.
    /// </summary>
    public WorkOrderInput SetupInputKanban(WorkOrderViewModel viewModel, int statusId) {
        var input = Mapper.Map<WorkOrderInput>(viewModel);

        input.StatusId = statusId;
        if (statusId >= 5000) input.CompletedOn = DateTime.UtcNow;

        return input;
    }

    private void OnRowClick(BatchRequestViewModel request) {
        NavigationManager.NavigateTo(Routes.BatchRequest(request.Id));
    }

    /// <summary>
    /// Only RequestType "WorkOrder" opens the manufacturing work request page; any other value is
    /// treated as a batch request.
    /// </summary>
    private void OnRowClick(WorkOrderViewModel request) {
        if (request.RequestType == "WorkOrder") {
            NavigationManager.NavigateTo(Routes.ManufacturingWorkRequest(request.Id));
            return;
        }

        NavigationManager.NavigateTo(Routes.BatchRequest(request.Id));
    }

    /// <summary>
    /// Label for the type multi-select, e.g. two chosen types give "2 selected".
    /// </summary>
    private string MultiSelectText(IEnumerable<string> selectedTypes) => $"{selectedTypes.Count()} selected";
}
