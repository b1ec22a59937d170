/*
 * Renders a permission-gated create/edit form for a model type by emitting its UI through a
 * RenderTreeBuilder. On initialization it builds field descriptors from the component, sorts them
 * by display order, subscribes to each form field's value-change event and turns the distinct
 * group names into sorted, initially expanded panels. The layout is a two-column grid: the left
 * column holds a MudForm with the grouped fields (or a caller-supplied custom form) and the action
 * buttons, and the right column holds a messages tab plus any extra tabs. Each field change pushes
 * Model out through ModelChanged and triggers a rerender, and Dispose removes the handlers that
 * OnInitialized attached. The submit and cancel hooks are empty virtual methods, so the buttons do
 * nothing unless a derived class overrides them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using NLog;
using PELSATRA;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using AutoMapper;

using static PELSATRA.Nucleus.Client.UI.Shared.AppControlState;
using PELSATRA.Nucleus.Authorization;
using Humanizer;

namespace PELSATRA.Nucleus.Client.UI.Modules;

/// <summary>
/// TModel selects the injected model service and supplies the logger name and the create-button
/// title, while TInput is the type the fields are generated from and bound to.
/// </summary>
[Authorize]
public class NucleusForm<TModel, TInput, TViewModel>: BaseGeneric<TInput>, IGenericForm<TInput>, IDisposable where TModel : BaseModel where TInput : class, IModel where TViewModel : class, IModel
{
    /// <summary>
    /// The model type name is part of the logger name, so trace output from forms for different
    /// models can be told apart.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger($"Nucleus Form | {typeof(TModel).Name}");
    /// <summary>
    /// Holds one entry per distinct field group and is filled once in OnInitialized. IsExpanded is
    /// written back by each panel's ExpandedChanged callback, so a panel's open or closed state
    /// survives rerenders.
    /// </summary>
    protected List<ExpansionGroup> _groups = new();
    /// <summary>
    /// Titleize splits and capitalizes the type name, so a type named WorkOrder yields "Work Order"
    /// and a submit label of "Create Work Order".
    /// </summary>
    private string _modelName = typeof(TModel).Name.Titleize();
    /// <summary>
    /// The text is "Close" when a MudDialog instance is cascaded in and "Clear" otherwise. Both
    /// labels belong to the same button, which calls OnCancel.
    /// </summary>
    private string _cancleButtonText => (MudDialog != null) ? "Close" : "Clear";
    public string _duplicateButtonText => $"Create & Duplicate";
    /// <summary>
    /// Edit forms show "Save Changes". Every other FormType shows "Create" followed by the
    /// titleized model name.
    /// </summary>
    private string _submitButtonText => $"{(FormType == FormType.Edit ? "Save Changes" : $"Create {_modelName}")}";
    /// <summary>
    /// Holds the validity that a JSON field reports through IsValidChanged, and is passed back into
    /// that field on the next render. A single flag serves every JSON field on the form.
    /// </summary>
    private bool _jsonValid;
    /// <summary>
    /// Set by reference capture whenever a JSON field renders. If several JSON fields render, the
    /// last one captured is the one kept here.
    /// </summary>
    private JsonField? JsonField;

    /// <summary>
    /// Its presence decides the cancel-button label, and whether StaticFields entries are rendered
    /// with validation turned off.
    /// </summary>
    [CascadingParameter]
    public MudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public IEnumerable<RenderFragment> AdditionalTabs { get; set; } = Enumerable.Empty<RenderFragment>();

    [Parameter]
    public bool CanDuplicate { get; set; }

    [Parameter]
    public bool CanSubmit { get; set; } = true;

    [Parameter]
    public RenderFragment? CustomForm { get; set; }

    [Parameter]
    public FormType FormType { get; set; }

    [Parameter]
    public string EditorClass { get; set; } = "";

    [Parameter]
    public EventCallback<MessageInput> MessageSubmited { get; set; }

    [Parameter]
    public bool EnableFieldValidation { get; set; } = true;

    /// <summary>
    /// By default this defers to each field's own IsRequired. Whatever it returns is passed as
    /// IsRequired to both JsonField and GenericFormField.
    /// </summary>
    [Parameter]
    public Func<IGenericFormField<TInput>, bool> FieldRequired { get; set; } = field => field.IsRequired;

    /// <summary>
    /// With the default, a group named general_info is shown as "General Info".
    /// </summary>
    [Parameter]
    public Func<string, string> GetGroupTitle { get; set; } = group => group.Titleize();

    [Parameter]
    public string JsonView { get; set; } = "";

    [Parameter]
    public TInput? Model { get; set; }

    [Parameter]
    public EventCallback<TInput> ModelChanged { get; set; }

    [Parameter]
    public IEnumerable<MessageViewModel> Messages { get; set; } = Enumerable.Empty<MessageViewModel>();

    /// <summary>
    /// Defaults to AccessAll. The list is handed to PermissionsView, which renders the form only
    /// through its Authorized fragment.
    /// </summary>
    [Parameter]
    public IEnumerable<Permissions> PermissionsRequired { get; set; } = new List<Permissions>() { Permissions.AccessAll };

    [Parameter]
    public bool RequireTime { get; set; }

    /// <summary>
    /// Evaluated for every group on every render, so a group can appear or disappear as the state
    /// it depends on changes.
    /// </summary>
    [Parameter]
    public Func<string, bool> ShouldShowGroup { get; set; } = group => true;

    /// <summary>
    /// Entries are matched to fields by PropertyName. They only take effect while the form is
    /// inside a dialog.
    /// </summary>
    [Parameter]
    public IEnumerable<StaticField> StaticFields { get; set; } = Enumerable.Empty<StaticField>();

    [Parameter]
    public EventCallback Validate { get; set; }

    [Inject]
    protected IModelService<TModel> ModelService { get; set; } = default!;

    /// <summary>
    /// Assigned by reference capture once the MudForm has rendered, so it is null before the first
    /// render; Validating therefore uses a null-conditional call.
    /// </summary>
    MudForm? MudForm;

    /// <summary>
    /// Removes the ValueChanged handlers added in OnInitialized, which stops field events from
    /// reaching a disposed component.
    /// </summary>
    public virtual void Dispose()
    {
        // Skips the loop when Fields was never assigned.
        if (Fields != null)
        {
            foreach (var field in Fields)
            {
                if (field is IGenericFormField<TInput> formField)
                {
                    formField.ValueChanged -= OnValueChanged;
                }
            }
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Field descriptors are produced from this component, so every later step (ordering,
        // grouping, rendering) works on this list.
        Fields = IGenericField<TInput>.Create(this);

        // OrderBy is a stable sort, so fields with equal DisplayOrder keep the order Create gave
        // them. This order is also the order fields appear within each group.
        Fields = Fields.OrderBy(f => f.DisplayOrder).ToList();

        // Only fields that implement IGenericFormField get a ValueChanged subscription; other
        // fields are rendered nowhere in this form.
        foreach (var field in Fields)
        {
            var formField = field as IGenericFormField<TInput>;
            if (formField != null)
            {
                formField.ValueChanged += OnValueChanged;
            }
        }
        // Distinct keeps group names in the order they first appear, and each group starts
        // expanded. The Sort call then reorders them using ExpansionGroup's own comparison.
        Fields.Select(f => f.GroupName).Distinct().ToList().ForEach(groupName =>
        {
            _groups.Add(new ExpansionGroup { Name = groupName, IsExpanded = true });
        });
        _groups.Sort();
        _logger.Trace("Groups:");
        _groups.ForEach(g => _logger.Trace(g.Name));
    }

    protected virtual void OnCancel()
    {
    }

    /// <summary>
    /// Runs for every field change. Both calls go through InvokeAsync so they run on the renderer's
    /// context, and neither task is awaited, so the handler returns before the parent has processed
    /// ModelChanged.
    /// </summary>
    protected virtual void OnValueChanged(object? sender, IGenericFormField<TInput> field)
    {
        InvokeAsync(() => ModelChanged.InvokeAsync(Model));
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The duplicate flag is true only when the "Create &amp; Duplicate" button is clicked.
    /// </summary>
    protected virtual void OnSubmit(bool duplicate = false)
    {
    }

    /// <summary>
    /// Wired to MudForm's FieldChanged, so the whole form is validated again after any single field
    /// changes.
    /// </summary>
    protected virtual void Validating()
    {
        MudForm?.Validate();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diffing can match frames between renders.
    /// Any change to this structure must keep them constant and increasing within each builder
    /// callback.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Forces validation messages to red regardless of the theme's own styling.
        builder.AddMarkupContent(0, "<style>\n    .validation-message {\n        color: red !important;\n    }\n</style>\n\n");
        builder.OpenComponent<DialogPage>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(dialogBuilder =>
        {
            // PermissionsView receives the required permissions, renders RenderAuthorized only for
            // authorized users, and otherwise shows its unauthorized message.
            dialogBuilder.OpenComponent<PermissionsView>(3);
            dialogBuilder.AddAttribute(4, "Permissions", PermissionsRequired);
            dialogBuilder.AddAttribute(5, "DisplayUnauthorizedMessage", true);
            dialogBuilder.AddAttribute(6, "Authorized", (RenderFragment)RenderAuthorized);
            dialogBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderAuthorized(RenderTreeBuilder builder)
    {
        // On medium and larger screens the form takes 8 of 12 columns and the side panel 4. On
        // extra-small screens each spans all 12 columns and they stack.
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            gridBuilder.OpenComponent<MudItem>(2);
            gridBuilder.AddAttribute(3, "Class", "pt-4");
            gridBuilder.AddAttribute(4, "xs", 12);
            gridBuilder.AddAttribute(5, "md", 8);
            gridBuilder.AddAttribute(6, "ChildContent", (RenderFragment)RenderFormPaper);
            gridBuilder.CloseComponent();

            gridBuilder.OpenComponent<MudItem>(7);
            gridBuilder.AddAttribute(8, "xs", 12);
            gridBuilder.AddAttribute(9, "md", 4);
            gridBuilder.AddAttribute(10, "Class", "pt-1");
            gridBuilder.AddAttribute(11, "ChildContent", (RenderFragment)RenderSidePaper);
            gridBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFormPaper(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Class", "px-4");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
        {
            paperBuilder.OpenComponent<MudForm>(3);
            paperBuilder.AddAttribute(4, "FieldChanged", EventCallback.Factory.Create<FormFieldChangedEventArgs>(this, Validating));
            paperBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(formBuilder =>
            {
                formBuilder.OpenComponent<MudGrid>(6);
                formBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(formGridBuilder =>
                {
                    formGridBuilder.OpenComponent<MudItem>(8);
                    formGridBuilder.AddAttribute(9, "xs", 12);
                    formGridBuilder.AddAttribute(10, "ChildContent", (RenderFragment)RenderFields);
                    formGridBuilder.CloseComponent();

                    formGridBuilder.OpenComponent<MudItem>(11);
                    formGridBuilder.AddAttribute(12, "xs", 12);
                    formGridBuilder.AddAttribute(13, "ChildContent", (RenderFragment)RenderButtons);
                    formGridBuilder.CloseComponent();
                }));
                formBuilder.CloseComponent();
            }));
            // Captures the form instance so Validating can call Validate on it.
            paperBuilder.AddComponentReferenceCapture(14, value => MudForm = (MudForm)value);
            paperBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A CustomForm replaces the grouped field layout entirely, but the buttons are still rendered
    /// below it.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        if (CustomForm != null)
        {
            builder.AddContent(0, CustomForm);
            return;
        }

        builder.OpenComponent<MudExpansionPanels>(1);
        builder.AddAttribute(2, "Dense", true);
        builder.AddAttribute(3, "MultiExpansion", true);
        builder.AddAttribute(4, "Elevation", 0);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(panelsBuilder =>
        {
            foreach (var group in _groups)
            {
                if (ShouldShowGroup(group.Name))
                {
                    panelsBuilder.OpenComponent<MudExpansionPanel>(6);
                    panelsBuilder.AddAttribute(7, "Dense", true);
                    panelsBuilder.AddAttribute(8, "Expanded", group.IsExpanded);
                    // Stores the panel's new expanded state on the shared group object, which the
                    // next render reads back through Expanded.
                    panelsBuilder.AddAttribute(9, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => group.IsExpanded = value));
                    panelsBuilder.AddAttribute(10, "TitleContent", (RenderFragment)(titleBuilder =>
                    {
                        titleBuilder.OpenComponent<MudText>(11);
                        titleBuilder.AddAttribute(12, "Typo", Typo.h6);
                        titleBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(14, GetGroupTitle(group.Name))));
                        titleBuilder.CloseComponent();
                    }));
                    panelsBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(contentBuilder =>
                    {
                        contentBuilder.OpenComponent<MudGrid>(16);
                        contentBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(fieldsBuilder => RenderGroupFields(fieldsBuilder, group)));
                        contentBuilder.CloseComponent();
                    }));
                    panelsBuilder.CloseComponent();
                }
            }
        }));
        builder.CloseComponent();
    }

    private void RenderGroupFields(RenderTreeBuilder builder, ExpansionGroup group)
    {
        // Filtering happens on each render, so fields appear in their DisplayOrder within their
        // own group.
        foreach (var field in Fields.Where(f => f.GroupName == group.Name))
        {
            var formField = field as IGenericFormField<TInput>;
            if (formField != null)
            {
                var dependsOn = field.Attributes.FirstOrDefault(a => a is DependsOnAttribute) as DependsOnAttribute;
                // A DependsOn field is shown only once its dependee's Value is non-null. If no
                // field has the named property, or it is not a form field, the pattern fails, the
                // `is not` test is true and the field is shown. For example,
                // DependsOn("CustomerId") keeps the field hidden until CustomerId holds a value.
                if (dependsOn == null || Fields.FirstOrDefault(f => f.Property.Name == dependsOn.PropertyName) is not IGenericFormField<TInput> dependee || dependee.Value != null)
                {
                    // Fields marked with JsonAttribute are edited in a JsonField instead of the
                    // generic editor.
                    if (field.Attributes.FirstOrDefault(a => a is JsonAttribute) is JsonAttribute)
                    {
                        builder.OpenComponent<MudItem>(0);
                        builder.AddAttribute(1, "xs", field.GridSize);
                        builder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenComponent<JsonField>(3);
                            // A null value is shown as an empty string, and any other value
                            // through ToString. Edits come back as a string and are assigned
                            // directly to the field's Value.
                            itemBuilder.AddAttribute(4, "Json", formField.Value?.ToString() ?? "");
                            itemBuilder.AddAttribute(5, "JsonChanged", EventCallback.Factory.Create<string>(this, s => formField.Value = s));
                            itemBuilder.AddAttribute(6, "IsRequired", FieldRequired(formField));
                            itemBuilder.AddAttribute(7, "JsonView", JsonView);
                            itemBuilder.AddAttribute(8, "IsValid", _jsonValid);
                            itemBuilder.AddAttribute(9, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _jsonValid = value));
                            itemBuilder.AddComponentReferenceCapture(10, value => JsonField = (JsonField)value);
                            itemBuilder.CloseComponent();
                        }));
                        builder.CloseComponent();
                    }
                    else
                    {
                        // Takes the first StaticFields entry whose PropertyName matches this
                        // field, if there is one.
                        var staticField = StaticFields.FirstOrDefault(f => f.PropertyName == formField.Property.Name);
                        // Inside a dialog, a field listed in StaticFields is rendered with
                        // validation explicitly disabled. Everywhere else null is passed, which
                        // leaves GenericFormField's own EnableValidation default in place.
                        if (MudDialog != null && staticField != null)
                        {
                            builder.OpenComponent<MudItem>(11);
                            builder.AddAttribute(12, "xs", field.GridSize);
                            builder.AddAttribute(13, "ChildContent", (RenderFragment)(itemBuilder => RenderFormField(itemBuilder, formField, false)));
                            builder.CloseComponent();
                        }
                        else
                        {
                            builder.OpenComponent<MudItem>(14);
                            builder.AddAttribute(15, "xs", field.GridSize);
                            builder.AddAttribute(16, "ChildContent", (RenderFragment)(itemBuilder => RenderFormField(itemBuilder, formField, null)));
                            builder.CloseComponent();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// When enableValidation is null the EnableValidation attribute is left out completely, rather
    /// than being set to false.
    /// </summary>
    private void RenderFormField(RenderTreeBuilder builder, IGenericFormField<TInput> formField, bool? enableValidation)
    {
        builder.OpenComponent<GenericFormField<TInput>>(0);
        // The form passes itself in, giving each field component access to the form and its
        // settings.
        builder.AddAttribute(1, "Form", this);
        builder.AddAttribute(2, "RequireTime", RequireTime);
        if (enableValidation.HasValue)
        {
            builder.AddAttribute(3, "EnableValidation", enableValidation.Value);
        }
        builder.AddAttribute(4, "IsRequired", FieldRequired(formField));
        builder.AddAttribute(5, "Field", formField);
        builder.AddAttribute(6, "FieldChanged", EventCallback.Factory.Create<IGenericFormField<TInput>>(this, value => formField = value));
        builder.CloseComponent();
    }

    /// <summary>
    /// The cancel button is always shown and the duplicate button only when CanDuplicate is set.
    /// Both submit buttons are disabled while CanSubmit is false, but cancel stays enabled.
    /// </summary>
    private void RenderButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, "Row", true);
        builder.AddAttribute(2, "Justify", Justify.SpaceAround);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(stackBuilder =>
        {
            stackBuilder.OpenComponent<MudButton>(4);
            stackBuilder.AddAttribute(5, "Variant", Variant.Filled);
            stackBuilder.AddAttribute(6, "Color", Color.Dark);
            stackBuilder.AddAttribute(7, "FullWidth", true);
            stackBuilder.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            stackBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(10, _cancleButtonText)));
            stackBuilder.CloseComponent();

            if (CanDuplicate)
            {
                stackBuilder.OpenComponent<MudButton>(11);
                stackBuilder.AddAttribute(12, "Variant", Variant.Filled);
                stackBuilder.AddAttribute(13, "Color", Color.Primary);
                stackBuilder.AddAttribute(14, "FullWidth", true);
                stackBuilder.AddAttribute(15, "Disabled", !CanSubmit);
                // Calls the same OnSubmit hook as the main submit button, with duplicate set to
                // true.
                stackBuilder.AddAttribute(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSubmit(true)));
                stackBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(18, _duplicateButtonText)));
                stackBuilder.CloseComponent();
            }

            stackBuilder.OpenComponent<MudButton>(19);
            stackBuilder.AddAttribute(20, "Variant", Variant.Filled);
            stackBuilder.AddAttribute(21, "Color", Color.Primary);
            stackBuilder.AddAttribute(22, "FullWidth", true);
            stackBuilder.AddAttribute(23, "Disabled", !CanSubmit);
            // A lambda is used so OnSubmit receives its default of false instead of the click
            // arguments.
            stackBuilder.AddAttribute(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSubmit()));
            stackBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(26, _submitButtonText)));
            stackBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The messages tab always comes first, followed by any tabs supplied in AdditionalTabs.
    /// </summary>
    private void RenderSidePaper(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Class", "px-1");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
        {
            paperBuilder.OpenComponent<MudTabs>(3);
            paperBuilder.AddAttribute(4, "Class", "rounded");
            paperBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(tabsBuilder =>
            {
                tabsBuilder.OpenComponent<MudTabPanel>(6);
                tabsBuilder.AddAttribute(7, "Text", "Messages");
                tabsBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(panelBuilder =>
                {
                    panelBuilder.OpenComponent<MessageArea>(9);
                    // System messages and the message menu are shown only on edit forms; on create
                    // forms both are hidden.
                    panelBuilder.AddAttribute(10, "ShowSystemMessages", FormType == FormType.Edit);
                    panelBuilder.AddAttribute(11, "ShowMenu", FormType == FormType.Edit);
                    panelBuilder.AddAttribute(12, "Messages", Messages);
                    // The caller's MessageSubmited callback is forwarded unchanged as the message
                    // area's AddMessage.
                    panelBuilder.AddAttribute(13, "AddMessage", MessageSubmited);
                    panelBuilder.CloseComponent();
                }));
                tabsBuilder.CloseComponent();

                // Null fragments are skipped. All extra tabs share sequence number 14, so Blazor
                // matches them by their position.
                foreach (var tab in AdditionalTabs)
                {
                    if (tab != null)
                    {
                        tabsBuilder.AddContent(14, tab);
                    }
                }
            }));
            paperBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
