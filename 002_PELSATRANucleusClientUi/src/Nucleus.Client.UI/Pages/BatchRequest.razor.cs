/*
 * A routed Blazor page that loads one batch record by its route Id and edits it through grouped
 * generic form fields, a billing panel, file and link sections, an editable parts list, and a side
 * panel with messages and child requests. GetViewModel is the central load: it fetches the record,
 * then its request type, customization, status lists and edit permission, and it rebuilds the
 * page-held request and link lists. Messages, submits, file removals and added requests all end in
 * that reload. Workflow buttons set Model.StatusId and call OnSubmit, which maps Model plus the
 * page-held lists into one update. The markup is built by hand in BuildRenderTree from fields the
 * load fills in.
 */
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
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

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

/// <summary>
/// The int constraint binds the route segment to Id, which GetViewModel uses as the fetch key.
/// Authorize only requires a signed-in user; the manufacturing permission check happens in
/// PermissionsView inside the render tree.
/// </summary>
[Route("/manufacturing/jobs/archive/{Id:int}")]
[Authorize]
public class BatchRequest : BaseGenericForm<BatchRequestUpdateViewModel>
{
    /// <summary>
    /// SVG markup passed as the Icon or AdornmentIcon attribute of MudBlazor components. MenuIcon
    /// is used by every archive menu, AddIcon by the add-request button, SearchIcon by the parts
    /// search box and DownloadIcon by each file chip.
    /// </summary>
    const string MenuIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 10c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm12 0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2zm-6 0c-1.1 0-2 .9-2 2s.9 2 2 2 2-.9 2-2-.9-2-2-2z\"/>";
    const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";

    /// <summary>
    /// NLog logger for this page. It gets Trace output for groups and field editability, Debug
    /// output for link counts, and Error output for archive and delete failures.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private Dictionary<string, object> _additionalData = new();

    /// <summary>
    /// Captured by AddComponentReferenceCapture in BuildRenderTree. It stays null until the first
    /// render, so a RemoveFile call before then does nothing.
    /// </summary>
    private MudMessageBox _deleteMessage;

    /// <summary>
    /// Two-way bound to the MudForm IsValid value. It starts true, so Save is enabled before the
    /// first validation runs. Once false, it disables both Review and Save Changes.
    /// </summary>
    bool _valid = true;
    private MudForm _form;
    /// <summary>
    /// Reference to the FileLinks component, captured in RenderGroupFields. OnSubmit calls AddLink
    /// on it, when it is set, before it copies _fileLinks into Model.LanLinks.
    /// </summary>
    private FileLinks _fileLink;

    /// <summary>
    /// Rebuilt from Model.LanLinks on every load and two-way bound to FileLinks. OnSubmit projects
    /// it back to plain link strings.
    /// </summary>
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
    /// <summary>
    /// Result of PipelineService.CanEdit for the loaded status. RenderGroupFields ANDs it with each
    /// field's CanModify, and CanReview requires it.
    /// </summary>
    bool _canEdit;
    /// <summary>
    /// Set from the BillingModifier role at the end of every load, including failed ones. When
    /// false it disables the billing type select and the fixed amount field.
    /// </summary>
    bool _canEditBillingType;
    /// <summary>
    /// True from construction until the first load finishes. GetViewModel sets it true and then
    /// false, and the accept and approve handlers set it before submitting. RenderLoadingButton
    /// swaps its label for a spinner while it is true.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// Child count at the last load. At zero, the Request Specifications group shows the parts
    /// editor and the Parts tab is hidden. Otherwise the count appears in the tab title.
    /// </summary>
    int _numberOfRequests;
    Request? _newRequest = new();
    /// <summary>
    /// Two-way bound to FileArea. While true, Save Changes and Review stay disabled.
    /// </summary>
    bool _pendingUploads;

    /// <summary>
    /// Bound to the search box with Immediate, so it updates on every keystroke. An empty string
    /// matches every child, because string.Contains with an empty value returns true.
    /// </summary>
    string _requestSearch = string.Empty;
    /// <summary>
    /// The loaded Model.Children, kept separately as the source that GetRequests filters and sorts.
    /// </summary>
    IEnumerable<WorkOrderUpdateViewModel> _children = Enumerable.Empty<WorkOrderUpdateViewModel>();

    /// <summary>
    /// One entry per distinct field group name, built once in OnInitialized. Each entry holds its
    /// panel's expanded state, so that state survives reloads.
    /// </summary>
    List<ExpansionGroup> _groups = new();

    int _selectedRequestId;
    /// <summary>
    /// Editable copy of Model.Requests, cleared and refilled on each load. It is two-way bound to
    /// BatchArea and serialized into dto.Requests by OnSubmit.
    /// </summary>
    List<Request> _requests = new();
    /// <summary>
    /// New uploads collected by FileArea. OnSubmit stamps each one with Model.Id, creates it
    /// through HubFileService, then clears the list.
    /// </summary>
    List<HubFileInput> _uploadedFiles = new();

    /// <summary>
    /// Starts as the default customization and is replaced by the request type's deserialized
    /// WorkOrderRequirements once the type loads. ShowGroup reads its Groups.
    /// </summary>
    CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
    /// <summary>
    /// Per-field settings looked up by field display name. IsShown decides whether a field is
    /// rendered and CanModify whether it can be edited. A missing entry counts as hidden.
    /// </summary>
    IReadOnlyList<CustomUpdateProperty> _customUpdateProperties = new List<CustomUpdateProperty>();

    /// <summary>
    /// Both status lists are filled by the same pipeline call during a load. This one only supplies
    /// names for child statuses in GetStatus; _requestStatuses feeds the status select.
    /// </summary>
    IEnumerable<WorkRequestTypeStatusViewModel> _workRequestTypeStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
    IEnumerable<WorkRequestTypeStatusViewModel> _requestStatuses = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
    /// <summary>
    /// Null until the request type loads, and it stays null when WorkOrderTypeId is 0. Most checks
    /// treat null as "flag off", while DisableArchive treats it as disabled.
    /// </summary>
    WorkRequestTypeViewModel? _requestType;

    #region Paramaters

    /// <summary>
    /// Route value from the page route. It is also written into every message as ItemId.
    /// </summary>
    [Parameter]
    public int Id { get; set; }

    /// <summary>
    /// Dereferenced without a null check for permissions and for the current user, so an ancestor
    /// has to cascade it.
    /// </summary>
    [CascadingParameter]
    public SessionState SessionState { get; set; }

    #endregion

    #region Services

    /// <summary>
    /// Each IModelService call takes a ModelRequest wrapper. Callers check the returned response
    /// for null and Succeeded, then read Result or Messages.
    /// </summary>
    [Inject] IModelService<Data.Models.BatchRequest> BatchRequestService { get; set; }
    [Inject] IDialogService DialogService { get; set; }
    [Inject] FileDownloadService FileDownloadService { get; set; }
    [Inject] IFileService FileService { get; set; }
    [Inject] public IModelService<HubFile> HubFileService { get; set; }
    [Inject] IMapper Mapper { get; set; }
    [Inject] IModelService<WorkOrderMessage> MessageService { get; set; }
    [Inject] NavigationManager NavigationManager { get; set; }
    [Inject] IWorkRequestPipelineService PipelineService { get; set; }
    [Inject] IModelService<Data.Models.WorkRequestType> RequestTypeService { get; set; }
    [Inject] IModelService<WorkOrder> WorkOrderService { get; set; }
    [Inject] ISnackbar Snackbar { get; set; }

