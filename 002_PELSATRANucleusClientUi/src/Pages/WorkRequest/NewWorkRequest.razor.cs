/*
 * Builds and submits a new work request, either inside a MudBlazor dialog or as a standalone page.
 * Choosing a request type loads that type's customization JSON, which becomes
 * `_customCreateProperties`; validation, group titles and group visibility all read those
 * properties. Files and messages are gathered locally and saved only after the work order is
 * created, because each needs the new work order's Id. A successful submit closes the dialog or
 * navigates to the new request, unless it was a duplicate submit, which leaves the form open.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest;

[Authorize]
public partial class NewWorkRequest : AddModel<Data.Models.WorkOrder, WorkOrderInput>
{
    [CascadingParameter] public MudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// A null `ProjectId` or `WorkOrderTypeId` becomes 0 on the model in `OnInitialized`, and 0 is
    /// treated as "not chosen".
    /// </summary>
    [Parameter] public int? ProjectId { get; set; }
    [Parameter] public int? ParentId { get; set; }
    [Parameter] public int? WorkOrderTypeId { get; set; }

    /// <summary>
    /// Seeded with the default customization, so visibility and required checks have properties to
    /// read before any request type is loaded.
    /// </summary>
    private Request _newRequest = new();
    private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();


    [Inject] public IModelService<BatchRequest> BatchJobService { get; set; } = null!;
    [Inject] public IModelService<ChargeNumber> ChargeNumberService { get; set; } = null!;
    [Inject] public IModelService<HubFile> HubFileService { get; set; } = null!;
    [Inject] private IModelService<WorkOrderMessage> MessageService { get; set; } = null!;
    [Inject] public IModelService<WorkOrder> WorkOrderService { get; set; } = null!;


    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; } = null!;
    [Inject] private IMapper Mapper { get; set; } = null!;
    [Inject] private SessionState SessionState { get; set; } = null!;

    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();

    private FileLinks FileLinks { get; set; } = null!;
    private List<MessageViewModel> _messages = new();
    private List<WorkOrderMessageInput> _messagesInputs = new();
    private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
    private IReadOnlyList<CustomCreateProperty> _customCreateProperties = new List<CustomCreateProperty>();

    public override void Refresh()
    {
        _form?.Validate();
    }

    public string CreateButtonText => "Create Work Request";
    /// <summary>
    /// Inside a dialog the cancel button closes it, otherwise it resets the form, matching the two
    /// branches of `OnCancel`.
    /// </summary>
    public string CancleButtonText => MudDialog is not null ? "Close" : "Clear";

    protected override async void OnCancel()
    {
        if (MudDialog is not null)
        {
            MudDialog.Close(DialogResult.Cancel());
        }
        else
        {
            // Clears every local collection and the selected request type as well as the model, so
            // nothing from the abandoned request is saved with the next one.
            _uploadedFiles.Clear();
            _fileLinks.Clear();
            _messagesInputs.Clear();
            _messages.Clear();
            Model = new WorkOrderInput();
            _requestType = null;
            if (_form != null)
                await _form.ResetAsync();
            StateHasChanged();
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Model = new WorkOrderInput();
        _customCreateProperties = _customization.GetCreateProperties();
        Model.ProjectId = ProjectId ?? 0;
        Model.ParentId = ParentId;
        Model.WorkOrderTypeId = WorkOrderTypeId ?? 0;

        // A preset type id goes through the same `OnValueChanged` path as a user selection, so the
        // type's customization is loaded on first render. If no field named `WorkOrderTypeId`
        // exists, nothing is loaded.
        if (Model.WorkOrderTypeId != 0)
        {
            var field = Fields.FirstOrDefault(f => f.Property.Name == "WorkOrderTypeId") as IGenericFormField<WorkOrderInput>;
            if (field is not null)
                OnValueChanged(this, field);
        }
    }

    private void Validate()
    {
        _form?.Validate();

        var customOk = CustomValidate();

        // `_valid` is true only when the form is valid and the custom checks pass. A missing form
        // counts as invalid.
        _valid = (_form?.IsValid ?? false) & customOk;

        _logger.Trace($"Form: {_form?.IsValid}");
        _logger.Trace($"Valid: {_valid}");
    }

    /// <summary>
    /// Checks run in a fixed order (specification JSON, then files, then LAN links) and return at
    /// the first failure. With `notify` set, at most one snackbar is shown. A property absent from
    /// the customization is treated as not required.
    /// </summary>
    private bool CustomValidate(bool notify = false)
    {
        _logger.Trace($"Json Valid: {_jsonValid}");
        if (!_jsonValid)
        {
            if (notify)
                Snackbar.Add("Request Specifications Required", Severity.Error);
            return false;
        }

        if (_customCreateProperties.FirstOrDefault(p => p.Name == "Files")?.IsRequired ?? false)
        {
            if (_uploadedFiles.Count == 0)
            {
                if (notify)
                    Snackbar.Add("Files Required", Severity.Error);
                return false;
            }
        }


        if (_customCreateProperties.FirstOrDefault(p => p.Name == "Lan Links")?.IsRequired ?? false)
        {
            if (_fileLinks.Count == 0)
            {
                if (notify)
                    Snackbar.Add("Lan Links Required", Severity.Error);
                return false;
            }
        }

        return true;
    }

    protected async void OnSubmit(bool duplicate = false)
    {
        // Shows the first failing custom check as a snackbar and stops before anything is sent to
        // the server.
        if (!CustomValidate(true))
        {
            return;
        }


        // Runs before `_fileLinks` is copied into `Model.LanLinks`, so whatever it adds to the
        // list is included in the request.
        FileLinks?.AddLink();

        Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();

        _logger.Trace($"WorkOrder is null {Model is null}");
        foreach (var field in Fields)
        {
            if (field is IGenericFormField<WorkOrderViewModel> formField)
            {
                var val = formField.Value;
                if (val is DateTime time)
                {
                    formField.Value = time.ToUniversalTime();
                }
            }
        }

        var input = Mapper.Map<WorkOrderInput>(Model);

        var response = await WorkOrderService.Create<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput> {Value = input});


        if (response?.Result is not null)
        {
            var workOrder = response.Result;

            // Files and messages can only be saved once the new work order's Id exists. Each
            // failure clears `allSaved` but does not stop the remaining saves, so a partial save
            // is reported rather than aborted.
            _uploadedFiles.ForEach(f => f.WorkOrderId = workOrder.Id);

            var allSaved = true;
            foreach (var file in _uploadedFiles)
            {
                var hubFileResponse = await HubFileService.Create<HubFileInput, HubFile>(new ModelRequest<HubFileInput> {Value = file});
                if (hubFileResponse?.Result is null)
                    allSaved = false;
            }

            _messagesInputs.ForEach(m => m.ItemId = workOrder.Id);
            foreach (var message in _messagesInputs)
            {
                var messageResponse = await MessageService.Create<WorkOrderMessageInput, MessageViewModel>(new ModelRequest<WorkOrderMessageInput> {Value = message});
                if (messageResponse?.Result is null)
                    allSaved = false;
            }

            ReportCreated(Snackbar, "Request Created", "files or messages", allSaved);

            // A duplicate submit keeps the form and its data open, so another request can be
            // created from the same input.
            if (!duplicate)
            {
                if (MudDialog is not null)
                {
                    // The dialog result carries the submitted model back to the caller. On a page,
                    // the browser goes to the created request instead.
                    MudDialog.Close(DialogResult.Ok(Model));
                }
                else
                {
                    NavigationManager.NavigateTo(Routes.WorkRequest(workOrder.Id));
                }
            }
        }
        else if (response is {Messages.Count: 1})
        {
            Snackbar.Add(response.Messages.First(), Severity.Error);
        }
        else if (response is {Messages.Count: > 1})
        {
            foreach (var message in response.Messages)
            {
                Snackbar.Add(message, Severity.Error);
            }
        }
        else
        {
            Snackbar.Add("Failed to create Request", Severity.Error);
        }
    }


    /// <summary>
    /// Only changes to `WorkOrderTypeId` reload the request type; other fields just trigger a
    /// re-render. This is `async void`, so the final `StateHasChanged` is what re-renders after the
    /// awaited lookup finishes.
    /// </summary>
    protected override async void OnValueChanged(object sender, IGenericFormField<WorkOrderInput> field)
    {
        _logger.Trace("Changed : " + field.DisplayName);
        base.OnValueChanged(sender, field);

        if (field.Property.Name == "WorkOrderTypeId")
        {
            if (Model.WorkOrderTypeId != 0)
            {
                var response =
                    await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int>
                        {Value = Model.WorkOrderTypeId});

                if (response is {Succeeded: true} && response.Result is not null)
                {
                    _requestType = response.Result;
                    if (_requestType is not null)
                    {
                        _logger.Trace($"Request specifications required: {_requestType.IsRequired}");

                        var group = groups.FirstOrDefault(g => g.Name == "Request Specifications");
                        if (group is not null)
                        {
                            // The "Request Specifications" group opens automatically when the type
                            // says specifications are required.
                            group.IsExpanded = _requestType.IsRequired;
                        }
                    }


                    if (_requestType is null)
                    {
                        _customization = CustomWorkOrder.CreateDefault();
                        _customCreateProperties = _customization.GetCreateProperties();
                    }
                    else if (string.IsNullOrEmpty(_requestType.WorkOrderRequirements))
                    {
                        _customization = CustomWorkOrder.CreateDefault();
                        // With no stored requirements, the default customization is written back
                        // into the loaded view model, so later reads of `WorkOrderRequirements`
                        // see the same settings now in use.
                        _requestType.WorkOrderRequirements = Newtonsoft.Json.JsonConvert.SerializeObject(
                            _customization);
                        _customCreateProperties = _customization.GetCreateProperties();
                    }
                    else
                    {
                        // A JSON string that deserializes to null falls back to the default. The
                        // result is then passed through `CheckCustomWorkOrder` before it replaces
                        // the active customization.
                        var custom =
                            Newtonsoft.Json.JsonConvert.DeserializeObject<CustomWorkOrder>(
                                _requestType.WorkOrderRequirements) ?? CustomWorkOrder.CreateDefault();

                        custom = CustomWorkOrder.CheckCustomWorkOrder(custom);

                        _customization = custom;
                        _customCreateProperties = _customization.GetCreateProperties();
                    }
                }
                else
                {
                    // A failed lookup clears both the type and any specification data already
                    // entered. The previous customization stays in effect.
                    _requestType = null;
                    Model.AdditionalData = null;
                }
            }
            else
            {
                // Clearing the type selection (id 0) restores the default customization.
                _customization = CustomWorkOrder.CreateDefault();
                _customCreateProperties = _customization.GetCreateProperties();
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// A request needs a name. When the specifications property is required, it also needs at least
    /// one field, and every value must be non-null with a non-empty string form; for example,
    /// Fields `{"Size": ""}` is rejected.
    /// </summary>
    private bool CanAddRequest(Request newRequest)
    {
        if (string.IsNullOrEmpty(newRequest.Name))
            return false;
        var spec = _customCreateProperties.FirstOrDefault(c => c.Name == "Request Specifications");

        if (spec?.IsRequired == true && newRequest.Fields.Count == 0)
            return false;

        if (spec?.IsRequired == true)
        {
            foreach (var pair in newRequest.Fields)
            {
                if (pair.Value is null || string.IsNullOrEmpty(pair.Value.ToString()))
                    return false;
            }
        }


        return true;
    }

    private void AddMessage(MessageInput input)
    {
        try
        {
            Console.WriteLine("Adding message");
            // Each added message is mapped and appended. The whole display list is then rebuilt,
            // so every shown message gets the current user's name and the same `CreatedOn` time of
            // this rebuild.
            var message = Mapper.Map<WorkOrderMessageInput>(input);
            _messagesInputs.Add(message);

            _messages = _messagesInputs.Select(m => new MessageViewModel
            {
                Content = m.Content,
                OwnerId = m.OwnerId,
                OwnerFirstName = SessionState.CurrentUser?.FirstName ?? "",
                OwnerLastName = SessionState.CurrentUser?.LastName ?? "",
                CreatedOn = DateTime.UtcNow
            }).ToList();

            Console.WriteLine($"Message Count: {_messages!.Count()}");

            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Errors are written to the console and swallowed, leaving the message lists as they
            // were at the point of failure.
            Console.WriteLine(ex.Message);
        }
    }


    private List<HubFileInput> _uploadedFiles = new();
    private bool _pendingUploads = false;

    private void FilesChanged(List<HubFileInput> files)
    {
        // Replaces the list instead of merging, so the component's current list is the full set
        // saved on submit. Validation then reruns because a required-files rule may now pass or
        // fail.
        _uploadedFiles = files;
        Validate();
    }

    private string GetGroupTitle(string groupName)
    {
        // Properties are matched to fields by display name. For example, a group holding a field
        // shown as "Files", with "Files" required, is titled "Files*"-style, with the group name
        // followed by an asterisk.
        if (groupName == "_default")
            return "Work Request";

        if (Fields.Where(f => f.GroupName == groupName).Any(f =>
                _customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsRequired ?? false)) 
            return $"{groupName}*";

        return groupName;
    }

    private bool ShowGroup(string groupName)
    {
        if (groupName == "_default")
            return true;

        // When the selected type defines no specification data, the group is hidden and
        // `_jsonValid` is set to true. This keeps `CustomValidate` from blocking on a section the
        // user cannot see.
        if (groupName == "Request Specifications" && string.IsNullOrEmpty(_requestType?.AdditionalData))
        {
            _jsonValid = true;
            return false;
        }

        var cusGroup = _customization.Groups.FirstOrDefault(g => g.Name == groupName);
        var fields = Fields.Where(f => f.GroupName == groupName);
        // Any other group needs both its customization group marked shown and at least one field
        // whose matching property is shown. If either is missing from the customization, the group
        // is hidden.
        return (cusGroup?.IsShown ?? false) && fields.Any(f => _customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown ?? false);
    }

    private bool RequiresTime()
    {
        // With no request type selected, time is not required.
        if (_requestType is null)
            return false;
        return _requestType.RequiresTime;
    }

    private JsonField? _jsonField;
    private MudForm _form = null!;
    /// <summary>
    /// Starts false, so `CustomValidate` fails until the specification section reports valid JSON
    /// or `ShowGroup` hides that section.
    /// </summary>
    private bool _jsonValid;
    private WorkRequestTypeViewModel? _requestType = null;
    /// <summary>
    /// Set only by `Validate`, from the form state combined with the custom checks.
    /// </summary>
    private bool _valid;
}
