/*
 * A Blazor dialog that edits an AdditionalInfo model: a required name, a value type picked from
 * four choices, and a default value whose editor depends on that type. The render tree is built by
 * hand. BuildRenderTree gives MudDialog a content fragment and an actions fragment, and
 * RenderFormFields picks an options table, a checkbox or a text field by comparing
 * Model.ValueType. The fields _option, _editingOption and _editingIndex carry state between
 * renders and the table's edit callbacks. Each handler that changes the option list also rewrites
 * Model.Value as a comma-joined string, and Save closes the dialog with the same Model instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using PELSATRA.Nucleus.Client.UI.Models;

namespace PELSATRA.Nucleus.Client.UI.Components.Dialogs;

[Authorize]
public class AdditionalInfoDialog : ComponentBase
{
    /// <summary>
    /// Filled by the reference capture in RenderDialogContent once MudForm has rendered, and read
    /// only when a field changes, so it is set by then.
    /// </summary>
    private MudForm form;
    /// <summary>
    /// Two-way bound to MudForm's IsValid, and the only thing that enables the Save button.
    /// </summary>
    private bool valid;
    /// <summary>
    /// Text of the row being edited, copied in by EditPreview when a row enters edit mode and
    /// written back by EditCommited.
    /// </summary>
    private string _editingOption;
    /// <summary>
    /// Position of the edited row in Model.DropDownValues, or null when no string row is being
    /// edited.
    /// </summary>
    private int? _editingIndex;

    /// <summary>
    /// Supplied by the surrounding dialog provider, and used only to close the dialog with a Cancel
    /// or Ok result.
    /// </summary>
    [CascadingParameter]
    public MudDialogInstance MudDialog
    {
        get;
        set;
    }

    [Inject]
    private IDialogService DialogService { get; set; }

    /// <summary>
    /// Edited in place by every handler, and the same instance is handed back through
    /// DialogResult.Ok on Save.
    /// </summary>
    [Parameter]
    public AdditionalInfo Model { get; set; } = new AdditionalInfo();

    /// <summary>
    /// Text typed in the options toolbar; while it is empty the Add Option button is disabled.
    /// </summary>
    private string _option = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        // Revalidating on each field change keeps valid, and so the Save button, up to date.
        builder.AddAttribute(1, "FieldChanged", EventCallback.Factory.Create<FormFieldChangedEventArgs>(this, () => form.Validate()));
        builder.AddAttribute(2, "IsValid", valid);
        builder.AddAttribute(3, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => valid = value));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderFormFields);
        builder.AddComponentReferenceCapture(5, reference => form = (MudForm)reference);
        builder.CloseComponent();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddAttribute(1, "Required", true);
        builder.AddAttribute(2, "Label", "Name");
        builder.AddAttribute(3, "RequiredError", "Name is required");
        builder.AddAttribute(4, "Value", Model.Name);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Name = value));
        builder.CloseComponent();

        // The branches below start their sequence numbers at 20, 30 and 40, so switching type
        // gives the renderer distinct frames rather than reusing one editor for another.
        builder.OpenComponent<MudSelect<Type>>(6);
        builder.AddAttribute(7, "Required", true);
        builder.AddAttribute(8, "Value", Model.ValueType);
        builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<Type>(this, ValueTypeChange));
        builder.AddAttribute(10, "Label", "Type");
        builder.AddAttribute(11, "RequiredError", "Type required");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderTypeOptions);
        builder.CloseComponent();

        // Type objects are compared by reference, which matches because the select items hold the
        // same typeof values; a null ValueType falls through to the text field.
        if (Model.ValueType == typeof(List<string>))
        {
            builder.OpenComponent<MudTable<string>>(20);
            // The table reads the model's own list, so changes made by the handlers show on the
            // next render.
            builder.AddAttribute(21, "Items", (IEnumerable<string>)Model.DropDownValues);
            builder.AddAttribute(22, "Dense", true);
            builder.AddAttribute(23, "CanCancelEdit", false);
            builder.AddAttribute(24, "RowEditPreview", new Action<object>(EditPreview));
            builder.AddAttribute(25, "RowEditCommit", new Action<object>(EditCommited));
            builder.AddAttribute(26, "ToolBarContent", (RenderFragment)RenderOptionsToolBar);
            builder.AddAttribute(27, "HeaderContent", (RenderFragment)RenderOptionsHeader);
            builder.AddAttribute(28, "RowTemplate", (RenderFragment<string>)RenderOptionRow);
            builder.AddAttribute(29, "RowEditingTemplate", (RenderFragment<string>)RenderOptionEditingRow);
            builder.CloseComponent();
        }
        else if (Model.ValueType == typeof(bool))
        {
            builder.OpenComponent<MudCheckBox<bool>>(30);
            builder.AddAttribute(31, "Value", GetChecked());
            // The checkbox stores the strings "Checked" or "Unchecked" in Model.Value rather than
            // a bool, and GetChecked maps them back.
            builder.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<bool>(this, c => Model.Value = c ? "Checked" : "Unchecked"));
            builder.AddAttribute(33, "Label", "Default Value");
            builder.CloseComponent();
        }
        else
        {
            // Number types get a numeric input, while strings and an unselected type get plain
            // text.
            var inputType = Model.ValueType == typeof(decimal) ? InputType.Number : InputType.Text;

            builder.OpenComponent<MudTextField<string>>(40);
            builder.AddAttribute(41, "InputType", inputType);
            builder.AddAttribute(42, "Label", "Default Value");
            builder.AddAttribute(43, "Value", Model.Value);
            builder.AddAttribute(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Value = value));
            builder.CloseComponent();
        }
    }

    private void RenderTypeOptions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelectItem<Type>>(0);
        builder.AddAttribute(1, "Value", typeof(bool));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Bool")));
        builder.CloseComponent();

        builder.OpenComponent<MudSelectItem<Type>>(3);
        builder.AddAttribute(4, "Value", typeof(decimal));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Number")));
        builder.CloseComponent();

        builder.OpenComponent<MudSelectItem<Type>>(6);
        builder.AddAttribute(7, "Value", typeof(string));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(item => item.AddContent(0, "String")));
        builder.CloseComponent();

        builder.OpenComponent<MudSelectItem<Type>>(9);
        builder.AddAttribute(10, "Value", typeof(List<string>));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(item => item.AddContent(0, "Drop-down")));
        builder.CloseComponent();
    }

    private void RenderOptionsToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddAttribute(1, "Label", "Option");
        // Immediate updates _option on every keystroke, so the Add button's disabled state follows
        // the typing.
        builder.AddAttribute(2, "Immediate", true);
        builder.AddAttribute(3, "Value", _option);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _option = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddAttribute(6, "Variant", Variant.Filled);
        builder.AddAttribute(7, "Color", Color.Primary);
        builder.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddOption));
        builder.AddAttribute(9, "Disabled", string.IsNullOrEmpty(_option));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Add Option")));
        builder.CloseComponent();
    }

    private void RenderOptionsHeader(RenderTreeBuilder builder)
    {
        // This header cell is left empty because it sits above the delete-button column.
        builder.OpenComponent<MudTh>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Options")));
        builder.CloseComponent();
    }

    private RenderFragment RenderOptionRow(string option) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", RenderDeleteButton(option));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, option)));
        builder.CloseComponent();
    };

    /// <summary>
    /// The editing row keeps the delete button, but its text field binds to _editingOption rather
    /// than the row value, so nothing changes in the list until EditCommited copies it in.
    /// </summary>
    private RenderFragment RenderOptionEditingRow(string option) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", RenderDeleteButton(option));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(0);
            content.AddAttribute(1, "Value", _editingOption);
            content.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editingOption = value));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderDeleteButton(string option) => builder =>
    {
        builder.OpenComponent<MudIconButton>(0);
        builder.AddAttribute(1, "Title", "Delete");
        builder.AddAttribute(2, "Size", Size.Small);
        builder.AddAttribute(3, "Icon", Icons.Material.Filled.Delete);
        // The lambda captures this row's string, so removal is done by value, not by position.
        builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => RemoveOption(option)));
        builder.CloseComponent();
    };

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // Cancel closes without the model, but edits already made to Model stay on the instance
        // the caller passed in.
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Cancel())));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddAttribute(4, "Disabled", !valid);
        builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(Model))));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Save")));
        builder.CloseComponent();
    }

    /// <summary>
    /// For example, "Checked" gives true, "True" parses to true, and "Unchecked" or "abc" fail both
    /// tests and give false.
    /// </summary>
    private bool GetChecked()
    {
        if (string.IsNullOrEmpty(Model.Value))
        {
            return false;
        }

        return Model.Value == "Checked" || (bool.TryParse(Model.Value, out var isChecked) && isChecked);
    }

    /// <summary>
    /// Changing type clears the default value and the options, so that a list such as "a,b" does
    /// not carry over as the default of a bool or number.
    /// </summary>
    private void ValueTypeChange(Type type)
    {
        Model.ValueType = type;
        Model.Value = "";
        Model.DropDownValues.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// RowEditPreview passes the row item; IndexOf records the first entry equal to it.
    /// </summary>
    private void EditPreview(object value)
    {
        if (value is string option)
        {
            _editingOption = option;
            _editingIndex = Model.DropDownValues.IndexOf(option);
        }
        else
        {
            _editingOption = null;
            _editingIndex = null;
        }
    }

    private void EditCommited(object value)
    {
        // IndexOf gives -1 for a missing item, and a null _editingOption means the preview was not
        // a string, so both cases leave the list untouched.
        if (_editingIndex.HasValue && _editingIndex.Value >= 0 && _editingOption != null)
        {
            var editingIndex = _editingIndex.Value;
            Model.DropDownValues[editingIndex] = _editingOption;
            // For example, with ["a","b"] and row "b" edited to "c", the list becomes ["a","c"]
            // and Value becomes "a,c".
            Model.Value = String.Join(",", Model.DropDownValues);
            _editingOption = null;
            _editingIndex = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Removes the first entry equal to the option, then recomputes Value even when nothing was
    /// removed.
    /// </summary>
    private void RemoveOption(string option)
    {
        if (Model.DropDownValues.Contains(option))
        {
            Model.DropDownValues.Remove(option);
        }
        Model.Value = String.Join(",", Model.DropDownValues);
        StateHasChanged();
    }

    private void AddOption()
    {
        // List<string>.Contains compares with the default string equality, so "A" and "a" count as
        // different options.
        if (!Model.DropDownValues.Contains(_option))
        {
            Model.DropDownValues.Add(_option);
        }
        else
        {
            // The message box task is not awaited, so the lines below run while the box is still
            // open.
            DialogService.ShowMessageBox("Error", "Value already exists");
        }
        
        Model.Value = String.Join(",", Model.DropDownValues);
        // Clearing the text disables the Add button again until a new option is typed.
        _option = string.Empty;
        StateHasChanged();
    }
}
