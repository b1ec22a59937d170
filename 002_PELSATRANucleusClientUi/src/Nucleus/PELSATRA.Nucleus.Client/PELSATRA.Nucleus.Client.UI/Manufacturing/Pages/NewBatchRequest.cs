/*
 * Renders a page for creating a manufacturing batch job: a work order form, a list of parts,
 * optional files and LAN links, queued messages and a billing choice. During async initialisation
 * it loads the work request types and selects the one named "Manufacturing". That type's
 * WorkOrderRequirements JSON then decides which form groups and fields are shown or required. The
 * Create button stays disabled until Validate finds the MudForm valid, the custom file and link
 * rules met and at least one part added, and until no upload is pending. On submit the Model and
 * parts are mapped to a BatchRequestInput and created first; each uploaded file and queued message
 * is then saved against the new batch id before the page navigates to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using NLog;
using PELSATRA;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Modules;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Manufacturing.Pages;

/// <summary>
/// Model, Fields, groups and ReportCreated are not declared in this class; they are inherited from
/// AddModel&lt;WorkOrder, WorkOrderInput&gt;.
/// </summary>
[Route("/manufacturing/jobs/new")]
[Authorize]
public class NewBatchRequest : AddModel<WorkOrder, WorkOrderInput>
{
    private Request _newRequest = new Request();
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private MudForm _form;
    private JsonField _jsonField;
    /// <summary>
    /// Bound two-way to the FileLinks component; OnSubmit flattens it into Model.LanLinks.
    /// </summary>
    private ICollection<FileLinks.FileLink> _fileLinks = new List<FileLinks.FileLink>();
    /// <summary>
    /// Reference captured from the rendered FileLinks component; it stays null while the Lan Links
    /// group has not been rendered.
    /// </summary>
    private FileLinks FileLinks { get; set; }
    /// <summary>
    /// The "Manufacturing" work request type, or null when the type list failed to load or has no
    /// such entry.
    /// </summary>
    private WorkRequestTypeViewModel _requestType;
    /// <summary>
    /// Recomputed only by Validate; together with _pendingUploads it gates the Create button.
    /// </summary>
    private bool _valid;
    /// <summary>
    /// Display copies of _messagesInputs, rebuilt in full each time a message is added.
    /// </summary>
    private List<MessageViewModel> _messages = new List<MessageViewModel>();
    /// <summary>
    /// Messages typed before the batch exists; their ItemId is set to the new batch id after
    /// creation.
    /// </summary>
    private List<WorkOrderMessageInput> _messagesInputs = new List<WorkOrderMessageInput>();
    /// <summary>
    /// Holds default settings until OnInitializedAsync replaces them with the request type's
    /// requirements.
    /// </summary>
    private CustomWorkOrder _customization = CustomWorkOrder.CreateDefault();
    private BillingType _billingType;

    private decimal _fixedPrice;
    
    /// <summary>
    /// Entries are matched by Name against field DisplayNames and group names; their IsShown and
    /// IsRequired flags drive rendering and validation.
    /// </summary>
    private IReadOnlyList<CustomCreateProperty> _customCreateProperties = new List<CustomCreateProperty>();
    private List<Request> _requests = new List<Request>();
    private Dictionary<string, object> _additionalData = new Dictionary<string, object>();
    /// <summary>
    /// Set by FileArea through two-way binding; while true, the Create button is disabled.
    /// </summary>
    private bool _pendingUploads;
    /// <summary>
    /// Replaced wholesale by FileArea through FilesChanged; WorkOrderId is filled in only after the
    /// batch has been created.
    /// </summary>
    private List<HubFileInput> _uploadedFiles = new List<HubFileInput>();
    public string CreateButtonText => "Create Job";

    [Parameter]
    public int? ProjectId { get; set; }
    [Parameter]
    public int? ParentId { get; set; }
    [Parameter]
    public int? WorkOrderTypeId { get; set; }
    
    [Inject] public IModelService<Data.Models.BatchRequest> BatchJobService { get; set; }
    [Inject] public IModelService<ChargeNumber> ChargeNumberService { get; set; }
    [Inject] public IModelService<HubFile> HubFileService { get; set; }
    [Inject] private IModelService<WorkRequestType> RequestTypeService { get; set; }
    [Inject] public IModelService<WorkOrder> WorkOrderService { get; set; }
    [Inject] private IModelService<WorkOrderMessage> MessageService { get; set; }
    [Inject] private IMapper Mapper { get; set; }
    [Inject] public NavigationManager NavigationManager { get; set; }
    [Inject] public ISnackbar Snackbar { get; set; }
    [Inject] private SessionState SessionState { get; set; }
    
    /// <summary>
    /// Re-runs MudForm validation only; _valid is left unchanged until Validate runs next.
    /// </summary>
    public override void Refresh()
    {
	    _form?.Validate();
    }

    /// <summary>
    /// Async void because it awaits the form reset; it clears every piece of local input but keeps
    /// the Manufacturing type id, so the blank form still belongs to that type.
    /// </summary>
    protected override async void OnCancel()
    {
	    _additionalData.Clear();
	    _billingType = BillingType.TimeAndMaterials;
	    _uploadedFiles.Clear();
	    _fileLinks.Clear();
	    _requests.Clear();
	    _messagesInputs.Clear();
	    _messages.Clear();
	    // A new Model replaces the old one before the reset, so the fields bind to empty values.
	    Model = new WorkOrderInput();
	    if (_requestType != null)
	    {
		    Model.WorkOrderTypeId = _requestType.Id;
	    }
	    if (_form != null)
	    {
		    await _form.ResetAsync();
	    }
	    StateHasChanged();
    }

    /// <summary>
    /// Runs before OnInitializedAsync, so the first render already has a Model and default create
    /// properties while the type list is still loading.
    /// </summary>
    protected override void OnInitialized()
    {
	    base.OnInitialized();
	    Model = new WorkOrderInput();
	    _customCreateProperties = _customization.GetCreateProperties();
    }

	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();
		// An empty ModelRequest is sent, so the full type list is returned and filtered on the
		// client.
		var getTypesResponse = await RequestTypeService.Get<WorkRequestTypeViewModel>(new ModelRequest());
		// When the call yields no result, the page keeps its default customisation and no type id.
		if (getTypesResponse?.Result != null)
		{
			var requestTypes = getTypesResponse.Result;
			// The name must match exactly; any other spelling leaves _requestType null.
			_requestType = requestTypes.FirstOrDefault(r => r.Name == "Manufacturing");
			if (_requestType != null)
			{
				Model.WorkOrderTypeId = _requestType.Id;
			}
			// With the freshly created Model, this normally holds only when the Manufacturing type
			// was found; the null check below still handles the other case.
			if (Model.WorkOrderTypeId != default)
			{
				if (_requestType != null)
					_logger.Debug($"Request specifications required: {_requestType.IsRequired}");
				if (_requestType == null)
				{
					_customization = CustomWorkOrder.CreateDefault();
					_customCreateProperties = _customization.GetCreateProperties();
				}
				else if (string.IsNullOrEmpty(_requestType.WorkOrderRequirements))
				{
					// An empty requirements string is replaced in memory with the serialized
					// defaults, so the type carries the same settings the page uses.
					_requestType.WorkOrderRequirements = JsonConvert.SerializeObject(_customization);
					_customCreateProperties = _customization.GetCreateProperties();
				}
				else
				{
					// JSON that deserializes to null falls back to the defaults, and the result
					// passes through CheckCustomWorkOrder before use.
					var custom = JsonConvert.DeserializeObject<CustomWorkOrder>(_requestType.WorkOrderRequirements) ?? CustomWorkOrder.CreateDefault();
					custom = CustomWorkOrder.CheckCustomWorkOrder(custom);
					_customization = custom;
					_customCreateProperties = _customization.GetCreateProperties();
				}
				// A null AdditionalData becomes "{}" and yields an empty dictionary; a JSON "null"
				// makes DeserializeObject return null, which the ?? also turns into an empty
				// dictionary.
				_additionalData = JsonConvert.DeserializeObject<Dictionary<string, object>>(_requestType?.AdditionalData ?? "{}")
				                  ?? new Dictionary<string, object>();
				_requests.Clear();
			}
			else
			{
				// Without a type id, any type-specific state is dropped and the default
				// customisation is restored.
				_requestType = null;
				Model.AdditionalData = null;
				_customization = CustomWorkOrder.CreateDefault();
				_customCreateProperties = _customization.GetCreateProperties();
			}
			// Forces a re-render so the groups reflect the create properties that have just been
			// loaded.
			StateHasChanged();
		}
	}

	/// <summary>
	/// Combines three checks. For example, a valid form with no parts gives false, and a valid form
	/// with one part but a required, empty Files property also gives false. A null _form, before
	/// the first render, counts as invalid.
	/// </summary>
	private void Validate()
	{
		_form?.Validate();
		var customValid = CustomValidate();
		_valid = (_form?.IsValid ?? false) && customValid;
		_valid &= _requests.Count > 0;
		_logger.Debug($"Form: {_form?.IsValid}");
		_logger.Debug($"Requests: {_requests.Count}");
		_logger.Debug($"Valid: {_valid}");
	}

	/// <summary>
	/// A rule applies only when a property with that exact name exists and is required; a missing
	/// property means not required. It returns at the first failure, so at most one snackbar is
	/// shown, and only when notify is true, as in OnSubmit.
	/// </summary>
	private bool CustomValidate(bool notify = false)
	{
		if (_customCreateProperties.FirstOrDefault(p => p.Name == "Files")?.IsRequired == true && _uploadedFiles.Count == 0)
		{
			if(notify)
				Snackbar.Add("Files Required", Severity.Error);
			return false;
		}
		if (_customCreateProperties.FirstOrDefault(p => p.Name == "Lan Links")?.IsRequired == true && _fileLinks.Count == 0)
		{
			if(notify)
				Snackbar.Add("Lan Links Required", Severity.Error);
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// BatchArea hands back its list; the reference is kept and validity is recomputed at once.
	/// </summary>
	private void OnRequestChanged(List<Request> requests)
	{
		_requests = requests;
		Validate();
	}

    /// <summary>
    /// The Create button is only enabled when _valid is true, yet the file and link rules are
    /// checked again here with user-facing errors before anything is sent.
    /// </summary>
    protected async void OnSubmit(bool duplicate = false)
    {
        if (CustomValidate(true))
        {
            // Asks the link component to add a link before _fileLinks is read; the call is skipped
            // while the component is not rendered.
            FileLinks?.AddLink();
            Model.LanLinks = _fileLinks.Select(l => l.Link).ToList();
            
            _logger.Debug($"WorkOrder is null {Model == null}");
            // DateTime values held by fields implementing
            // IGenericFormField<WorkOrderUpdateViewModel> are converted to UTC before mapping.
            foreach (var field in Fields)
            {
                if (field is IGenericFormField<WorkOrderUpdateViewModel> formField)
                {
                    if (formField.Value is DateTime value)
                    {
                        formField.Value = value.ToUniversalTime();
                    }
                }
            }

            BatchRequestInput batchInput = Mapper.Map<BatchRequestInput>(Model);
            // Price and redirect charge number are sent only for Fixed billing. With
            // TimeAndMaterials, both are null whatever _fixedPrice holds.
            batchInput.BillingType = _billingType;
            batchInput.FixedPrice = _billingType == BillingType.Fixed ? _fixedPrice : null;
            batchInput.RedirectChargeNumber = _billingType == BillingType.Fixed ? _requestType?.FixedPriceChargeNumber : null;
            // Each part becomes a RequestInput: its Fields are serialized to JSON as
            // AdditionalData, its links flattened to strings, and its assignees sent both as ids
            // and as objects.
            batchInput.Requests = _requests.Select(r => new RequestInput
                {
	                Name = r.Name,
	                AdditionalData = JsonConvert.SerializeObject(r.Fields),
	                LanLinks = r.LanLinks.Select(ll => ll.Link).ToList(),
                    AssigneesIds = r.Assignees.Select(a => a.Id).ToList(),
                    DueDate = r.DueDate,
                    Assignees = r.Assignees,
                })
                .ToList();
            var result = await BatchJobService.Create<BatchRequestInput, BatchRequestUpdateViewModel>(new ModelRequest<BatchRequestInput>
            {
                Value = batchInput
            });
            if (result?.Result != null)
            {
                var batchJob = result.Result;
                // Files and messages need the batch id, so they are created only after the batch
                // exists. Each one is sent separately; a failure clears allSaved but neither stops
                // the loop nor prevents navigation.
                _uploadedFiles.ForEach((f) => f.WorkOrderId = batchJob.Id);
                var allSaved = true;
                foreach (var file in _uploadedFiles)
                {
                    var hubFileResponse = await HubFileService.Create<HubFileInput, HubFile>(new ModelRequest<HubFileInput>{Value = file});
                    if (hubFileResponse?.Result is null)
                        allSaved = false;
                }
                _messagesInputs.ForEach((m) => m.ItemId = batchJob.Id);
                foreach (var message in _messagesInputs)
                {
                    var messageResponse = await MessageService.Create<WorkOrderMessageInput, MessageViewModel>(new ModelRequest<WorkOrderMessageInput>
                    {
                        Value = message
                    });
                    if (messageResponse?.Result is null)
                        allSaved = false;
                }
                // Passes allSaved and the label for the secondary items, so a partly saved batch
                // is still reported as created.
                ReportCreated(Snackbar, "Request Created", "files or messages", allSaved);
                // Navigates to the new batch's page with the batch id returned by the service.
                NavigationManager.NavigateTo(Routes.BatchRequest(batchJob.Id), false, false);
            }
            else if (result != null && result.Messages.Count == 1)
            {
                // Without a result, each message from the service is shown as an error. A null
                // response, or one with no messages, falls through to the generic failure text.
                Snackbar.Add(result.Messages.First(), Severity.Error);
            }
            else if (result != null && result.Messages.Count > 1)
            {
                foreach (var message in result.Messages)
                {
                    Snackbar.Add(message, Severity.Error);
                }
            }
            else
            {
                Snackbar.Add("Failed to create Request", Severity.Error);
            }
        }
    }
    
    /// <summary>
    /// Passed to BatchArea to decide whether a part may be added. A name is always needed. When
    /// "Request Specifications" is required, the part needs at least one field, and every value
    /// must be non-null with non-empty text. For example, fields {A: "x", B: null} are rejected.
    /// </summary>
    private bool CanAddRequest(Request newRequest)
    {
        if (string.IsNullOrEmpty(newRequest.Name))
        {
            return false;
        }
        var customCreate = _customCreateProperties.FirstOrDefault(c => c.Name == "Request Specifications");
        if (customCreate?.IsRequired == true && newRequest.Fields.Count == 0)
        {
	        return false;
        }
        if (customCreate?.IsRequired == true)
        {
	        foreach (var (_, value) in newRequest.Fields)
	        {
		        if (value == null || string.IsNullOrEmpty(value.ToString()))
		        {
			        return false;
		        }
	        }
        }
        return true;
    }
    
    /// <summary>
    /// Exceptions are written to the console and swallowed, so a failed mapping silently drops the
    /// message.
    /// </summary>
    private void AddMessage(MessageInput input)
    {
        try
        {
            Console.WriteLine("Adding message");
            var message = Mapper.Map<WorkOrderMessageInput>(input);
            _messagesInputs.Add(message);
            // Every queued message is rebuilt with the current user's names and a fresh CreatedOn,
            // so earlier entries get the same new timestamp on each add.
            _messages = _messagesInputs.Select(m => new MessageViewModel
            {
                Content = m.Content,
                OwnerId = m.OwnerId,
                OwnerFirstName = SessionState.CurrentUser?.FirstName ?? "",
                OwnerLastName = SessionState.CurrentUser?.LastName ?? "",
                CreatedOn = DateTime.UtcNow
            }).ToList();
            Console.WriteLine($"Message Count: {_messages.Count()}");
            StateHasChanged();
    	}
    	catch (Exception e)
     	{
     		Console.WriteLine(e.Message);
     	}
    }

    /// <summary>
    /// Takes FileArea's list and re-runs Validate, since a required Files property depends on its
    /// count.
    /// </summary>
    private void FilesChanged(List<HubFileInput> files)
    {
    	_uploadedFiles = files;
	    Validate();
    }

    /// <summary>
    /// "_default" is shown as "Job". Any other group gets a trailing "*" when one of its fields
    /// maps to a required property, e.g. "Files" becomes "Files*".
    /// </summary>
    private string GetGroupTitle(string groupName)
    {
	    if (groupName == "_default")
	    {
		    return "Job";
	    }
	    if (Fields.Where(f => f.GroupName == groupName).Any(f => _customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsRequired == true))
	    {
		    return groupName + "*";
	    }
	    return groupName;
    }

    /// <summary>
    /// "_default" is always shown. Any other group needs a matching customisation group with
    /// IsShown set and at least one field whose property is shown, so a group missing from the
    /// customisation is hidden.
    /// </summary>
    private bool ShowGroup(string groupName)
    {
	    if (groupName == "_default")
	    {
		    return true;
	    }
	    var customGroup = _customization.Groups.FirstOrDefault(c => c.Name == groupName);
	    var fields = Fields.Where(f => f.GroupName == groupName);
	    return customGroup?.IsShown == true && fields.Any(f => _customCreateProperties.FirstOrDefault(p => p.Name == f.DisplayName)?.IsShown == true);
    }

    /// <summary>
    /// Passed as AddTime to every FormField; false until a request type is loaded.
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
    /// Everything is wrapped in a PermissionsView that requires CreateWorkOrder. The form takes 8
    /// of 12 columns and the messages 4 on medium screens, and both stack full width on small ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
	    builder.AddMarkupContent(0, "<style>\n    .validation-message {\n        color: red !important;\n    }\n</style>\n\n");
	    builder.OpenComponent<PermissionsView>(1);
	    builder.AddAttribute(2, "Permissions", new List<Permissions> { Permissions.CreateWorkOrder });
	    builder.AddAttribute(3, "DisplayUnauthorizedMessage", true);
	    builder.AddAttribute(4, "Authorized", (RenderFragment)(authorized =>
	    {
		    authorized.OpenComponent<MudGrid>(5);
		    authorized.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
		    {
			    grid.OpenComponent<MudItem>(7);
			    grid.AddAttribute(8, "Class", "pt-4");
			    grid.AddAttribute(9, "xs", 12);
			    grid.AddAttribute(10, "md", 8);
			    grid.AddAttribute(11, "ChildContent", (RenderFragment)RenderForm);
			    grid.CloseComponent();
			    grid.OpenComponent<MudItem>(12);
			    grid.AddAttribute(13, "xs", 12);
			    grid.AddAttribute(14, "md", 4);
			    grid.AddAttribute(15, "Class", "pt-1");
			    grid.AddAttribute(16, "ChildContent", (RenderFragment)RenderMessages);
			    grid.CloseComponent();
		    }));
		    authorized.CloseComponent();
	    }));
	    builder.CloseComponent();
    }

    /// <summary>
    /// FieldChanged on the MudForm calls Validate after every edit, which keeps _valid and the
    /// Create button in step with the inputs.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
	    builder.OpenComponent<MudPaper>(0);
	    builder.AddAttribute(1, "Class", "px-4");
	    builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
	    {
		    paper.OpenComponent<MudForm>(3);
		    paper.AddAttribute(4, "FieldChanged", EventCallback.Factory.Create<MudBlazor.Utilities.FormFieldChangedEventArgs>(this, Validate));
		    paper.AddAttribute(5, "ChildContent", (RenderFragment)(form =>
		    {
			    form.OpenComponent<MudGrid>(6);
			    form.AddAttribute(7, "ChildContent", (RenderFragment)RenderGroups);
			    form.CloseComponent();
		    }));
		    // _form is assigned only when this reference capture runs, which is why Validate and
		    // Refresh guard against null.
		    paper.AddComponentReferenceCapture(8, value => _form = (MudForm)value);
		    paper.CloseComponent();
	    }));
	    builder.CloseComponent();
    }

    /// <summary>
    /// Walks the inherited groups in order. "Request Specifications" is replaced by the BatchArea
    /// parts editor titled "Parts". The billing panel follows the "_default" group only for the
    /// Manufacturing type, and the buttons always come last.
    /// </summary>
    private void RenderGroups(RenderTreeBuilder builder)
    {
	    foreach (var group in groups)
	    {
		    if (ShowGroup(group.Name))
		    {
			    if (group.Name == "Request Specifications")
			    {
				    builder.OpenComponent<MudItem>(0);
				    builder.AddAttribute(1, "xs", 12);
				    builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
				    {
					    item.OpenComponent<MudExpansionPanel>(3);
					    item.AddAttribute(4, "Dense", true);
					    item.AddAttribute(5, "Expanded", group.IsExpanded);
					    // Writing the expanded state back to the group keeps panels open or closed
					    // across re-renders.
					    item.AddAttribute(6, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, new Action<bool>(value => group.IsExpanded = value)));
					    item.AddAttribute(7, "TitleContent", TitleText("Parts"));
					    item.AddAttribute(8, "ChildContent", (RenderFragment)(panel =>
					    {
						    panel.OpenComponent<BatchArea>(9);
						    panel.AddAttribute(10, "Requests", _requests);
						    panel.AddAttribute(11, "RequestsChanged", EventCallback.Factory.Create<List<Request>>(this, OnRequestChanged));
						    panel.AddAttribute(12, "CanAddRequest", new Func<Request, bool>(CanAddRequest));
						    panel.AddAttribute(13, "RequestType", _requestType);
						    panel.CloseComponent();
					    }));
					    item.CloseComponent();
				    }));
				    builder.CloseComponent();
			    }
			    else
			    {
				    builder.OpenComponent<MudItem>(14);
				    builder.AddAttribute(15, "xs", 12);
				    builder.AddAttribute(16, "ChildContent", (RenderFragment)(item =>
				    {
					    item.OpenComponent<MudExpansionPanel>(17);
					    item.AddAttribute(18, "Dense", true);
					    item.AddAttribute(19, "Expanded", group.IsExpanded);
					    item.AddAttribute(20, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, new Action<bool>(value => group.IsExpanded = value)));
					    item.AddAttribute(21, "TitleContent", TitleText(GetGroupTitle(group.Name)));
					    item.AddAttribute(22, "ChildContent", (RenderFragment)(panel =>
					    {
						    panel.OpenComponent<MudGrid>(23);
						    panel.AddAttribute(24, "ChildContent", (RenderFragment)(fieldGrid => RenderFields(fieldGrid, group)));
						    panel.CloseComponent();
					    }));
					    item.CloseComponent();
				    }));
				    builder.CloseComponent();
			    }
		    }
		    if (group.Name == "_default" && _requestType?.Name == "Manufacturing")
		    {
			    builder.OpenComponent<MudItem>(25);
			    builder.AddAttribute(26, "xs", 12);
			    builder.AddAttribute(27, "ChildContent", (RenderFragment)RenderBilling);
			    builder.CloseComponent();
		    }
	    }
	    builder.OpenComponent<MudItem>(28);
	    builder.AddAttribute(29, "xs", 12);
	    builder.AddAttribute(30, "ChildContent", (RenderFragment)RenderButtons);
	    builder.CloseComponent();
    }

    /// <summary>
    /// A field is skipped when its create property is missing or hidden, or when it is not a
    /// WorkOrderInput form field.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder, ExpansionGroup group)
    {
	    foreach (var field in Fields.Where(f => f.GroupName == group.Name))
	    {
		    var customCreate = _customCreateProperties.FirstOrDefault(c => c.Name == field.DisplayName);
		    if (customCreate?.IsShown != true || field is not IGenericFormField<WorkOrderInput> formField)
		    {
			    continue;
		    }
		    // A DependsOn field is hidden while its dependency holds any non-null value, or when
		    // the dependency is not a WorkOrderInput field. It shows when the dependency is null
		    // or cannot be found.
		    if (field.Attributes.FirstOrDefault(a => a is DependsOnAttribute) is DependsOnAttribute dependsOn)
		    {
			    var dependency = Fields.FirstOrDefault(f => f.Property.Name == dependsOn.PropertyName);
			    if (dependency != null && (dependency is not IGenericFormField<WorkOrderInput> dependencyField || dependencyField.Value != null))
			    {
				    continue;
			    }
		    }
		    // The Lan Links and Files groups render their own editors in place of the individual
		    // fields.
		    if (group.Name == "Lan Links")
		    {
			    builder.OpenComponent<FileLinks>(0);
			    builder.AddAttribute(1, "Links", _fileLinks);
			    builder.AddAttribute(2, "LinksChanged", EventCallback.Factory.Create<ICollection<FileLinks.FileLink>>(this, new Action<ICollection<FileLinks.FileLink>>(value => _fileLinks = value)));
			    builder.AddComponentReferenceCapture(3, value => FileLinks = (FileLinks)value);
			    builder.CloseComponent();
		    }
		    else if (group.Name == "Files")
		    {
			    builder.OpenComponent<MudItem>(4);
			    builder.AddAttribute(5, "Class", "px-4");
			    builder.AddAttribute(6, "style", "width:100%");
			    builder.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
			    {
				    item.OpenComponent<FileArea>(8);
				    item.AddAttribute(9, "Files", _uploadedFiles);
				    item.AddAttribute(10, "FilesChanged", EventCallback.Factory.Create<List<HubFileInput>>(this, FilesChanged));
				    item.AddAttribute(11, "Root", "tasking");
				    item.AddAttribute(12, "PendingUploads", _pendingUploads);
				    item.AddAttribute(13, "PendingUploadsChanged", EventCallback.Factory.Create<bool>(this, new Action<bool>(value => _pendingUploads = value)));
				    item.CloseComponent();
			    }));
			    builder.CloseComponent();
		    }
		    else
		    {
			    builder.OpenComponent<MudItem>(14);
			    builder.AddAttribute(15, "xs", field.GridSize);
			    builder.AddAttribute(16, "ChildContent", (RenderFragment)(item =>
			    {
				    // Department is shown read-only with the request type's name rather than as an
				    // editable field; the return ends only this fragment.
				    if (field.DisplayName == "Department")
				    {
					    item.OpenComponent<MudTextField<string>>(17);
					    item.AddAttribute(18, "Label", "Department");
					    item.AddAttribute(19, "Variant", Variant.Outlined);
					    item.AddAttribute(20, "Margin", Margin.Dense);
					    item.AddAttribute(21, "Value", _requestType?.Name);
					    item.AddAttribute(22, "ReadOnly", true);
					    item.CloseComponent();
					    return;
				    }
				    item.OpenComponent<FormField<WorkOrderInput>>(23);
				    item.AddAttribute(24, "Form", this);
				    item.AddAttribute(25, "AddTime", RequiresTime());
				    // Required markers come from the create property, not from the field's own
				    // attributes.
				    item.AddAttribute(26, "IsRequired", customCreate.IsRequired);
				    item.AddAttribute(27, "Field", formField);
				    item.AddAttribute(28, "FieldChanged", EventCallback.Factory.Create<IGenericFormField<WorkOrderInput>>(this, new Action<IGenericFormField<WorkOrderInput>>(value => formField = value)));
				    item.CloseComponent();
			    }));
			    builder.CloseComponent();
		    }
	    }
    }

    /// <summary>
    /// Offers the two billing types; the label is the humanized enum type name, "Billing type".
    /// </summary>
    private void RenderBilling(RenderTreeBuilder builder)
    {
	    builder.OpenComponent<MudExpansionPanel>(0);
	    builder.AddAttribute(1, "Dense", true);
	    builder.AddAttribute(2, "Expanded", true);
	    builder.AddAttribute(3, "TitleContent", TitleText("Billing"));
	    builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
	    {
		    panel.OpenComponent<MudStack>(5);
		    panel.AddAttribute(6, "Row", true);
		    panel.AddAttribute(7, "Justify", (Justify?)Justify.SpaceBetween);
		    panel.AddAttribute(8, "ChildContent", (RenderFragment)(stack =>
		    {
			    stack.OpenComponent<MudSelect<BillingType>>(9);
			    stack.AddAttribute(10, "Variant", Variant.Outlined);
			    stack.AddAttribute(11, "Margin", Margin.Dense);
			    stack.AddAttribute(12, "Dense", true);
			    stack.AddAttribute(13, "Label", typeof(BillingType).Name.Humanize());
			    stack.AddAttribute(14, "Value", _billingType);
			    stack.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<BillingType>(this, new Action<BillingType>(value => _billingType = value)));
			    stack.AddAttribute(16, "ChildContent", (RenderFragment)(options =>
			    {
				    options.OpenComponent<MudSelectItem<BillingType>>(17);
				    options.AddAttribute(18, "Value", BillingType.TimeAndMaterials);
				    options.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Time and Materials")));
				    options.CloseComponent();
				    options.OpenComponent<MudSelectItem<BillingType>>(21);
				    options.AddAttribute(22, "Value", BillingType.Fixed);
				    options.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Fixed Price")));
				    options.CloseComponent();
			    }));
			    stack.CloseComponent();
		    }));
		    panel.CloseComponent();
	    }));
	    builder.CloseComponent();
    }

    /// <summary>
    /// Clear runs OnCancel; Create is disabled while the page is invalid or an upload is still
    /// pending.
    /// </summary>
    private void RenderButtons(RenderTreeBuilder builder)
    {
	    builder.OpenComponent<MudStack>(0);
	    builder.AddAttribute(1, "Row", true);
	    builder.AddAttribute(2, "Justify", (Justify?)Justify.SpaceAround);
	    builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
	    {
		    stack.OpenComponent<MudButton>(4);
		    stack.AddAttribute(5, "Variant", Variant.Filled);
		    stack.AddAttribute(6, "Color", Color.Dark);
		    stack.AddAttribute(7, "FullWidth", true);
		    stack.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => OnCancel())));
		    stack.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Clear")));
		    stack.CloseComponent();
		    stack.OpenComponent<MudButton>(11);
		    stack.AddAttribute(12, "Variant", Variant.Filled);
		    stack.AddAttribute(13, "Color", Color.Primary);
		    stack.AddAttribute(14, "FullWidth", true);
		    stack.AddAttribute(15, "Disabled", !_valid || _pendingUploads);
		    stack.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => OnSubmit(false))));
		    stack.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, CreateButtonText)));
		    stack.CloseComponent();
	    }));
	    builder.CloseComponent();
    }

    /// <summary>
    /// MessageArea shows only locally queued messages; nothing is saved until the batch is created.
    /// </summary>
    private void RenderMessages(RenderTreeBuilder builder)
    {
	    builder.OpenComponent<MudPaper>(0);
	    builder.AddAttribute(1, "Class", "px-1");
	    builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
	    {
		    paper.OpenComponent<MudTabs>(3);
		    paper.AddAttribute(4, "Class", "rounded");
		    paper.AddAttribute(5, "ChildContent", (RenderFragment)(tabs =>
		    {
			    tabs.OpenComponent<MudTabPanel>(6);
			    tabs.AddAttribute(7, "Text", "Messages");
			    tabs.AddAttribute(8, "ChildContent", (RenderFragment)(tab =>
			    {
				    tab.OpenComponent<MessageArea>(9);
				    tab.AddAttribute(10, "ShowSystemMessages", false);
				    tab.AddAttribute(11, "ShowMenu", false);
				    tab.AddAttribute(12, "Messages", (IEnumerable<MessageViewModel>)_messages);
				    tab.AddAttribute(13, "AddMessage", EventCallback.Factory.Create<MessageInput>(this, new Action<MessageInput>(AddMessage)));
				    tab.CloseComponent();
			    }));
			    tabs.CloseComponent();
		    }));
		    paper.CloseComponent();
	    }));
	    builder.CloseComponent();
    }

    /// <summary>
    /// Shared helper producing an h6 title for the expansion panels.
    /// </summary>
    private static RenderFragment TitleText(string text) => builder =>
    {
	    builder.OpenComponent<MudText>(0);
	    builder.AddAttribute(1, "Typo", Typo.h6);
	    builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
	    builder.CloseComponent();
    };
}
