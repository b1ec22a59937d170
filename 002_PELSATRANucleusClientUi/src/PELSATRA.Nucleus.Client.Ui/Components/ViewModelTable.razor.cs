/*
 * Renders a read-only MudBlazor table of the Models parameter for any class TModel. OnInitialized
 * builds the Fields list once, and BuildRenderTree walks that same list twice: once for the header
 * and once per item for row cells. Both passes skip fields whose property type is not primitive,
 * so a column appears only for primitive-typed fields. Each cell shows a boolean as a read-only
 * checkbox, a link-attributed property as a link built from another property's id, and anything
 * else as its string value.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Client.UI.Services;
using System.Collections;
using System.Reflection;

namespace PELSATRA.Nucleus.Client.UI.Components;

[Authorize]
public class ViewModelTable<TModel> : BaseGeneric<TModel>, IMultiGeneric<TModel> where TModel : class
{

    /// <summary>
    /// Named with the model type name so log lines from different table instantiations can be told
    /// apart.
    /// </summary>
    private NLog.ILogger _logger = LogManager.GetLogger("ViewModelTable | " + typeof(TModel).Name);

    /// <summary>
    /// The items shown in the table.
    /// </summary>
    [Parameter] public IEnumerable<TModel> Models { get; set; } = Enumerable.Empty<TModel>();

    protected override void OnInitialized()
    {
        // The base runs first, so the Fields assignment below replaces anything the base may have
        // set.
        base.OnInitialized();

        // Properties marked with CardAttribute are left out of the table; a field with no Property
        // is kept, because the null-conditional yields null. The remaining fields are sorted by
        // DisplayOrder, which fixes the column order.
        Fields = IGenericField<TModel>
            .Create(this)
                .Where(f => f.Property?.GetCustomAttribute<CardAttribute>() == null)
                .OrderBy(f => f.DisplayOrder)
                .ToList() ?? new List<IGenericField<TModel>>();

        _logger.Debug($"Fields count = {Fields.Count()}");
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are constant literals because the renderer diffs frames by them; each
        // loop iteration reuses the same numbers.
        __builder.OpenComponent<MudTable<TModel>>(0);
        __builder.AddAttribute(1, "Items", Models);
        __builder.AddAttribute(2, "HeaderContent", (RenderFragment)(headerBuilder =>
        {
            foreach (var field in Fields)
            {
                if (System.TypeExtensions.IsPrimitive(field.PropertyType))
                {
                    headerBuilder.OpenComponent<MudTh>(3);
                    headerBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(thBuilder =>
                    {
                        // The header text is humanized and then title-cased, so a display name
                        // like "createdAt" becomes "Created At".
                        thBuilder.AddContent(5, field.DisplayName.Humanize().Titleize());
                    }));
                    headerBuilder.CloseComponent();
                }
            }
        }));
        // Invoked once per item in Models, producing one cell for each field that passes the
        // filters below.
        __builder.AddAttribute(6, "RowTemplate", (RenderFragment<TModel>)(item => rowBuilder =>
        {
            foreach (var field in Fields)
            {
                // A field that does not implement IMultiGenericField gets no cell, since GetValue
                // and GetStringValue come from that interface.
                var tableField = field as IMultiGenericField<TModel>;
                if (tableField != null && System.TypeExtensions.IsPrimitive(field.PropertyType))
                {
                    rowBuilder.OpenComponent<MudTd>(7);
                    rowBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(cellBuilder =>
                    {
                        // Booleans are checked first and return early, so they never get text or
                        // link rendering.
                        if (((IGenericField<TModel>)tableField).PropertyType == typeof(bool))
                        {
                            // A null value leaves the checkbox unset, and only a true value gets
                            // the primary color.
                            var value = tableField.GetValue(item) as bool?;
                            cellBuilder.OpenComponent<MudCheckBox<bool?>>(9);
                            cellBuilder.AddAttribute(10, "Value", value);
                            cellBuilder.AddAttribute(11, "ReadOnly", true);
                            cellBuilder.AddAttribute(12, "Color", value == true ? Color.Primary : Color.Default);
                            cellBuilder.CloseComponent();
                            return;
                        }

                        if (field.Property.GetCustomAttribute<LinkAttribute>() != null && item != null)
                        {
                            var linkAttribute = field.Property.GetCustomAttribute<LinkAttribute>();
                            // The id comes from the property named by IdProperty. If that property
                            // is missing or its value is null, Convert.ToInt32 yields 0. Example:
                            // Path "/orders" and id 42 give Href "/orders/42".
                            int id = Convert.ToInt32(typeof(TModel).GetProperties()
                                .FirstOrDefault(p => p.Name == linkAttribute?.IdProperty)?
                                .GetValue(item));

                            // A zero id, including a missing id property, falls back to plain text
                            // below instead of a broken link.
                            if (id != 0)
                            {
                                cellBuilder.OpenComponent<MudLink>(13);
                                cellBuilder.AddAttribute(14, "Href", $"{linkAttribute?.Path}/{id}");
                                cellBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(linkBuilder =>
                                {
                                    linkBuilder.OpenComponent<MudStack>(16);
                                    linkBuilder.AddAttribute(17, "Row", true);
                                    linkBuilder.AddAttribute(18, "AlignItems", (AlignItems?)AlignItems.Center);
                                    linkBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(stackBuilder =>
                                    {
                                        stackBuilder.AddContent(20, tableField.GetStringValue(item));
                                        stackBuilder.AddMarkupContent(21, "\n                                        ");
                                        stackBuilder.OpenComponent<MudIcon>(22);
                                        stackBuilder.AddAttribute(23, "Color", Color.Inherit);
                                        stackBuilder.AddAttribute(24, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM8 13h8v-2H8v2zm9-6h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1s-1.39 3.1-3.1 3.1h-4V17h4c2.76 0 5-2.24 5-5s-2.24-5-5-5z\"/>");
                                        stackBuilder.CloseComponent();
                                    }));
                                    linkBuilder.CloseComponent();
                                }));
                                cellBuilder.CloseComponent();
                                return;
                            }

                            cellBuilder.AddContent(25, tableField.GetStringValue(item));
                            return;
                        }

                        // Default for every other primitive field: the field's own string
                        // rendering of the item's value.
                        cellBuilder.AddContent(26, tableField.GetStringValue(item));
                    }));
                    rowBuilder.CloseComponent();
                }
            }
        }));
        __builder.CloseComponent();
    }


}
