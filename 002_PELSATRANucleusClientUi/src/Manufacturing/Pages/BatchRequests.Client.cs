/*
 * Shows non-archived batch requests of the "Manufacturing" request type as either a data grid or a
 * Kanban board, with buttons that jump to the sibling work-request and task archive pages. On
 * start it loads work orders, request statuses, batch requests and request types from the model
 * services, then restores the list/board choice and type selections saved in browser storage under
 * the page's relative URL. A filter component receives every batch request of the current type and
 * reports back the visible subset, which is narrowed again (to the current user's assignments when
 * Self is set) before it reaches the grid or the board. Changing the toggle, the request type or
 * the selected types rewrites the whole stored dictionary, and archive and delete update the
 * record and its tasks through the services before dropping it from the local list.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System.Reflection;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages
{
    /// <summary>
    /// [Authorize] requires an authenticated user before the page renders; the PermissionsView
    /// built in BuildRenderTree then also requires the Manufacturing permission.
    /// </summary>
    [Route("/manufacturing/jobs/archive")]
    [Authorize]
    public class BatchRequests : ComponentBase, IDisposable
    {
        /// <summary>
        /// Passed to the grid as ShowAdditionalData; RequestType_Changed sets it whenever a type is
        /// chosen, and it is cleared when no stored type name is restored.
        /// </summary>
        private bool _showAdditionalData;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// When true the Kanban board renders instead of the grid; the value is persisted under the
        /// "Toggled" storage key.
        /// </summary>
        private bool _toggled;
        /// <summary>
        /// Captured from the rendered Kanban so filter changes can call Refresh on it; it stays
        /// null until the board has been shown, hence the null-conditional calls.
        /// </summary>
        private Kanban<Data.Models.BatchRequest, BatchRequestViewModel, BatchRequestInput, WorkRequestTypeStatusViewModel>
            _workOrderKanban;
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built once by reflection in OnInitialized and used as the board columns when the current
        /// request type has Id 0.
        /// </summary>
        private IEnumerable<WorkOrderStatus> _defaultStatuses = Enumerable.Empty<WorkOrderStatus>();
        /// <summary>
        /// Starts true so the first render shows the splash until GetViewModels finishes.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Request type name read back from browser storage; an empty value means none was saved,
        /// which resets the toggle and the additional-data flag.
        /// </summary>
        private string _loadedType = "";
        private IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        /// <summary>
        /// Holds every persisted UI choice; each handler serialises the full dictionary to storage,
        /// so keys written by one handler are kept when another handler saves.
        /// </summary>
        private Dictionary<string, object> _storage = new();
        /// <summary>
        /// Relative URL including its query, e.g. "manufacturing/jobs/archive?self=true", so every
        /// query combination keeps its own stored settings.
        /// </summary>
        private string _storageKey = "";
        /// <summary>
        /// Visible subset of work orders reported by a filter callback; GetViewableModels narrows
        /// it further.
        /// </summary>
        private IEnumerable<WorkOrderViewModel> _viewableWorkOrders = Enumerable.Empty<WorkOrderViewModel>();
        /// <summary>
        /// Visible subset reported by FilterViewModel; stays empty until the filter raises
        /// ViewableModelsChanged.
        /// </summary>
        private IEnumerable<BatchRequestViewModel> _viewableBatchRequests = Enumerable.Empty<BatchRequestViewModel>();
        /// <summary>
        /// Non-archived, non-batch work orders with a nonzero type id; archive and delete remove
        /// entries locally once the service updates succeed.
        /// </summary>
        private IEnumerable<WorkOrderViewModel> _workOrders = Enumerable.Empty<WorkOrderViewModel>();
        /// <summary>
        /// Non-archived batch requests with a nonzero type id, filtered by type before being handed
        /// to FilterViewModel.
        /// </summary>
        private IEnumerable<BatchRequestViewModel> _batchRequests = Enumerable.Empty<BatchRequestViewModel>();
        private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();
        /// <summary>
        /// Current request type; null means no type filter in the Get helpers. After loading it is
        /// the type named "Manufacturing", if one exists.
        /// </summary>
        private WorkRequestTypeViewModel _workRequestType;


        /// <summary>
        /// Labels compared against each work order's RequestTypeName in GetViewableModels.
        /// </summary>
        private IEnumerable<string> _selectableTypes = new List<string> {"Work Request", "Batch Request"};
        /// <summary>
        /// Defaults to only "Batch Request", which makes IsBatchRequest true until the selection
        /// changes.
        /// </summary>
        private IEnumerable<string> _selectedTypes = new List<string> {"Batch Request"};

        /// <summary>
        /// Bound from the "lb" query parameter.
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery(Name = "lb")]
        public string BoardOrList { get; set; }

        /// <summary>
        /// Bound from the "self" query parameter; when true only requests with the current user
        /// among their assignees are shown, and navigation to sibling pages carries "?self=true".
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery]
        public bool Self { get; set; }

        [Inject] public NavigationManager NavigationManager { get; set; }

        [Inject] public IModelService<WorkOrder> WorkOrderService { get; set; }
        [Inject] public IModelService<Data.Models.BatchRequest> BatchRequestService { get; set; }
        [Inject] public IModelService<WorkOrderTask> WorkOrderTaskService { get; set; }

        [Inject]
        private IModelService<WorkRequestType> RequestTypeService { get; set; }

        [Inject]
        private IModelService<WorkRequestTypeStatus> StatusService { get; set; }

        [Inject]
        private Services.IBrowserStorageService StorageService { get; set; }

        [Inject] private IMapper Mapper { get; set; }

        [Inject] private ISnackbar Snackbar { get; set; }


        /// <summary>
        /// Supplies the current user and permission checks used by the Self filters and
        /// DisableMenu.
        /// </summary>
        [CascadingParameter] public SessionState? SessionState { get; set; }

        /// <summary>
        /// Releases the timer if one exists; clearing the field makes a second Dispose call do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            this._timer?.Dispose();
            this._timer = null;
        }


        protected override void OnInitialized()
        {
            base.OnInitialized();


            // Collects public constants of WorkOrderStatus, inherited ones included through
            // FlattenHierarchy, whose name contains "Id"; IsLiteral and not IsInitOnly is how
            // reflection identifies const fields.
            var statusFields = typeof(WorkOrderStatus)
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly)
                .Where(fi => fi.Name.Contains("Id"));
            var statuses = new List<WorkOrderStatus>();

            foreach (var fi in statusFields)
            {
                // Each constant becomes a status whose Id is its value and whose Name is the field
                // name with every "Id" removed, so a field named FooId yields the name Foo.
                statuses.Add(new WorkOrderStatus()
                {
                    Id = Convert.ToInt32(fi.GetValue(null)),
                    Name = fi.Name.Replace("Id", "")
                });
            }

            // Sorted by Id so the default board columns appear in ascending status order.
            this._defaultStatuses = statuses.OrderBy(s => s.Id);
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            // Data is loaded first so _workRequestTypes is filled before the stored settings below
            // look up a type.
            await GetViewModels();
            
            _storageKey = NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";
            // Read as a raw string only to test whether anything is stored; the typed read follows
            // only when that string is non-empty.
            var storageJson = await StorageService.Get(_storageKey);
            _logger.Trace($"StorageJson: {storageJson}");
            if (!string.IsNullOrEmpty(storageJson))
            {
                _storage = await StorageService.Get<Dictionary<string, object>>(_storageKey) ??
                           new Dictionary<string, object>();

                if (_storage.TryGetValue("WorkRequestType", out var workRequestType))
                {
                    _loadedType = workRequestType?.ToString() ?? "";
                }

                // With no stored type name the page falls back to the list view without additional
                // data.
                if (string.IsNullOrEmpty(_loadedType))
                {
                    _toggled = false;
                    _showAdditionalData = false;
                }
                else
                {
                    // A saved type name restores the saved toggle, but the type itself is still
                    // looked up by the fixed name "Manufacturing", not by the stored name.
                    if (_storage.TryGetValue("Toggled", out var toggled))
                    {
                        _toggled = Convert.ToBoolean(toggled);
                    }
                    _workRequestType =
                        _workRequestTypes.FirstOrDefault(t => t.Name == "Manufacturing");
                }

                if (_storage.TryGetValue("SelectedType", out var selectedType))
                {
                    // The stored selection is parsed from its string form; a null result falls
                    // back to only "Work Request".
                    _selectedTypes = JsonConvert.DeserializeObject<IEnumerable<string>>(selectedType?.ToString() ?? "") ??
                                     new List<string>() {"Work Request"};
                }

                // Re-render because the restored values change what BuildRenderTree draws.
                await InvokeAsync(StateHasChanged);
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Supplies the board columns. A type with Id 0 uses the reflected defaults with
        /// WorkRequestTypeId 0; any other type gets its own statuses sorted by StatusId. With no
        /// type, `?.Id == 0` is false and the filter compares against null, which no status
        /// matches, so the board gets no columns.
        /// </summary>
        private IEnumerable<WorkRequestTypeStatusViewModel> GetRequestStatuses()
        {
            if (_workRequestType?.Id == 0)
            {
                return _defaultStatuses.Select(s => new WorkRequestTypeStatusViewModel()
                {
                    StatusId = s.Id,
                    Name = s.Name,
                    WorkRequestTypeId = 0
                });
            }

            return _requestStatuses
                .Where(s => s.WorkRequestTypeId == _workRequestType?.Id)
                .OrderBy(s => s.StatusId);
        }

        /// <summary>
        /// Type id 0 uses WorkOrderStatus's own lookup and batch requests get an empty name.
        /// Otherwise the name comes from the statuses of the request's own type: a request of type
        /// 3 with StatusId 20 shows the entry with WorkRequestTypeId 3 and StatusId 20, or "" when
        /// there is none.
        /// </summary>
        private string GetStatusName(WorkOrderViewModel viewModel)
        {
            if (viewModel.WorkOrderTypeId == 0)
            {
                return WorkOrderStatus.StatusIdToName(viewModel.StatusId);
            }

            if (viewModel.RequestType == "BatchRequest")
            {
                return "";
            }

            return _requestStatuses.Where(s => s.WorkRequestTypeId == viewModel.WorkOrderTypeId)
                .FirstOrDefault(s => s.StatusId == viewModel.StatusId)?.Name ?? "";
        }

        /// <summary>
        /// Narrows the filter's visible batch requests to the current type (all of them when no
        /// type is set), then, when Self is set, to those with the current user among their
        /// assignees.
        /// </summary>
        private IEnumerable<BatchRequestViewModel> GetViewableBatchModels(bool kanban = false)
        {
            var models = _viewableBatchRequests
                .Where(b => _workRequestType == null ||
                            b.WorkOrderTypeId == _workRequestType.Id);

            if (Self)
            {
                models = models.Where(w =>
                    w.Assignees.Any(a => a.Id == SessionState.CurrentUser?.Id));
            }

            return models;
        }

        /// <summary>
        /// A work order stays visible only when its type matches (or no type is set), its
        /// RequestTypeName is one of the selected labels and, for the board, it is not a batch
        /// request. The filters are deferred LINQ, so each enumeration re-checks the current field
        /// values.
        /// </summary>
        private IEnumerable<WorkOrderViewModel> GetViewableModels(bool kanban = false)
        {
            _logger.Trace("Getting viewable work orders for type " + this._workRequestType?.Name);
            var models = _viewableWorkOrders
                .Where(w =>
                {
                    var viewable = _workRequestType == null ||
                                   w.WorkOrderTypeId == _workRequestType.Id;

                    viewable &= _selectedTypes.Contains(w.RequestTypeName);

                    if (kanban)
                    {
                        viewable &= w.RequestType != "BatchRequest";
                    }

                    return viewable;
                });

            if (Self)
            {
                models = models.Where(w =>
                    w.Assignees.Any(a => a.Id == SessionState.CurrentUser?.Id));
            }

            return models;
        }

        /// <summary>
        /// Full set handed to FilterViewModel as Models; with no type set every loaded batch
        /// request is included.
        /// </summary>
        private IEnumerable<BatchRequestViewModel> GetAllBatchRequestsOfCurrentType()
        {
            return _batchRequests.Where(b => _workRequestType != null
                ? b.WorkOrderTypeId == _workRequestType.Id
                : true);
        }

        /// <summary>
        /// UnionBy keeps the first item for each Id, so a work order wins over a batch request that
        /// shares its Id; the merged set is then limited to the current type.
        /// </summary>
        private IEnumerable<WorkOrderViewModel> GetAllRequestsOfCurrentType()
        {
            return _workOrders.UnionBy(_batchRequests, w => w.Id).Where(w => _workRequestType != null
                ? w.WorkOrderTypeId == _workRequestType.Id
                : true);
        }

        /// <summary>
        /// Loads each data set in turn and re-renders after each, so the page fills in
        /// progressively while the splash is up.
        /// </summary>
        private async ValueTask GetViewModels()
        {
            _isLoading = true;
            await InvokeAsync(StateHasChanged);

            var workOrders = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest());
            if (workOrders?.Result != null)
            {
                // Keeps records with a nonzero type id that are not archived (a null IsArchived
                // counts as not archived) and are not batch requests; the filter is deferred and
                // re-runs on each enumeration.
                _workOrders = workOrders.Result.Where(w =>
                {
                    if (w.WorkOrderTypeId != 0 && (w.IsArchived == null || w.IsArchived == false))
                    {
                        return w.RequestType != "BatchRequest";
                    }

                    return false;
                });
                await InvokeAsync(StateHasChanged);

                // Statuses are requested only when the work-order request returned a result, so a
                // failed work-order load also leaves the status list empty.
                var requestStatuses = await StatusService.Get<WorkRequestTypeStatusViewModel>(new ModelRequest());
                if (requestStatuses?.Succeeded == true && requestStatuses.Result != null)
                {
                    _requestStatuses = requestStatuses.Result.OrderByDirection(
                        SortDirection.Ascending,
                        s => s.StatusId);
                    await InvokeAsync(StateHasChanged);
                }
            }

            var batchRequests = await BatchRequestService.Get<BatchRequestViewModel>(new ModelRequest());
            if (batchRequests?.Result != null)
            {
                // Same archive and type-id rule as for work orders, but every record from this
                // service is kept whatever its RequestType.
                _batchRequests = batchRequests.Result.Where(w =>
                {
                    if (w.WorkOrderTypeId != 0 && (w.IsArchived == null || w.IsArchived == false))
                    {
                        return true;
                    }

                    return false;
                });
                await InvokeAsync(StateHasChanged);
            }

            var requestTypes = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());
            if (requestTypes?.Succeeded == true && requestTypes.Result != null)
            {
                // Copies the results into a list and sorts by Id, then selects "Manufacturing"; if
                // no type has that name the field becomes null, which removes the type filter.
                List<WorkRequestTypeViewModel> newList = new();
                newList.AddRange(requestTypes.Result);
                _workRequestTypes =
                    newList.OrderByDirection(SortDirection.Ascending, s => s.Id);
                _workRequestType =
                    _workRequestTypes.FirstOrDefault(t => t.Name == "Manufacturing");
            }

            // Cleared only after all requests have run, which swaps the splash for the filter and
            // grid or board.
            _isLoading = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Humanizer's Titleize turns "BatchRequest" into "Batch Request", the label used in
        /// _selectableTypes. IsBatchRequest is true only when exactly that one label is selected;
        /// HasBatchRequest is true whenever it is among the selection.
        /// </summary>
        private bool IsBatchRequest =>
            _selectedTypes.Count() == 1 &&
            _selectedTypes.Contains("BatchRequest".Titleize());

        private bool HasBatchRequest =>
            _selectedTypes.Contains("BatchRequest".Titleize());

        /// <summary>
        /// Stores the new selection and persists the whole dictionary; it does not re-render by
        /// itself.
        /// </summary>
        private async void OnSelectedTypesChanged(IEnumerable<string> selectedTypes)
        {
            _selectedTypes = selectedTypes;
            _storage["SelectedType"] = _selectedTypes;
            await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage));
        }

        /// <summary>
        /// A chosen type turns on additional data; clearing the type also forces the list view and
        /// stores Toggled as false. The type is stored by name, "" for none.
        /// </summary>
        private async void RequestType_Changed(WorkRequestTypeViewModel workRequestType)
        {
            _workRequestType = workRequestType;
            _showAdditionalData = _workRequestType != null;

            if (workRequestType == null)
            {
                _loadedType = "";
                _toggled = false;
                _storage["Toggled"] = _toggled;
            }

            _storage["WorkRequestType"] = workRequestType?.Name ?? "";
            await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage));
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Goes to the task archive or the work-request archive, adding self=true when Self is set;
        /// any other type does nothing. forceLoad false keeps navigation inside the app and replace
        /// false adds a history entry.
        /// </summary>
        void SelectionChanged(Type workOrderType)
        {
            if (workOrderType == typeof(WorkOrderTask))
            {
                if (Self)
                {
                    NavigationManager.NavigateTo("/manufacturing/workrequests/tasks/archive?self=true", false,
                        false);
                    return;
                }

                NavigationManager.NavigateTo("/manufacturing/workrequests/tasks/archive", false, false);
                return;
            }

            if (workOrderType == typeof(WorkOrder))
            {
                if (Self)
                {
                    NavigationManager.NavigateTo("/manufacturing/workrequests/archive?self=true", false,
                        false);
                    return;
                }

                NavigationManager.NavigateTo("/manufacturing/workrequests/archive", false, false);
            }
        }

        /// <summary>
        /// Used by the List and Board buttons; unlike the icon toggle's ToggledChanged, this path
        /// also saves the choice to storage.
        /// </summary>
        private async void Toggle_Changed(bool toggle)
        {
            _toggled = toggle;
            _storage["Toggled"] = _toggled;
            await StorageService.Set(_storageKey, JsonConvert.SerializeObject(_storage));
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Callback from FilterViewModel: null is treated as empty, the page re-renders and the
        /// board, if one was captured, reloads its cards.
        /// </summary>
        private void ViewableModelsChanged(IEnumerable<BatchRequestViewModel>? viewableModels)
        {
            _logger.Trace($"ViewableModelsChanged: {viewableModels.Count()}");
            _viewableBatchRequests = viewableModels ?? Enumerable.Empty<BatchRequestViewModel>();
            StateHasChanged();
            _workOrderKanban?.Refresh();
        }

        /// <summary>
        /// Same flow as the batch-request overload, for the work-order list.
        /// </summary>
        private void ViewableModelsChanged(IEnumerable<WorkOrderViewModel>? viewableModels)
        {
            _logger.Trace($"ViewableModelsChanged: {viewableModels.Count()}");
            _viewableWorkOrders = viewableModels ?? Enumerable.Empty<WorkOrderViewModel>();
            StateHasChanged();
            _workOrderKanban?.Refresh();
        }

        /// <summary>
        /// Refetches the record by id, maps it to an input, marks it archived and updates it; then
        /// loads every task and archives those whose WorkOrderId matches, one by one. Any failure
        /// throws into the catch, which logs and shows an error snackbar, while updates already
        /// made stay in place. If the task list comes back null the work request is still archived
        /// and success is shown.
        /// </summary>
        private async Task OnArchive(WorkOrderViewModel viewModel)
        {
            try
            {
                var workRequest = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int>
                {
                    Value = viewModel.Id
                });

                if (workRequest?.Result == null)
                {
                    throw new Exception("Work request not found");
                }

                var workRequestInput = Mapper.Map<WorkOrderInput>(workRequest.Result);
                workRequestInput.IsArchived = true;
                var workRequestAction =
                    await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                        new ModelRequest<WorkOrderInput>
                        {
                            Value = workRequestInput
                        });

                if (workRequestAction == null || workRequestAction.Succeeded == false)
                {
                    throw new Exception("There was an error archiving the work request");
                }

                var tasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
                if (tasks?.Result != null)
                {
                    var associatedTasks = tasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
                    foreach (var task in associatedTasks)
                    {
                        var taskInput = Mapper.Map<WorkOrderTaskInput>(task);
                        taskInput.IsArchived = true;
                        var action =
                            await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                                new ModelRequest<WorkOrderTaskInput>
                                {
                                    Value = taskInput
                                });

                        if (action == null || action.Succeeded == false)
                        {
                            throw new Exception("There was an error archiving associated tasks");
                        }
                    }
                }

                Snackbar.Add("Work request and associated tasks have been archived!", Severity.Success);

                // Drops the record locally so the list updates without a reload.
                _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error("WorkRequests: " + e.Message);
                Snackbar.Add("There was an error archiving the work request and its associated tasks.", Severity.Error);
            }
        }

        /// <summary>
        /// Deletion runs in the opposite order to archiving: associated tasks first, then the work
        /// request, each marked IsDeleted through an update. A null task list aborts before
        /// anything changes, and a failure part way leaves earlier tasks already marked.
        /// </summary>
        private async Task OnDelete(WorkOrderViewModel viewModel)
        {
            try
            {
                var tasks = await WorkOrderTaskService.Get<WorkOrderTaskViewModel>(new ModelRequest());
                if (tasks?.Result == null)
                {
                    throw new Exception("Tasks not found");
                }

                var associatedTasks = tasks.Result.Where(t => t.WorkOrderId == viewModel.Id);
                foreach (var task in associatedTasks)
                {
                    var taskInput = Mapper.Map<WorkOrderTaskInput>(task);
                    taskInput.IsDeleted = true;
                    var action =
                        await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                            new ModelRequest<WorkOrderTaskInput>()
                            {
                                Value = taskInput
                            });

                    if (action == null || action.Succeeded == false)
                    {
                        throw new Exception("There was an error deleting associated tasks");
                    }
                }

                var workRequest = await WorkOrderService.Get<WorkOrderViewModel>(new ModelRequest<int>
                {
                    Value = viewModel.Id
                });

                if (workRequest?.Result == null)
                {
                    throw new Exception("Work request not found");
                }

                var workRequestInput = Mapper.Map<WorkOrderInput>(workRequest.Result);
                workRequestInput.IsDeleted = true;
                var workRequestAction =
                    await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                        new ModelRequest<WorkOrderInput>
                        {
                            Value = workRequestInput
                        });

                if (workRequestAction == null || workRequestAction.Succeeded == false)
                {
                    throw new Exception("There was an error deleting the work request");
                }


                Snackbar.Add("Work request and associated tasks have been deleted!", Severity.Success);

                // Drops the record locally so the list updates without a reload.
                _workOrders = _workOrders.Where(w => w.Id != viewModel.Id);
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error("WorkRequests: " + e.Message);
                Snackbar.Add("There was an error deleting the work request and its associated tasks.", Severity.Error);
            }
        }

        /// <summary>
        /// Returns true to disable the row menu. Type id 0 or an unknown type disables it. Status
        /// 10 always enables it. Status 10 or any status of 5000 and up counts as
        /// hasCompletedOrError and enables it when the type needs no modifier permission; otherwise
        /// the user also needs RequestModifier and a DataKey containing the type's Department.
        /// Status 20, for example, reaches the final return and stays disabled.
        /// </summary>
        private bool DisableMenu(WorkOrderViewModel viewModel)
        {
            if (viewModel.WorkOrderTypeId == 0)
            {
                return true;
            }


            WorkRequestTypeViewModel? type =
                _workRequestTypes.FirstOrDefault(wrt => wrt.Id == viewModel.WorkOrderTypeId);

            if (type == null)
            {
                return true;
            }


            bool hasCompletedOrError = viewModel.StatusId == 10 ||
                                       viewModel.StatusId >= 5000;

            bool hasReviewerRole =
                SessionState.HasPermissions(Roles.RequestModifier) &&
                SessionState.CurrentUser?.DataKey?.Contains(type.Department) == true;

            if (viewModel.StatusId == 10)
            {
                return false;
            }

            if (type.NeedsRequestModifierPermission && hasReviewerRole && hasCompletedOrError)
            {
                return false;
            }

            if (!type.NeedsRequestModifierPermission && hasCompletedOrError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides a board card only when its status is 5000 or higher and CompletedOn lies seven or
        /// more days back. A null CompletedOn counts as now, so the card stays; a status of 5000
        /// completed eight days ago is hidden, while status 4999 is never hidden.
        /// </summary>
        private bool ShouldShowKanban(WorkOrderViewModel viewModel, int statusId)
        {
            DateTime now = DateTime.UtcNow;
            DateTime completedOn = viewModel.CompletedOn ?? now;
            if (statusId >= 5000)
            {
                if ((now - completedOn).TotalDays >= 7)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called by the board when a card moves to a status column: maps the card to an input with
        /// the new StatusId, and a status of 5000 or higher stamps CompletedOn with the current UTC
        /// time, which starts the seven-day window in ShouldShowKanban.
        /// </summary>
        public BatchRequestInput SetupInputKanban(BatchRequestViewModel viewModel, int statusId)
        {
            var input = Mapper.Map<BatchRequestInput>(viewModel);
            input.StatusId = statusId;
            if (statusId >= 5000)
            {
                input.CompletedOn = DateTime.UtcNow;
            }

            return input;
        }

        /// <summary>
        /// Batch request rows open their batch request page by Id.
        /// </summary>
        void OnRowClick(BatchRequestViewModel request) =>
            NavigationManager.NavigateTo(Routes.BatchRequest(request.Id));

        /// <summary>
        /// Only RequestType "WorkOrder" opens the manufacturing work-request page; any other value
        /// opens the batch request page.
        /// </summary>
        void OnRowClick(WorkOrderViewModel request)
        {
            if (request.RequestType == "WorkOrder")
            {
                NavigationManager.NavigateTo(Routes.ManufacturingWorkRequest(request.Id));
                return;
            }

            NavigationManager.NavigateTo(Routes.BatchRequest(request.Id));
        }

        /// <summary>
        /// Label for a multi-select, e.g. two selected labels give "2 selected".
        /// </summary>
        private string MultiSelectText(IEnumerable<string> selectedTypes) => $"{selectedTypes.Count()} selected";

        /// <summary>
        /// Sequence numbers are fixed literals because Blazor's render diff matches frames by them;
        /// new frames need their own literal numbers, never computed ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\n    .toggle {\n        width: 100%;\n        height: 100%;\n    }\n</style>\n\n");
            builder.OpenComponent<PermissionsView>(1);
            builder.AddAttribute(2, "Permissions", new List<Permissions> { Permissions.Manufacturing });
            builder.AddAttribute(3, "DisplayUnauthorizedMessage", true);
            builder.AddAttribute(4, "Authorized", (RenderFragment)(authorized =>
            {
                // While loading only the splash renders; the return skips the filter and the grid
                // or board.
                if (_isLoading)
                {
                    authorized.OpenComponent<Splash>(5);
                    authorized.CloseComponent();
                    return;
                }

                // The filter gets every batch request of the current type plus the current visible
                // set, and writes its result back through ViewableModelsChanged.
                authorized.OpenComponent<FilterViewModel<BatchRequestViewModel>>(6);
                authorized.AddAttribute(7, "Models", GetAllBatchRequestsOfCurrentType());
                authorized.AddAttribute(8, "ViewableModels", _viewableBatchRequests);
                authorized.AddAttribute(9, "ViewableModelsChanged",
                    EventCallback.Factory.Create<IEnumerable<BatchRequestViewModel>>(this,
                        new Action<IEnumerable<BatchRequestViewModel>>(ViewableModelsChanged)));
                authorized.AddAttribute(10, "ChildContent", (RenderFragment)(filterContent =>
                {
                    filterContent.OpenComponent<MudPaper>(11);
                    filterContent.AddAttribute(12, "Elevation", 0);
                    filterContent.AddAttribute(13, "ChildContent", (RenderFragment)(paperContent =>
                    {
                        paperContent.OpenComponent<MudStack>(14);
                        paperContent.AddAttribute(15, "Row", true);
                        paperContent.AddAttribute(16, "Justify", (Justify?)Justify.SpaceEvenly);
                        paperContent.AddAttribute(17, "AlignItems", (AlignItems?)AlignItems.Stretch);
                        paperContent.AddAttribute(18, "Spacing", 0);
                        paperContent.AddAttribute(19, "ChildContent", (RenderFragment)(stackContent =>
                        {
                            // The filled "Jobs" button marks the current page and has no click
                            // handler; the other two navigate through SelectionChanged.
                            stackContent.OpenComponent<MudButton>(20);
                            stackContent.AddAttribute(21, "FullWidth", true);
                            stackContent.AddAttribute(22, "Size", Size.Large);
                            stackContent.AddAttribute(23, "Class", "toggle");
                            stackContent.AddAttribute(24, "Variant", Variant.Filled);
                            stackContent.AddAttribute(25, "Color", Color.Primary);
                            stackContent.AddAttribute(26, "ChildContent",
                                (RenderFragment)(text => text.AddContent(27, "Jobs")));
                            stackContent.CloseComponent();

                            stackContent.OpenComponent<MudButton>(28);
                            stackContent.AddAttribute(29, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this,
                                    () => SelectionChanged(typeof(WorkOrder))));
                            stackContent.AddAttribute(30, "FullWidth", true);
                            stackContent.AddAttribute(31, "Size", Size.Large);
                            stackContent.AddAttribute(32, "Class", "toggle");
                            stackContent.AddAttribute(33, "Variant", Variant.Text);
                            stackContent.AddAttribute(34, "Color", Color.Primary);
                            stackContent.AddAttribute(35, "ChildContent",
                                (RenderFragment)(text => text.AddContent(36, "Requests")));
                            stackContent.CloseComponent();

                            stackContent.OpenComponent<MudButton>(37);
                            stackContent.AddAttribute(38, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this,
                                    () => SelectionChanged(typeof(WorkOrderTask))));
                            stackContent.AddAttribute(39, "FullWidth", true);
                            stackContent.AddAttribute(40, "Size", Size.Large);
                            stackContent.AddAttribute(41, "Class", "toggle");
                            stackContent.AddAttribute(42, "Variant", Variant.Text);
                            stackContent.AddAttribute(43, "Color", Color.Primary);
                            stackContent.AddAttribute(44, "ChildContent",
                                (RenderFragment)(text => text.AddContent(45, "Tasks")));
                            stackContent.CloseComponent();
                        }));
                        paperContent.CloseComponent();
                    }));
                    filterContent.CloseComponent();

                    filterContent.OpenComponent<MudPaper>(46);
                    filterContent.AddAttribute(47, "Elevation", 0);
                    filterContent.AddAttribute(48, "Class", "d-flex justify-space-evenly align-stretch");
                    filterContent.AddAttribute(49, "ChildContent", (RenderFragment)(paperContent =>
                    {
                        paperContent.OpenComponent<MudButton>(50);
                        paperContent.AddAttribute(51, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle_Changed(false)));
                        paperContent.AddAttribute(52, "FullWidth", true);
                        paperContent.AddAttribute(53, "Size", Size.Large);
                        paperContent.AddAttribute(54, "Class", "toggle");
                        // List and Board swap the Filled variant according to _toggled, so the
                        // active view is highlighted.
                        paperContent.AddAttribute(55, "Variant", !_toggled ? Variant.Filled : Variant.Text);
                        paperContent.AddAttribute(56, "Color", Color.Primary);
                        paperContent.AddAttribute(57, "ChildContent",
                            (RenderFragment)(text => text.AddContent(58, "List")));
                        paperContent.CloseComponent();

                        paperContent.OpenComponent<MudToggleIconButton>(59);
                        paperContent.AddAttribute(60, "Icon",
                            "<rect fill=\"none\" height=\"24\" transform=\"matrix(-1 -1.224647e-16 1.224647e-16 -1 24 24)\" width=\"24\"/><path d=\"M15.5,15.38V8.62L18.88,12L15.5,15.38 M14,19l7-7l-7-7V19L14,19z M10,19V5l-7,7L10,19z\"/>");
                        paperContent.AddAttribute(61, "Color", Color.Primary);
                        paperContent.AddAttribute(62, "Class", "rounded-0");
                        paperContent.AddAttribute(63, "ToggledIcon",
                            "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.5,8.62v6.76L5.12,12L8.5,8.62 M10,5l-7,7l7,7V5L10,5z M14,5v14l7-7L14,5z\"/>");
                        paperContent.AddAttribute(64, "ToggledColor", Color.Primary);
                        paperContent.AddAttribute(65, "Size", Size.Small);
                        paperContent.AddAttribute(66, "ToggledSize", Size.Small);
                        // The icon toggle is disabled when no request type is set; its
                        // ToggledChanged only sets the field and is not saved to storage.
                        paperContent.AddAttribute(67, "Disabled", _workRequestType == null);
                        paperContent.AddAttribute(68, "Toggled", _toggled);
                        paperContent.AddAttribute(69, "ToggledChanged",
                            EventCallback.Factory.Create<bool>(this, value => { _toggled = value; }));
                        paperContent.CloseComponent();

                        paperContent.OpenComponent<MudButton>(70);
                        paperContent.AddAttribute(71, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle_Changed(true)));
                        paperContent.AddAttribute(72, "FullWidth", true);
                        paperContent.AddAttribute(73, "Size", Size.Large);
                        paperContent.AddAttribute(74, "Class", "toggle");
                        paperContent.AddAttribute(75, "Variant", _toggled ? Variant.Filled : Variant.Text);
                        paperContent.AddAttribute(76, "Color", Color.Primary);
                        paperContent.AddAttribute(77, "ChildContent",
                            (RenderFragment)(text => text.AddContent(78, "Board")));
                        paperContent.CloseComponent();
                    }));
                    filterContent.CloseComponent();
                }));
                authorized.CloseComponent();

                // The board branch returns early, so the grid below is only built in list mode.
                if (_toggled)
                {
                    authorized.OpenComponent<Kanban<Data.Models.BatchRequest, BatchRequestViewModel, BatchRequestInput, WorkRequestTypeStatusViewModel>>(79);
                    authorized.AddAttribute(80, "IsLoading", _isLoading);
                    authorized.AddAttribute(81, "Models", GetViewableBatchModels(true));
                    authorized.AddAttribute(82, "NavigationUrl", "/manufacturing/jobs/archive");
                    authorized.AddAttribute(83, "Statuses", GetRequestStatuses());
                    authorized.AddAttribute(84, "ShouldShow", new Func<BatchRequestViewModel, int, bool>(ShouldShowKanban));
                    authorized.AddAttribute(85, "SetupInput",
                        new Func<BatchRequestViewModel, int, BatchRequestInput>(SetupInputKanban));
                    // Keeps a reference to the board so ViewableModelsChanged can call Refresh on
                    // it.
                    authorized.AddComponentReferenceCapture(86, kanban =>
                        _workOrderKanban = (Kanban<Data.Models.BatchRequest, BatchRequestViewModel, BatchRequestInput, WorkRequestTypeStatusViewModel>)kanban);
                    authorized.CloseComponent();
                    return;
                }

                // The grid gets the narrowed batch models together with the row-click,
                // status-name, archive, delete and menu-disable delegates defined above.
                authorized.OpenComponent<DataGrid<BatchRequestViewModel>>(87);
                authorized.AddAttribute(88, "Models", GetViewableBatchModels(false));
                authorized.AddAttribute(89, "RowClicked",
                    EventCallback.Factory.Create<BatchRequestViewModel>(this,
                        new Action<BatchRequestViewModel>(OnRowClick)));
                authorized.AddAttribute(90, "NavigationUrl", "/manufacturing/jobs/archive");
                authorized.AddAttribute(91, "GetStatusName", new Func<BatchRequestViewModel, string>(GetStatusName));
                authorized.AddAttribute(92, "IsLoading", _isLoading);
                authorized.AddAttribute(93, "OnArchive", new Func<BatchRequestViewModel, Task>(OnArchive));
                authorized.AddAttribute(94, "OnDelete", new Func<BatchRequestViewModel, Task>(OnDelete));
                authorized.AddAttribute(95, "DisableMenu", new Func<BatchRequestViewModel, bool>(DisableMenu));
                authorized.AddAttribute(96, "ShowAdditionalData", _showAdditionalData);
                // Writes the grid's additional-data toggle back into the field without saving it
                // to storage.
                authorized.AddAttribute(97, "ShowAdditionalDataChanged",
                    EventCallback.Factory.Create<bool>(this, value => { _showAdditionalData = value; }));
                authorized.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
