    /*
     * Shows work order tasks to users with the ViewTasks permission, either as a data grid list or
     * as a kanban board, with a task type selector and a switch over to the work request archive.
     * On start it builds the kanban status columns by reflecting over WorkOrderStatus constants.
     * It then restores the saved task type and list/board choice from browser storage, keyed by
     * the current relative URL, and loads tasks, request types and task types from the model
     * services. Loaded tasks pass through the FilterViewModel component, which reports its visible
     * subset back through ViewableModelsChanged. GetViewableModels narrows that subset by assignee
     * and task type before the grid or board shows it. Archive and delete save a flag on the task
     * through the model service and then drop the task from the local list.
     */
    using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;

[Authorize]
[Route("/workrequests/tasks/archive")]
public class WorkTasks : ComponentBase, IDisposable
{
    private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Captured from the rendered board in BuildRenderTree so ViewableModelsChanged can ask it to
    /// refresh; it stays null until the board has rendered once.
    /// </summary>
    private Modules.Kanban<Data.Models.WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus> _kanban;
    /// <summary>
    /// Kanban columns, one per WorkOrderStatus constant, built once in OnInitialized.
    /// </summary>
    private IEnumerable<WorkOrderStatus> _defaultStatuses = Enumerable.Empty<WorkOrderStatus>();
    private bool _isLoading = true;
    /// <summary>
    /// Task type name read from storage; it is held until GetViewModels has loaded the task types
    /// and can match it to an object, then cleared.
    /// </summary>
    private string _loadedType = "";

    [Parameter, SupplyParameterFromQuery]
    public string LB { get; set; }

    [Inject]
    public IModelService<Data.Models.WorkOrderTask> ModelService { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; }

