// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): the fields of the generic
// components, made by reflection over T's public properties and their attributes
// (PELSATRA.DisplayAttribute and subclasses: Name, Order, GridSize, Editable, Format, GroupName;
// [Required]; [DataType]), written from the client's callers.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using Humanizer;
using Microsoft.AspNetCore.Components;

namespace PELSATRA.Blazor.UI.Generic;

/// <summary>One property of <typeparamref name="T"/> as a generic component shows it.</summary>
public interface IGenericField<T>
{
    /// <summary>The display name (Display.Name, else the property name in words), "Status" for the status.</summary>
    string DisplayName { get; }

    PropertyInfo Property { get; }

    Type PropertyType { get; }

    IEnumerable<Attribute> Attributes { get; }

    int DisplayOrder { get; }

    /// <summary>Display.GroupName, or "_default" for the fields outside a group.</summary>
    string GroupName { get; }

    /// <summary>Grid columns (of 12) the field takes.</summary>
    int GridSize { get; }

    string Format { get; }

    /// <summary>The fields of <typeparamref name="T"/> for <paramref name="owner"/>, one for each property that carries a
    /// Display attribute: form fields for a form, fields of one item for a singular component, fields that read any
    /// item for a multi component.</summary>
    static ICollection<IGenericField<T>> Create(IGeneric<T> owner)
    {
        var properties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(p => p.IsDefined(typeof(DisplayAttribute), true) || p.IsDefined(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), true));

        var fields = new List<IGenericField<T>>();
        foreach (var property in properties)
        {
            IGenericField<T> field = owner switch
            {
                IGenericForm<T> form => new GenericFormFieldModel<T>(property, form),
                ISingularGeneric<T> singular => new SingularGenericField<T>(property, singular),
                IMultiGeneric<T> => new MultiGenericField<T>(property),
                _ => new GenericField<T>(property)
            };
            fields.Add(field);
        }

        return fields;
    }
}

/// <summary>A field that reads the value of any item (grids, boards, tables).</summary>
public interface IMultiGenericField<T> : IGenericField<T>
{
    object? GetValue(T model);

    /// <summary>The value as text, formatted with <see cref="IGenericField{T}.Format"/> when it has one; "" for none.</summary>
    string GetStringValue(T model);
}

/// <summary>A field of the one item a singular component shows.</summary>
public interface ISingularGenericField<T> : IGenericField<T>
{
    object? Value { get; }
}

/// <summary>A field of the item a form edits.</summary>
public interface IGenericFormField<T> : IGenericField<T>
{
    /// <summary>The form's item (null until the form has one).</summary>
    object? Owner { get; }

    /// <summary>The property's value on <see cref="Owner"/>; setting it converts the value to the property's type and raises <see cref="ValueChanged"/>.</summary>
    object? Value { get; set; }

    event EventHandler<IGenericFormField<T>> ValueChanged;

    bool IsRequired { get; }

    bool Editable { get; }

    /// <summary>An editor for the property's type, bound to <see cref="Value"/>.</summary>
    RenderFragment EditorTemplate { get; }
}

public class GenericField<T> : IGenericField<T>
{
    public GenericField(PropertyInfo property)
    {
        Property = property;
        Attributes = property.GetCustomAttributes(true).OfType<Attribute>().ToList();
        var display = Attributes.OfType<DisplayAttribute>().FirstOrDefault();
        var dataAnnotationsDisplay = Attributes.OfType<System.ComponentModel.DataAnnotations.DisplayAttribute>().FirstOrDefault();

        DisplayName = display?.Name ?? dataAnnotationsDisplay?.GetName() ?? property.Name.Humanize(LetterCasing.Title);
        DisplayOrder = display?.Order ?? dataAnnotationsDisplay?.GetOrder() ?? int.MaxValue;
        GroupName = display?.GroupName ?? dataAnnotationsDisplay?.GetGroupName() ?? "_default";
        GridSize = display?.GridSize ?? 12;
        Format = display?.Format;
        DisplayEditable = display?.Editable ?? true;
    }

    public string DisplayName { get; }
    public PropertyInfo Property { get; }
    public Type PropertyType => Property.PropertyType;
    public IEnumerable<Attribute> Attributes { get; }
    public int DisplayOrder { get; }
    public string GroupName { get; }
    public int GridSize { get; }
    public string Format { get; }

    protected bool DisplayEditable { get; }

    protected object? Read(object? item) => item == null ? null : Property.GetValue(item);

    protected string ToText(object? value)
    {
        if (value == null)
        {
            return "";
        }

        if (!string.IsNullOrEmpty(Format) && value is IFormattable formattable)
        {
            return formattable.ToString(Format, CultureInfo.CurrentCulture);
        }

        if (value is System.Collections.IEnumerable items && value is not string)
        {
            return string.Join(", ", items.Cast<object?>().Select(i => i?.ToString()));
        }

        return value.ToString() ?? "";
    }

    public override string ToString() => DisplayName;
}

public class MultiGenericField<T> : GenericField<T>, IMultiGenericField<T>
{
    public MultiGenericField(PropertyInfo property) : base(property)
    {
    }

    public object? GetValue(T model) => Read(model);

    public string GetStringValue(T model) => ToText(Read(model));
}

public class SingularGenericField<T> : GenericField<T>, ISingularGenericField<T>
{
    private readonly ISingularGeneric<T> _owner;

    public SingularGenericField(PropertyInfo property, ISingularGeneric<T> owner) : base(property) => _owner = owner;

    public object? Value => Read(_owner.Model);
}
