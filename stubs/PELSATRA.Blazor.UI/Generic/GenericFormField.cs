// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): the component that shows one
// field of a generic form with the field's own editor.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PELSATRA.Blazor.UI.Generic;

public class GenericFormField<T> : ComponentBase
{
    [Parameter] public BaseGeneric<T> Form { get; set; }
    [Parameter] public bool RequireTime { get; set; }
    [Parameter] public bool EnableValidation { get; set; } = true;
    [Parameter] public bool IsRequired { get; set; }
    [Parameter] public IGenericFormField<T> Field { get; set; }
    [Parameter] public EventCallback<IGenericFormField<T>> FieldChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Field != null)
        {
            builder.AddContent(0, Field.EditorTemplate);
        }
    }
}

/// <summary>A property of a form's item whose value is set from outside (e.g. by the dialog that opens the form) and so not edited.</summary>
public class StaticField
{
    public string PropertyName { get; set; }
}