    [Inject]
    private IMapper Mapper { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private IModelService<WorkRequestType> RequestTypeService { get; set; }

    /// <summary>
    /// When true, lists hold only tasks whose assignees include the signed-in user, and the
    /// Requests switch keeps self=true in its link.
    /// </summary>
    [Parameter, SupplyParameterFromQuery]
    public bool Self { get; set; }

    [CascadingParameter]
    public SessionState SessionState { get; set; }

    /// <summary>
    /// Per-page settings under the keys "TaskType" and "Toggled", saved to browser storage as JSON
    /// on each change.
    /// </summary>
    private Dictionary<string, object> _storage = new Dictionary<string, object>();

    /// <summary>
    /// Key for the settings above is the URL relative to the base with its query, so
    /// workrequests/tasks/archive and workrequests/tasks/archive?self=true keep separate saved
    /// settings.
    /// </summary>
    private string StorageKey => NavigationManager.ToBaseRelativePath(NavigationManager.Uri) ?? "";

    private System.Threading.Timer _timer;
    /// <summary>
    /// True shows the kanban board, false the data grid.
    /// </summary>
    private bool _toggled;

    [Inject]
    private Services.IBrowserStorageService StorageService { get; set; }

    /// <summary>
    /// Tasks loaded by GetViewModels with archived ones left out; this is a deferred query,
    /// evaluated again on each enumeration, and OnArchive and OnDelete chain further filters onto
    /// it.
    /// </summary>
    private IEnumerable<WorkOrderTaskViewModel> _tasks = Enumerable.Empty<WorkOrderTaskViewModel>();

    /// <summary>
    /// Subset reported back by the filter component; the grid and board read from this, not from
    /// _tasks.
    /// </summary>
    private IEnumerable<WorkOrderTaskViewModel> _viewableTasks = Enumerable.Empty<WorkOrderTaskViewModel>();

    private IEnumerable<WorkTaskTypeViewModel> _workTaskTypes = Enumerable.Empty<WorkTaskTypeViewModel>();

    [Inject]
    private IModelService<WorkTaskType> TaskTypeService { get; set; }

    /// <summary>
    /// Selected task type; null means All.
    /// </summary>
    private WorkTaskTypeViewModel _workTaskType;
    private IEnumerable<WorkRequestTypeViewModel> _workRequestTypes = Enumerable.Empty<WorkRequestTypeViewModel>();

    public void Dispose()
    {
        // Releases the timer if one is set and clears the field, so a second Dispose call does
        // nothing.
        _timer?.Dispose();
        _timer = null;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Literal, non-init-only fields are the const members; only those whose name contains "Id"
        // become statuses.
        IEnumerable<FieldInfo> prop = typeof(WorkOrderStatus).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Where(fi => fi.IsLiteral && !fi.IsInitOnly)
            .Where(fi => fi.Name.Contains("Id"));

        var wos = new List<WorkOrderStatus>();

        foreach (FieldInfo c in prop)
        {
            // The name is the field name with every "Id" removed, so the MarkId constant gives a
            // status named "Mark" whose Id is that constant's value.
            wos.Add(new WorkOrderStatus() { Id = Convert.ToInt32(c.GetValue(null)), Name = c.Name.Replace("Id", "") });
        }

        // Sorting by Id gives ascending column order whatever order reflection returns the fields
        // in.
        _defaultStatuses = wos.OrderBy(s => s.Id);
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // The raw string is read first only to test it for emptiness; a missing or empty entry
        // skips the restore and leaves the defaults, which are all types and the list view.
        string fromStorage = await StorageService.Get(StorageKey, true);
        _logger.Debug("StorageJson: " + fromStorage);

        if (!string.IsNullOrEmpty(fromStorage))
        {
            var storage = await StorageService.Get<Dictionary<string, object>>(StorageKey, true);

            // A null typed read also falls back to an empty dictionary, so the later writes in
            // ToggleChange and Type_Changed have a target.
            _storage = storage ?? new Dictionary<string, object>();

            if (_storage.TryGetValue("TaskType", out object obj))
            {
                // Only the name is kept here, because the task types it must match are not loaded
                // until GetViewModels runs below.
                _loadedType = obj?.ToString() ?? "";
            }

            if (_storage.TryGetValue("Toggled", out object toggled))
            {
                // Converting rather than casting lets both a boxed bool and a string such as
                // "True" give a value.
                _toggled = Convert.ToBoolean(toggled);
            }

            await InvokeAsync(StateHasChanged);
        }

        // Runs after the restore so that _loadedType is already set when the task types arrive.
        await GetViewModels();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    private string GetStatusName(WorkOrderTaskViewModel? viewModel)
    {
        return WorkOrderStatus.StatusIdToName(viewModel.StatusId);
    }

    private IEnumerable<WorkOrderTaskViewModel> GetViewableModels()
    {
        _logger.Debug("Getting viewable tasks for type " + _workTaskType?.Name);
        _logger.Debug($"Self: {Self}");

        // Applies the same assignee and type tests as GetAllTasksOfCurrentType, but to the filter
        // component's output. For example, with Self true and a type of Id 3 selected, a task is
        // kept only if the current user's Id is in its AssigneesIds and its WorkTaskTypeId is 3.
        IEnumerable<WorkOrderTaskViewModel> models = _viewableTasks.Where(t =>
        {
            return (Self == false || t.AssigneesIds.Any(assigneeId => assigneeId == SessionState.CurrentUser?.Id))
                   && (_workTaskType == null || t.WorkTaskTypeId == _workTaskType.Id);
        });

        return models;
    }

    private async ValueTask GetViewModels()
    {
        // The loading flag is rendered before the requests start, so the grid or board can show
        // its loading state while they run.
        _isLoading = true;
        await InvokeAsync(StateHasChanged);

        IServiceResponse<IEnumerable<WorkOrderTaskViewModel>> result = await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest());
        // If the task request gives no result, the type lists are not fetched and the page leaves
        // the loading state with whatever it held before.
        if (result?.Result != null)
        {
            // Keeps tasks whose IsArchived is null or false.
            _tasks = result.Result.Where(t => t.IsArchived == null || t.IsArchived == false);

            IServiceResponse<IEnumerable<WorkRequestTypeViewModel>> requestTypes = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());

            if (requestTypes != null && requestTypes.Succeeded && requestTypes.Result != null)
            {
                List<WorkRequestTypeViewModel> types = new();

                types.AddRange(requestTypes.Result);

                // Copied into a list and ordered by Id; DisableMenu looks these up by a task's
                // WorkOrderWorkOrderTypeId.
                _workRequestTypes = types.OrderByDirection(SortDirection.Ascending, s => s.Id);
            }

            IServiceResponse<IEnumerable<WorkTaskTypeViewModel>> typeResult = await TaskTypeService.Get<WorkTaskTypeViewModel>(new ModelRequest());

            if (typeResult != null && typeResult.Succeeded && typeResult.Result != null)
            {
                List<WorkTaskTypeViewModel> data = new();

                data.AddRange(typeResult.Result);

                _workTaskTypes = data
                                 .OrderByDirection(SortDirection.Ascending, s => s.Id);

                if (string.IsNullOrEmpty(_loadedType) == false)
                {
                    // Matches the restored name; if no type has that name, the selection stays
                    // null (All). Clearing _loadedType stops a later reload from overriding a
                    // choice made since.
                    _workTaskType = _workTaskTypes.FirstOrDefault(rt => rt.Name == _loadedType);
                    _loadedType = "";
                }
            }
        }

        _isLoading = false;

        // Renders again whether or not results came back, so the loading state ends either way.
        await InvokeAsync(StateHasChanged);
    }

