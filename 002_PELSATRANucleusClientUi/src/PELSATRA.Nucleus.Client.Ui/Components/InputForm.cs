/*
 * Builds a generic form whose fields are created from the model and ordered by DisplayOrder. It
 * subscribes OnValueChanged to every field that is an IGenericFormField. Each field change raises
 * ModelChanged with the current Model and then re-renders. Dispose removes the same subscriptions,
 * so it must see the same Fields list that OnInitialized filled.
 */
using NLog;
using System.Linq;
using System.Threading.Tasks;
using NLog.Layouts;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;
using PELSATRA.Blazor.UI.Generic;

namespace PELSATRA.Nucleus.Client.UI.Components;
public class InputForm<TModel> : BaseGeneric<TModel>, IGenericForm<TModel>
    where TModel : class, IModel
{
    [Parameter]
    public string EditorClass { get; set; } = "";
    [Parameter]
    public TModel? Model { get; set; }
    [Parameter]
    public EventCallback<TModel> ModelChanged { get; set; }
    [Parameter]
    public bool EnableFieldValidation { get; set; } = true;
    /// <summary>
    /// The logger name includes the model type, for example "Input Form | Customer".
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger("Input Form | " + typeof(TModel).Name);
    public void Dispose()
    {
        if (Fields is not null)
        {
            foreach (var field in Fields)
            {
                // This uses the same type filter as OnInitialized, so only handlers that were
                // actually added get removed.
                if (field is not IGenericFormField<TModel> formField) continue;
                formField.ValueChanged -= OnValueChanged;
            }
        }
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // A null result from Create becomes an empty list, so the loops here and in Dispose never
        // see null.
        Fields = IGenericField<TModel>.Create(this)?.OrderBy(f => f.DisplayOrder).ToList() ?? [];
        foreach (var field in Fields)
        {
            if (field is not IGenericFormField<TModel> formField) continue;
            formField.ValueChanged += this.OnValueChanged;
        }
        return;
    }
    protected virtual void OnValueChanged(object? sender, IGenericFormField<TModel> field)
    {
        // Both calls run through the component's dispatcher; the parent is notified first, then a
        // re-render is queued.
        InvokeAsync(() => this.ModelChangedTask());
        InvokeAsync(this.StateHasChanged);
    }
    private Task ModelChangedTask() => this.ModelChanged.InvokeAsync(Model);
}
