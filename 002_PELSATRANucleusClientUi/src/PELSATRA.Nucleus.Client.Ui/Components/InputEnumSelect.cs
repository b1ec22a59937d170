/*
 * Renders a select element bound to an enum or nullable enum, with one option for each enum value,
 * and parses the chosen option back into the bound value. BuildRenderTree writes the current value
 * as a string and wires onchange to assign CurrentValueAsString. InputBase then routes that string
 * through TryParseValueFromString. Option labels come from GetDisplayName, and GetEnumType unwraps
 * Nullable so Enum.GetValues receives a real enum type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;

namespace PELSATRA.Nucleus.Client.UI.Components;
[SuppressMessage("Major Code Smell", "S2743:Static fields should not be used in generic types", Justification = "<Pending>")]
public sealed class InputEnumSelect<TEnum> : InputBase<TEnum>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddMultipleAttributes(1, this.AdditionalAttributes);
        builder.AddAttribute(2, "class", CssClass);
        builder.AddAttribute(3, "value", BindConverter.FormatValue(CurrentValueAsString));
        // The binder's current value falls back to an empty string when CurrentValueAsString is
        // null.
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => CurrentValueAsString = value, CurrentValueAsString == null ? "" : CurrentValueAsString));
        var enumType = GetEnumType();
        var enumValues = Enum.GetValues(enumType);
        foreach (var value in enumValues)
        {
            builder.OpenElement(5, "option");
            // The option value is the member name, for example "Red" for Color.Red, which
            // TryParseValueFromString converts back.
            builder.AddAttribute(6, "value", value.ToString());
            builder.AddContent(7, GetDisplayName((TEnum)value));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
    protected override bool TryParseValueFromString(string? value, [MaybeNullWhen(false)] out TEnum result, [NotNullWhen(false)] out string? validationErrorMessage)
    {
        // BindConverter resolves enum member names here, so "Red" becomes Color.Red.
        if (BindConverter.TryConvertTo<TEnum>(value, System.Globalization.CultureInfo.CurrentCulture, out TEnum parsedValue))
        {
            result = parsedValue;
            validationErrorMessage = "";
            return (parsedValue != null);
        }
        else if (string.IsNullOrEmpty(value))
        {
            // Empty input is accepted with a default (null) result only when TEnum is a nullable
            // enum; otherwise control falls through to the validation error.
            var nullableUnderlyingType = Nullable.GetUnderlyingType(typeof(TEnum));
            if (nullableUnderlyingType != null)
            {
                result = default;
                validationErrorMessage = "";
                return (nullableUnderlyingType != null);
            }
        }
        result = default;
        // The message uses the bound field's name from the FieldIdentifier.
        validationErrorMessage = $"The {FieldIdentifier.FieldName} field is not valid.";
        return false;
    }
    private static string GetDisplayName(TEnum value)
    {
        // Looks up the enum field whose name matches the value and reads its DisplayAttribute; a
        // null value yields an empty label.
        var displayAttribute = value?.GetType()
            .GetMember(value.ToString() ?? "")
            .FirstOrDefault()?
            .GetCustomAttribute<PELSATRA.DisplayAttribute>();
        if (displayAttribute is not null) return displayAttribute.Name ?? "";
        return value?.ToString() ?? "";
    }

    /// <summary>
    /// For TEnum = Color? this returns Color, and for Color it returns Color itself.
    /// </summary>
    private static Type GetEnumType()
    {
        var nullableUnderlyingType = Nullable.GetUnderlyingType(typeof(TEnum));
        return (nullableUnderlyingType != null) ? nullableUnderlyingType : typeof(TEnum);
    }
}