    private void OnRowClick(WorkOrderTaskViewModel taskViewModel)
    {
        // Opens the task's own page when a grid row is clicked.
        NavigationManager.NavigateTo(Routes.Task(taskViewModel.Id));
    }

    private void SelectionChanged(Type workOrderType)
    {
        // Only the WorkOrder type leads anywhere; the query flag carries the Self filter across
        // the switch.
        if (workOrderType == typeof(Nucleus.Data.Models.WorkOrder))
        {
            if (Self)
            {
                NavigationManager.NavigateTo($"/workrequests/archive?self=true");
            }
            else
            {
                NavigationManager.NavigateTo($"/workrequests/archive");
            }
        }
    }

    private async void ToggleChange(bool toggleTo)
    {
        _toggled = toggleTo;

        _storage["Toggled"] = _toggled;
        // The whole settings dictionary is written, not just this key, so the stored task type
        // survives.
        await StorageService.Set(StorageKey, JsonConvert.SerializeObject(_storage), true);

        await InvokeAsync(StateHasChanged);
    }

    private async void Type_Changed(WorkTaskTypeViewModel? workTaskType)
    {
        _workTaskType = workTaskType;
        // Choosing All stores an empty name, which OnInitializedAsync later reads as no selection.
        _storage["TaskType"] = workTaskType?.Name ?? "";
        await StorageService.Set(StorageKey, JsonConvert.SerializeObject(_storage), true);
        await InvokeAsync(StateHasChanged);
    }

    private void ViewableModelsChanged(IEnumerable<WorkOrderTaskViewModel> viewableTasks)
    {
        // Called by FilterViewModel when its filtered set changes; after the re-render, the board,
        // if one has been captured, is also asked to refresh.
        _logger.Debug($"ViewableModelsChanged: {viewableTasks.Count()}");
        _viewableTasks = viewableTasks;
        StateHasChanged();
        _kanban?.Refresh();
    }

    private IEnumerable<WorkOrderTaskViewModel> GetAllTasksOfCurrentType()
    {
        // Input to the filter component: the loaded tasks narrowed by the Self and task type
        // settings.
        return _tasks.Where(t => (Self == false || t.AssigneesIds.Any(assigneeId => assigneeId == SessionState.CurrentUser?.Id))
                                 && (_workTaskType == null || t.WorkTaskTypeId == _workTaskType.Id));
    }

    private async Task OnArchive(WorkOrderTaskViewModel viewModel)
    {
        // Fetches the current task from the service rather than sending the row's copy, maps it to
        // an input, sets IsArchived and saves it. On success the task is dropped from _tasks so it
        // leaves the page without a reload.
        try
        {
            var taskResponse = await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest<int>() { Value = viewModel.Id });
            if (taskResponse == null)
                throw new Exception("Task not found");

            WorkOrderTaskInput input = Mapper.Map<WorkOrderTaskInput>(taskResponse.Result);
            input.IsArchived = true;

            var response = await ModelService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput> { Value = input });

