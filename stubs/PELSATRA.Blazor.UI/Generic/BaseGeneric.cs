// Stand-in for the maker's PELSATRA.Blazor.UI library (not published): the generic component bases.
// A generic component shows the properties of T as fields (see IGenericField<T>.Create).
using Microsoft.AspNetCore.Components;

namespace PELSATRA.Blazor.UI.Generic;

/// <summary>A component that shows the properties of <typeparamref name="T"/> as fields.</summary>
public interface IGeneric<T>
{
    ICollection<IGenericField<T>> Fields { get; set; }

    void Refresh();
}

/// <summary>Shows many items of <typeparamref name="T"/> (a grid, a board): its fields read any item.</summary>
public interface IMultiGeneric<T> : IGeneric<T>
{
}

/// <summary>Shows one item, <see cref="Model"/>: its fields read that item.</summary>
public interface ISingularGeneric<T> : IGeneric<T>
{
    T Model { get; set; }
}

/// <summary>Edits one item, <see cref="Model"/>: its fields read and write that item.</summary>
public interface IGenericForm<T> : IGeneric<T>
{
    T Model { get; set; }
}

public abstract class BaseGeneric<T> : ComponentBase, IGeneric<T>
{
    public ICollection<IGenericField<T>> Fields { get; set; } = new List<IGenericField<T>>();

    /// <summary>Renders the component again, e.g. after a field's value changed.</summary>
    public virtual void Refresh() => InvokeAsync(StateHasChanged);
}

/// <summary>A form over <see cref="Model"/>: its fields are made, in display order, when it starts; until the page
/// sets its model, <see cref="Model"/> is a new, empty <typeparamref name="T"/> (when T can be made so).</summary>
public abstract class BaseGenericForm<T> : BaseGeneric<T>, IGenericForm<T>
{
    [Parameter]
    public T Model { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        if (Model == null && typeof(T).GetConstructor(Type.EmptyTypes) != null)
        {
            Model = Activator.CreateInstance<T>();
        }

        Fields = IGenericField<T>.Create(this).OrderBy(f => f.DisplayOrder).ToList();
    }
}
