/*
 * Blazor page at /workrequests/archive/{Id} that shows and edits one work request along with its
 * tasks, files, links and messages. OnInitialized builds the expandable field groups from Fields,
 * then OnInitializedAsync calls GetViewModel, which fills Model, the task list, file links, status
 * options, request type and customization. The visibility and permission helpers read that loaded
 * state together with SessionState, so most of them return a disabled or hidden result until
 * loading finishes. The action handlers (submit, archive, delete, duplicate, per-task
 * archive/delete) call the model services and then either reload through GetViewModel, change the
 * local task list, or navigate back to the archive list.
 */
#nullable disable
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using MudBlazor;
    using NavigationManager = Microsoft.AspNetCore.Components.NavigationManager;
    using PELSATRA.Blazor.UI.Generic;
    using PELSATRA.Nucleus.Client.UI.Components;
    using PELSATRA.Nucleus.Client.UI.Models;
    using PELSATRA.Nucleus.Client.UI.Services;
    using PELSATRA.Nucleus.Authorization;
    using PELSATRA.Nucleus.Data.DTOs;
    using PELSATRA.Nucleus.Data.Models;
    using PELSATRA.Nucleus.Data.ViewModels;
    using PELSATRA.Nucleus.Services;
    using AutoMapper;
    using Humanizer;
    using System.Net.Http;
    using NLog;
    using Newtonsoft.Json;

    namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;

    [Route("/workrequests/archive/{Id:int}")]
    [Authorize]
    public partial class WorkRequest : BaseGenericForm<WorkOrderUpdateViewModel>
    {
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Dialog used by RemoveFile to confirm a deletion; while it is still null, RemoveFile does
        /// nothing.
        /// </summary>
        private MudMessageBox _deleteMessage = null!;
        /// <summary>
        /// Form reference that Refresh validates; the null-conditional call there covers the time
        /// before it is assigned.
        /// </summary>
        private MudForm _form = null!;
        /// <summary>
        /// Rebuilt from Model.LanLinks on every load and copied back into Model.LanLinks by
        /// OnSubmit.
        /// </summary>
        private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
        protected int _selectedTaskId = 0;
        private bool _canEdit = false;
        /// <summary>
        /// Non-archived tasks, kept as a deferred query; ArchiveTask and DeleteTask stack further
        /// Where filters on it instead of reloading.
        /// </summary>
        private IEnumerable<WorkOrderTaskViewModel> _tasks = Enumerable.Empty<WorkOrderTaskViewModel>();
        /// <summary>
        /// Set from the task count on each load and decreased by one on every successful task
        /// archive or delete.
        /// </summary>
        private int _numberOfTasks = 0;
        /// <summary>
        /// Starts true, so CanAddTask and IsMachineShopWorkRequest return false until the first
        /// GetViewModel finishes.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Statuses the pipeline offers from the current status for this request type; GetViewModel
        /// also searches it for the parent status.
        /// </summary>
        private IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        private string _taskSearch = "";
        private WorkOrderDuplicateViewModel _modelToDuplicate = null!;
        private ICollection<FileLinks.FileLink> _tasksFileLinks = new List<FileLinks.FileLink>();
        private bool _valid = true;
        /// <summary>
        /// Begins as the default customization and is replaced only when the request type's stored
        /// requirements JSON differs from it.
        /// </summary>
        private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
        private WorkRequestTypeViewModel? _requestType = null;
        /// <summary>
        /// Per-field visibility flags that ShowGroup matches by field DisplayName.
        /// </summary>
        private IReadOnlyList<CustomUpdateProperty> _customUpdateProperties = new List<CustomUpdateProperty>();
        /// <summary>
        /// One entry per distinct Fields group name, all expanded at start.
        /// </summary>
        protected List<ExpansionGroup> groups = new();
        /// <summary>
        /// Files queued for upload; OnSubmit stamps them with the work order id, creates each one,
        /// then clears the list.
        /// </summary>
        private List<HubFileInput> _uploadedFiles = new();
        /// <summary>
        /// Name of the parent status found in _requestStatuses, or empty when it is not there.
        /// </summary>
        private string _parentStatus = "";
        private int _numberOfTasksFileLinks = 0;
        private bool _pendingUploads;

        /// <summary>
        /// Success when the parent status is unknown or below 5000, Error otherwise; set in
        /// GetViewModel.
        /// </summary>
        private Color _color;

        [Parameter]
        public int Id { get; set; }

        [CascadingParameter] public SessionState SessionState { get; set; } = null!;

        [Inject] private IDialogService DialogService { get; set; } = null!;
        /// <summary>
        /// Not injected; OnSubmit calls AddLink on it before it reads the links.
        /// </summary>
        private FileLinks FileLinks { get; set; } = null!;

        [Inject]
        private IFileService FileService { get; set; } = null!;
        [Inject] private FileDownloadService FileDownloadService { get; set; } = null!;

        [Inject]
        private AutoMapper.IMapper Mapper { get; set; } = null!;
        [Inject] public IModelService<HubFile> HubFileService { get; set; } = null!;
        [Inject] private IModelService<WorkOrderMessage> MessageService { get; set; } = null!;
        [Inject] private IModelService<WorkOrderTask> WorkOrderTaskService { get; set; } = null!;
        [Inject] private IModelService<WorkOrder> WorkOrderService { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private IWorkRequestPipelineService PipelineService { get; set; } = null!;
        [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private PdfService PdfService { get; set; } = null!;


        /// <summary>
        /// Builds the expansion groups synchronously from the field definitions, so they exist
        /// before any data loads. The groups are sorted with the list's default comparer, and the
        /// update properties come from the default customization so ShowGroup has values before a
        /// request type is read.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Fields
                .Select(f => f.GroupName)
                .Distinct()
                .ToList()
                .ForEach(g =>
                {
                    groups.Add(new ExpansionGroup { Name = g, IsExpanded = true });
                });

            groups.Sort();
            _logger.Debug("Groups:");
            groups.ForEach(g => { _logger.Debug(g); });
            _customUpdateProperties = _customization.GetUpdateProperties();
        }

        /// <summary>
        /// Loads the work request once, after base initialization.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            await GetViewModel();
        }

        /// <summary>
        /// Re-runs validation on the form when it exists.
        /// </summary>
        public override void Refresh()
        {
            _form?.Validate();
        }

        /// <summary>
        /// Does nothing beyond the base call, so loading happens only at initialization and not
        /// when parameters change.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Attaches the message to the current route Id, maps it to a work order message input and
        /// creates it. On success it shows a snackbar and reloads so the new message appears. A
        /// failed or null response is ignored without notice.
        /// </summary>
        private async ValueTask AddMessage(MessageInput input)
        {
            input.ItemId = Id;

            WorkOrderMessageInput messageInput = Mapper.Map<WorkOrderMessageInput>(input);
            IServiceResponse? response =
                await MessageService.Create<WorkOrderMessageInput, MessageViewModel>(
                    new ModelRequest<WorkOrderMessageInput>() { Value = messageInput });

            if (response?.Succeeded ?? false)
            {
                Snackbar.Add("User message sent!", Severity.Success);
                await GetViewModel();
            }
        }

        /// <summary>
        /// Opens the NewTask dialog for the loaded work order and its project. The page reloads
        /// only when the dialog was not canceled and returned data.
        /// </summary>
        private async void AddTask()
        {
            if (Model != null)
            {
                var parameters = new DialogParameters<NewTask>()
                {
                    { t => t.WorkOrderId, Model.Id },
                    { t => t.ProjectId, Model.ProjectId }
                };
                var options = new DialogOptions() { FullWidth = true, MaxWidth = MaxWidth.Large };
                var dialog = await DialogService.ShowAsync<NewTask>("Add Task to Work Request - " + Model.Name, parameters, options);
                var result = await dialog.Result;

                if (result.Canceled is false && result.Data is not null)
                {
                    await GetViewModel();
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>
        /// Adding tasks is blocked while loading. For request types that need modifier permission,
        /// the user must hold TaskCreator and their DataKey must contain the type's Department; all
        /// other types allow it. Example: the type needs permission and the user has TaskCreator
        /// but a DataKey without that department gives false.
        /// </summary>
        private bool CanAddTask()
        {
            if (_isLoading == true) return false;

            if (_requestType != null && _requestType.NeedsRequestModifierPermission)
            {
                if (SessionState.HasPermissions(Roles.TaskCreator))
                {
                    return SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// False until a request type has been loaded; after that it follows the type's
        /// RequiresTime flag.
        /// </summary>
        private bool RequiresTime()
        {
            if (_requestType is null) return false;

            return _requestType.RequiresTime;
        }

        /// <summary>
        /// True only when the current user is the project's engineering lead, the project manager,
        /// or the work order owner; false if either the user or Model is missing.
        /// </summary>
        private bool CanEditDueDate()
        {
            if (SessionState.CurrentUser is not null && Model is not null)
            {
                if (SessionState.CurrentUser.Id.Equals(Model.ProjectEngineeringLeadId)) return true;
                if (SessionState.CurrentUser.Id.Equals(Model.ProjectProjectManagerId)) return true;
                return SessionState.CurrentUser.Id.Equals(Model.OwnerId);
            }

            return false;
        }

        /// <summary>
        /// Applies TaskSearch to the remaining tasks, then orders them by due date ascending; the
        /// PDF export uses this list too.
        /// </summary>
        private IEnumerable<WorkOrderTaskViewModel> GetTasks()
        {
            return _tasks.Where(t => TaskSearch(t)).OrderBy(t => t.DueDate) ?? Enumerable.Empty<WorkOrderTaskViewModel>();
        }

        /// <summary>
        /// Converts the status id to its name and humanizes it for display, for example turning a
        /// PascalCase name into spaced words.
        /// </summary>
        private string GetTaskStatus(WorkOrderTaskViewModel task)
        {
            return WorkOrderStatus.StatusIdToName(task.StatusId).Humanize();
        }

        /// <summary>
        /// Fetches the work order by route Id and derives all page state from it. StateHasChanged
        /// runs before the await so the loading state renders. On a null, failed or empty response,
        /// only the loading flag is cleared and the earlier Model and lists stay as they were.
        /// </summary>
        private async ValueTask GetViewModel()
        {
            _isLoading = true;
            StateHasChanged();

            IServiceResponse<WorkOrderUpdateViewModel>? viewModel =
                await WorkOrderService.Get<WorkOrderUpdateViewModel>(new ModelRequest<int>() { Value = Id });

            if (viewModel == null || !viewModel.Succeeded || viewModel.Result == null)
            {
                _isLoading = false;
                StateHasChanged();
                return;
            }

            Model = viewModel.Result;
            // Archived tasks are left out here, so task counts and searches never include them.
            _tasks = Model.Tasks
                .Where(t => t.IsArchived == false);
            _numberOfTasks = _tasks.Count();
            _fileLinks = Model.LanLinks
                .Select(f => new FileLinks.FileLink() { Link = f }).ToList();
            _tasksFileLinks = Model.TaskLanLinks
                .Select(f => new FileLinks.FileLink() { Link = f }).ToList();
            _numberOfTasksFileLinks = _tasksFileLinks.Count();

            // A type id of 0 skips status options, request type, customization and the edit check,
            // so _canEdit keeps its previous value.
            if (Model.WorkOrderTypeId != 0)
            {
                _requestStatuses = await PipelineService.GetAvailableWorkRequestStatues(Model.StatusId, Model.WorkOrderTypeId);
                // The parent status is looked up among the available statuses only; if it is not
                // there, the name stays empty and the color falls to Success.
                WorkRequestTypeStatusViewModel? parentStatus = _requestStatuses.FirstOrDefault(s => s.StatusId == Model.ParentStatusId);

                _parentStatus = parentStatus?.Name ?? "";

                // The same 5000 threshold marks completion in StatusChanged, which sets
                // CompletedOn for statuses at or above it.
                if (parentStatus is null || parentStatus.StatusId < 5000) _color = Color.Success;
                else _color = Color.Error;
                IServiceResponse<WorkRequestTypeViewModel>? requestTypeViewModel =
                    await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>()
                    {
                        Value = Model.WorkOrderTypeId
                    });

                if (requestTypeViewModel != null && requestTypeViewModel.Succeeded && requestTypeViewModel.Result != null)
                {
                    _requestType = requestTypeViewModel.Result;

                    if (_requestType != null)
                    {
                        // With no stored requirements, the default customization is serialized
                        // into the local request type view model only; nothing is saved here.
                        if (string.IsNullOrEmpty(_requestType.WorkOrderRequirements))
                        {
                            _requestType.WorkOrderRequirements = JsonConvert.SerializeObject(_customization);
                            _customUpdateProperties = _customization.GetUpdateProperties();
                        }
                        else
                        {
                            // A JSON null falls back to the default. The parsed customization
                            // passes through CheckCustomWorkOrder and is adopted only when it
                            // differs from the current one, and that also refreshes the update
                            // properties.
                            var checkCustomization = JsonConvert.DeserializeObject<CustomWorkOrder>(_requestType.WorkOrderRequirements)
                                                    ?? CustomWorkOrder.CreateDefault();

                            if (!_customization.Equals(checkCustomization))
                            {
                                checkCustomization = CustomWorkOrder.CheckCustomWorkOrder(checkCustomization);
                                _customization = checkCustomization;
                                _customUpdateProperties = _customization.GetUpdateProperties();
                            }
                        }
                    }
                }

                // The mapped result is discarded.
                var _ = Mapper.Map<WorkOrderInput>(Model);
                // The edit check runs on an entity mapped from the view model, using its StatusId.
                var workOrder = Mapper.Map<WorkOrder>(Model);
                var editable = await PipelineService.CanEdit(workOrder.StatusId, workOrder);
                _canEdit = editable;
            }
            _isLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Goes back to the archive list without saving.
        /// </summary>
        private void OnCancel()
        {
            NavigationManager.NavigateTo("/workrequests/archive");
        }

        /// <summary>
        /// Asks the file service for a download URL for the object key, fetches it with a new
        /// HttpClient, and buffers the whole body in memory. It then passes the buffer to the
        /// browser download service with a MIME type guessed from name plus extension.
        /// </summary>
        private async void Download(HubFileViewModel file)
        {
            FileDownloadResponse response = await FileService.Download(new FileDownloadRequest()
            {
                Key = file.ObjectKey
            });
            var _fileName = file.Name + file.Extension;
            var contentType = MimeTypes.GetMimeType(_fileName);
            _logger.Trace($"Downloading '{_fileName}' from {response.URL}");
            var httpClient = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, response.URL);
            var responseMessage = await httpClient.SendAsync(request);
            var stream = new MemoryStream();
            if (responseMessage.Content != null)
            {
                await responseMessage.Content.CopyToAsync(stream);
            }

            await FileDownloadService.DownloadFileFromStream(_fileName, stream, contentType);
        }

        /// <summary>
        /// Deletes only after the confirmation box returns a non-null result, then reloads so the
        /// file list updates.
        /// </summary>
        private async void RemoveFile(HubFileViewModel file)
        {
            if (_deleteMessage is not null)
            {
                var result = await _deleteMessage.ShowAsync();
                if (result is not null)
                {
                    await HubFileService.Delete<HubFileViewModel>(new ModelRequest<int>() { Value = file.Id });
                    await GetViewModel();
                }
            }
        }

        /// <summary>
        /// Saves the edited work request, then creates any queued file uploads against Model.Id.
        /// The uploads run whether or not the update succeeded. Error feedback depends on the
        /// message count: exactly one is shown alone, several are each shown, none gives a generic
        /// error. A null response shows nothing and skips both the navigation and the reload.
        /// </summary>
        private async void OnSubmit()
        {
            // Runs before the links are copied so that whatever AddLink does to _fileLinks is part
            // of the saved LanLinks.
            FileLinks.AddLink();
            Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();

            var workOrder = Mapper.Map<WorkOrderInput>(Model);

            IServiceResponse<WorkOrderUpdateViewModel>? response =
                await WorkOrderService.Update<WorkOrderInput, WorkOrderUpdateViewModel>(new ModelRequest<WorkOrderInput>
                { Value = workOrder });

            _uploadedFiles.ForEach(f => f.WorkOrderId = Model.Id);

            foreach (var file in _uploadedFiles)
            {
                await HubFileService.Create<HubFileInput, HubFileViewModel>(new ModelRequest<HubFileInput>()
                {
                    Value = file
                });
            }

            _uploadedFiles.Clear();

            if (response != null)
            {
                if (response.Succeeded)
                {
                    Snackbar.Add("Work Request Updated", Severity.Success);
                }
                else
                {
                    if (response.Messages.Count == 1)
                    {
                        Snackbar.Add(response.Messages.First(), Severity.Error);
                    }
                    else
                    {
                        if (response.Messages.Count > 1)
                        {
                            foreach (var message in response.Messages)
                            {
                                Snackbar.Add(message, Severity.Error);
                            }
                        }
                        else
                        {
                            Snackbar.Add("There was an error updating the Work Request", Severity.Error);
                        }
                    }
                }

                // Navigates to this work request's route and then reloads from the server.
                NavigationManager.NavigateTo(Routes.WorkRequest(Id));
                await GetViewModel();
            }
        }

        /// <summary>
        /// Changes the status field only when the value really changes and the pipeline allows that
        /// move for this type. Example: going from 10 to 5000 when allowed sets the field and
        /// stamps CompletedOn with UTC now, while going to 20 clears CompletedOn.
        /// </summary>
        private async ValueTask StatusChanged(IGenericFormField<WorkOrderUpdateViewModel> field,
            WorkRequestTypeStatusViewModel status)
        {
            int? oldStatus = Convert.ToInt32(field.Value);

            if (Model is not null && status is not null && oldStatus != status.StatusId)
            {
                bool canUpdateStatus =
                    await PipelineService.ShouldUpdateStatus(oldStatus.Value, status.StatusId, Model.WorkOrderTypeId);

                if (canUpdateStatus)
                {
                    field.Value = status.StatusId;
                    if (status.StatusId >= 5000) Model.CompletedOn = DateTime.UtcNow;
                    else Model.CompletedOn = null;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Matches the search text case-insensitively against task name, any assignee's full name,
        /// or the short date string of the due date, which depends on the current culture. An empty
        /// search matches every task because Contains with an empty string is true.
        /// </summary>
        private bool TaskSearch(WorkOrderTaskViewModel task)
        {
            var find = task.Name.Contains(_taskSearch, StringComparison.OrdinalIgnoreCase)

                       || task.Assignees.Any(a => a.FullName.Contains(_taskSearch, StringComparison.OrdinalIgnoreCase))
                       || task.DueDate.ToShortDateString().Contains(_taskSearch, StringComparison.OrdinalIgnoreCase)
                       ;

            return find;
        }

        /// <summary>
        /// Builds a copy of the model whose task list is the current filtered and ordered view, so
        /// the PDF reflects the search box. The file name carries a local sortable timestamp, and
        /// any failure is logged without a snackbar.
        /// </summary>
        private async ValueTask CreateAndDownloadPdf()
        {
            try
            {
                var fileName = $"Work request invoice_{DateTime.Now:s}.pdf";
                var workOrder = Mapper.Map<WorkOrderUpdateViewModel>(Model);
                workOrder.Tasks = GetTasks().ToList();
                var model = Mapper.Map<WorkOrderPdfInput>(workOrder);
                await PdfService.CreateAndDownloadPdf(model, fileName);
                Snackbar.Add("Downloaded PDF", Severity.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the request type name; false while loading or when no
        /// type is loaded.
        /// </summary>
        private bool IsMachineShopWorkRequest()
        {
            if (_isLoading) return false;
            if (_requestType is null) return false;
            return _requestType.Name.Equals("Manufacturing");
        }

        /// <summary>
        /// Archives the work order first and then each non-archived task. A failure at any step
        /// throws into the catch, so earlier updates stay applied and the page shows an error
        /// instead of navigating away.
        /// </summary>
        private async ValueTask ArchiveWorkRequest()
        {
            try
            {
                WorkOrderInput model = Mapper.Map<WorkOrderInput>(Model);
                model.IsArchived = true;

                IServiceResponse<WorkOrderViewModel>? result = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput>
                { Value = model });
                if (result == null || result.Succeeded == false) throw new Exception("There was an error archiving the work request");

                foreach (var task in _tasks)
                {
                    var workTask = Mapper.Map<WorkOrderTaskInput>(task);
                    workTask.IsArchived = true;
                    var archiveTask = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput>()
                        {
                            Value = workTask
                        });
                    if (archiveTask == null || archiveTask.Succeeded == false) throw new Exception("There was an error archiving associated tasks");
                }

                Snackbar.Add("Work request and associated tasks have been archived!", Severity.Success);

                NavigationManager.NavigateTo("/workrequests/archive");
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error("WorkRequests: " + e.Message);
                Snackbar.Add("There was an error archiving the work request and its associated tasks.", Severity.Error);
            }
        }

        /// <summary>
        /// Marks every task on Model as deleted, including archived ones, before the work order
        /// itself. A failing task stops the process before the work order is touched.
        /// </summary>
        private async ValueTask DeleteWorkRequest()
        {
            try
            {
                foreach (var task in Model.Tasks)
                {
                    var workTask = Mapper.Map<WorkOrderTaskInput>(task);

                    workTask.IsDeleted = true;
                    var archiveTask = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput>()
                        {
                            Value = workTask
                        });
                    if (archiveTask == null || archiveTask.Succeeded == false) throw new Exception("There was an error deleting associated tasks");
                }

                WorkOrderInput model = Mapper.Map<WorkOrderInput>(Model);
                model.IsDeleted = true;
                IServiceResponse<WorkOrderViewModel>? result = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput>
                { Value = model });
                if (result == null || result.Succeeded == false) throw new Exception("There was an error deleting the work request");

                Snackbar.Add("Work request and associated tasks have been deleted!", Severity.Success);

                NavigationManager.NavigateTo("/workrequests/archive");
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.Error("WorkRequests: " + e.Message);
                Snackbar.Add("There was an error deleting the work request and its associated tasks.", Severity.Error);
            }
        }

        /// <summary>
        /// Maps the current model into a duplicate view model and opens the create dialog in
        /// duplicate mode; the page reloads only when the dialog returns data.
        /// </summary>
        private async Task Duplicate()
        {
            _modelToDuplicate = Mapper.Map<WorkOrderDuplicateViewModel>(Model);
            var parameters = new DialogParameters<NewDuplicatedWorkRequest>()
            {
                { t => t.Duplicate, true },
                { t => t.ModelToDuplicate, _modelToDuplicate },
            };
            var options = new DialogOptions() { FullWidth = true, MaxWidth = MaxWidth.Large };
            var dialog = await DialogService.ShowAsync<NewDuplicatedWorkRequest>("Create Work Request", parameters, options);
            var result = await dialog.Result;

            if (result.Canceled is false && result.Data is not null)
            {
                await GetViewModel();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// On success the task is removed from the local list and the count is decreased, with no
        /// reload from the server.
        /// </summary>
        private async ValueTask ArchiveTask(WorkOrderTaskViewModel task)
        {
            try
            {
                var inputModel = Mapper.Map<WorkOrderTaskInput>(task);
                inputModel.IsArchived = true;

                IServiceResponse<WorkOrderTaskViewModel>? result =
                    await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput>() { Value = inputModel });
                if (result == null || result.Succeeded == false)
                    throw new Exception("There was an error archiving the task");

                Snackbar.Add("Task has been archived!", Severity.Success);

                _tasks = _tasks.Where(t => t.Id != inputModel.Id);
                _numberOfTasks--;
            }
            catch (Exception e)
            {
                _logger.Error("WorkTasks: " + e.Message);
                Snackbar.Add("There was an error archiving the task", Severity.Error);
            }
        }

        /// <summary>
        /// Same local update as ArchiveTask, but it sets IsDeleted instead of IsArchived.
        /// </summary>
        private async ValueTask DeleteTask(WorkOrderTaskViewModel task)
        {
            try
            {
                var inputModel = Mapper.Map<WorkOrderTaskInput>(task);
                inputModel.IsDeleted = true;
                IServiceResponse<WorkOrderTaskViewModel>? result =
                    await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                        new ModelRequest<WorkOrderTaskInput>() { Value = inputModel });
                if (result == null || result.Succeeded == false)
                    throw new Exception("There was an error deleting the task");

                Snackbar.Add("Task has been deleted!", Severity.Success);

                _tasks = _tasks.Where(t => t.Id != inputModel.Id);
                _numberOfTasks--;
            }
            catch (Exception e)
            {
                _logger.Error("WorkTasks: " + e.Message);
                Snackbar.Add("There was an error deleting the task", Severity.Error);
            }
        }

        /// <summary>
        /// The "_default" group is always shown. "Request Specifications" is hidden when the
        /// request type has no AdditionalData. Any other group needs its customization entry marked
        /// shown and at least one field whose matching update property is shown. Example: a group
        /// that is shown but whose fields all lack a matching shown property stays hidden.
        /// </summary>
        private bool ShowGroup(string groupName)
        {
            if (groupName == "_default") return true;

            if (groupName == "Request Specifications")
            {
                if (string.IsNullOrEmpty(_requestType?.AdditionalData)) return false;
            }

            var custom = _customization.Groups.FirstOrDefault(c => c.Name == groupName);
            var fields = Fields.Where(f => f.GroupName == groupName);

            return custom?.IsShown == true && fields.Any(f =>
                _customUpdateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown == true);
        }

        /// <summary>
        /// Returns false, meaning archive is enabled, when status is 10. It is also enabled when
        /// status is 5000 or above and either the type needs no modifier permission, or the user
        /// has RequestModifier and a DataKey containing the type's Department. Example: status 200
        /// is always disabled. Without a loaded request type it is always disabled.
        /// </summary>
        private bool DisableArchive()
        {
            if (_requestType == null) return true;

            var beyondRequested = Model.StatusId == 10 || Model.StatusId >= 5000;

            var allowAdminArchive = SessionState.HasPermissions(Roles.RequestModifier)
                                    && SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true;

            if (Model.StatusId == 10) return false;
            if (_requestType.NeedsRequestModifierPermission && allowAdminArchive && beyondRequested) return false;
            if (!_requestType.NeedsRequestModifierPermission && beyondRequested) return false;

            return true;
        }

        /// <summary>
        /// Same rules as DisableArchive, applied to one task's status with the work request's type
        /// and permissions.
        /// </summary>
        private bool DisableTaskArchive(WorkOrderTaskViewModel task)
        {
            if (_requestType == null) return true;

            var beyondRequested = task.StatusId == 10 || task.StatusId >= 5000;

            var allowAdminArchive = SessionState.HasPermissions(Roles.RequestModifier)
                                    && SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true;

            if (task.StatusId == 10) return false;
            if (_requestType.NeedsRequestModifierPermission && allowAdminArchive && beyondRequested) return false;
            if (!_requestType.NeedsRequestModifierPermission && beyondRequested) return false;

            return true;
        }
    }