            if (response == null || response.Succeeded == false)
                throw new Exception("There was an error archiving the Task");

            Snackbar.Add("Task has been archived!", Severity.Success);

            _tasks = _tasks.Where(w => w.Id != viewModel.Id);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Any failure, including a thrown not-found or failed-update exception, is logged and
            // shown as one error message, and _tasks is left as it was.
            _logger.Error("WorkTasks: " + ex.Message);
            Snackbar.Add("There was an error archiving the Task", Severity.Error);
        }
    }

    private async Task OnDelete(WorkOrderTaskViewModel viewModel)
    {
        // Same flow as OnArchive, but it sets IsDeleted instead of IsArchived.
        try
        {
            var taskResponse = await ModelService.Get<WorkOrderTaskViewModel>(new ModelRequest<int>() { Value = viewModel.Id });
            if (taskResponse == null)
                throw new Exception("Task not found");

            WorkOrderTaskInput input = Mapper.Map<WorkOrderTaskInput>(taskResponse.Result);
            input.IsDeleted = true;

            var response = await ModelService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput> { Value = input });

            if (response == null || response.Succeeded == false)
                throw new Exception("There was an error deleting the Task");

            Snackbar.Add("Task has been deleted!", Severity.Success);

            _tasks = _tasks.Where(w => w.Id != viewModel.Id);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.Error("WorkTasks: " + ex.Message);
            Snackbar.Add("There was an error deleting the Task", Severity.Error);
        }
    }

    /// <summary>
    /// Returns true to disable a row's menu. The menu is enabled only when the task's status is
    /// MarkId or 5000 or above, its request type is known, and that type either does not need the
    /// modifier permission or the user meets it. For example, status 5000 on a type with
    /// NeedsTaskModifierPermission false gives false, so the menu is enabled.
    /// </summary>
    private bool DisableMenu(WorkOrderTaskViewModel viewModel)
    {
        // A type id of zero leaves no request type to check, so the menu stays disabled.
        if (viewModel.WorkOrderWorkOrderTypeId == 0)
            return true;

        var workRequestType = _workRequestTypes.FirstOrDefault(wrt => wrt.Id == viewModel.WorkOrderWorkOrderTypeId);

        if (workRequestType == null)
            return true;

        var isThisRequestTypesMark = viewModel.StatusId == WorkOrderStatus.MarkId || viewModel.StatusId >= 5000;

        // The user needs the TaskModifier role and a DataKey containing the request type's
        // Department; comparing to true makes a null user or DataKey count as not allowed.
        var need = SessionState.HasPermissions(Roles.TaskModifier) && SessionState.CurrentUser?.DataKey?.Contains(workRequestType.Department) == true;

        if (workRequestType.NeedsTaskModifierPermission && need && isThisRequestTypesMark)
            return false;

        if (workRequestType.NeedsTaskModifierPermission == false && isThisRequestTypesMark)
            return false;

        return true;
    }

    /// <summary>
    /// Kanban calls this for each task and status. Tasks in a status of 5000 or above whose
    /// CompletedOn is seven or more days old are hidden. A null CompletedOn counts as now, so the
    /// task is shown. For example, a task completed 8 days ago gives 8 &gt;= 7 and is hidden, while
    /// one completed 6.5 days ago is shown.
    /// </summary>
    private bool ShouldShowKanban(WorkOrderTaskViewModel viewModel, int statusId)
    {
        var now = DateTime.UtcNow;
        var completedOn = viewModel.CompletedOn ?? now;

        bool show = true;

        if (statusId >= 5000)
        {
            if ((now - completedOn).TotalDays >= 7)
                show = false;
        }

        return show;
    }

    /// <summary>
    /// Kanban calls this to build the update for a task moved to statusId. The mapped input gets
    /// the new status, and moving into a status of 5000 or above stamps CompletedOn with the
    /// current UTC time, which ShouldShowKanban reads later.
    /// </summary>
    public WorkOrderTaskInput SetupInputKanban(WorkOrderTaskViewModel viewModel, int statusId)
    {
        WorkOrderTaskInput input = Mapper.Map<WorkOrderTaskInput>(viewModel);

        input.StatusId = statusId;

        if (statusId >= 5000)
            input.CompletedOn = DateTime.UtcNow;

        return input;
    }

    /// <summary>
    /// The sequence numbers given to the builder are fixed per source position so Blazor's diff can
    /// match frames across renders; keep each one constant and unique when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\n    .toggle {\n        width: 100%;\n        height: 100%;\n    }\n</style>\n\n");
        builder.OpenComponent<Components.PermissionsView>(1);
        // Everything below renders only for users holding ViewTasks; others see the unauthorized
        // message.
        builder.AddAttribute(2, "Permissions", new List<Permissions> { Permissions.ViewTasks });
        builder.AddAttribute(3, "DisplayUnauthorizedMessage", true);
        builder.AddAttribute(4, "Authorized", (RenderFragment)(authorized =>
        {
            authorized.OpenComponent<Components.FilterViewModel<WorkOrderTaskViewModel>>(5);
            // The filter component gets the tasks already narrowed by type and Self, and reports
            // its visible subset through ViewableModelsChanged.
            authorized.AddAttribute(6, "Models", GetAllTasksOfCurrentType());
            authorized.AddAttribute(7, "ViewableModels", _viewableTasks);
            authorized.AddAttribute(8, "ViewableModelsChanged", EventCallback.Factory.Create<IEnumerable<WorkOrderTaskViewModel>>(this, ViewableModelsChanged));
            authorized.AddAttribute(9, "ChildContent", (RenderFragment)(filter =>
            {
                filter.OpenComponent<MudPaper>(10);
                filter.AddAttribute(11, "Elevation", 0);
                filter.AddAttribute(12, "ChildContent", (RenderFragment)(typePaper =>
                {
                    typePaper.OpenComponent<MudSelect<WorkTaskTypeViewModel>>(13);
                    typePaper.AddAttribute(14, "Label", "Task Type");
                    typePaper.AddAttribute(15, "Value", _workTaskType);
                    typePaper.AddAttribute(16, "ValueChanged", EventCallback.Factory.Create<WorkTaskTypeViewModel>(this, v => Type_Changed(v)));
                    typePaper.AddAttribute(17, "Margin", Margin.Dense);
                    typePaper.AddAttribute(18, "Dense", true);
                    typePaper.AddAttribute(19, "Style", "background: " + Colors.Shades.White);
                    // A null value displays as All, matching the default item below.
                    typePaper.AddAttribute(20, "ToStringFunc", new Func<WorkTaskTypeViewModel, string>(v => v == null ? "All" : v.ToString()));
                    typePaper.AddAttribute(21, "ChildContent", (RenderFragment)(items =>
                    {
                        items.OpenComponent<MudSelectItem<WorkTaskTypeViewModel>>(22);
                        // The default, null, item is the All choice that clears the type filter.
                        items.AddAttribute(23, "Value", default(WorkTaskTypeViewModel));
                        items.AddAttribute(24, "ChildContent", (RenderFragment)(allItem => allItem.AddContent(25, "All")));
                        items.CloseComponent();

                        foreach (var type in _workTaskTypes)
                        {
                            items.OpenComponent<MudSelectItem<WorkTaskTypeViewModel>>(26);
                            items.AddAttribute(27, "Value", type);
                            items.AddAttribute(28, "ChildContent", (RenderFragment)(typeItem => typeItem.AddContent(29, type.Name)));
                            items.CloseComponent();
                        }
                    }));
                    typePaper.CloseComponent();
                }));
                filter.CloseComponent();

                filter.OpenComponent<MudPaper>(31);
                filter.AddAttribute(32, "Elevation", 0);
                filter.AddAttribute(33, "ChildContent", (RenderFragment)(switchPaper =>
                {
                    switchPaper.OpenComponent<MudStack>(34);
                    switchPaper.AddAttribute(35, "Row", true);
                    switchPaper.AddAttribute(36, "Justify", (Justify?)Justify.SpaceEvenly);
                    switchPaper.AddAttribute(37, "AlignItems", (AlignItems?)AlignItems.Stretch);
                    switchPaper.AddAttribute(38, "Spacing", 0);
                    switchPaper.AddAttribute(39, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudButton>(40);
                        // The Requests button and the icon toggle beside it both go to the work
                        // request archive through SelectionChanged.
                        stack.AddAttribute(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectionChanged(typeof(Nucleus.Data.Models.WorkOrder))));
                        stack.AddAttribute(42, "FullWidth", true);
                        stack.AddAttribute(43, "Size", Size.Large);
                        stack.AddAttribute(44, "Class", "toggle");
                        stack.AddAttribute(45, "Variant", Variant.Text);
                        stack.AddAttribute(46, "Color", Color.Primary);
                        stack.AddAttribute(47, "ChildContent", (RenderFragment)(requests => requests.AddContent(48, "Requests")));
                        stack.CloseComponent();

                        stack.OpenComponent<MudToggleIconButton>(50);
                        stack.AddAttribute(51, "Icon", "<rect fill=\"none\" height=\"24\" transform=\"matrix(-1 -1.224647e-16 1.224647e-16 -1 24 24)\" width=\"24\"/><path d=\"M15.5,15.38V8.62L18.88,12L15.5,15.38 M14,19l7-7l-7-7V19L14,19z M10,19V5l-7,7L10,19z\"/>");
                        stack.AddAttribute(52, "Color", Color.Primary);
                        stack.AddAttribute(53, "Class", "rounded-0");
                        // Held at true; each click raises ToggledChanged, which navigates whatever
                        // value it carries.
                        stack.AddAttribute(54, "Toggled", true);
                        stack.AddAttribute(55, "Size", Size.Small);
                        stack.AddAttribute(56, "ToggledSize", Size.Small);
                        stack.AddAttribute(57, "ToggledChanged", EventCallback.Factory.Create<bool>(this, v => SelectionChanged(typeof(Nucleus.Data.Models.WorkOrder))));
                        stack.AddAttribute(58, "ToggledIcon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.5,8.62v6.76L5.12,12L8.5,8.62 M10,5l-7,7l7,7V5L10,5z M14,5v14l7-7L14,5z\"/>");
                        stack.AddAttribute(59, "ToggledColor", Color.Primary);
                        stack.CloseComponent();

                        stack.OpenComponent<MudButton>(61);
                        stack.AddAttribute(62, "FullWidth", true);
                        stack.AddAttribute(63, "Size", Size.Large);
                        stack.AddAttribute(64, "Class", "toggle");
                        stack.AddAttribute(65, "Variant", Variant.Filled);
                        stack.AddAttribute(66, "Color", Color.Primary);
                        // The Tasks button has no click handler and stays filled to mark the
                        // current page.
                        stack.AddAttribute(67, "ChildContent", (RenderFragment)(tasks => tasks.AddContent(68, "Tasks")));
                        stack.CloseComponent();
                    }));
                    switchPaper.CloseComponent();
                }));
                filter.CloseComponent();

                filter.OpenComponent<MudPaper>(70);
                filter.AddAttribute(71, "Elevation", 0);
                filter.AddAttribute(72, "Class", "d-flex justify-space-evenly align-stretch");
                filter.AddAttribute(73, "ChildContent", (RenderFragment)(viewPaper =>
                {
                    viewPaper.OpenComponent<MudButton>(74);
                    // The List and Board buttons save the choice through ToggleChange; the filled
                    // variant marks the active one.
                    viewPaper.AddAttribute(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChange(false)));
                    viewPaper.AddAttribute(76, "FullWidth", true);
                    viewPaper.AddAttribute(77, "Size", Size.Large);
                    viewPaper.AddAttribute(78, "Class", "toggle");
                    viewPaper.AddAttribute(79, "Variant", !_toggled ? Variant.Filled : Variant.Text);
                    viewPaper.AddAttribute(80, "Color", Color.Primary);
                    viewPaper.AddAttribute(81, "ChildContent", (RenderFragment)(list => list.AddContent(82, "List")));
                    viewPaper.CloseComponent();

                    viewPaper.OpenComponent<MudToggleIconButton>(84);
                    viewPaper.AddAttribute(85, "Icon", "<rect fill=\"none\" height=\"24\" transform=\"matrix(-1 -1.224647e-16 1.224647e-16 -1 24 24)\" width=\"24\"/><path d=\"M15.5,15.38V8.62L18.88,12L15.5,15.38 M14,19l7-7l-7-7V19L14,19z M10,19V5l-7,7L10,19z\"/>");
                    viewPaper.AddAttribute(86, "Color", Color.Primary);
                    viewPaper.AddAttribute(87, "Class", "rounded-0");
                    viewPaper.AddAttribute(88, "ToggledIcon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.5,8.62v6.76L5.12,12L8.5,8.62 M10,5l-7,7l7,7V5L10,5z M14,5v14l7-7L14,5z\"/>");
                    viewPaper.AddAttribute(89, "ToggledColor", Color.Primary);
                    viewPaper.AddAttribute(90, "Size", Size.Small);
                    viewPaper.AddAttribute(91, "ToggledSize", Size.Small);
                    viewPaper.AddAttribute(92, "Toggled", _toggled);
                    // The icon toggle between the two buttons sets _toggled directly, without
                    // writing to storage.
                    viewPaper.AddAttribute(93, "ToggledChanged", EventCallback.Factory.Create<bool>(this, value => _toggled = value));
                    viewPaper.CloseComponent();

                    viewPaper.OpenComponent<MudButton>(95);
                    viewPaper.AddAttribute(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChange(true)));
                    viewPaper.AddAttribute(97, "FullWidth", true);
                    viewPaper.AddAttribute(98, "Size", Size.Large);
                    viewPaper.AddAttribute(99, "Class", "toggle");
                    viewPaper.AddAttribute(100, "Variant", _toggled ? Variant.Filled : Variant.Text);
                    viewPaper.AddAttribute(101, "Color", Color.Primary);
                    viewPaper.AddAttribute(102, "ChildContent", (RenderFragment)(board => board.AddContent(103, "Board")));
                    viewPaper.CloseComponent();
                }));
                filter.CloseComponent();
            }));
            authorized.CloseComponent();

            // The board and the grid both take their rows from GetViewableModels.
            if (_toggled)
            {
                authorized.OpenComponent<Modules.Kanban<Data.Models.WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus>>(104);
                authorized.AddAttribute(105, "IsLoading", _isLoading);
                authorized.AddAttribute(106, "Models", GetViewableModels());
                authorized.AddAttribute(107, "NavigationUrl", "/workrequests/tasks/archive");
                authorized.AddAttribute(108, "Statuses", _defaultStatuses);
                authorized.AddAttribute(109, "ShouldShow", new Func<WorkOrderTaskViewModel, int, bool>(ShouldShowKanban));
                authorized.AddAttribute(110, "SetupInput", new Func<WorkOrderTaskViewModel, int, WorkOrderTaskInput>(SetupInputKanban));
                // Keeps a reference to the board so ViewableModelsChanged can call Refresh on it.
                authorized.AddComponentReferenceCapture(111, component => _kanban = (Modules.Kanban<Data.Models.WorkOrderTask, WorkOrderTaskViewModel, WorkOrderTaskInput, WorkOrderStatus>)component);
                authorized.CloseComponent();
            }
            else
            {
                authorized.OpenComponent<Modules.DataGrid<WorkOrderTaskViewModel>>(112);
                authorized.AddAttribute(113, "Models", GetViewableModels());
                authorized.AddAttribute(114, "RowClicked", EventCallback.Factory.Create<WorkOrderTaskViewModel>(this, OnRowClick));
                authorized.AddAttribute(115, "GetStatusName", new Func<WorkOrderTaskViewModel, string>(GetStatusName));
                authorized.AddAttribute(116, "IsLoading", _isLoading);
                // Extra columns appear only when a specific task type is chosen.
                authorized.AddAttribute(117, "ShowAdditionalData", _workTaskType != null);
                authorized.AddAttribute(118, "OnDelete", new Func<WorkOrderTaskViewModel, Task>(OnDelete));
                authorized.AddAttribute(119, "OnArchive", new Func<WorkOrderTaskViewModel, Task>(OnArchive));
                authorized.AddAttribute(120, "DisableMenu", new Func<WorkOrderTaskViewModel, bool>(DisableMenu));
                authorized.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
