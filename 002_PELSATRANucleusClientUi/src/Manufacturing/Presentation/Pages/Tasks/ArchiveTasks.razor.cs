/*
 * Shows work order tasks under the manufacturing archive route, either as a data grid or as a
 * status Kanban board, once the PermissionsView grants the Manufacturing permission. On
 * initialization it builds the board's status columns from WorkOrderStatus constants, restores the
 * List/Board choice from browser storage, and loads tasks, work request types and work task types.
 * Tasks flow from _tasks through GetAllTasksOfCurrentType into the FilterViewModel, which reports
 * its filtered subset back through ViewableModelsChanged. GetViewableModels then narrows that
 * subset again for the grid or board. Archive and delete update the server first and then drop the
 * task from the local list.
 */
using System.Reflection;

using AutoMapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

using Newtonsoft.Json;

using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages
{
    [Route("/manufacturing/workrequests/tasks/archive")]
    [Authorize]
    public class ManTasks : ComponentBase, IDisposable
    {
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by the component reference capture while the board is rendered; it stays null while
        /// the list view is shown, so callers use a null-conditional call.
        /// </summary>
        private Kanban<WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus> _kanban = null!;
        /// <summary>
        /// Board columns built by reflection in OnInitialized and sorted by Id.
        /// </summary>
        private IEnumerable<WorkOrderStatus> _defaultStatuses = Enumerable.Empty<WorkOrderStatus>();
        private bool _isLoading = true;

        private Timer _timer = null!;

        private bool _toggled;
        /// <summary>
        /// Settings persisted as one JSON object under StorageKey. Both "Toggled" and "TaskType"
        /// are written into this same dictionary, so each write stores both together.
        /// </summary>
        private Dictionary<string, object> _storage = new();
        /// <summary>
        /// Tasks from the last load whose IsArchived is null or false. Archive and delete remove
        /// entries from this list locally.
        /// </summary>
        private IEnumerable<WorkOrderTaskViewModel> _tasks = Enumerable.Empty<WorkOrderTaskViewModel>();
        /// <summary>
        /// Subset reported by the FilterViewModel; GetViewableModels filters it further before it
        /// reaches the grid or board.
        /// </summary>
        private IEnumerable<WorkOrderTaskViewModel> _viewableTasks = Enumerable.Empty<WorkOrderTaskViewModel>();
        private string _loadedType = "";
        /// <summary>
        /// When null, the task-type conditions in both filter methods pass every task, and the grid
        /// gets ShowAdditionalData false.
        /// </summary>
        private WorkTaskTypeViewModel _workTaskType = null!;
        private IEnumerable<WorkTaskTypeViewModel> _workTaskTypes = Enumerable.Empty<WorkTaskTypeViewModel>();
        private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();

        [Parameter]
        [SupplyParameterFromQuery]
        public string LB { get; set; } = null!;

        [Inject] public IModelService<WorkOrderTask> ModelService { get; set; } = null!;

        [Inject] public NavigationManager NavigationManager { get; set; } = null!;

        [Inject] private IMapper Mapper { get; set; } = null!;

        [Inject] private ISnackbar Snackbar { get; set; } = null!;

        [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; } = null!;

        /// <summary>
        /// Bound from the query string, so "?self=true" limits both filter methods to tasks
        /// assigned to the current user.
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery]
        public bool Self { get; set; }

        [CascadingParameter] public SessionState SessionState { get; set; } = null!;

        /// <summary>
        /// The key is the URL relative to the base, query included. So the same page with and
        /// without "?self=true" keeps separate stored settings.
        /// </summary>
        private string StorageKey => NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";
        [Inject] private IBrowserStorageService StorageService { get; set; } = null!;

        [Inject] private IModelService<WorkTaskType> TaskTypeService { get; set; } = null!;

        /// <summary>
        /// Releases the timer field if it was ever set and clears the reference, so a second
        /// Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null!;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Picks const fields only: IsLiteral is true and IsInitOnly false for compile-time
            // constants, which excludes static readonly fields. Only names containing "Id" are
            // kept, and FlattenHierarchy also picks up public constants declared on base classes.
            var fields = typeof(WorkOrderStatus)
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.Name.Contains("Id"));

            var statuses = new List<WorkOrderStatus>();
            foreach (var fieldInfo in fields)
            {
                // The column name is the field name with every "Id" removed, for example a
                // constant named CompletedId gives a column called "Completed". The value goes
                // through Convert.ToInt32 because GetValue returns it boxed as object.
                statuses.Add(new WorkOrderStatus
                {
                    Id = Convert.ToInt32(fieldInfo.GetValue(null)),
                    Name = fieldInfo.Name.Replace("Id", "")
                });
            }

            _defaultStatuses = statuses.OrderBy(s => s.Id);
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            // Reads the raw stored string first only to see whether anything is stored, then reads
            // it again as a typed dictionary. A null typed result falls back to an empty
            // dictionary.
            var storageJson = await StorageService.Get(StorageKey);
            _logger.Debug($"StorageJson: {storageJson}");

            if (!string.IsNullOrEmpty(storageJson))
            {
                var storage = await StorageService.Get<Dictionary<string, object>>(StorageKey);
                _storage = storage ?? new Dictionary<string, object>();

                if (_storage.TryGetValue("Toggled", out var toggled))
                {
                    // Stored values come back as object, so Convert.ToBoolean turns whatever the
                    // storage layer produced into a bool. A missing "Toggled" key leaves the list
                    // view as the default.
                    _toggled = Convert.ToBoolean(toggled);
                }

                // Renders once with the restored view choice before the longer data load starts.
                await InvokeAsync(StateHasChanged);
            }

            // Runs after the storage read so that the restored List/Board choice already applies
            // when loading ends and the first content renders.
            await GetViewModels();
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        private string GetStatusName(WorkOrderTaskViewModel viewModel)
        {
            return BaseStatus<WorkOrderStatus>.StatusIdToName(viewModel.StatusId);
        }

        private IEnumerable<WorkOrderTaskViewModel> GetViewableModels()
        {
            _logger.Debug($"Getting viewable tasks for type {_workTaskType?.Name}");
            _logger.Debug($"Self: {Self}");
            // Each task must pass two checks. With Self false, the assignee check passes every
            // task; otherwise the current user's id must appear in AssigneesIds. With no task type
            // selected, the type check also passes every task.
            return _viewableTasks
                .Where(t => (Self == false || t.AssigneesIds.Any(assigneeId => assigneeId == SessionState.CurrentUser?.Id))
                            && (_workTaskType == null || t.WorkTaskTypeId == _workTaskType.Id));
        }

        private async ValueTask GetViewModels()
        {
            // Setting the flag and rendering before the awaits makes BuildRenderTree show the
            // Splash component while requests run.
            _isLoading = true;
            await InvokeAsync(StateHasChanged);

            var modelResponse =
                await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest());
            // If the task request gives no result, _tasks stays as it was and neither type list is
            // loaded. The loading flag is still cleared below, so an empty grid appears.
            if (modelResponse?.Result is not null)
            {
                // Keeps tasks whose IsArchived is null or false. Where is deferred, so later
                // filters over _tasks re-run this predicate on each enumeration.
                _tasks = modelResponse.Result
                    .Where(t => t.IsArchived == null || t.IsArchived == false);

                //Get type
                var workRequestTypesResponse =
                    await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());

                if (workRequestTypesResponse is { Succeeded: true } && workRequestTypesResponse.Result != null)
                {
                    var workRequestTypes = new List<WorkRequestTypeViewModel>();
                    workRequestTypes.AddRange(workRequestTypesResponse.Result);
                    // Copied into a list and sorted ascending by Id. DisableMenu looks up each
                    // task's request type in this list, and a failed request leaves it empty.
                    _workRequestTypes = workRequestTypes.OrderByDirection(SortDirection.Ascending, s => s.Id);
                }

                var taskTypesResponse = await TaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest());
                if (taskTypesResponse is { Succeeded: true } && taskTypesResponse.Result != null)
                {
                    var taskTypes = new List<WorkTaskTypeViewModel>();
                    taskTypes.AddRange(taskTypesResponse.Result);
                    _workTaskTypes = taskTypes.OrderByDirection(SortDirection.Ascending, s => s.Id);
                    // Selects the task type named exactly "Manufacturing" as the default filter.
                    // If no type has that name, FirstOrDefault returns null and no type filter
                    // applies.
                    _workTaskType = _workTaskTypes.FirstOrDefault(rt => rt.Name == "Manufacturing")!;
                }
            }

            // Cleared on every path through this method that returns normally, whether or not the
            // loads succeeded.
            _isLoading = false;

            await InvokeAsync(StateHasChanged);
        }

        private void OnRowClick(WorkOrderTaskViewModel taskViewModel)
        {
            // Opens the detail page for the clicked grid row, using the route built by Routes.Task
            // from the task's Id.
            NavigationManager.NavigateTo(Routes.Task(taskViewModel.Id));
        }

        /// <summary>
        /// Moves from the Tasks tab to the Requests or Jobs archive and carries the Self filter
        /// over as "?self=true". Any other type leaves the page where it is.
        /// </summary>
        private void SelectionChanged(Type workOrderType)
        {
            if (workOrderType == typeof(WorkOrder))
            {
                if (Self)
                {
                    NavigationManager.NavigateTo("/manufacturing/workrequests/archive?self=true");
                }
                else
                {
                    NavigationManager.NavigateTo("/manufacturing/workrequests/archive");
                }
            }

            if (workOrderType == typeof(BatchRequest))
            {
                if (Self)
                {
                    NavigationManager.NavigateTo("/manufacturing/jobs/archive?self=true");
                }
                else
                {
                    NavigationManager.NavigateTo("/manufacturing/jobs/archive");
                }
            }
        }

        /// <summary>
        /// Driven by the List (false) and Board (true) buttons. It stores the choice under
        /// "Toggled" in the shared settings dictionary, the key OnInitializedAsync reads back.
        /// </summary>
        private async void ToggleChange(bool toggleTo)
        {
            _toggled = toggleTo;

            _storage["Toggled"] = _toggled;

            await StorageService.Set(StorageKey, JsonConvert.SerializeObject(_storage));

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Sets the active task type and saves its name, or "" for null, under "TaskType" in the
        /// same stored dictionary as "Toggled".
        /// </summary>
        private async void Type_Changed(WorkTaskTypeViewModel workTaskType)
        {
            _workTaskType = workTaskType;

            _storage["TaskType"] = workTaskType?.Name ?? "";

            await StorageService.Set(StorageKey, JsonConvert.SerializeObject(_storage));

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Callback from the FilterViewModel. It stores the filtered subset, re-renders the page
        /// and asks the board, if it is shown, to refresh with the new models.
        /// </summary>
        private void ViewableModelsChanged(IEnumerable<WorkOrderTaskViewModel> viewableTasks)
        {
            _logger.Debug($"ViewableModelsChanged: {viewableTasks.Count()}");
            _viewableTasks = viewableTasks;

            StateHasChanged();

            _kanban?.Refresh();
        }

        private IEnumerable<WorkOrderTaskViewModel> GetAllTasksOfCurrentType()
        {
            // Same two checks as GetViewableModels, but applied to all loaded tasks. The
            // FilterViewModel therefore only ever receives tasks that match Self and the selected
            // type.
            return _tasks.Where(t => (Self == false || t.AssigneesIds.Any(assigneeId => assigneeId == SessionState.CurrentUser?.Id))
                                     && (_workTaskType == null || t.WorkTaskTypeId == _workTaskType.Id));
        }
        /// <summary>
        /// Fetches the task fresh by Id, maps it to an input with IsArchived set, and sends an
        /// update. A null fetch response or an unsuccessful update throws, so every failure ends in
        /// the catch block with a log entry and an error snackbar.
        /// </summary>
        private async Task OnArchive(WorkOrderTaskViewModel viewModel)
        {
            try
            {
                var modelResponse =
                    await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest<int> { Value = viewModel.Id });
                if (modelResponse == null) throw new Exception("Task not found");

                var input = Mapper.Map<WorkOrderTaskInput>(modelResponse.Result);
                input.IsArchived = true;

                var updateResponse =
                    await ModelService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput>
                        { Value = input });
                if (updateResponse == null || !updateResponse.Succeeded)
                    throw new Exception("There was an error archiving the Task");

                Snackbar.Add("Task has been archived!", Severity.Success);

                // Removes the archived task only after the server update has succeeded. Each
                // removal wraps _tasks in another deferred Where.
                _tasks = _tasks.Where(w => w.Id != viewModel.Id);

                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error($"WorkTasks: {e.Message}");
                Snackbar.Add("There was an error archiving the Task", Severity.Error);
            }
        }

        /// <summary>
        /// Follows the same fetch, map, update and local-removal steps as OnArchive, but sets
        /// IsDeleted instead of IsArchived.
        /// </summary>
        private async Task OnDelete(WorkOrderTaskViewModel viewModel)
        {
            try
            {
                var modelResponse =
                    await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest<int> { Value = viewModel.Id });
                if (modelResponse == null) throw new Exception("Task not found");

                var input = Mapper.Map<WorkOrderTaskInput>(modelResponse.Result);
                input.IsDeleted = true;

                var updateResponse =
                    await ModelService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput>
                        { Value = input });
                if (updateResponse == null || !updateResponse.Succeeded)
                    throw new Exception("There was an error deleting the Task");

                Snackbar.Add("Task has been deleted!", Severity.Success);

                _tasks = _tasks.Where(w => w.Id != viewModel.Id);

                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error($"WorkTasks: {e.Message}");
                Snackbar.Add("There was an error deleting the Task", Severity.Error);
            }
        }

        /// <summary>
        /// Returns false, which enables the row menu, only when four things hold. The task has a
        /// nonzero WorkOrderWorkOrderTypeId. That id matches a loaded request type. The task is not
        /// completed. Either the type needs no TaskModifier permission, or the user has that role
        /// and a DataKey containing the type's Department. Every other case returns true.
        /// </summary>
        private bool DisableMenu(WorkOrderTaskViewModel viewModel)
        {
            if (viewModel.WorkOrderWorkOrderTypeId != 0)
            {
                var workRequestType = _workRequestTypes
                    .FirstOrDefault(wrt => wrt.Id == viewModel.WorkOrderWorkOrderTypeId);
                if (workRequestType == null)
                {
                    return true;
                }

                // Counts as completed when the status is CompletedId or any id of 5000 or more.
                // For example, 5000 and 5123 are both completed, while 4999 is not unless it
                // equals CompletedId.
                var isCompleted = viewModel.StatusId == WorkOrderStatus.CompletedId || viewModel.StatusId >= 5000;
                // For example, a user who has the TaskModifier role but whose DataKey lacks the
                // request type's Department gets false here. For a type that needs the permission,
                // the menu then stays disabled.
                var taskModifier = SessionState.HasPermissions(Roles.TaskModifier) &&
                                   SessionState.CurrentUser?.DataKey?.Contains(workRequestType.Department) == true;

                if (workRequestType.NeedsTaskModifierPermission && taskModifier && isCompleted == false)
                {
                    return false;
                }

                if (!workRequestType.NeedsTaskModifierPermission && isCompleted == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hides a board card only when the target status id is 5000 or more and the task was
        /// completed at least 7 days ago. For example, a card completed 8 days ago is hidden in a
        /// 5000 column. A null CompletedOn counts as now, so it gives 0 days and the card is shown.
        /// </summary>
        private bool ShouldShowKanban(WorkOrderTaskViewModel viewModel, int statusId)
        {
            var now = DateTime.UtcNow;
            var completedOn = viewModel.CompletedOn ?? now;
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
        /// Used by the board to build the update input when a card moves to statusId. The statusId
        /// always overwrites the mapped status, and a move to 5000 or above also stamps CompletedOn
        /// with the current UTC time.
        /// </summary>
        public WorkOrderTaskInput SetupInputKanban(WorkOrderTaskViewModel viewModel, int statusId)
        {
            var model = Mapper.Map<WorkOrderTaskInput>(viewModel);
            model.StatusId = statusId;

            if (statusId >= 5000)
            {
                model.CompletedOn = DateTime.UtcNow;
            }

            return model;
        }

        /// <summary>
        /// Hand-written render tree. The sequence numbers are fixed constants per builder call so
        /// the renderer can match elements between renders; changing or reusing them can break that
        /// diffing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\n    .toggle {\n        width: 100%;\n        height: 100%;\n    }\n</style>\n\n");
            builder.OpenComponent<PermissionsView>(1);
            builder.AddAttribute(2, "Permissions", new List<Permissions> { Permissions.Manufacturing });
            builder.AddAttribute(3, "DisplayUnauthorizedMessage", true);
            // Content shown only to users with the Manufacturing permission; others see the
            // unauthorized message enabled on the line above.
            builder.AddAttribute(4, "Authorized", (RenderFragment)(authorized =>
            {
                if (_isLoading)
                {
                    authorized.OpenComponent<Splash>(5);
                    authorized.CloseComponent();
                    return;
                }

                // The filter receives the type- and Self-filtered tasks and reports its own subset
                // back through ViewableModelsChanged, which feeds the grid or board below.
                authorized.OpenComponent<FilterViewModel<WorkOrderTaskViewModel>>(6);
                authorized.AddAttribute(7, "Models", GetAllTasksOfCurrentType());
                authorized.AddAttribute(8, "ViewableModels", _viewableTasks);
                authorized.AddAttribute(9, "ViewableModelsChanged",
                    EventCallback.Factory.Create<IEnumerable<WorkOrderTaskViewModel>>(this, ViewableModelsChanged));
                authorized.AddAttribute(10, "ChildContent", (RenderFragment)(filter =>
                {
                    filter.OpenComponent<MudPaper>(11);
                    filter.AddAttribute(12, "Elevation", 0);
                    filter.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<MudStack>(14);
                        paper.AddAttribute(15, "Row", true);
                        paper.AddAttribute(16, "Justify", (Justify?)Justify.SpaceEvenly);
                        paper.AddAttribute(17, "AlignItems", (AlignItems?)AlignItems.Stretch);
                        paper.AddAttribute(18, "Spacing", 0);
                        paper.AddAttribute(19, "ChildContent", (RenderFragment)(stack =>
                        {
                            stack.OpenComponent<MudButton>(20);
                            stack.AddAttribute(21, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectionChanged(typeof(BatchRequest))));
                            stack.AddAttribute(22, "FullWidth", true);
                            stack.AddAttribute(23, "Size", Size.Large);
                            stack.AddAttribute(24, "Class", "toggle");
                            stack.AddAttribute(25, "Variant", Variant.Text);
                            stack.AddAttribute(26, "Color", Color.Primary);
                            stack.AddAttribute(27, "ChildContent", (RenderFragment)(content => content.AddContent(28, "Jobs")));
                            stack.CloseComponent();

                            stack.OpenComponent<MudButton>(30);
                            stack.AddAttribute(31, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectionChanged(typeof(WorkOrder))));
                            stack.AddAttribute(32, "FullWidth", true);
                            stack.AddAttribute(33, "Size", Size.Large);
                            stack.AddAttribute(34, "Class", "toggle");
                            stack.AddAttribute(35, "Variant", Variant.Text);
                            stack.AddAttribute(36, "Color", Color.Primary);
                            stack.AddAttribute(37, "ChildContent", (RenderFragment)(content => content.AddContent(38, "Requests")));
                            stack.CloseComponent();

                            // The Tasks button has no click handler and uses the Filled variant to
                            // mark the tab this page shows.
                            stack.OpenComponent<MudButton>(40);
                            stack.AddAttribute(41, "FullWidth", true);
                            stack.AddAttribute(42, "Size", Size.Large);
                            stack.AddAttribute(43, "Class", "toggle");
                            stack.AddAttribute(44, "Variant", Variant.Filled);
                            stack.AddAttribute(45, "Color", Color.Primary);
                            stack.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, "Tasks")));
                            stack.CloseComponent();
                        }));
                        paper.CloseComponent();
                    }));
                    filter.CloseComponent();

                    filter.OpenComponent<MudPaper>(49);
                    filter.AddAttribute(50, "Elevation", 0);
                    filter.AddAttribute(51, "Class", "d-flex justify-space-evenly align-stretch");
                    filter.AddAttribute(52, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<MudButton>(53);
                        paper.AddAttribute(54, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChange(false)));
                        paper.AddAttribute(55, "FullWidth", true);
                        paper.AddAttribute(56, "Size", Size.Large);
                        paper.AddAttribute(57, "Class", "toggle");
                        // List and Board show opposite variants, so exactly one of them appears
                        // filled for the current _toggled value.
                        paper.AddAttribute(58, "Variant", !_toggled ? Variant.Filled : Variant.Text);
                        paper.AddAttribute(59, "Color", Color.Primary);
                        paper.AddAttribute(60, "ChildContent", (RenderFragment)(content => content.AddContent(61, "List")));
                        paper.CloseComponent();

                        paper.OpenComponent<MudToggleIconButton>(63);
                        paper.AddAttribute(64, "Icon", "<rect fill=\"none\" height=\"24\" transform=\"matrix(-1 -1.224647e-16 1.224647e-16 -1 24 24)\" width=\"24\"/><path d=\"M15.5,15.38V8.62L18.88,12L15.5,15.38 M14,19l7-7l-7-7V19L14,19z M10,19V5l-7,7L10,19z\"/>");
                        paper.AddAttribute(65, "Color", Color.Primary);
                        paper.AddAttribute(66, "Class", "rounded-0");
                        paper.AddAttribute(67, "ToggledIcon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.5,8.62v6.76L5.12,12L8.5,8.62 M10,5l-7,7l7,7V5L10,5z M14,5v14l7-7L14,5z\"/>");
                        paper.AddAttribute(68, "ToggledColor", Color.Primary);
                        paper.AddAttribute(69, "Size", Size.Small);
                        paper.AddAttribute(70, "ToggledSize", Size.Small);
                        paper.AddAttribute(71, "Toggled", _toggled);
                        // This toggle sets _toggled directly, while the List and Board buttons go
                        // through ToggleChange, which also writes the choice to storage.
                        paper.AddAttribute(72, "ToggledChanged",
                            EventCallback.Factory.Create<bool>(this, value => _toggled = value));
                        paper.CloseComponent();

                        paper.OpenComponent<MudButton>(74);
                        paper.AddAttribute(75, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChange(true)));
                        paper.AddAttribute(76, "FullWidth", true);
                        paper.AddAttribute(77, "Size", Size.Large);
                        paper.AddAttribute(78, "Class", "toggle");
                        paper.AddAttribute(79, "Variant", _toggled ? Variant.Filled : Variant.Text);
                        paper.AddAttribute(80, "Color", Color.Primary);
                        paper.AddAttribute(81, "ChildContent", (RenderFragment)(content => content.AddContent(82, "Board")));
                        paper.CloseComponent();
                    }));
                    filter.CloseComponent();
                }));
                authorized.CloseComponent();

                // The board and the grid are exclusive: the return after the board skips the grid.
                if (_toggled)
                {
                    authorized.OpenComponent<Kanban<WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus>>(83);
                    authorized.AddAttribute(84, "IsLoading", _isLoading);
                    authorized.AddAttribute(85, "Models", GetViewableModels());
                    authorized.AddAttribute(86, "NavigationUrl", "/workrequests/tasks/archive");
                    authorized.AddAttribute(87, "Statuses", _defaultStatuses);
                    authorized.AddAttribute(88, "ShouldShow", new Func<WorkOrderTaskViewModel, int, bool>(ShouldShowKanban));
                    authorized.AddAttribute(89, "SetupInput", new Func<WorkOrderTaskViewModel, int, WorkOrderTaskInput>(SetupInputKanban));
                    // Keeps a reference to the board so ViewableModelsChanged can call Refresh on
                    // it.
                    authorized.AddComponentReferenceCapture(90, value =>
                        _kanban = (Kanban<WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus>)value);
                    authorized.CloseComponent();
                    return;
                }

                authorized.OpenComponent<DataGrid<WorkOrderTaskViewModel>>(91);
                authorized.AddAttribute(92, "Models", GetViewableModels());
                authorized.AddAttribute(93, "RowClicked",
                    EventCallback.Factory.Create<WorkOrderTaskViewModel>(this, OnRowClick));
                authorized.AddAttribute(94, "GetStatusName", new Func<WorkOrderTaskViewModel, string>(GetStatusName));
                authorized.AddAttribute(95, "IsLoading", _isLoading);
                // Passes true whenever a task type is selected.
                authorized.AddAttribute(96, "ShowAdditionalData", _workTaskType != null);
                authorized.AddAttribute(97, "OnDelete", new Func<WorkOrderTaskViewModel, Task>(OnDelete));
                authorized.AddAttribute(98, "OnArchive", new Func<WorkOrderTaskViewModel, Task>(OnArchive));
                authorized.AddAttribute(99, "DisableMenu", new Func<WorkOrderTaskViewModel, bool>(DisableMenu));
                authorized.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
