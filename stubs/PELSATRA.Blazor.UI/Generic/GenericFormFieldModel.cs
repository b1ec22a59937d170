// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): a field of the item a form edits,
// with a default editor for its type (MudBlazor inputs), written from the client's callers.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PELSATRA.Blazor.UI.Generic;

public class GenericFormFieldModel<T> : GenericField<T>, IGenericFormField<T>
{
    private readonly IGenericForm<T> _form;

    public GenericFormFieldModel(PropertyInfo property, IGenericForm<T> form) : base(property) => _form = form;

    public object? Owner => _form.Model;

    public object? Value
    {
        get => Read(Owner);
        set
        {
            if (Owner == null || !Property.CanWrite)
            {
                return;
            }

            Property.SetValue(Owner, Convert(value, PropertyType));
            ValueChanged?.Invoke(_form, this);
        }
    }

    public event EventHandler<IGenericFormField<T>> ValueChanged;

    public bool IsRequired => Attributes.Any(a => a is RequiredAttribute);

    public bool Editable => DisplayEditable && Property.CanWrite;

    public RenderFragment EditorTemplate => BuildEditor;

    private string Label => DisplayName.Humanize().Titleize();

    private static object? Convert(object? value, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (value == null)
        {
            return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
        }

        if (type.IsInstanceOfType(value))
        {
            return value;
        }

        var target = underlying ?? type;
        if (target.IsEnum)
        {
            return Enum.ToObject(target, value);
        }

        return System.Convert.ChangeType(value, target);
    }

    private void BuildEditor(RenderTreeBuilder builder)
    {
        var type = Nullable.GetUnderlyingType(PropertyType) ?? PropertyType;
        if (type == typeof(string))
        {
            var multiline = Attributes.OfType<DataTypeAttribute>().Any(a => a.DataType == DataType.MultilineText);
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddAttribute(1, "Value", Value as string);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Value = v));
            builder.AddAttribute(3, "Label", Label);
            builder.AddAttribute(4, "Required", IsRequired);
            builder.AddAttribute(5, "ReadOnly", !Editable);
            builder.AddAttribute(6, "Variant", Variant.Outlined);
            builder.AddAttribute(7, "Margin", Margin.Dense);
            builder.AddAttribute(8, "Lines", multiline ? 5 : 1);
            builder.CloseComponent();
        }
        else if (type == typeof(bool))
        {
            builder.OpenComponent<MudCheckBox<bool>>(10);
            builder.AddAttribute(11, "Value", Value as bool? ?? false);
            builder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Value = v));
            builder.AddAttribute(13, "Label", Label);
            builder.AddAttribute(14, "ReadOnly", !Editable);
            builder.AddAttribute(15, "Dense", true);
            builder.CloseComponent();
        }
        else if (type == typeof(DateTime))
        {
            builder.OpenComponent<MudDatePicker>(20);
            builder.AddAttribute(21, "Date", Value as DateTime?);
            builder.AddAttribute(22, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => Value = v));
            builder.AddAttribute(23, "Label", Label);
            builder.AddAttribute(24, "Required", IsRequired);
            builder.AddAttribute(25, "ReadOnly", !Editable);
            builder.AddAttribute(26, "Variant", Variant.Outlined);
            builder.AddAttribute(27, "Margin", Margin.Dense);
            builder.CloseComponent();
        }
        else if (type.IsEnum)
        {
            typeof(GenericFormFieldModel<T>).GetMethod(nameof(BuildEnumEditor), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, new object[] { builder });
        }
        else if (type == typeof(int) || type == typeof(long) || type == typeof(decimal) || type == typeof(double) || type == typeof(float))
        {
            typeof(GenericFormFieldModel<T>).GetMethod(nameof(BuildNumericEditor), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(PropertyType).Invoke(this, new object[] { builder });
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(40);
            builder.AddAttribute(41, "Value", ToText(Value));
            builder.AddAttribute(42, "Label", Label);
            builder.AddAttribute(43, "ReadOnly", true);
            builder.AddAttribute(44, "Variant", Variant.Outlined);
            builder.AddAttribute(45, "Margin", Margin.Dense);
            builder.CloseComponent();
        }
    }

    private void BuildNumericEditor<TValue>(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNumericField<TValue>>(30);
        builder.AddAttribute(31, "Value", Value is TValue value ? value : default);
        builder.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<TValue>(this, v => Value = v));
        builder.AddAttribute(33, "Label", Label);
        builder.AddAttribute(34, "Required", IsRequired);
        builder.AddAttribute(35, "ReadOnly", !Editable);
        builder.AddAttribute(36, "Variant", Variant.Outlined);
        builder.AddAttribute(37, "Margin", Margin.Dense);
        if (!string.IsNullOrEmpty(Format))
        {
            builder.AddAttribute(38, "Format", Format);
        }
        builder.CloseComponent();
    }

    private void BuildEnumEditor<TEnum>(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<TEnum>>(50);
        builder.AddAttribute(51, "Value", Value is TEnum value ? value : default);
        builder.AddAttribute(52, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, v => Value = v));
        builder.AddAttribute(53, "Label", Label);
        builder.AddAttribute(54, "ReadOnly", !Editable);
        builder.AddAttribute(55, "Variant", Variant.Outlined);
        builder.AddAttribute(56, "Margin", Margin.Dense);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(items =>
        {
            foreach (TEnum option in Enum.GetValues(typeof(TEnum)))
            {
                items.OpenComponent<MudSelectItem<TEnum>>(58);
                items.AddAttribute(59, "Value", option);
                items.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, option!.ToString()!.Humanize())));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
