/*
 * Shows one reflected property of T as a grid column. Reads and writes go through the PropertyInfo
 * passed as a parameter instead of a typed expression. OnInitialized builds a lambda for that
 * property, which the base column reads through PropertyExpression. CellContent turns the raw
 * value into display text by its runtime type.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System;
using System.Linq.Expressions;
using System.Reflection;


namespace PELSATRA.Nucleus.Client.UI.Components;

/// <summary>
/// The Property parameter must be set before initialization, because almost every member
/// dereferences it.
/// </summary>
public class PropertyInfoColumn<T> : Column<T>
{

    [Parameter] public PropertyInfo Property { get; set; }

    public override string PropertyName { get { return Property.Name; } }

    protected override string ContentFormat { get { return _format; } }

    protected string FullPropertyName { get { return $"{Property.Name}"; } }

    protected override LambdaExpression PropertyExpression { get { return _propertyExpression; } }

    protected override System.Type PropertyType { get { return Property.PropertyType; } }

    private string _format;

    private LambdaExpression _propertyExpression;

    /// <summary>
    /// A null value gives an empty string. A DateTime is shown as a local short date. A decimal
    /// uses the Display Format when it is non-empty. An enum is humanized, so a member named
    /// OrderPending shows as "Order pending". Any other value falls back to ToString.
    /// </summary>
    protected override object CellContent(T item)
    {
        var value = Property.GetValue(item);

        if (value == null)
        {
            return "";
        }

        string format = Property.GetCustomAttribute<DisplayAttribute>()?.Format;
        if (value is DateTime)
        {
            // ToLocalTime treats a value of Unspecified kind as UTC when it converts.
            return ((DateTime)value).ToLocalTime().ToShortDateString();
        }
        else if (value is decimal)
        {
            return string.IsNullOrEmpty(format) ? ((decimal)value).ToString() : ((decimal)value).ToString(format);
        }
        else if (value is Enum)
        {
            var valueEnum = (Enum)value;
            return valueEnum.ToString().Humanize();
        }

        return value.ToString() ?? "";
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        var parameterExpression = Expression.Parameter(typeof(T), "x");

        var p = Expression.Convert(Expression.Property(parameterExpression, Property), PropertyType);

        // The delegate type Func<T, PropertyType> is built at runtime because the property type is
        // only known through reflection.
        var funcType = typeof(System.Func<,>).MakeGenericType(typeof(T), Property.PropertyType);

        _propertyExpression = Expression.Lambda(funcType, p, parameterExpression);
    }

    protected override object PropertyFunc(T item)
    {
        return Property.GetValue(item);
    }

    /// <summary>
    /// SetValue throws if the value cannot be assigned to the property's type.
    /// </summary>
    protected override void SetProperty(object item, object value)
    {
        Property.SetValue(item, value);
    }

    private void GetFormat()
    {
        // See if the Property has a Display(Format=) is set
        var displayAttribute = Property.GetCustomAttribute<DisplayAttribute>();
        if (displayAttribute != null && !string.IsNullOrEmpty(displayAttribute.Format))
        {
            _format = displayAttribute.Format;
        }
        else
        {
            // See if there is a Format= easy out for DateTime
            if (PropertyType != null && PropertyType == typeof(DateTime))
            {
                _format = "d";
            }
            else
            {
                _format = null;
            }
        }
    }
}
