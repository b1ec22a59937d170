/*
 * Builds a page, usable standalone or inside a dialog, that creates a work order from a grouped
 * form, optionally prefilled from another work order. Initialization fills the model from the
 * route parameters, or from a mapped copy of ModelToDuplicate with its id, messages and files
 * cleared. Choosing a work order type loads that type and its JSON customization, which decides
 * which groups and fields show and which are required. Edits re-run MudForm validation plus custom
 * rules for the JSON specification, files and links, and the result enables the create buttons.
 * Submitting creates the order first, then saves the queued files and messages against its new id,
 * reports the outcome, and then closes the dialog, navigates, or stays open for another copy.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI.Components;
using static PELSATRA.Nucleus.Client.UI.Components.FileLinks;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Pages.WorkRequest
{
    [Route("/workrequests/duplicate")]
    [Authorize]
    public class NewDuplicatedWorkRequest : AddModel<Data.Models.WorkOrder, WorkOrderDuplicateViewModel>
    {
        /// <summary>
        /// Captured when the Lan Links group renders, so it stays null until then. OnSubmit calls
        /// AddLink on it before copying _fileLinks into Model.LanLinks.
        /// </summary>
        private FileLinks? FileLinks { get; set; }

        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Two-way bound to the FileLinks component. When duplicating it is seeded from the
        /// source's LanLinks, and CustomValidate checks it when "Lan Links" is required.
        /// </summary>
        private ICollection<FileLink> _fileLinks = new List<FileLink>();
        /// <summary>
        /// Display copy of the queued messages, rebuilt from _messagesInputs on every AddMessage.
        /// </summary>
        private List<MessageViewModel> _messages = new List<MessageViewModel>();
        /// <summary>
        /// Messages are queued here because they need the new work order's id; OnSubmit sets ItemId
        /// and saves them only after the order is created.
        /// </summary>
        private List<WorkOrderMessageInput> _messagesInputs = new List<WorkOrderMessageInput>();
        private Request _newRequest = new Request();
        /// <summary>
        /// Stays the default until a request type with WorkOrderRequirements is loaded. Its Groups
        /// drive ShowGroup, and its create properties are cached in _customCreateProperties.
        /// </summary>
        private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
        /// <summary>
        /// Matched by Name against each form field's DisplayName, so a field with no matching entry
        /// is treated as not shown and not required.
        /// </summary>
        private IReadOnlyList<CustomCreateProperty> _customCreateProperties = new List<CustomCreateProperty>();
        /// <summary>
        /// Replaced wholesale by FilesChanged. Each entry gets the new order's WorkOrderId during
        /// OnSubmit.
        /// </summary>
        private List<HubFileInput> _uploadedFiles = new List<HubFileInput>();
        private JsonField? _jsonField;
        private MudForm? _form;
        /// <summary>
        /// Starts false, so CustomValidate fails until JsonField reports validity, or until
        /// ShowGroup finds the request type has no AdditionalData and forces it true.
        /// </summary>
        private bool _jsonValid;
        /// <summary>
        /// Captured reference to the hosting DialogPage. When TryClose does not return true, cancel
        /// resets the page in place and submit navigates away instead.
        /// </summary>
        private DialogPage? _dialogPage;
        private WorkRequestTypeViewModel? _requestType;
        /// <summary>
        /// Enables both create buttons. Only Validate recomputes it, so it changes only when a form
        /// field or the file list changes.
        /// </summary>
        private bool _valid;
        public override string CreateButtonText { get; set; } = "Create Work Request";
        /// <summary>
        /// Two-way bound to FileArea's PendingUploads.
        /// </summary>
        private bool _pendingUploads;
        private IEnumerable<WorkRequestTypeStatusViewModel>? _requestStatuses;

        /// <summary>
        /// When true, OnInitialized replaces the parameter-built model with a mapped copy of
        /// ModelToDuplicate.
        /// </summary>
        [Parameter]
        public bool Duplicate { get; set; }

        [Parameter]
        public WorkOrderDuplicateViewModel? ModelToDuplicate { get; set; }

        [Inject]
        public IModelService<Data.Models.WorkOrder> WorkOrderService { get; set; } = null!;

        [Inject]
        public NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        public ISnackbar Snackbar { get; set; } = null!;

        [Inject]
        private IWorkRequestPipelineService PipelineService { get; set; } = null!;

        [Inject]
        private IModelService<WorkRequestType> RequestTypeService { get; set; } = null!;

        [Inject]
        private IModelService<WorkOrderMessage> MessageService { get; set; } = null!;


        [Inject]
        private IMapper Mapper { get; set; } = null!;

        /// <summary>
        /// A null value becomes ProjectId 0 on the model.
        /// </summary>
        [Parameter]
        public int? ProjectId { get; set; } = null;

        [Parameter]
        public int? ParentId { get; set; }

        /// <summary>
        /// A non-zero value makes initialization load the request type and statuses as if the user
        /// had picked that type.
        /// </summary>
        [Parameter]
        public int? WorkOrderTypeId { get; set; }

        [Inject]
        public IModelService<BatchRequest> BatchJobService { get; set; } = null!;

        [Inject]
        public IModelService<ChargeNumber> ChargeNumberService { get; set; } = null!;

        [Inject]
        public IModelService<HubFile> HubFileService { get; set; } = null!;
        [Inject]
        private SessionState? SessionState { get; set; }

        /// <summary>
        /// Uses the null-conditional call because _form is only captured after the first render.
        /// </summary>
        public override void Refresh()
        {
            _form?.Validate();
        }

        /// <summary>
        /// The `!= true` test covers both a missing dialog and a refused close. In either case
        /// every queued file, link and message is dropped, the model and request type are replaced,
        /// and the MudForm is reset before re-rendering.
        /// </summary>
        protected override async void OnCancel()
        {
            if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
            {
                _uploadedFiles.Clear();
                _fileLinks.Clear();
                _messagesInputs.Clear();
                _messages.Clear();
                Model = new WorkOrderDuplicateViewModel();
                _requestType = null;
                await (_form?.ResetAsync() ?? Task.CompletedTask);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Runs in three steps: build the model from the parameters, replay a type change when a
        /// type id was given, and, when duplicating, overwrite the whole model with the mapped
        /// source. The parameter values therefore do not survive a duplicate.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            Model = new WorkOrderDuplicateViewModel();
            _customCreateProperties = _customization.GetCreateProperties();

            Model.ProjectId = ProjectId ?? 0;

            Model.ParentId = ParentId;


            Model.WorkOrderTypeId = WorkOrderTypeId ?? 0;

            if (Model.WorkOrderTypeId != 0)
            {
                // Calls OnValueChanged directly with the WorkOrderTypeId field so the type's
                // customization loads without user input. If no such generic field exists, nothing
                // is loaded here.
                if (Fields.FirstOrDefault(f => f.Property.Name == nameof(Model.WorkOrderTypeId)) is IGenericFormField<WorkOrderDuplicateViewModel> field)
                {
                    OnValueChanged(this, field);
                }
            }

            if (Duplicate)
            {
                // The copy keeps the form values but clears the id, messages and files. The
                // source's lan links move into _fileLinks so the FileLinks editor owns them, and
                // OnSubmit rebuilds Model.LanLinks from that list.
                Model = Mapper.Map<WorkOrderDuplicateViewModel>(ModelToDuplicate);
                Model.Messages = new List<MessageViewModel>();
                Model.Id = 0;
                this._fileLinks = this.Model.LanLinks.Select(f => new FileLink { Link = f }).ToList();
                Model.LanLinks = new List<string>();
                Model.Files = new List<HubFileInput>();
            }
        }

        /// <summary>
        /// Runs after OnInitialized, so Model.WorkOrderTypeId is the source's type when
        /// duplicating. A failed or empty type response leaves any _requestType already set by
        /// OnValueChanged in place.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            if (Model.WorkOrderTypeId != 0)
            {
                var statuses = await PipelineService.GetAvailableWorkRequestStatues(currentStatusId: 10, Model.WorkOrderTypeId);
                _requestStatuses = statuses;

                // Only a successful response with a non-null Result replaces _requestType.
                var response = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int> { Value = Model.WorkOrderTypeId });
                if (response != null && response.Succeeded)
                {
                    if (response.Result != null)
                    {
                        _requestType = response.Result;
                    }
                }
            }

        }


        /// <summary>
        /// Converts the field's current value to an int (a null value gives 0) and asks the
        /// pipeline whether the move to status.StatusId is allowed. A null status, or one equal to
        /// the current value, does nothing.
        /// </summary>
        private async ValueTask StatusChanged(IGenericFormField<WorkOrderDuplicateViewModel> field, WorkRequestTypeStatusViewModel status)
        {
            var current = Convert.ToInt32(field.Value);
            if (Model != null)
                if ((status != null) && (current != status.StatusId))
                {
                    var result = await PipelineService.ShouldUpdateStatus(current, status.StatusId, 2);
                    if (result)
                    {
                        field.Value = status.StatusId;
                        // Example: moving to StatusId 5000 or higher stamps CompletedOn with the
                        // current UTC time, and moving to 4999 or lower clears it.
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
        /// The duplicate flag comes from "Create &amp; Duplicate". When it is true the page keeps
        /// its model and form values after creating, so another order can be created from them.
        /// </summary>
        protected async void OnSubmit(bool duplicate = false)
        {
            // With notify set, a failing rule also shows its snackbar message.
            if (CustomValidate(notify: true))
            {
                // AddLink runs before _fileLinks is read so its result is included in the lan
                // links sent with the order.
                FileLinks?.AddLink();
                Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();

                _logger.Trace($"WorkOrder is null {Model == null}");


                // Every DateTime field value is converted to UTC through the field's setter before
                // mapping. A value of unspecified kind is treated as local time by
                // ToUniversalTime.
                foreach (var field in Fields)
                {
                    if (field is IGenericFormField<WorkOrderDuplicateViewModel> formField)
                    {
                        var value = formField.Value;
                        if (value is DateTime dateValue)
                        {
                            formField.Value = dateValue.ToUniversalTime();
                        }
                    }
                }

                var input = Mapper.Map<WorkOrderInput>(Model);


                var response = await WorkOrderService.Create<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput> { Value = input });
                // Success is judged only by a non-null Result; the response's Succeeded flag is
                // not consulted here.
                if (response?.Result != null)
                {
                    WorkOrderViewModel workOrder = response.Result;

                    // Files and messages need the new order's id, so they are saved only now, one
                    // at a time. A failed save clears allSaved but does not stop the remaining
                    // saves.
                    _uploadedFiles.ForEach(f => f.WorkOrderId = workOrder.Id);

                    var allSaved = true;
                    foreach (var file in _uploadedFiles)
                    {
                        var hubFileResponse = await HubFileService.Create<HubFileInput, Data.Models.HubFile>(new ModelRequest<HubFileInput> { Value = file });
                        if (hubFileResponse?.Result is null)
                            allSaved = false;
                    }
                    _messagesInputs.ForEach(m => m.ItemId = workOrder.Id);

                    foreach (var message in _messagesInputs)
                    {
                        var messageResponse = await MessageService.Create<WorkOrderMessageInput, MessageViewModel>(new ModelRequest<WorkOrderMessageInput> { Value = message });
                        if (messageResponse?.Result is null)
                            allSaved = false;
                    }

                    // Passes whether every file and message was saved, along with the label naming
                    // those secondary items.
                    ReportCreated(Snackbar, "Request Created", "files or messages", allSaved);

                    if (!duplicate)
                    {
                        // Without a dialog that accepts closing, the browser goes to the new
                        // request's page.
                        if (_dialogPage?.TryClose(DialogResult.Ok(Model)) != true)
                        {
                            NavigationManager.NavigateTo(Routes.WorkRequest(response.Result.Id));
                        }
                    }
                }
                else
                {
                    // A null response fails both count tests, so it falls through to the generic
                    // message. Example: two server messages produce two error snackbars.
                    if (response?.Messages.Count == 1)
                        Snackbar.Add(response.Messages.First(), Severity.Error);
                    else
                    if (response?.Messages.Count > 1)
                    {
                        foreach (var message in response.Messages)
                        {
                            Snackbar.Add(message, Severity.Error);
                        }
                    }
                    else
                        Snackbar.Add("Failed to create Request", Severity.Error);
                }

            }
        }

        /// <summary>
        /// The base handler runs first, then only WorkOrderTypeId changes trigger work. Type 0
        /// restores the default customization. A failed fetch clears _requestType and
        /// AdditionalData but keeps the current customization. A successful fetch with a null
        /// Result changes nothing. The component re-renders in every case.
        /// </summary>
        protected override async void OnValueChanged(object sender, IGenericFormField<WorkOrderDuplicateViewModel> field)
        {
            _logger.Trace("Changed : " + field.DisplayName);
            base.OnValueChanged(sender, field);
            switch (field.Property.Name)
            {
                case nameof(Model.WorkOrderTypeId):
                    if (Model.WorkOrderTypeId != 0)
                    {
                        var response = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest<int> { Value = Model.WorkOrderTypeId });
                        if (response != null && response.Succeeded)
                        {
                            if (response.Result != null)
                            {
                                _requestType = response.Result;
                                if (_requestType != null)
                                {
                                    _logger.Trace($"Request specifications required: {_requestType.IsRequired}");
                                    // The "Request Specifications" panel is expanded when the type
                                    // marks it required and collapsed otherwise.
                                    var group = groups.FirstOrDefault(g => g.Name == "Request Specifications");
                                    if (group != null)
                                    {
                                        group.IsExpanded = _requestType.IsRequired;
                                    }
                                }

                                if (_requestType == null)
                                {
                                    _customization = CustomWorkOrder.CreateDefault();
                                    _customCreateProperties = _customization.GetCreateProperties();
                                }
                                else
                                {
                                    // An empty requirements string falls back to the default
                                    // customization, which is serialized back into the loaded type
                                    // so later reads see a non-empty value.
                                    if (string.IsNullOrEmpty(_requestType.WorkOrderRequirements))
                                    {
                                        _customization = CustomWorkOrder.CreateDefault();
                                        _requestType.WorkOrderRequirements = JsonConvert.SerializeObject(_customization);
                                        _customCreateProperties = _customization.GetCreateProperties();
                                    }
                                    else
                                    {
                                        // If the JSON deserializes to null the default is used,
                                        // and the result passes through CheckCustomWorkOrder
                                        // before its create properties are cached.
                                        var customWorkOrder = JsonConvert.DeserializeObject<CustomWorkOrder>(_requestType.WorkOrderRequirements) ?? CustomWorkOrder.CreateDefault();
                                        _customization = CustomWorkOrder.CheckCustomWorkOrder(customWorkOrder);
                                        _customCreateProperties = _customization.GetCreateProperties();
                                    }
                                }
                            }
                        }
                        else
                        {
                            _requestType = null;
                            Model.AdditionalData = null;
                        }
                    }
                    else
                    {
                        _customization = CustomWorkOrder.CreateDefault();
                        _customCreateProperties = _customization.GetCreateProperties();
                    }
                    break;

                default:
                    break;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Appends the mapped input, then rebuilds the whole display list from the queue. Each
        /// rebuild gives every message the current user's name and a fresh CreatedOn. Exceptions
        /// are written to the console and swallowed, and the message may already be queued when one
        /// occurs.
        /// </summary>
        private void AddMessage(MessageInput input)
        {
            try
            {
                Console.WriteLine("Adding message");
                var message = Mapper.Map<WorkOrderMessageInput>(input);
                _messagesInputs.Add(message);
                _messages = _messagesInputs.Select(m => new MessageViewModel
                {
                    Content = m.Content,
                    OwnerId = m.OwnerId,
                    OwnerFirstName = SessionState!.CurrentUser?.FirstName ?? "",
                    OwnerLastName = SessionState!.CurrentUser?.LastName ?? "",
                    CreatedOn = DateTime.UtcNow,
                }).ToList();
                Console.WriteLine($"Message Count: {_messages.Count()}");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Called on every MudForm field change and file change. It runs custom rules silently and
        /// requires both the form and those rules to pass. A missing form counts as invalid.
        /// </summary>
        private void Validate()
        {
            _form?.Validate();
            var custom = CustomValidate();
            _valid = (_form?.IsValid ?? false) && custom;
            _logger.Trace($"Form: {_form?.IsValid}");
            _logger.Trace($"Valid: {_valid}");
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first failure: JSON specification validity,
        /// then required files, then required lan links. Example: with "Files" required and nothing
        /// uploaded it returns false and, if notify is set, shows "Files Required".
        /// </summary>
        private bool CustomValidate(bool notify = false)
        {
            _logger.Trace($"Json Valid: {_jsonValid}");
            if (!_jsonValid)
            {
                if (notify)
                {
                    Snackbar.Add($"Request Specifications Required", Severity.Error);
                }
                return false;
            }
            else
            if (_customCreateProperties.FirstOrDefault(p => p.Name == "Files")?.IsRequired == true)
            {
                if (_uploadedFiles.Count == 0)
                {
                    if (notify)
                    {
                        Snackbar.Add($"Files Required", Severity.Error);
                    }
                    return false;
                }
            }
            if (_customCreateProperties.FirstOrDefault(p => p.Name == "Lan Links")?.IsRequired == true)
            {
                if (_fileLinks.Count == 0)
                {
                    if (notify)
                    {
                        Snackbar.Add($"Lan Links Required", Severity.Error);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// "_default" is shown as "Work Request". Any other group gets a trailing asterisk when at
        /// least one of its fields has a required create property; for example "Files" becomes
        /// "Files*".
        /// </summary>
        private string GetGroupTitle(string groupName)
        {
            if (groupName == "_default")
            {
                return "Work Request";
            }
            else if (Fields.Where(f => f.GroupName == groupName).Any(f => (_customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsRequired) == true))
            {
                return groupName + "*";
            }
            else
            {
                return groupName;
            }
        }

        /// <summary>
        /// Called during rendering. It has a side effect: when the request type has no
        /// AdditionalData, the specifications group is hidden and _jsonValid is forced true,
        /// because no JsonField will render to report validity.
        /// </summary>
        private bool ShowGroup(string groupName)
        {
            if (groupName == "_default")
            {
                return true;
            }
            if (groupName == "Request Specifications")
            {
                if (string.IsNullOrEmpty(_requestType?.AdditionalData))
                {
                    _jsonValid = true;
                    return false;
                }

            }
            // A group missing from the customization is hidden. So is a group where none of the
            // fields has a shown create property.
            var customGroup = _customization.Groups.FirstOrDefault(c => c.Name == groupName);
            var fields = Fields.Where(f => f.GroupName == groupName);
            return (customGroup?.IsShown == true) && (fields.Any(f => _customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown == true));
        }

        /// <summary>
        /// Revalidates at once so a required-files rule can enable or disable the create buttons.
        /// </summary>
        private void FilesChanged(List<HubFileInput> files)
        {
            _uploadedFiles = files;
            Validate();
        }

        /// <summary>
        /// Passed to each FormField as AddTime. It is false until a request type is loaded.
        /// </summary>
        private bool RequiresTime()
        {
            if (_requestType == null)
            {
                return false;
            }
            return _requestType.RequiresTime;
        }

        /// <summary>
        /// Hand-built render tree: a DialogPage wraps a PermissionsView requiring
        /// CreateWorkRequest, with an 8/12 form column and a 4/12 messages column on medium
        /// screens. Each sequence number is a fixed constant per call site, which Blazor's diffing
        /// relies on, so new calls need their own constants.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\n    .validation-message {\n        color: red !important;\n    }\n</style>\n\n");
            builder.OpenComponent<DialogPage>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(dialog =>
            {
                dialog.OpenComponent<PermissionsView>(3);
                dialog.AddAttribute(4, "Permissions", new List<Permissions> { Permissions.CreateWorkRequest });
                dialog.AddAttribute(5, "DisplayUnauthorizedMessage", true);
                dialog.AddAttribute(6, "Authorized", (RenderFragment)(authorized =>
                {
                    authorized.OpenComponent<MudGrid>(7);
                    authorized.AddAttribute(8, "ChildContent", (RenderFragment)(layout =>
                    {
                        layout.OpenComponent<MudItem>(9);
                        layout.AddAttribute(10, "Class", "pt-4");
                        layout.AddAttribute(11, "xs", 12);
                        layout.AddAttribute(12, "md", 8);
                        layout.AddAttribute(13, "ChildContent", (RenderFragment)(formItem =>
                        {
                            formItem.OpenComponent<MudPaper>(14);
                            formItem.AddAttribute(15, "Class", "px-4");
                            formItem.AddAttribute(16, "ChildContent", (RenderFragment)(paper =>
                            {
                                paper.OpenComponent<MudForm>(17);
                                // Validate on every field change keeps _valid, and so the button
                                // state, in step with the form.
                                paper.AddAttribute(18, "FieldChanged", EventCallback.Factory.Create<MudBlazor.Utilities.FormFieldChangedEventArgs>(this, Validate));
                                paper.AddAttribute(19, "ChildContent", (RenderFragment)(form =>
                                {
                                    form.OpenComponent<MudGrid>(20);
                                    form.AddAttribute(21, "ChildContent", (RenderFragment)(grid =>
                                    {
                                        foreach (var group in groups)
                                        {
                                            // ShowGroup is evaluated on every render, so its
                                            // _jsonValid side effect is reapplied each time.
                                            if (!ShowGroup(group.Name))
                                            {
                                                continue;
                                            }

                                            grid.OpenComponent<MudItem>(22);
                                            grid.AddAttribute(23, "xs", 12);
                                            grid.AddAttribute(24, "ChildContent", (RenderFragment)(groupItem =>
                                            {
                                                groupItem.OpenComponent<MudExpansionPanel>(25);
                                                groupItem.AddAttribute(26, "Dense", true);
                                                groupItem.AddAttribute(27, "Expanded", group.IsExpanded);
                                                // The toggled state is written back to the group so
                                                // it survives re-renders and so OnValueChanged can
                                                // set it.
                                                groupItem.AddAttribute(28, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => { group.IsExpanded = value; }));
                                                groupItem.AddAttribute(29, "TitleContent", (RenderFragment)(title =>
                                                {
                                                    title.OpenComponent<MudText>(30);
                                                    title.AddAttribute(31, "Typo", Typo.h6);
                                                    title.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, GetGroupTitle(group.Name))));
                                                    title.CloseComponent();
                                                }));
                                                groupItem.AddAttribute(34, "ChildContent", (RenderFragment)(panel =>
                                                {
                                                    panel.OpenComponent<MudGrid>(35);
                                                    panel.AddAttribute(36, "ChildContent", (RenderFragment)(fields => BuildGroupFields(fields, group)));
                                                    panel.CloseComponent();
                                                }));
                                                groupItem.CloseComponent();
                                            }));
                                            grid.CloseComponent();
                                        }

                                        // "Close" calls OnCancel. "Create & Duplicate" calls
                                        // OnSubmit(true) and the main button calls
                                        // OnSubmit(false); both create buttons are disabled while
                                        // _valid is false.
                                        grid.OpenComponent<MudItem>(71);
                                        grid.AddAttribute(72, "xs", 12);
                                        grid.AddAttribute(73, "ChildContent", (RenderFragment)(actions =>
                                        {
                                            actions.OpenComponent<MudStack>(74);
                                            actions.AddAttribute(75, "Row", true);
                                            actions.AddAttribute(76, "Justify", (Justify?)Justify.SpaceAround);
                                            actions.AddAttribute(77, "ChildContent", (RenderFragment)(buttons =>
                                            {
                                                buttons.OpenComponent<MudButton>(78);
                                                buttons.AddAttribute(79, "Variant", Variant.Filled);
                                                buttons.AddAttribute(80, "Color", Color.Dark);
                                                buttons.AddAttribute(81, "FullWidth", true);
                                                buttons.AddAttribute(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel()));
                                                buttons.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, "Close")));
                                                buttons.CloseComponent();

                                                buttons.OpenComponent<MudButton>(86);
                                                buttons.AddAttribute(87, "Variant", Variant.Filled);
                                                buttons.AddAttribute(88, "Color", Color.Primary);
                                                buttons.AddAttribute(89, "FullWidth", true);
                                                buttons.AddAttribute(90, "Disabled", !_valid);
                                                buttons.AddAttribute(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSubmit(true)));
                                                buttons.AddAttribute(92, "ChildContent", (RenderFragment)(text => text.AddContent(93, "Create & Duplicate")));
                                                buttons.CloseComponent();

                                                buttons.OpenComponent<MudButton>(95);
                                                buttons.AddAttribute(96, "Variant", Variant.Filled);
                                                buttons.AddAttribute(97, "Color", Color.Primary);
                                                buttons.AddAttribute(98, "FullWidth", true);
                                                buttons.AddAttribute(99, "Disabled", !_valid);
                                                buttons.AddAttribute(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSubmit(false)));
                                                buttons.AddAttribute(101, "ChildContent", (RenderFragment)(text => text.AddContent(102, CreateButtonText)));
                                                buttons.CloseComponent();
                                            }));
                                            actions.CloseComponent();
                                        }));
                                        grid.CloseComponent();
                                    }));
                                    form.CloseComponent();
                                }));
                                // The form reference becomes available only after this render,
                                // which is why Refresh and Validate tolerate a null _form.
                                paper.AddComponentReferenceCapture(103, value => { _form = (MudForm)value; });
                                paper.CloseComponent();
                            }));
                            formItem.CloseComponent();
                        }));
                        layout.CloseComponent();

                        layout.OpenComponent<MudItem>(105);
                        layout.AddAttribute(106, "xs", 12);
                        layout.AddAttribute(107, "md", 4);
                        layout.AddAttribute(108, "Class", "pt-1");
                        layout.AddAttribute(109, "ChildContent", (RenderFragment)(sideItem =>
                        {
                            sideItem.OpenComponent<MudPaper>(110);
                            sideItem.AddAttribute(111, "Class", "px-1");
                            sideItem.AddAttribute(112, "ChildContent", (RenderFragment)(paper =>
                            {
                                paper.OpenComponent<MudTabs>(113);
                                paper.AddAttribute(114, "Class", "rounded");
                                paper.AddAttribute(115, "ChildContent", (RenderFragment)(tabs =>
                                {
                                    tabs.OpenComponent<MudTabPanel>(116);
                                    tabs.AddAttribute(117, "Text", "Messages");
                                    tabs.AddAttribute(118, "ChildContent", (RenderFragment)(tab =>
                                    {
                                        tab.OpenComponent<MessageArea>(119);
                                        tab.AddAttribute(120, "ShowSystemMessages", false);
                                        tab.AddAttribute(121, "ShowMenu", false);
                                        // The messages are display-only until submit; new input
                                        // goes through AddMessage into the queue.
                                        tab.AddAttribute(122, "Messages", (IEnumerable<MessageViewModel>)_messages);
                                        tab.AddAttribute(123, "AddMessage", EventCallback.Factory.Create<MessageInput>(this, AddMessage));
                                        tab.CloseComponent();
                                    }));
                                    tabs.CloseComponent();
                                }));
                                paper.CloseComponent();
                            }));
                            sideItem.CloseComponent();
                        }));
                        layout.CloseComponent();
                    }));
                    authorized.CloseComponent();
                }));
                dialog.CloseComponent();
            }));
            // Lets OnCancel and OnSubmit try closing the hosting dialog.
            builder.AddComponentReferenceCapture(124, value => { _dialogPage = (DialogPage)value; });
            builder.CloseComponent();
        }

        /// <summary>
        /// For each field in the group, it skips any field whose create property is missing or not
        /// shown, and any field whose DependsOn target currently has a null value. It then chooses
        /// an editor: JsonField for JSON-attributed fields, FileLinks in the "Lan Links" group,
        /// FileArea in the "Files" group, and FormField otherwise.
        /// </summary>
        private void BuildGroupFields(RenderTreeBuilder builder, ExpansionGroup group)
        {
            foreach (var field in Fields.Where(f => f.GroupName == group.Name))
            {
                var customCreate = _customCreateProperties.FirstOrDefault(c => c.Name == field.DisplayName);
                if (customCreate?.IsShown != true || field is not IGenericFormField<WorkOrderDuplicateViewModel> formField)
                {
                    continue;
                }

                // Example: a field depending on property X stays hidden until X's field holds a
                // non-null value. A dependency that is not a generic field does not hide it.
                if (field.Attributes.FirstOrDefault(a => a is DependsOnAttribute) is DependsOnAttribute dependsOn)
                {
                    var dependency = Fields.FirstOrDefault(f => f.Property.Name == dependsOn.PropertyName);
                    if (dependency is IGenericFormField<WorkOrderDuplicateViewModel> dependencyField && dependencyField.Value == null)
                    {
                        continue;
                    }
                }

                if (field.Attributes.FirstOrDefault(a => a is JsonAttribute) is JsonAttribute)
                {
                    builder.OpenComponent<MudItem>(37);
                    builder.AddAttribute(38, "xs", field.GridSize);
                    builder.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<JsonField>(40);
                        // The field value is edited as a string. The JSON view comes from the
                        // request type's AdditionalData, and the reported validity feeds
                        // _jsonValid for CustomValidate.
                        item.AddAttribute(41, "Json", formField.Value?.ToString() ?? "");
                        item.AddAttribute(42, "JsonChanged", EventCallback.Factory.Create<string>(this, s => { formField.Value = s; }));
                        item.AddAttribute(43, "IsRequired", _requestType?.IsRequired ?? false);
                        item.AddAttribute(44, "JsonView", _requestType?.AdditionalData ?? "");
                        item.AddAttribute(45, "IsValid", _jsonValid);
                        item.AddAttribute(46, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => { _jsonValid = value; }));
                        item.AddComponentReferenceCapture(47, value => { _jsonField = (JsonField)value; });
                        item.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else if (group.Name == "Lan Links")
                {
                    // Emits one link editor for each shown field in the group, all bound to the
                    // same _fileLinks list.
                    builder.OpenComponent<FileLinks>(48);
                    builder.AddAttribute(49, "Links", _fileLinks);
                    builder.AddAttribute(50, "LinksChanged", EventCallback.Factory.Create<ICollection<FileLink>>(this, value => { _fileLinks = value; }));
                    builder.AddComponentReferenceCapture(51, value => { FileLinks = (FileLinks)value; });
                    builder.CloseComponent();
                }
                else if (group.Name == "Files")
                {
                    builder.OpenComponent<MudItem>(52);
                    builder.AddAttribute(53, "Class", "px-4");
                    builder.AddAttribute(54, "style", "width:100%");
                    builder.AddAttribute(55, "ChildContent", (RenderFragment)(item =>
                    {
                        // The uploaded list flows back through FilesChanged, which also
                        // revalidates.
                        item.OpenComponent<FileArea>(56);
                        item.AddAttribute(57, "Files", _uploadedFiles);
                        item.AddAttribute(58, "FilesChanged", EventCallback.Factory.Create<List<HubFileInput>>(this, FilesChanged));
                        item.AddAttribute(59, "Root", "tasking");
                        item.AddAttribute(60, "PendingUploads", _pendingUploads);
                        item.AddAttribute(61, "PendingUploadsChanged", EventCallback.Factory.Create<bool>(this, value => { _pendingUploads = value; }));
                        item.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudItem>(62);
                    builder.AddAttribute(63, "xs", field.GridSize);
                    builder.AddAttribute(64, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<FormField<WorkOrderDuplicateViewModel>>(65);
                        item.AddAttribute(66, "Form", this);
                        item.AddAttribute(67, "AddTime", RequiresTime());
                        // customCreate is non-null here because fields without a shown create
                        // property were already skipped.
                        item.AddAttribute(68, "IsRequired", customCreate.IsRequired);
                        item.AddAttribute(69, "Field", formField);
                        item.AddAttribute(70, "FieldChanged", EventCallback.Factory.Create<IGenericFormField<WorkOrderDuplicateViewModel>>(this, value => { formField = value; }));
                        item.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
            }
        }

    }
}
