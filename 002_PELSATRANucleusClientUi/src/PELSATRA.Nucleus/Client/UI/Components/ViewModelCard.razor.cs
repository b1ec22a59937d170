/*
 * Renders one model object as a card, building its field list once on initialization. A field's
 * value can be rendered as a nested card of this same component, closed over the field's type, or
 * as a table over a collection field's element type, so object graphs render recursively.
 */
using System.Reflection;
using System.Text.Json;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;


namespace PELSATRA.Nucleus.Client.UI.Components;

[Authorize]
public partial class ViewModelCard<TModel> : BaseGeneric<TModel>, ISingularGeneric<TModel>  where TModel : class {
    private ILogger _logger = LogManager.GetLogger($"ViewModelCard | {typeof(TModel).Name}");
    [Parameter] public TModel               Model { get; set; }
    
    [Parameter] public string Title { get; set; } = "";

    protected override void OnInitialized() {
        base.OnInitialized();
        Fields = IGenericField<TModel>.Create(this);
        // Drops properties marked with DataGridViewAttribute and sorts the rest by DisplayOrder; a
        // null result from Create becomes an empty list.
        Fields = Fields?
           .Where(f => f.Property.GetCustomAttribute<DataGridViewAttribute>() == null)
           .OrderBy(f => f.DisplayOrder)
           .ToList() ?? new();
    }

    private RenderFragment GenerateCard(ISingularGenericField<TModel> field) {
        return builder => {
            // The generic type is built at runtime from the field's declared type, since it is
            // unknown when this component is compiled.
            builder.OpenComponent(0, typeof(ViewModelCard<>).MakeGenericType(field.PropertyType));
            builder.AddAttribute(1, nameof(Model), field.Value);
            builder.AddAttribute(1, nameof(Title), field.DisplayName);
            builder.CloseComponent();    
        };
    }
    
    private RenderFragment GenerateTable(ISingularGenericField<TModel> field) {
            // The table is closed over the collection's element type rather than the collection
            // type, and it receives the whole collection as Models.
            Type type            = field.PropertyType.GetEnumerableType();
            Type tableDefinition = typeof(ViewModelTable<>);
            
            Type genericClass = tableDefinition.MakeGenericType(type);
            
            return builder => {
                builder.OpenComponent(0, typeof(ViewModelTable<>).MakeGenericType(type));
                builder.AddAttribute(1, "Models", field.Value);
                builder.CloseComponent();    
            };
        }
}
