using Microsoft.AspNetCore.Authorization;
using MudBlazor;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Models;

namespace PELSATRA.Nucleus.Client.UI.Modules;

/// <summary>
/// The base of the create forms: a form over a new <typeparamref name="TInput"/> for a <typeparamref name="TModel"/>,
/// its fields split into expansion groups by their GroupName ("_default" first), and <see cref="OnValueChanged"/>
/// called whenever a field's value changes.
/// </summary>
[Authorize]
public class AddModel<TModel, TInput> : BaseGenericForm<TInput>, IDisposable
    where TModel : BaseModel
    where TInput : class, new()
{
    protected List<ExpansionGroup> groups = new();

    /// <summary>The text of the form's create button.</summary>
    public virtual string CreateButtonText { get; set; } = "Create";

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // TInput always has a parameterless constructor, so Model is never null after this, even
        // when the page passed none.
        Model ??= new TInput();

        // Dispose removes these handlers again by walking the same Fields.
        foreach (var field in Fields.OfType<IGenericFormField<TInput>>())
        {
            field.ValueChanged += OnValueChanged;
        }

        // One expansion group per distinct GroupName, each open at first.
        groups = Fields
            .Select(f => f.GroupName)
            .Distinct()
            .Select(g => new ExpansionGroup { Name = g, IsExpanded = true })
            .ToList();
        groups.Sort();
    }

    /// <summary>Called after a field's value changed: validates again and renders.</summary>
    protected virtual void OnValueChanged(object sender, IGenericFormField<TInput> field)
    {
        Refresh();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Called by the cancel button.</summary>
    protected virtual void OnCancel()
    {
        Model = new TInput();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Tells that the item was created, with a warning where some of its <paramref name="parts"/> were not saved.</summary>
    protected static void ReportCreated(ISnackbar snackbar, string created, string parts, bool allSaved)
    {
        if (allSaved)
            snackbar.Add(created, Severity.Success);
        else
            snackbar.Add($"{created}, but some {parts} could not be saved", Severity.Warning);
    }

    public virtual void Dispose()
    {
        foreach (var field in Fields.OfType<IGenericFormField<TInput>>())
        {
            field.ValueChanged -= OnValueChanged;
        }
    }
}
