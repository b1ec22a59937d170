/*
 * Shows one work request, looked up by the route Id, as an editable form, with its tasks, file
 * links, uploads, messages and status pipeline. GetViewModel loads Model and then fills shared
 * state: the list of tasks that are not archived, two link lists, the allowed statuses, the
 * request type with its custom display settings, and the edit flag. The visibility and permission
 * checks read that state. The actions (messages, tasks, submit, file removal, archive, delete,
 * duplicate) call the model services and then mostly reload through GetViewModel. While a load
 * runs, _isLoading makes CanAddTask and IsMachineShopWorkRequest return false.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using Roles = PELSATRA.Nucleus.Authorization.Roles;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

[Route("/manufacturing/workrequests/archive/{Id:int}")]
[Authorize]
public partial class ManWorkRequest : BaseGenericForm<WorkOrderUpdateViewModel>
{
    /// <summary>
    /// Bound from the {Id:int} route segment. It is the key for loading, the ItemId of new messages
    /// and the target of the redirect after submit.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    [CascadingParameter]public SessionState SessionState { get; set; } = default!;
    
    /// <summary>
    /// Holds one expandable group for each distinct field GroupName. They are built once in
    /// OnInitialized and start expanded.
    /// </summary>
    protected List<ExpansionGroup> groups = new List<ExpansionGroup>();
    private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Editable LAN links of the work request. Each load rebuilds them from Model.LanLinks, and
    /// OnSubmit writes them back into Model.LanLinks.
    /// </summary>
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
    [Inject] private IDialogService DialogService { get; set; }

    private MudMessageBox _deleteMessage;
    private FileLinks FileLinks { get; set; }
    /// <summary>
    /// Tasks that are not archived. This is a deferred query over Model.Tasks, and archiving or
    /// deleting a task narrows it locally without a reload.
    /// </summary>
    private IEnumerable<WorkOrderTaskViewModel> _tasks = Enumerable.Empty<WorkOrderTaskViewModel>();
    /// <summary>
    /// Starts true, so the add-task and request-type checks return false until the first load
    /// finishes.
    /// </summary>
    private bool _isLoading = true;
    private MudForm _form;
    [Inject]
    IFileService FileService { get; set; } = default!;
    [Inject]
    FileDownloadService FileDownloadService { get; set; } = default!;
    [Inject]
    private IMapper Mapper { get; set; } = default!;
    [Inject]
    public IModelService<HubFile> HubFileService { get; set; } = default!;
    [Inject] private IModelService<WorkOrderMessage> MessageService { get; set; } = default!;
    [Inject] private IModelService<WorkOrderTask> WorkOrderTaskService { get; set; } = default!;
    [Inject] private IModelService<WorkOrder> WorkOrderService { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    protected int _selectedTaskId;
    [Inject] private IWorkRequestPipelineService PipelineService { get; set; } = default!;
    [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    
    /// <summary>
    /// Statuses the pipeline allows from the current status. They are also searched for the parent
    /// status name and color.
    /// </summary>
    IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
    /// <summary>
    /// An empty search matches every task, because Contains with an empty string returns true.
    /// </summary>
    private string _taskSearch = "";
    private ICollection<FileLinks.FileLink> _tasksFileLinks = new List<FileLinks.FileLink>();
    [Inject] private PdfService? PdfService { get; set; } = default!;
    private bool _valid = true;
    private bool _canEdit;
    
    /// <summary>
    /// Starts with the default customization. A load replaces it only when the request type holds
    /// requirements that differ from it.
    /// </summary>
    private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
    private IReadOnlyList<CustomUpdateProperty> _customUpdateProperties = new List<CustomUpdateProperty>();

    private WorkRequestTypeViewModel? _requestType;
    private int _numberOfTasksFileLinks;
    private bool _pendingUploads;
    /// <summary>
    /// Set to Success when the parent status is not among the allowed statuses or its id is below
    /// 5000. Otherwise it is set to Error.
    /// </summary>
    private Color _color;
    /// <summary>
    /// Files queued for upload until submit. OnSubmit stamps each one with the work order id,
    /// creates it and then clears the list.
    /// </summary>
    private List<HubFileInput> _uploadedFiles = new List<HubFileInput>();
    private string _parentStatus = "";

    /// <summary>
    /// Runs before OnInitializedAsync, so the groups exist before the first load renders any
    /// fields.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        
        // Create a group for each group in the fields.
        Fields
            .Select(f => f.GroupName)
            .Distinct()
            .ToList()
            .ForEach(g =>
        {
            groups.Add(new ExpansionGroup { Name = g, IsExpanded = true});
        });

        // The order comes from ExpansionGroup's own comparison.
        groups.Sort();
            
        _logger.Debug("Groups:");
        groups.ForEach(g =>
        {
            _logger.Debug(g);
        });

        // Until a request type with requirements is loaded, the default customization decides
        // which update properties are shown.
        _customUpdateProperties = _customization.GetUpdateProperties();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Load the View Model
        await GetViewModel();
    }

    private int _numberOfTasks;
    private WorkOrderDuplicateViewModel? _modelToDuplicate;

    /// <summary>
    /// Validate re-runs the form rules. The null-conditional covers the time before the form
    /// reference is assigned on first render.
    /// </summary>
    public override void Refresh()
    {
        // Revalidate the form since the values were changed in code.
        _form?.Validate();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Ties the message to this work request through the route Id, maps it to the service input and
    /// creates it. Only on success does it notify and reload the page data; a failed or null
    /// response shows nothing.
    /// </summary>
    private async ValueTask AddMessage(MessageInput input)
    {
        input.ItemId = Id;
        
        WorkOrderMessageInput messageModel = Mapper.Map<WorkOrderMessageInput>(input);
        
        var response = await MessageService.Create<WorkOrderMessageInput, MessageViewModel>( 
            new ModelRequest<WorkOrderMessageInput>
            { 
                Value = messageModel
            });
        
        // A null response counts as failure through the ?? false.
        if ((response?.Succeeded ?? false) == true)
        {
            Snackbar.Add("User message sent!", Severity.Success);
            await GetViewModel();
        }
    }

    /// <summary>
    /// Opens the NewTask dialog with the work order and project ids. The page reloads only when the
    /// dialog closes with data. InvokeAsync(StateHasChanged) re-renders from the dialog
    /// continuation.
    /// </summary>
    private async void AddTask()
    {
        if (Model == null)
        {
            return;
        }
        
        var parameters = new DialogParameters<NewTask>
        {
            { t => t.WorkOrderId, Model.Id },
            { t => t.ProjectId, Model.ProjectId }
        };

        var options = new DialogOptions()
        {
            FullWidth = true, MaxWidth = MaxWidth.Large
        };

        var dialog = await DialogService.ShowAsync<NewTask>($"Add Task to Work Request - {Model.Name}", parameters, options);

        var result = await dialog.Result;

        if (result.Canceled || result.Data == null)
        {
            return;
        }

        await GetViewModel();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns false while loading. If the request type needs the modifier permission, the user
    /// needs the TaskCreator role and a DataKey that contains the type's Department. Any other case
    /// returns true, including a request type that is not loaded yet. For example, a TaskCreator
    /// whose DataKey lacks the department gets false.
    /// </summary>
    private bool CanAddTask()
    {
        if (_isLoading)
        {
            return false;
        }

        if (_requestType is { NeedsRequestModifierPermission: true })
        {
            if (!SessionState.HasPermissions(Roles.TaskCreator))
            {
                return false;
            }

            UserViewModel? currentUser = SessionState.CurrentUser;
            if (currentUser is null)
            {
                return false;
            }

            // DataKey is the list of departments the user has access to on the front end
            if (currentUser.DataKey?.Contains(_requestType.Department) == true)
            {
                return true;
            }

            return false;
        }

        return true;
    }

    private bool RequiresTime()
    {
        if (_requestType is null)
        {
            return false;
        }

        return _requestType.RequiresTime;
    }

    /// <summary>
    /// True only when the current user's id equals the project engineering lead, the project
    /// manager or the work request owner. Without a user or a model it is false.
    /// </summary>
    private bool CanEditDueDate()
    {
        if (SessionState.CurrentUser is null || Model is null)
        {
            return false;
        }

        if (SessionState.CurrentUser.Id.Equals(Model.ProjectEngineeringLeadId))
        {
            return true;
        }

        if (SessionState.CurrentUser.Id.Equals(Model.ProjectProjectManagerId))
        {
            return true;
        }

        return SessionState.CurrentUser.Id.Equals(Model.OwnerId);
    }

    /// <summary>
    /// Filters with TaskSearch and sorts by DueDate, earliest first. The query is deferred, so it
    /// runs again each time the result is enumerated.
    /// </summary>
    private IEnumerable<WorkOrderTaskViewModel> GetTasks()
    {
        IEnumerable<WorkOrderTaskViewModel>? tasks = _tasks
            .Where(t => TaskSearch(t))
            .OrderBy(t => t.DueDate);

        return tasks ?? Enumerable.Empty<WorkOrderTaskViewModel>();
    }

    /// <summary>
    /// Humanize splits the PascalCase status name into words; for example, "InProgress" becomes "In
    /// progress".
    /// </summary>
    private string GetTaskStatus(WorkOrderTaskViewModel task) =>
        WorkOrderStatus.StatusIdToName(task.StatusId).Humanize();

    /// <summary>
    /// Shows the loading state first, then fetches by Id. On a failed or empty response, Model and
    /// all derived state keep their previous values and only the loading flag is cleared.
    /// </summary>
    private async ValueTask GetViewModel()
    {
        _isLoading = true;
        StateHasChanged();
        
        var response = await WorkOrderService.Get<WorkOrderUpdateViewModel>(new ModelRequest<int>{ Value = Id });

        if (response is null || response.Succeeded is false || response.Result is null)
        {
            // Do nothing for now
        }
        else
        {
            Model = response.Result;

            // Stays a deferred query over Model.Tasks, while _numberOfTasks is counted once here.
            _tasks = Model.Tasks.Where(t => t.IsArchived == false);
            _numberOfTasks = _tasks.Count();

            // Wraps each link string in a FileLink, so the FileLinks component can edit it.
            _fileLinks = Model.LanLinks
                .Select(f => new FileLinks.FileLink { Link = f })
                .ToList() ?? new List<FileLinks.FileLink>();
            
         
            _tasksFileLinks = Model.TaskLanLinks
                .Select(f => new FileLinks.FileLink { Link = f })
                .ToList() ?? new List<FileLinks.FileLink>();

            _numberOfTasksFileLinks = _tasksFileLinks.Count;
            
            // Get status options
            // Get Request Type for available statuses
            if (Model.WorkOrderTypeId != 0)
            {
                _requestStatuses = await PipelineService.GetAvailableWorkRequestStatues(Model.StatusId, Model.WorkOrderTypeId);

                // If the parent status is not among the allowed statuses, its name becomes empty
                // and the color becomes Success.
                WorkRequestTypeStatusViewModel? parentStatus =
                    _requestStatuses.FirstOrDefault(s => s.StatusId == Model.ParentStatusId);
                _parentStatus = parentStatus?.Name ?? "";
                if (parentStatus == null || parentStatus.StatusId < 5000)
                {
                    _color = Color.Success;
                }
                else
                {
                    _color = Color.Error;
                }
                
                var response2 = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
                {
                    Value = Model.WorkOrderTypeId
                });
                if (response2 != null)
                {
                    if (response2.Succeeded && response2.Result != null)
                    {
                        _requestType = response2.Result;
                        if (_requestType != null)
                        {
                            // With no stored requirements, the default customization is serialized
                            // into the request type. This happens only on the local view model,
                            // since no save call follows here.
                            if (string.IsNullOrEmpty(_requestType.WorkOrderRequirements))
                            {
                                _requestType.WorkOrderRequirements = JsonConvert.SerializeObject(_customization);
                                _customUpdateProperties = _customization.GetUpdateProperties();
                            }
                            else
                            {
                                // A JSON null literal deserializes to null and falls back to the
                                // default. A differing set is normalized by CheckCustomWorkOrder
                                // before it drives property visibility.
                                var requirements =
                                    JsonConvert.DeserializeObject<CustomWorkOrder>(_requestType.WorkOrderRequirements) ??
                                    CustomWorkOrder.CreateDefault();
                                if (!_customization.Equals(requirements))
                                {
                                    requirements = CustomWorkOrder.CheckCustomWorkOrder(requirements);
                                    _customization = requirements;
                                    _customUpdateProperties = _customization.GetUpdateProperties();
                                }
                            }
                        }
                    }
                }
                
                //Update model to update status
                var input = Mapper.Map<WorkOrderInput>(Model);

                // Edit rights are decided by the pipeline from the entity's status id and the
                // entity mapped from the current model.
                var viewOnly = Mapper.Map<WorkOrder>(Model);
                var canEdit = await PipelineService.CanEdit(viewOnly.StatusId, viewOnly);

                _canEdit = canEdit;
            }
        }

        _isLoading = false;
        StateHasChanged();
    }

    private void OnCancel()
    {
        NavigationManager.NavigateTo("/manufacturing/workrequests/archive");
    }
    
    /// <summary>
    /// Gets a URL for the object key from the file service and fetches the bytes over HTTP into
    /// memory. It then hands them to the download service with a MIME type that is looked up from
    /// the file name plus extension.
    /// </summary>
    private async void Download(HubFileViewModel file)
    {
        var response = await FileService.Download(new FileDownloadRequest { Key = file.ObjectKey });
        var fileName = file.Name + file.Extension;
        var contentType = MimeTypes.GetMimeType(fileName);
        _logger.Trace($"Downloading '{fileName}' from {response.URL}");
        
        var httpClient = new HttpClient();
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, response.URL);
        var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage);
        
        MemoryStream stream = new MemoryStream();

        if (httpResponseMessage.Content != null)
        {
            await httpResponseMessage.Content.CopyToAsync(stream);
        }

        await FileDownloadService.DownloadFileFromStream(fileName, stream, contentType);
    }

    /// <summary>
    /// Does nothing until the message box reference exists. Deletion and reload happen only when
    /// the box returns a value; a null result leaves the file in place.
    /// </summary>
    private async void RemoveFile(HubFileViewModel file)
    {
        if (_deleteMessage is null) return;
        var result = await _deleteMessage.ShowAsync();

        if (result.HasValue)
        {
            await HubFileService.Delete<HubFileViewModel>(new ModelRequest<int> { Value = file.Id });
            await GetViewModel();
        }
    }
    
    /// <summary>
    /// AddLink first commits any link still being typed, so it is included in Model.LanLinks.
    /// Queued uploads are created after the update call whether or not it succeeded. The page then
    /// navigates to its own route and reloads.
    /// </summary>
    private async void OnSubmit()
    {
        // Check if the current file link needs to be added
        FileLinks.AddLink();
        Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();
        var input = Mapper.Map<WorkOrderInput>(Model);
        var response = await WorkOrderService.Update<WorkOrderInput, WorkOrderUpdateViewModel>(
            new ModelRequest<WorkOrderInput>
            {
                Value = input
            });
        
        // go through then upload files
        _uploadedFiles.ForEach(f => { f.WorkOrderId = Model.Id; });
        
        foreach (var file in _uploadedFiles)
        {
            await HubFileService.Create<HubFileInput, HubFileViewModel>(
                new ModelRequest<HubFileInput>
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
                // One server message gives one error snackbar, several give one snackbar each, and
                // none gives a generic error.
                switch (response.Messages.Count)
                {
                    case 1:
                        Snackbar.Add(response.Messages.First(), Severity.Error);
                        break;
                    case > 1:
                    {
                        foreach (string message in response.Messages)
                        {
                            Snackbar.Add(message, Severity.Error);
                        }

                        break;
                    }
                    default:
                        Snackbar.Add("There was an error updating the Work Request", Severity.Error);
                        break;
                }
            }
            
            NavigationManager.NavigateTo(Routes.ManufacturingWorkRequest(Id));
            
            await GetViewModel();
        }
    }
    
    /// <summary>
    /// field.Value holds the current status id. A new status is applied only when it differs and
    /// the pipeline allows the transition for this request type. Ids of 5000 and above set
    /// CompletedOn to the current UTC time; lower ids clear it. For example, moving from 200 to
    /// 5000 sets it, and moving back to 200 clears it.
    /// </summary>
    private async ValueTask StatusChanged(IGenericFormField<WorkOrderUpdateViewModel> field, WorkRequestTypeStatusViewModel? status)
    {
        int oldStatusId = Convert.ToInt32(field.Value);
        if (Model != null && status != null && oldStatusId != status.StatusId)
        {
            var allowChange = await PipelineService.ShouldUpdateStatus(oldStatusId, status.StatusId,
                Model.WorkOrderTypeId);

            if (allowChange)
            {
                field.Value = status.StatusId;
                if (status.StatusId >= 5000)
                {
                    Model.CompletedOn = DateTime.UtcNow;
                }
                else
                {
                    Model.CompletedOn = null;
                }

                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// "_default" is always shown. "Request Specifications" is hidden when the request type has no
    /// AdditionalData. Any other group needs its customization entry marked IsShown and at least
    /// one field whose DisplayName matches a shown update property. A field with no matching
    /// property counts as hidden.
    /// </summary>
    private bool ShowGroup(string groupName)
    {
        if (groupName == "_default")
        {
            return true;
        }

        if (groupName == "Request Specifications")
        {
            // If there is no data to show in "Request Specifications" then don't show the group
            var custom = _requestType?.AdditionalData;
            if (string.IsNullOrEmpty(custom))
            {
                return false;
            }
        }

        // Find field group
        CustomGroups? fieldGroup = _customization.Groups.FirstOrDefault(c => c.Name == groupName);
        IEnumerable<IGenericField<WorkOrderUpdateViewModel>>? groupFields =
            Fields.Where(f => f.GroupName == groupName);

        return fieldGroup?.IsShown == true && groupFields.Any(f =>
            _customUpdateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown ?? false);
    }

    /// <summary>
    /// Returns true, meaning disabled, when no request type is loaded. Status 10 always enables
    /// archiving. Otherwise the status must be 10 or at least 5000, and types that need the
    /// modifier permission also require the RequestModifier role plus the type's department in the
    /// user's DataKey. For example, status 5000 on such a type, with a user lacking the department,
    /// stays disabled.
    /// </summary>
    private bool DisableArchive()
    {
        if (_requestType is null)
        {
            return true;
        }

        bool isConcluded = Model.StatusId == 10 ||
                           Model.StatusId >= 5000;

        bool hasAdmin = SessionState.HasPermissions(Roles.RequestModifier) && 
                        (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true);

        if (Model.StatusId == 10)
        {
            return false;
        }
        
        switch (_requestType.NeedsRequestModifierPermission)
        {
            case true when hasAdmin && isConcluded:
            case false when isConcluded:
                return false;
        }

        return true;
    }

    /// <summary>
    /// A failed or null response is turned into an exception, so the catch logs it and shows one
    /// error message. On success the task is removed from the local list and the count is lowered,
    /// without a reload.
    /// </summary>
    private async ValueTask ArchiveTask(WorkOrderTaskViewModel task)
    {
        try
        {
            WorkOrderTaskInput inputModel = Mapper.Map<WorkOrderTaskInput>(task);
            inputModel.IsArchived = true;

            var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                new ModelRequest<WorkOrderTaskInput>
                {
                    Value = inputModel
                });
        
            if (response is null || response.Succeeded is false)
            {
                throw new Exception("There was an error archiving the task");
            }
        
            Snackbar.Add("Task has been archived!", Severity.Success);
        
            // Stacks another deferred filter on _tasks, so the task stays hidden even though
            // Model.Tasks still contains it.
            _tasks = _tasks.Where(t => t.Id != inputModel.Id);
            _numberOfTasks -= 1;
        }
        catch (Exception e)
        {
            _logger.Error("WorkTasks: " + e.Message);
            Snackbar.Add("There was an error archiving the task", Severity.Error);
        }
    }
    
    /// <summary>
    /// Follows the same flow as ArchiveTask, except that it sets IsDeleted on the task's input and
    /// sends that as an update.
    /// </summary>
    private async ValueTask DeleteTask(WorkOrderTaskViewModel task)
    {
        try
        {
            WorkOrderTaskInput inputModel = Mapper.Map<WorkOrderTaskInput>(task);
            inputModel.IsDeleted = true;
            
            var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                new ModelRequest<WorkOrderTaskInput>
                {
                    Value = inputModel
                });
        
            if (response is null || response.Succeeded is false)
            {
                throw new Exception("There was an error deleting the task");
            }
        
            Snackbar.Add("Task has been deleted!", Severity.Success);
        
            _tasks = _tasks.Where(t => t.Id != inputModel.Id);
            _numberOfTasks -= 1;
        }
        catch (Exception e)
        {
            _logger.Error("WorkTasks: " + e.Message);
            Snackbar.Add("There was an error deleting the task", Severity.Error);
        }
    }
    
    /// <summary>
    /// Maps the current model into a duplicate view model and opens the creation dialog with
    /// Duplicate set to true. The page reloads only when the dialog returns data.
    /// </summary>
    private async Task Duplicate()
    {
        _modelToDuplicate = Mapper.Map<WorkOrderDuplicateViewModel>(Model);

        
        var parameters = new DialogParameters<NewDuplicatedWorkRequest>
        {
            { t => t.Duplicate, true },
            { t => t.ModelToDuplicate, _modelToDuplicate },
        };

        var options = new DialogOptions()
        {
            FullWidth = true, MaxWidth = MaxWidth.Large
        };
        var dialog = await DialogService.ShowAsync<NewDuplicatedWorkRequest>($"Create Work Request", parameters, options);
        var result = await dialog.Result;
        if (result.Canceled || result.Data == null)
        {
            return;
        }

        await GetViewModel();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// True only after loading, when the request type's Name equals "Manufacturing" by exact,
    /// case-sensitive comparison.
    /// </summary>
    private bool IsMachineShopWorkRequest()
    {
        if (_isLoading)
        {
            return false;
        }

        if (_requestType is null)
        {
            return false;
        }

        return _requestType.Name.Equals("Manufacturing");
    }

    /// <summary>
    /// Archives the work request first, then each task in _tasks, which holds only tasks that are
    /// not archived. The first failure stops the loop and jumps to the catch. Updates already made
    /// are not undone.
    /// </summary>
    private async ValueTask ArchiveWorkRequest()
    {
        try
        {
            WorkOrderInput input = Mapper.Map<WorkOrderInput>(Model);

            input.IsArchived = true;
            
            var response = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                new ModelRequest<WorkOrderInput>
                {
                    Value = input
                });

            if (response is null || response.Succeeded is false)
            {
                throw new Exception("There was an error archiving the work request");
            }

            foreach (var task in _tasks)
            {
                WorkOrderTaskInput inputModel = Mapper.Map<WorkOrderTaskInput>(task);
                inputModel.IsArchived = true;
                
                var response1 = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskInput>
                    {
                        Value = inputModel
                    });
    
                if (response1 is null || response1.Succeeded is false)
                {
                    throw new Exception("There was an error archiving associated tasks");
                }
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
    /// Marks every task in Model.Tasks as deleted, including archived ones, before the work request
    /// itself. Any failure jumps to the catch, leaving earlier updates in place.
    /// </summary>
    private async ValueTask DeleteWorkRequest()
    {
        try
        {
            foreach (var task in Model.Tasks)
            {
                WorkOrderTaskInput inputModel = Mapper.Map<WorkOrderTaskInput>(task);
                inputModel.IsDeleted = true;
                
                var response = await WorkOrderTaskService.Update<WorkOrderTaskInput, WorkOrderTaskViewModel>(
                    new ModelRequest<WorkOrderTaskInput>
                    {
                        Value = inputModel
                    });
        
                if (response is null || response.Succeeded is false)
                {
                    throw new Exception("There was an error deleting associated tasks");
                }
            }
            
            WorkOrderInput input = Mapper.Map<WorkOrderInput>(Model);

            input.IsDeleted = true;
            
            var response2 = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(
                new ModelRequest<WorkOrderInput>
                {
                    Value = input
                });

            if (response2 is null || response2.Succeeded is false)
            {
                throw new Exception("There was an error deleting the work request");
            }
            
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
    /// Uses the same rules as DisableArchive, applied to the task's status instead of the work
    /// request's.
    /// </summary>
    private bool DisableTaskArchive(WorkOrderTaskViewModel task)
    {
        if (_requestType is null)
        {
            return true;
        }

        bool isConcluded = task.StatusId == 10 ||
                           task.StatusId >= 5000;

        bool hasAdmin = SessionState.HasPermissions(Roles.RequestModifier) && 
                        (SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true);

        if (task.StatusId == 10)
        {
            return false;
        }
        
        switch (_requestType.NeedsRequestModifierPermission)
        {
            case true when hasAdmin && isConcluded:
            case false when isConcluded:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive match on the task name, on any assignee's full name, or on the due date's
    /// short date string, whose format depends on the current culture. For example, "pump" matches
    /// a task named "Pump housing".
    /// </summary>
    private bool TaskSearch(WorkOrderTaskViewModel task)
    {
        bool containsName = task.Name.Contains(_taskSearch, StringComparison.OrdinalIgnoreCase);
        bool containsAssignee = task.Assignees.Any(a => a.FullName.Contains(_taskSearch, StringComparison.OrdinalIgnoreCase));
        bool containsDate = task.DueDate.ToShortDateString().Contains(_taskSearch, StringComparison.OrdinalIgnoreCase);
        return containsName || containsAssignee || containsDate;
    }

    /// <summary>
    /// The file name carries the current local time in the sortable "s" format. A copy of the model
    /// gets the filtered and sorted task list, so the PDF shows the same tasks as the current
    /// search. Failures are only logged, with no snackbar.
    /// </summary>
    private async ValueTask CreateAndDownloadPdf()
    {
        try
        {
            var filename = $"Work request invoice_{DateTime.Now:s}.pdf";

            WorkOrderUpdateViewModel? pdfModel = Mapper.Map<WorkOrderUpdateViewModel>(Model);
            pdfModel.Tasks = GetTasks().ToList();

            WorkOrderPdfInput model = Mapper.Map<WorkOrderPdfInput>(pdfModel);
            await PdfService.CreateAndDownloadPdf(model, filename);
            Snackbar.Add("Downloaded PDF", Severity.Success);
        }
        catch (Exception error)
        {
            _logger.Error(error.Message);
        }
    }
}