    #endregion

    /// <summary>
    /// Runs before OnInitializedAsync, so _groups and the default field settings exist for the
    /// first render, before any data arrives.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Fields comes from the base form. Distinct gives one group per name: fields grouped
        // "_default", "Files", "_default" produce two groups, both expanded. Sort then uses
        // ExpansionGroup's default comparer.
        Fields.Select(f => f.GroupName).Distinct().ToList().ForEach(g => { _groups.Add(new ExpansionGroup() { Name = g, IsExpanded = true }); });
        _groups.Sort();
        _logger.Trace("Groups:");
        _groups.ForEach(g => { _logger.Trace(g); });


        // Gives field rendering a set of settings from the default customization until
        // GetViewModel swaps in the request type's own.
        _customUpdateProperties = _customization.GetUpdateProperties();
    }

    /// <summary>
    /// The first render can happen before this await completes. Render code must therefore cope
    /// with the state that exists before loading, and GetViewModel re-renders on its own.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await GetViewModel();
        StateHasChanged();
    }

    /// <summary>
    /// Sets ItemId to this page's Id so the message belongs to this batch, then maps the input with
    /// AutoMapper. On success it shows a toast and reloads everything, so the new message appears.
    /// A failed or null response shows nothing.
    /// </summary>
    async ValueTask AddMessage(MessageInput input)
    {
        input.ItemId = Id;
        var dto = Mapper.Map<WorkOrderMessageInput>(input);
        var response = await MessageService.Create<WorkOrderMessageInput, MessageViewModel>(new ModelRequest<WorkOrderMessageInput>()
        {
            Value = dto
        });
        if (response?.Succeeded ?? false)
        {
            Snackbar.Add("User message sent!", Severity.Success);
            await GetViewModel();
        }
    }

    /// <summary>
    /// Opens the NewWorkRequest dialog with this batch as parent, plus its project and request
    /// type. The page reloads only when the dialog closes without cancel and returns data.
    /// </summary>
    async void AddRequest()
    {
        if (Model == null)
            return;

        var options = new DialogOptions() { FullWidth = true, MaxWidth = MaxWidth.Large, CloseButton = true };
        var parameters = new DialogParameters<NewWorkRequest>();
        parameters.Add(r => r.ParentId, Model.Id);
        parameters.Add(r => r.ProjectId, Model.ProjectId);
        // Passes null while the request type is not loaded.
        parameters.Add(r => r.WorkOrderTypeId, _requestType?.Id);
        var dialog = DialogService.Show<NewWorkRequest>($"Add Work Request to Job - {Model.Name}", parameters, options);
        var result = await dialog.Result;
        if (result.Canceled == false && result.Data != null)
        {
            await GetViewModel();
            StateHasChanged();
        }
    }

    /// <summary>
    /// A null request means the batch itself; otherwise it means one child. In both cases the whole
    /// record is mapped, IsArchived is set, and the full record is sent as an update. Failures are
    /// thrown into the shared catch, which logs and picks the toast text from the same null check.
    /// The child branch does not reload, so the list changes only on the next load.
    /// </summary>
    async ValueTask ArchiveRequest(WorkOrderUpdateViewModel? request = null)
    {
        try
        {
            if (request == null)
            {
                var dto = Mapper.Map<BatchRequestInput>(Model);
                dto.IsArchived = true;
                var response = await BatchRequestService.Update<BatchRequestInput, Data.ViewModels.BatchRequestViewModel>(new ModelRequest<BatchRequestInput>() { Value = dto });
                if (response == null || !response.Succeeded)
                {
                    // Throwing here sends both the null-response case and the unsuccessful case
                    // through the single catch below.
                    throw new Exception("There was an error archiving the Job");
                }

                Snackbar.Add("Job has been archived!", Severity.Success);
                // Leaves the page after a successful batch archive, since the archived record is
                // no longer edited here.
                NavigationManager.NavigateTo("/workrequests/archive", false, false);
            }
            else
            {

                var pDto = Mapper.Map<WorkOrderInput>(request);
                pDto.IsArchived = true;

                var pResponse = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput>() { Value = pDto });
                if (pResponse == null || !pResponse.Succeeded)
                {
                    throw new Exception("There was an error archiving the Work Request");
                }

                Snackbar.Add("Work Request has been archived!", Severity.Success);
            }
        }
        catch (Exception x)
        {
            _logger.Error(x);
            if (request == null)
                Snackbar.Add("There was an error archiving the Job", Severity.Error);
            else
                Snackbar.Add("There was an error archiving the Work Request", Severity.Error);
        }
    }

    /// <summary>
    /// Validator passed to BatchArea. A request needs a non-empty name. When the Request
    /// Specifications property can be modified, it also needs at least one field, and every field
    /// value must have non-empty text. For example, fields {Qty: 3, Material: ""} fail on Material.
    /// When the property cannot be modified, or has no entry, only the name is checked.
    /// </summary>
    bool CanAddRequest(Request request)
    {
        if (string.IsNullOrEmpty(request.Name))
            return false;

        var cup = _customUpdateProperties.FirstOrDefault(c => c.Name == "Request Specifications");
        if (cup?.CanModify == true && request.Fields.Count == 0)
            return false;

        if (cup?.CanModify == true)
            foreach (var field in request.Fields)
            {
                if (field.Value == null || String.IsNullOrEmpty(field.Value.ToString()))
                    return false;
            }

        return true;
    }

    /// <summary>
    /// Overload used by RenderRequestList. It returns true unconditionally, so the add-request
    /// button is always rendered.
    /// </summary>
    bool CanAddRequest()
    {
        return true;
    }

    /// <summary>
    /// Mirrors ArchiveRequest with IsDeleted. A child delete returns right after its toast, without
    /// navigating or reloading. A batch delete maps the whole Model and navigates away on success.
    /// </summary>
    async ValueTask DeleteRequest(WorkOrderUpdateViewModel? request = null)
    {
        try
        {
            if (request != null)
            {
                var pDto = Mapper.Map<WorkOrderInput>(request);
                pDto.IsDeleted = true;

                var pResponse = await WorkOrderService.Update<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput>() { Value = pDto });
                if (pResponse == null || !pResponse.Succeeded)
                {
                    throw new Exception("There was an error deleting the Work Request");
                }

                Snackbar.Add("Work Request has been deleted!", Severity.Success);
                return;
            }

            var dto = Mapper.Map<BatchRequestInput>(Model);
            dto.IsDeleted = true;
            var response = await BatchRequestService.Update<BatchRequestInput, Data.ViewModels.BatchRequestViewModel>(new ModelRequest<BatchRequestInput>() { Value = dto });
            if (response == null || !response.Succeeded)
            {
                throw new Exception("There was an error deleting the Job");
            }

            Snackbar.Add("Job has been deleted!", Severity.Success);
            NavigationManager.NavigateTo("/manufacturing/workrequests/archive", false, false);
        }
        catch (Exception x)
        {
            _logger.Error(x);
            if (request == null)
                Snackbar.Add("There was an error deleting the Job", Severity.Error);
            else
                Snackbar.Add("There was an error deleting the Work Request", Severity.Error);
        }

    }

    /// <summary>
    /// Shared by the Archive and Delete menu items, for the batch and for each child. The request
    /// argument only matters for the children check; every later rule reads the batch Model. Trace:
    /// status 10 enables. With status 5000 and no modifier requirement, it enables. Status 4
    /// disables. If a modifier is required, the user must be a modifier and the status must be 10
    /// or at least 5000.
    /// </summary>
    bool DisableArchive(WorkOrderUpdateViewModel? request = null)
    {
        //If a request has children don't allow it to be archived
        if (request == null && Model.Children.Any())
            return true;

        //If the request type for the request still hasn't loaded return true
        //If we do not know the request type the security validation will likely fail
        //and we risk whacking the db if we try to change the IsArchived.
        if (_requestType == null)
            return true;

        // True for status 10 or any status of 5000 and above. For example, 6000, which OnDeny
        // sets, counts.
        bool isClosedOrCompleted = Model.StatusId == 10 || Model.StatusId >= 5000;
        // Needs both the RequestModifier role and a current user whose DataKey contains the
        // request type's department. A missing user or DataKey yields false.
        bool isModifier = SessionState.HasPermissions(Roles.RequestModifier) && SessionState.CurrentUser?.DataKey?.Contains(_requestType.Department) == true;

        if (Model.StatusId == 10)
            return false;

        if (_requestType.NeedsRequestModifierPermission && isModifier && isClosedOrCompleted)
            return false;

        if (!_requestType.NeedsRequestModifierPermission && isClosedOrCompleted)
            return false;

        return true;
    }

    /// <summary>
    /// Asks FileService for a URL by the file's object key, fetches that URL over HTTP, and buffers
    /// the body into a MemoryStream. It then hands the stream to FileDownloadService with a MIME
    /// type derived from name plus extension. For example, "report" + ".pdf" is looked up as
    /// "report.pdf".
    /// </summary>
    async void Download(HubFileViewModel file)
    {
        var result = await FileService.Download(new FileDownloadRequest() { Key = file.ObjectKey });
        var fileName = file.Name + file.Extension;
        var contentType = MimeTypes.GetMimeType(fileName);
        _logger.Trace($"Downloading '{fileName}' from {result.URL}");
        var httpClient = new HttpClient();
        HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, result.URL);
        var httpResult = await httpClient.SendAsync(httpRequest);
        var stream = new MemoryStream();
        if (httpResult.Content != null)
            await httpResult.Content.CopyToAsync(stream);
        await FileDownloadService.DownloadFileFromStream(fileName, stream, contentType);
    }

    /// <summary>
    /// Looks up a child's status name in the type's status list. It returns an empty string when
    /// none matches, so the item reads "Status: " with nothing after it.
    /// </summary>
    string GetStatus(WorkOrderUpdateViewModel request)
    {
        return _workRequestTypeStatuses
            .FirstOrDefault(s => s.StatusId == request.StatusId)?.Name ?? "";
    }

    /// <summary>
    /// Central load used after every change. It fetches the batch by Id, then, when a request type
    /// is set, loads the type, its customization and its statuses. It then asks the pipeline
    /// whether editing is allowed and rebuilds the editable request list. The loading flag brackets
    /// the whole sequence with a render at each end.
    /// </summary>
    async ValueTask GetViewModel()
    {
        _isLoading = true;
        // Renders immediately so loading buttons show their spinner during the awaits below.
        StateHasChanged();

        var response = await BatchRequestService.Get<BatchRequestUpdateViewModel>(new ModelRequest<int>() { Value = Id });
        if (response != null && response.Succeeded)
        {
            // Replaces the whole Model, so any unsaved edits on the page are discarded by every
            // reload.
            Model = response.Result;
            _numberOfRequests = Model.Children.Count;
            _children = Model.Children;
            _fileLinks = Model.LanLinks.Select(f => new FileLinks.FileLink() { Link = f }).ToList() ?? new();

            // A WorkOrderTypeId of 0 means no type is fetched. _requestType, the customization and
            // both status lists then keep their previous values.
            if (Model.WorkOrderTypeId != 0)
            {
                var type = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>() { Value = Model.WorkOrderTypeId });
                if (type != null && type.Succeeded && type.Result != null)
                {
                    _requestType = type.Result;
                    if (_requestType != null)
                    {
                        if (Model.WorkOrderTypeId != 0)
                        {
                            // Fetches the statuses the pipeline allows from the current status for
                            // this type. The select offers only these.
                            var statuses = await PipelineService.GetAvailableWorkRequestStatues(Model.StatusId, Model.WorkOrderTypeId);
                            _requestStatuses = statuses;
                            _requestStatuses.FirstOrDefault(s => s.StatusId == Model.ParentStatusId);
                        }

                        // With no stored requirements, the default customization is serialized
                        // onto the in-memory type, and field settings come from the default.
                        if (String.IsNullOrEmpty(_requestType.WorkOrderRequirements))
                        {
                            _requestType.WorkOrderRequirements = Newtonsoft.Json.JsonConvert.SerializeObject(_customization);
                            _customUpdateProperties = _customization.GetUpdateProperties();
                        }
                        else
                        {
                            // Deserializes the stored customization, falling back to the default
                            // when the JSON yields null. CheckCustomWorkOrder then normalizes it
                            // before the field settings are read from it.
                            var cw = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomWorkOrder>(_requestType.WorkOrderRequirements) ?? CustomWorkOrder.CreateDefault();
                            cw = CustomWorkOrder.CheckCustomWorkOrder(cw);
                            _customization = cw;
                            _customUpdateProperties = _customization.GetUpdateProperties();
                        }

                        // Same pipeline call as above, stored separately for GetStatus.
                        var status = await PipelineService.GetAvailableWorkRequestStatues(Model.StatusId, Model.WorkOrderTypeId);
                        _workRequestTypeStatuses = status;
                    }
                }
            }

            // CanEdit takes a data-model WorkOrder, so the view model is mapped with AutoMapper
            // just for this check.
            var dataStatus = Mapper.Map<Data.Models.WorkOrder>(Model);


            bool canEdit = await PipelineService.CanEdit(Model.StatusId, dataStatus);
            _canEdit = canEdit;

            // Cleared before refilling, so reloads never duplicate requests.
            _requests.Clear();
            foreach (var r in Model.Requests)
            {
                // AdditionalData is JSON for the field dictionary, and null is read as "{}", which
                // gives an empty dictionary. Newtonsoft stores JSON integers as long and nested
                // objects as JObject. So {"Qty":3} gives Fields["Qty"] = 3L, whose ToString is "3"
                // for CanAddRequest.
                var request = new Request()
                {
                    Name = r.Name,
                    Fields = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(r.AdditionalData ?? "{}") ?? new(),
                    LanLinks = r.LanLinks.Select(l => new FileLinks.FileLink() { Link = l }).ToList(),
                    Assignees = r.Assignees,
                    DueDate = r.DueDate
                };

                _logger.Debug($"DTO Lanlinks: {r.LanLinks.Count}");
                _logger.Debug($"ViewModel Lanlinks: {request.LanLinks.Count}");

                _requests.Add(request);
            }

        }
        else
        {
            // On failure, Model keeps its previous value; on the first load that is whatever the
            // base form set.
            Snackbar.Add("Failed to load work order", Severity.Error);
        }
        // Evaluated outside the success branch, so the billing permission is refreshed even when
        // loading fails.
        _canEditBillingType = SessionState.HasPermissions(Roles.BillingModifier);

        _isLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Returns to the job archive list without saving.
    /// </summary>
    private void OnCancel()
    {
        NavigationManager.NavigateTo("/manufacturing/jobs/archive", false, false);
    }

    /// <summary>
    /// Sets status 6000 and submits. OnSubmit is async void, so this returns before the save
    /// finishes.
    /// </summary>
    private void OnDeny()
    {
        Model.StatusId = 6000;
        OnSubmit();
    }


    /// <summary>
    /// True only when the type requires an accepter and the batch is at status 2. A missing type
    /// counts as not required.
    /// </summary>
    bool CanAccept()
    {
        return (_requestType?.BatchRequiresAccepter ?? false) && Model.StatusId == 2;
    }
    /// <summary>
    /// Moves 2 to 3 when an approver is also required, otherwise to 10. It shows the spinner before
    /// the submit.
    /// </summary>
    void OnAccepted()
    {
        _isLoading = true;
        StateHasChanged();
        if (_requestType?.BatchRequiresApprover ?? false)
            Model.StatusId = 3;
        else
            Model.StatusId = 10;

        OnSubmit();
    }

    /// <summary>
    /// Case-insensitive match on the name, on any assignee's full name, or on the due date in the
    /// current culture's short date format. For example, "smi" matches a child assigned to someone
    /// named Smith. A child without a due date can only match on name or assignee.
    /// </summary>
    bool RequestSearch(WorkOrderUpdateViewModel request)
    {
        if (request.Name.Contains(_requestSearch, StringComparison.OrdinalIgnoreCase)
       || request.Assignees.Any(a => a.FullName.Contains(_requestSearch, StringComparison.OrdinalIgnoreCase))
       || request.DueDate?.ToShortDateString().Contains(_requestSearch, StringComparison.OrdinalIgnoreCase) == true)
            return true;

        return false;
    }

    /// <summary>
    /// Filters children through RequestSearch and orders them by due date. Children without a due
    /// date sort first, because LINQ's default comparer treats a null DateTime? as the smallest
    /// value.
    /// </summary>
    IEnumerable<WorkOrderUpdateViewModel> GetRequests()
    {
        IEnumerable<WorkOrderUpdateViewModel> requests = _children.Where(r => RequestSearch(r)).OrderBy(r => r.DueDate);
        return requests ?? Enumerable.Empty<WorkOrderUpdateViewModel>();
    }

    /// <summary>
    /// When an approver is required, the user must be the project's manager or hold
    /// CanApproveBatchRequest. Either way, the batch must be at status 3. Without that requirement,
    /// any user sees Approve at status 3.
    /// </summary>
    bool CanApprove()
    {
        if (_requestType?.BatchRequiresApprover ?? false)
        {
            if (Model.ProjectProjectManagerId != SessionState.CurrentUser?.Id && !SessionState.HasPermission(Permissions.CanApproveBatchRequest))
                return false;
        }

        return Model.StatusId == 3;
    }
    /// <summary>
    /// Moves 3 to 10 and submits, showing the spinner first.
    /// </summary>
    void OnApprove()
    {
        _isLoading = true;
        StateHasChanged();
        Model.StatusId = 10;
        OnSubmit();
    }

    /// <summary>
    /// Review needs edit permission from the pipeline and status 1.
    /// </summary>
    bool CanReview()
    {
        var inReview = Model.StatusId == 1;
        return _canEdit && inReview;
    }
    /// <summary>
    /// Moves status 1 to the next step the type needs: 2 if an accepter is required, else 3 if an
    /// approver is, else 10. For example, accepter off and approver on gives 3.
    /// </summary>
    void OnReviewed()
    {
        _isLoading = false;
        StateHasChanged();
        if (_requestType?.BatchRequiresAccepter ?? false)
            Model.StatusId = 2;
        else if (_requestType?.BatchRequiresApprover ?? false)
            Model.StatusId = 3;
        else
            Model.StatusId = 10;

        OnSubmit();
    }

    /// <summary>
    /// Saves the whole page. It copies the links and request lists into the mapped input,
    /// normalizes the billing fields, sends one update, creates any pending uploads, and reports
    /// the result. Workflow handlers set StatusId first and rely on this to persist it.
    /// </summary>
    private async void OnSubmit()
    {
        // Lets FileLinks add its pending entry before the links are read back into Model.
        _fileLink?.AddLink();
        Model.LanLinks = _fileLinks.Select(f => f.Link).ToList();

        var dto = Mapper.Map<BatchRequestInput>(Model);
        // Rebuilds every request from the page-held list. Field dictionaries are serialized back
        // to the AdditionalData JSON that GetViewModel parses, and assignees are sent both as ids
        // and as objects.
        dto.Requests = _requests.Select(r => new RequestInput()
        {
            Name = r.Name,
            AdditionalData = Newtonsoft.Json.JsonConvert.SerializeObject(r.Fields),
            LanLinks = r.LanLinks.Select(l => l.Link).ToList(),
            DueDate = r.DueDate,
            AssigneesIds = r.Assignees.Select(a => a.Id).ToList(),
            Assignees = r.Assignees,
        }).ToList();

        // Keeps the amount only for Fixed billing. A batch switched to Time and Materials is saved
        // with FixedPrice null.
        dto.FixedPrice = dto.BillingType == BillingType.Fixed ? dto.FixedPrice : null;

        // For Fixed billing the redirect charge number comes from the request type, or null if the
        // type is not loaded. Otherwise it is cleared.
        dto.RedirectChargeNumber = dto.BillingType == BillingType.Fixed ? _requestType?.FixedPriceChargeNumber : null;

        var response = await BatchRequestService.Update<BatchRequestInput, Data.ViewModels.BatchRequestViewModel>(new ModelRequest<BatchRequestInput>() { Value = dto });

        // Files are attached to this batch by Id whatever the update result, then cleared, so they
        // are not created again on the next submit.
        _uploadedFiles.ForEach(f => f.WorkOrderId = Model.Id);
        foreach (var file in _uploadedFiles)
        {
            await HubFileService.Create<HubFileInput, HubFileViewModel>(new ModelRequest<HubFileInput>() { Value = file });
        }
        _uploadedFiles.Clear();
        // Only a non-null response produces toasts and a reload.
        if (response != null)
        {
            if (response.Succeeded)
            {
                Snackbar.Add("Job Updated", Severity.Success);
            }
            else
            {
                // One server message is shown as-is and several are shown one toast each. An empty
                // message list falls back to a generic error.
                if (response.Messages.Count == 1)
                    Snackbar.Add(response.Messages.First(), Severity.Error);
                else if (response.Messages.Count > 1)
                {
                    foreach (var message in response.Messages)
                    {
                        Snackbar.Add(message, Severity.Error);
                    }
                }
                else
                    Snackbar.Add("There was an error updating the Job", Severity.Error);
            }
            // Reloads after success and after a failed response alike, so the form shows the
            // stored values afterwards.
            await GetViewModel();
        }
    }

    /// <summary>
    /// Asks for confirmation through the captured message box. A non-null ShowAsync result is taken
    /// as confirmation. The file is then deleted by Id and the page reloads to drop its chip.
    /// </summary>
    async void RemoveFile(HubFileViewModel file)
    {
        if (_deleteMessage != null)
        {
            var result = await _deleteMessage.ShowAsync();
            if (result != null)
            {
                await HubFileService.Delete<HubFileViewModel>(new ModelRequest<int>() { Value = file.Id });
                await GetViewModel();
            }
        }
    }

    /// <summary>
    /// Passed to every generic field as AddTime. It is false while no request type is loaded.
    /// </summary>
    bool RequiresTime()
    {
        if (_requestType == null)
            return false;

        return _requestType.RequiresTime;
    }

    /// <summary>
    /// Only status 10 can be locked. It is locked when the type needs an accepter and the batch is
    /// not accepted, or needs an approver and the batch has no children. Any other status leaves
    /// the select enabled.
    /// </summary>
    bool StatusDisabled()
    {
        if (Model.StatusId == 10)
        {
            if ((_requestType?.BatchRequiresAccepter ?? false) && !Model.IsAccepted)
                return true;
            if ((_requestType?.BatchRequiresApprover ?? false) && Model.Children.Count == 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Handler for the status select. field.Value holds the current status, and Convert.ToInt32
    /// turns a null into 0. The new status applies only when it differs and the pipeline's
    /// ShouldUpdateStatus allows the move. Moving to 5000 or above stamps CompletedOn with UTC now;
    /// moving below clears it. A refused move changes nothing.
    /// </summary>
    async ValueTask StatusChanged(IGenericFormField<BatchRequestUpdateViewModel> field, WorkRequestTypeStatusViewModel? status)
    {
        var statusId = Convert.ToInt32(field.Value);
        if (Model != null && status != null && statusId != status.StatusId)
        {
            if (await PipelineService.ShouldUpdateStatus(statusId, status.StatusId, Model.WorkOrderTypeId))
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
    /// The "_default" group is always shown. Any other group needs IsShown in the customization and
    /// at least one of its fields marked shown in the field settings. For example, a shown "Files"
    /// group whose only field is hidden is still left out.
    /// </summary>
    bool ShowGroup(string groupName)
    {
        //Show the properties set as shown and hide everything else.
        if (groupName == "_default") return true;

        var g = _customization.Groups.FirstOrDefault(c => c.Name == groupName);
        var fields = Fields.Where(f => f.GroupName == groupName);
        return g?.IsShown == true && fields.Any(f => _customUpdateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown ?? false);
    }

    #region Rendering

    /// <summary>
    /// Hand-written render tree. Sequence numbers are fixed literals tied to source positions so
    /// Blazor's diff can match frames between renders; helpers open regions so their own numbering
    /// restarts. The grid sits inside PermissionsView with the Manufacturing permission. The delete
    /// dialog is outside it, so its reference is captured either way.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PermissionsView>(0);
        builder.AddAttribute(1, "Permissions", new List<Permissions>() { Permissions.Manufacturing });
        builder.AddAttribute(2, "DisplayUnauthorizedMessage", true);
        builder.AddAttribute(3, "Authorized", (RenderFragment)(authorized =>
        {
            authorized.OpenComponent<MudGrid>(4);
            authorized.AddAttribute(5, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(6);
                grid.AddAttribute(7, "sm", 12);
                grid.AddAttribute(8, "md", 8);
                grid.AddAttribute(9, "Class", "pt-1");
                grid.AddAttribute(10, "ChildContent", (RenderFragment)RenderMainPanel);
                grid.CloseComponent();

                // Side column: full width on small screens and a third of the row from md upwards,
                // next to the two-thirds main panel.
                grid.OpenComponent<MudItem>(343);
                grid.AddAttribute(344, "xs", 12);
                grid.AddAttribute(345, "md", 4);
                grid.AddAttribute(346, "Class", "pt-1");
                grid.AddAttribute(347, "ChildContent", (RenderFragment)RenderSidePanel);
                grid.CloseComponent();
            }));
            authorized.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudMessageBox>(445);
        builder.AddAttribute(446, "Title", "Delete File");
        builder.AddAttribute(447, "MessageContent", (RenderFragment)(content => content.AddContent(448, "Are you sure you want to delete this file?")));
        builder.AddAttribute(449, "YesButton", (RenderFragment)(button => RenderDialogButton(button, Color.Error, "Delete")));
        builder.AddAttribute(455, "CancelButton", (RenderFragment)(button => RenderDialogButton(button, Color.Primary, "Cancel")));
        // Fills _deleteMessage, which RemoveFile needs before it can ask for confirmation.
        builder.AddComponentReferenceCapture(461, value => _deleteMessage = (MudMessageBox)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Filled dialog button with the given color and text, used for the delete box's confirm and
    /// cancel buttons.
    /// </summary>
    void RenderDialogButton(RenderTreeBuilder builder, Color color, string text)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "Variant", Variant.Filled);
        builder.AddAttribute(2, "Color", color);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Main column: the batch's own archive menu, with a null request, above the form.
    /// IsTouchedChanged re-runs validation, and IsValidChanged copies the result into _valid for
    /// the buttons.
    /// </summary>
    void RenderMainPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(11);
        builder.AddAttribute(12, "Class", "px-4");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(14);
            paper.AddAttribute(15, "Class", "pl-4 pt-4");
            paper.AddAttribute(16, "Row", true);
            paper.AddAttribute(17, "Justify", Justify.FlexEnd);
            paper.AddAttribute(18, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudItem>(19);
                stack.AddAttribute(20, "ChildContent", (RenderFragment)(item => RenderArchiveMenu(item, 21, null, Size.Medium)));
                stack.CloseComponent();
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudForm>(37);
            // Validates through the captured form reference. The null check covers a touch event
            // before the capture is set.
            paper.AddAttribute(38, "IsTouchedChanged", EventCallback.Factory.Create<bool>(this, () => _form?.Validate()));
            paper.AddAttribute(39, "IsValid", _valid);
            paper.AddAttribute(40, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _valid = value));
            paper.AddAttribute(41, "ChildContent", (RenderFragment)RenderFormContent);
            paper.AddComponentReferenceCapture(341, value => _form = (MudForm)value);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the batch header, with request null, and by each child row. The caller's sequence
    /// opens a region, so repeated use in a loop keeps numbering stable. Archive and Delete share
    /// the same DisableArchive result.
    /// </summary>
    void RenderArchiveMenu(RenderTreeBuilder builder, int sequence, WorkOrderUpdateViewModel? request, Size size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudMenu>(0);
        builder.AddAttribute(1, "Icon", MenuIcon);
        builder.AddAttribute(2, "Size", size);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(4);
            menu.AddAttribute(5, "Disabled", DisableArchive(request));
            menu.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await ArchiveRequest(request)));
            menu.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, "Archive")));
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(9);
            menu.AddAttribute(10, "Disabled", DisableArchive(request));
            menu.AddAttribute(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await DeleteRequest(request)));
            menu.AddAttribute(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, "Delete")));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders groups in their sorted order, each only if ShowGroup allows. The billing panel is
    /// inserted right after "_default", which is always shown, and the action buttons close the
    /// grid.
    /// </summary>
    void RenderFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(42);
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(grid =>
        {
            foreach (var group in _groups)
            {
                if (ShowGroup(group.Name))
                {
                    grid.OpenComponent<MudItem>(44);
                    grid.AddAttribute(45, "xs", 12);
                    grid.AddAttribute(46, "ChildContent", (RenderFragment)(item => RenderGroup(item, group)));
                    grid.CloseComponent();
                }

                if (group.Name == "_default")
                {
                    grid.OpenComponent<MudItem>(150);
                    grid.AddAttribute(151, "xs", 12);
                    grid.AddAttribute(152, "ChildContent", (RenderFragment)RenderBilling);
                    grid.CloseComponent();
                }
            }

            grid.OpenComponent<MudItem>(232);
            grid.AddAttribute(233, "xs", 12);
            grid.AddAttribute(234, "ChildContent", (RenderFragment)RenderActions);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// h6 heading with an optional inline style; only the "Job" title passes one.
    /// </summary>
    void RenderTitle(RenderTreeBuilder builder, string text, string? style = null)
    {
        builder.OpenComponent<MudText>(0);
        if (style != null)
            builder.AddAttribute(1, "Style", style);
        builder.AddAttribute(2, "Typo", Typo.h6);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Request Specifications appears as a "Parts" panel holding BatchArea, and only while the
    /// batch has no children. With children, it renders nothing here and the parts show in the side
    /// panel. Other groups render their fields in a panel titled with the group name, or "Job" for
    /// "_default".
    /// </summary>
    void RenderGroup(RenderTreeBuilder builder, ExpansionGroup group)
    {
        if (group.Name == "Request Specifications")
        {
            if (_numberOfRequests == 0)
            {
                builder.OpenComponent<MudExpansionPanel>(47);
                builder.AddAttribute(48, "Dense", true);
                builder.AddAttribute(49, "Expanded", group.IsExpanded);
                builder.AddAttribute(50, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => group.IsExpanded = value));
                builder.AddAttribute(51, "TitleContent", (RenderFragment)(title => RenderTitle(title, "Parts")));
                builder.AddAttribute(56, "ChildContent", (RenderFragment)RenderBatchArea);
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenComponent<MudExpansionPanel>(66);
            builder.AddAttribute(67, "Dense", true);
            builder.AddAttribute(68, "Expanded", group.IsExpanded);
            builder.AddAttribute(69, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => group.IsExpanded = value));
            builder.AddAttribute(70, "TitleContent", (RenderFragment)(title =>
            {
                if (group.Name != "_default")
                    RenderTitle(title, group.Name);
                else
                    RenderTitle(title, "Job", "word-break: break-word");
            }));
            builder.AddAttribute(80, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudGrid>(81);
                content.AddAttribute(82, "ChildContent", (RenderFragment)(grid => RenderGroupFields(grid, group)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Hosts BatchArea with the request type, the editable request list two-way bound to _requests,
    /// and CanAddRequest as its validator.
    /// </summary>
    void RenderBatchArea(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(57);
        builder.AddAttribute(58, "xs", 12);
        builder.AddAttribute(59, "Class", "px-1");
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<BatchArea>(61);
            item.AddAttribute(62, "CanAddRequest", new Func<Request, bool>(CanAddRequest));
            item.AddAttribute(63, "RequestType", _requestType);
            item.AddAttribute(64, "Requests", _requests);
            item.AddAttribute(65, "RequestsChanged", EventCallback.Factory.Create<List<Request>>(this, value => _requests = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders each field of the group that has a shown setting and is typed for this form.
    /// Editability requires both pipeline permission and the field's CanModify. Status, Lan Links
    /// and Files fields get special components; any other field goes through the generic FormField.
    /// </summary>
    void RenderGroupFields(RenderTreeBuilder builder, ExpansionGroup group)
    {
        foreach (var field in Fields.Where(f => f.GroupName == group.Name))
        {
            var cup = _customUpdateProperties.FirstOrDefault(c => c.Name == field.DisplayName);
            if (cup?.IsShown != true)
                continue;

            if (field is not IGenericFormField<BatchRequestUpdateViewModel> formField)
                continue;

            bool isEditable = _canEdit && (cup?.CanModify ?? false);
            if (formField.DisplayName == "Status")
            {
                WorkRequestTypeStatusViewModel? currentStatus;
                bool inputDisabled;
                if (Model.WorkOrderTypeId != 0)
                {
                    inputDisabled = StatusDisabled();
                    currentStatus = _requestStatuses.FirstOrDefault(s => s.StatusId == Model.StatusId);
                }
                else
                {
                    currentStatus = new WorkRequestTypeStatusViewModel() { Name = "ToDo" };
                    inputDisabled = false;
                }

                builder.OpenComponent<MudItem>(83);
                builder.AddAttribute(84, "xs", field.GridSize);
                builder.AddAttribute(85, "ChildContent", (RenderFragment)(item => RenderStatusSelect(item, formField, currentStatus, inputDisabled)));
                builder.CloseComponent();
            }
            else if (group.Name == "Lan Links")
            {
                // In the Lan Links group, every shown field except TaskLanLinks renders a
                // FileLinks bound to the batch-level _fileLinks.
                if (field.Property.Name != "TaskLanLinks")
                {
                    builder.OpenComponent<FileLinks>(103);
                    builder.AddAttribute(104, "Links", _fileLinks);
                    builder.AddAttribute(105, "LinksChanged", EventCallback.Factory.Create<ICollection<FileLinks.FileLink>>(this, value => _fileLinks = value));
                    builder.AddComponentReferenceCapture(106, value => _fileLink = (FileLinks)value);
                    builder.CloseComponent();
                }
            }
            else if (group.Name == "Files")
            {
                // Each shown field in the Files group renders the file chips plus the upload area.
                builder.OpenComponent<MudPaper>(107);
                builder.AddAttribute(108, "Class", "d-flex flex-column");
                builder.AddAttribute(109, "Width", "100%");
                builder.AddAttribute(110, "Elevation", 0);
                builder.AddAttribute(111, "ChildContent", (RenderFragment)RenderFiles);
                builder.CloseComponent();
            }
            else
            {
                // Logs the field's own Editable flag; the editability actually passed in below is
                // isEditable.
                _logger.Trace($"Field: {field.DisplayName} is editable: {formField.Editable}");
                builder.OpenComponent<MudItem>(141);
                builder.AddAttribute(142, "xs", field.GridSize);
                builder.AddAttribute(143, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<FormField<BatchRequestUpdateViewModel>>(144);
                    item.AddAttribute(145, "Field", formField);
                    item.AddAttribute(146, "Form", this);
                    item.AddAttribute(147, "Editable", isEditable);
                    item.AddAttribute(148, "AddTime", RequiresTime());
                    item.AddAttribute(149, "IsRequired", formField.IsRequired);
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Shows a select over the allowed statuses once any exist, and a text skeleton otherwise, for
    /// example before the type's statuses load. Labels are humanized and title-cased. Read-only
    /// comes from the field's own Editable flag, while Disabled comes from the lock rule.
    /// </summary>
    void RenderStatusSelect(RenderTreeBuilder builder, IGenericFormField<BatchRequestUpdateViewModel> formField, WorkRequestTypeStatusViewModel? currentStatus, bool inputDisabled)
    {
        if (_requestStatuses.Any())
        {
            builder.OpenComponent<MudSelect<WorkRequestTypeStatusViewModel>>(86);
            builder.AddAttribute(87, "Disabled", inputDisabled);
            builder.AddAttribute(88, "Value", currentStatus);
            builder.AddAttribute(89, "ValueChanged", EventCallback.Factory.Create<WorkRequestTypeStatusViewModel>(this, async status => await StatusChanged(formField, status)));
            builder.AddAttribute(90, "Label", formField.DisplayName.Humanize().Titleize());
            builder.AddAttribute(91, "Variant", Variant.Outlined);
            builder.AddAttribute(92, "Margin", Margin.Dense);
            builder.AddAttribute(93, "ReadOnly", !formField.Editable);
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(select =>
            {
                foreach (var status in _requestStatuses)
                {
                    // The fixed sequence inside this loop is fine, because RenderSelectItem wraps
                    // each item in its own region.
                    RenderSelectItem(select, 95, status, status.Name.Humanize().Titleize());
                }
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudSkeleton>(99);
        builder.AddAttribute(100, "SkeletonType", SkeletonType.Text);
        builder.AddAttribute(101, "Width", "100%");
        builder.AddAttribute(102, "Height", "100%");
        builder.CloseComponent();
    }

    /// <summary>
    /// Generic select item in a region opened at the caller's sequence, used for both statuses and
    /// billing types.
    /// </summary>
    void RenderSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddAttribute(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// One chip per stored file: clicking downloads it, and only the file's owner gets a close
    /// action that removes it. Below the chips, FileArea collects new uploads under the "tasking"
    /// root. Those uploads are created only by OnSubmit.
    /// </summary>
    void RenderFiles(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(112);
        builder.AddAttribute(113, "Class", "d-flex flex-wrap");
        builder.AddAttribute(114, "Width", "100%");
        builder.AddAttribute(115, "Elevation", 0);
        builder.AddAttribute(116, "ChildContent", (RenderFragment)(paper =>
        {
            foreach (var file in Model.Files)
            {
                var fileName = file.Name + file.Extension;
                bool isOwner = file.OwnerId == SessionState.CurrentUser?.Id;

                paper.OpenComponent<MudChip<string>>(117);
                paper.AddAttribute(118, "Icon", DownloadIcon);
                paper.AddAttribute(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Download(file)));
                if (isOwner)
                    paper.AddAttribute(120, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, _ => RemoveFile(file)));
                paper.AddAttribute(121, "Color", Color.Primary);
                paper.AddAttribute(122, "ChildContent", (RenderFragment)(content => content.AddContent(123, fileName)));
                paper.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(131);
        builder.AddAttribute(132, "Class", "px-4");
        builder.AddAttribute(133, "style", "width:100%");
        builder.AddAttribute(134, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<FileArea>(135);
            item.AddAttribute(136, "Root", "tasking");
            item.AddAttribute(137, "Files", _uploadedFiles);
            item.AddAttribute(138, "FilesChanged", EventCallback.Factory.Create<List<HubFileInput>>(this, value => _uploadedFiles = value));
            item.AddAttribute(139, "PendingUploads", _pendingUploads);
            item.AddAttribute(140, "PendingUploadsChanged", EventCallback.Factory.Create<bool>(this, value => _pendingUploads = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Billing panel that is always expanded and not tied to any ExpansionGroup state, so it cannot
    /// be hidden through the customization.
    /// </summary>
    void RenderBilling(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudExpansionPanel>(153);
        builder.AddAttribute(154, "Dense", true);
        builder.AddAttribute(155, "Expanded", true);
        builder.AddAttribute(156, "TitleContent", (RenderFragment)(title => RenderTitle(title, "Billing")));
        builder.AddAttribute(161, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(162);
            content.AddAttribute(163, "ChildContent", (RenderFragment)RenderBillingFields);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Billing type select and a read-only project charge number, then read-only billed hours with
    /// a standard and overtime breakdown shown on focus. For example, 7.5 and 1 display as "7.50"
    /// and "1.00" with N2 formatting.
    /// </summary>
    void RenderBillingFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(164);
        builder.AddAttribute(165, "xs", 6);
        builder.AddAttribute(166, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSelect<BillingType>>(167);
            item.AddAttribute(168, "Variant", Variant.Outlined);
            item.AddAttribute(169, "Margin", Margin.Dense);
            item.AddAttribute(170, "Dense", true);
            item.AddAttribute(171, "Disabled", !_canEditBillingType);
            item.AddAttribute(172, "Label", typeof(BillingType).Name.Humanize());
            item.AddAttribute(173, "Value", Model.BillingType);
            item.AddAttribute(174, "ValueChanged", EventCallback.Factory.Create<BillingType>(this, value => Model.BillingType = value));
            item.AddAttribute(175, "ChildContent", (RenderFragment)(select =>
            {
                RenderSelectItem(select, 176, BillingType.TimeAndMaterials, "Time and Materials");
                RenderSelectItem(select, 181, BillingType.Fixed, "Fixed Price");
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(186);
        builder.AddAttribute(187, "xs", 6);
        builder.AddAttribute(188, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(189);
            item.AddAttribute(190, "Label", "Project Charge Number");
            item.AddAttribute(191, "ReadOnly", true);
            item.AddAttribute(192, "Variant", Variant.Outlined);
            item.AddAttribute(193, "Margin", Margin.Dense);
            item.AddAttribute(194, "Value", Model.ProjectLaborChargeNumberName);
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(196);
        builder.AddAttribute(197, "xs", 6);
        builder.AddAttribute(198, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<decimal?>>(199);
            item.AddAttribute(200, "HelperTextOnFocus", true);
            item.AddAttribute(201, "HelperText", "Standard hours: " + Model.STBilledHours.Value.ToString("N2") + " - Overtime hours: " + Model.OTBilledHours.Value.ToString("N2"));
            item.AddAttribute(202, "Label", "Billed Hours");
            item.AddAttribute(203, "ReadOnly", true);
            item.AddAttribute(204, "Variant", Variant.Outlined);
            item.AddAttribute(205, "Margin", Margin.Dense);
            item.AddAttribute(206, "Value", Model.BilledHours);
            item.AddAttribute(207, "Format", "N2");
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // Depends on Model.BillingType, which the select updates through ValueChanged. Picking
        // Fixed Price shows the amount and charge number on the next render.
        if (Model.BillingType == BillingType.Fixed)
        {
            builder.OpenComponent<MudItem>(208);
            builder.AddAttribute(209, "xs", 6);
            builder.AddAttribute(210, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<decimal?>>(211);
                item.AddAttribute(212, "Variant", Variant.Outlined);
                item.AddAttribute(213, "Margin", Margin.Dense);
                item.AddAttribute(214, "Label", "Amount");
                item.AddAttribute(215, "Immediate", true);
                // The amount is limited to 1 through 1000 and shown in currency format. Immediate
                // writes it into Model on each change.
                item.AddAttribute(216, "Min", (decimal?)1);
                item.AddAttribute(217, "Format", "C");
                item.AddAttribute(218, "Max", (decimal?)1000);
                item.AddAttribute(219, "Disabled", !_canEditBillingType);
                item.AddAttribute(220, "Value", Model.FixedPrice);
                item.AddAttribute(221, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => Model.FixedPrice = value));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(223);
            builder.AddAttribute(224, "xs", 6);
            builder.AddAttribute(225, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(226);
                item.AddAttribute(227, "Label", "Fixed Price Charge Number");
                item.AddAttribute(228, "ReadOnly", true);
                item.AddAttribute(229, "Variant", Variant.Outlined);
                item.AddAttribute(230, "Margin", Margin.Dense);
                item.AddAttribute(231, "Value", Model.RedirectChargeNumber);
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Close is always shown. After it comes exactly one pair or button: Deny and Review at status
    /// 1 when reviewable, Deny and Accept at 2, Deny and Approve at 3, otherwise Save Changes. For
    /// example, status 2 without accept rights shows Save Changes.
    /// </summary>
    void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(235);
        builder.AddAttribute(236, "Row", true);
        builder.AddAttribute(237, "Justify", Justify.SpaceAround);
        builder.AddAttribute(238, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudButton>(239);
            stack.AddAttribute(240, "Variant", Variant.Filled);
            stack.AddAttribute(241, "Color", Color.Dark);
            stack.AddAttribute(242, "FullWidth", true);
            stack.AddAttribute(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            stack.AddAttribute(244, "ChildContent", (RenderFragment)(content => content.AddContent(245, "Close")));
            stack.CloseComponent();

            if (Model.StatusId == 1 && CanReview())
            {
                RenderLoadingButton(stack, 246, Color.Error, _isLoading, OnDeny, "Deny");
                // Review also waits for a valid form and finished uploads. Deny, Accept and
                // Approve are disabled only while loading.
                RenderLoadingButton(stack, 261, Color.Primary, !_valid || _pendingUploads || _isLoading, OnReviewed, "Review");
            }
            else if (Model.StatusId == 2 && CanAccept())
            {
                RenderLoadingButton(stack, 275, Color.Error, _isLoading, OnDeny, "Deny");
                RenderLoadingButton(stack, 290, Color.Primary, _isLoading, OnAccepted, "Accept");
            }
            else if (Model.StatusId == 3 && CanApprove())
            {
                RenderLoadingButton(stack, 304, Color.Error, _isLoading, OnDeny, "Deny");
                RenderLoadingButton(stack, 319, Color.Primary, _isLoading, OnApprove, "Approve");
            }
            else
            {
                stack.OpenComponent<MudButton>(333);
                stack.AddAttribute(334, "Variant", Variant.Filled);
                stack.AddAttribute(335, "Color", Color.Primary);
                stack.AddAttribute(336, "Disabled", !_valid || _pendingUploads);
                stack.AddAttribute(337, "FullWidth", true);
                stack.AddAttribute(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSubmit));
                stack.AddAttribute(339, "ChildContent", (RenderFragment)(content => content.AddContent(340, "Save Changes")));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Filled full-width button in its own region. The Action becomes an EventCallback, so the
    /// component re-renders after a click. While _isLoading is true the label is replaced by a
    /// spinner, whatever the disabled argument.
    /// </summary>
    void RenderLoadingButton(RenderTreeBuilder builder, int sequence, Color color, bool disabled, Action onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "Variant", Variant.Filled);
        builder.AddAttribute(2, "Color", color);
        builder.AddAttribute(3, "FullWidth", true);
        builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "Disabled", disabled);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            if (_isLoading)
            {
                content.OpenComponent<MudProgressCircular>(7);
                content.AddAttribute(8, "Size", Size.Small);
                content.AddAttribute(9, "Indeterminate", true);
                content.CloseComponent();
                return;
            }

            content.OpenComponent<MudText>(10);
            content.AddAttribute(11, "Typo", Typo.inherit);
            content.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, text)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The Messages tab is always present and posts through AddMessage. The Parts tab appears only
    /// when the batch has children.
    /// </summary>
    void RenderSidePanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(348);
        builder.AddAttribute(349, "Class", "px-1");
        builder.AddAttribute(350, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTabs>(351);
            paper.AddAttribute(352, "Class", "rounded");
            paper.AddAttribute(353, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(354);
                tabs.AddAttribute(355, "Text", "Messages");
                tabs.AddAttribute(356, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MessageArea>(357);
                    panel.AddAttribute(358, "Messages", Model.Messages);
                    panel.AddAttribute(359, "AddMessage", EventCallback.Factory.Create<MessageInput>(this, async input => await AddMessage(input)));
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();

                if (Model.Children.Count != 0)
                {
                    tabs.OpenComponent<MudTabPanel>(360);
                    tabs.AddAttribute(361, "Text", $"Parts ({_numberOfRequests})");
                    tabs.AddAttribute(362, "ChildContent", (RenderFragment)RenderRequestList);
                    tabs.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header with the add button, a search box that refilters the list on every keystroke, and a
    /// scrollable list of filtered children. Clicking an item records its Id in _selectedRequestId.
    /// </summary>
    void RenderRequestList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(363);
        builder.AddAttribute(364, "Row", true);
        builder.AddAttribute(365, "Justify", Justify.SpaceBetween);
        builder.AddAttribute(366, "Class", "ma-2");
        builder.AddAttribute(367, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(368);
            stack.AddAttribute(369, "Typo", Typo.h6);
            stack.AddAttribute(370, "ChildContent", (RenderFragment)(content => content.AddContent(371, "Requests")));
            stack.CloseComponent();

            if (CanAddRequest())
            {
                stack.OpenComponent<MudIconButton>(372);
                stack.AddAttribute(373, "Title", "Add request");
                stack.AddAttribute(374, "Icon", AddIcon);
                stack.AddAttribute(375, "Variant", Variant.Filled);
                stack.AddAttribute(376, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRequest));
                stack.AddAttribute(377, "Color", Color.Primary);
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(379);
        builder.AddAttribute(380, "Class", "ma-2");
        builder.AddAttribute(381, "Adornment", Adornment.Start);
        builder.AddAttribute(382, "AdornmentIcon", SearchIcon);
        builder.AddAttribute(383, "Placeholder", "Search");
        builder.AddAttribute(384, "Variant", Variant.Outlined);
        builder.AddAttribute(385, "Style", "background: " + Colors.Gray.Lighten3);
        builder.AddAttribute(386, "Margin", Margin.Dense);
        builder.AddAttribute(387, "Immediate", true);
        builder.AddAttribute(388, "Value", _requestSearch);
        builder.AddAttribute(389, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _requestSearch = value));
        builder.CloseComponent();

        builder.OpenComponent<MudList<string>>(391);
        builder.AddAttribute(392, "Class", "overflow-auto ma-2");
        builder.AddAttribute(393, "Style", "max-height: 80vh;");
        builder.AddAttribute(394, "Dense", true);
        builder.AddAttribute(395, "ReadOnly", false);
        builder.AddAttribute(396, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var request in GetRequests())
            {
                list.OpenComponent<MudListItem<string>>(397);
                list.AddAttribute(398, "Class", "my-1");
                list.AddAttribute(399, "Dense", (bool?)true);
                list.AddAttribute(400, "Style", "background: " + Colors.Gray.Lighten3 + ";");
                list.AddAttribute(401, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedRequestId = request.Id));
                list.AddAttribute(402, "ChildContent", (RenderFragment)(item => RenderRequestItem(item, request)));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Top row: a link to the child's manufacturing work request route and its own archive menu.
    /// Below it: status, then due date and assignees, each only when present.
    /// </summary>
    void RenderRequestItem(RenderTreeBuilder builder, WorkOrderUpdateViewModel request)
    {
        builder.OpenComponent<MudStack>(403);
        builder.AddAttribute(404, "Row", true);
        builder.AddAttribute(405, "Justify", Justify.SpaceBetween);
        builder.AddAttribute(406, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudLink>(407);
            stack.AddAttribute(408, "Color", Color.Secondary);
            stack.AddAttribute(409, "Href", Routes.ManufacturingWorkRequest(request.Id));
            stack.AddAttribute(410, "ChildContent", (RenderFragment)(content => content.AddContent(411, request.Name)));
            stack.CloseComponent();

            RenderArchiveMenu(stack, 413, request, Size.Small);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(429);
        builder.AddAttribute(430, "Justify", Justify.SpaceBetween);
        builder.AddAttribute(431, "ChildContent", (RenderFragment)(stack =>
        {
            RenderDetail(stack, 432, "Status: " + GetStatus(request));

            if (request.DueDate.HasValue)
                RenderDetail(stack, 436, "Due: " + request.DueDate.Value.ToShortDateString());

            if (request.AssigneesFullNames != "")
                RenderDetail(stack, 440, "Assignees: " + request.AssigneesFullNames);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Body-text line in a region at the caller's sequence, so the optional detail lines keep
    /// stable numbering whether or not earlier ones render.
    /// </summary>
    void RenderDetail(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.body1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    #endregion
}
