/*
 * Renders a board of MudBlazor drop zones, one for each qualifying constant on TStatus, and places
 * every view model in the zone whose identifier equals the string form of its Status field.
 * OnInitialized must run first: it builds the card-view field list, the status-name-to-value map
 * and the title field, which ItemSelector, GetTitle and BuildRenderTree all read. Each item is
 * drawn as a card with a title, an icon button, and label/value pairs for the other card fields.
 * Nothing can be dropped, because every zone's CanDrop returns false.
 */
using System.Linq.Expressions;
using System.Reflection;
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using NLog;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA.Nucleus.Data.Models;
using Console = System.Console;


namespace PELSATRA.Nucleus.Client.UI.Modules;

[Authorize]
public class Statuses<TViewModel, TStatus> : BaseGeneric<TViewModel>, IMultiGeneric<TViewModel> where TViewModel : BaseViewModel where TStatus : BaseStatus<TStatus>
{
    /// <summary>
    /// SVG markup passed as the card button's Icon. No click handler is attached to that button.
    /// </summary>
    private const string ExpandIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M15,3l2.3,2.3l-2.89,2.87l1.42,1.42L18.7,6.7L21,9V3H15z M3,9l2.3-2.3l2.87,2.89l1.42-1.42L6.7,5.3L9,3H3V9z M9,21 l-2.3-2.3l2.89-2.87l-1.42-1.42L5.3,17.3L3,15v6H9z M21,15l-2.3,2.3l-2.87-2.89l-1.42,1.42l2.89,2.87L15,21h6V15z\"/></g></g></g>";

    /// <summary>
    /// Logger name carries the status type, so TStatus of WorkStatus logs as "Statuses |
    /// WorkStatus".
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger($"Statuses | {typeof(TStatus).Name}");

    [Parameter]
    public IEnumerable<TViewModel> Models { get; set; } = Enumerable.Empty<TViewModel>();

    /// <summary>
    /// Called by MudDropContainer for each item and zone. Zone identifiers are status values as
    /// strings, so a Status value of 2 matches zone "2". A null Status, or no field named "Status",
    /// returns false and the item appears in no zone.
    /// </summary>
    public bool ItemSelector(TViewModel viewModel, string dropZoneId)
    {
        var field = Fields.FirstOrDefault(f => f.DisplayName == "Status");
        if (field != null)
        {
            _logger.Debug($"field = {field.DisplayName}");
            return field.Property.GetValue(viewModel)?.ToString() == dropZoneId;
        }

        return false;
    }

    /// <summary>
    /// Maps a display key (the constant name without "Id") to its integer value. It is filled once
    /// in OnInitialized and drives both zone creation and headers.
    /// </summary>
    private Dictionary<string, int> statuses = new();
	private IMultiGenericField<TViewModel>? titleField;

	protected override void OnInitialized()
	{
		base.OnInitialized();

		// The filter on the next line keeps only fields with a CardViewAttribute, so ItemSelector
		// finds Status only if that field is marked for card view.
		Fields = IGenericField<TViewModel>.Create(this);
		Fields = Fields.Where(fi => fi.Attributes.Any(a => a is CardViewAttribute)).OrderBy(fi => fi.DisplayOrder).ToList();
		_logger.Debug($"Fields.Count = {Fields.Count()}");

		// Takes public const fields (literal, not init-only) from TStatus and its base types whose
		// names contain "Id" and that carry DisplayAttribute.
		var fields = typeof(TStatus)
		             .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
		             .Where(fi => fi.IsLiteral && !fi.IsInitOnly).Where(fi => fi.Name.Contains("Id")).Where(fi => fi.GetCustomAttribute<PELSATRA.DisplayAttribute>() != null);
		_logger.Debug($"fields.Count = {fields.Count()}");
		foreach (var fi in fields)
		{
			// Convert.ToInt32 throws if a constant's value cannot convert to int.
			var val = Convert.ToInt32(fi.GetValue(null));
			// Replace removes every "Id", so OpenId becomes key "Open". TryAdd keeps the first
			// constant when two reduce to the same key.
			statuses.TryAdd(fi.Name.Replace("Id", ""), val);
		}

		_logger.Debug($"statuses.Count = {statuses.Count()}");

		// Picks the first card field whose CardViewAttribute has IsTitle set. It stays null if
		// there is none or if that field is not an IMultiGenericField, and then GetTitle returns
		// "".
		titleField = Fields.FirstOrDefault(f => ((CardViewAttribute)f.Attributes.FirstOrDefault(a => a is CardViewAttribute)!)?.IsTitle ?? false) as IMultiGenericField<TViewModel>;
	}

    /// <summary>
    /// Uses the attribute's Color as an index into MudBlazor's Color values. For example, 2 selects
    /// the third value, so the attribute's value must be within that array's range.
    /// </summary>
    private Color GetColor(IGenericField<TViewModel> field)
    {
        var attr = (CardViewAttribute)field.Attributes.FirstOrDefault(a => a is CardViewAttribute)!;
        if (attr == null)
        {
            return Color.Default;
        }

        var idx = (int)attr.Color;
        var color = Enum.GetValues<Color>()[idx];
        return color;
    }

    private string GetTitle(TViewModel model)
    {
        if (titleField != null)
        {
            // Falls back to the model's Id when the title field yields null.
            var title = titleField.GetStringValue(model) ?? model.Id.ToString();
            return title;
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals reused inside loops, as the render tree builder expects
    /// for repeated fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDropContainer<TViewModel>>(0);
        builder.AddAttribute(1, "Items", Models);
        builder.AddAttribute(2, "ItemsSelector", (Func<TViewModel, string, bool>)ItemSelector);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(zones =>
        {
            zones.OpenElement(4, "div");
            zones.AddAttribute(5, "class", "d-flex flex-wrap justify-space-around");
            // Zones are laid out in ascending status value, not in declaration order.
            foreach (var status in statuses.OrderBy(s => s.Value))
            {
                zones.OpenComponent<MudDropZone<TViewModel>>(6);
                zones.AddAttribute(7, "Identifier", status.Value.ToString());
                zones.AddAttribute(8, "CanDrop", (Func<TViewModel, bool>)(item => false));
                zones.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudText>(10);
                    header.AddAttribute(11, "Typo", Typo.h6);
                    header.AddAttribute(12, "Color", Color.Secondary);
                    header.AddAttribute(13, "Class", "mb-4");
                    // The header turns the key into a readable title, for example "InProgress"
                    // into "In Progress".
                    header.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, status.Key.Humanize().Titleize())));
                    header.CloseComponent();
                }));
                zones.CloseComponent();
            }
            zones.CloseElement();
        }));
        builder.AddAttribute(16, "ItemRenderer", (RenderFragment<TViewModel>)(context => card =>
        {
            card.OpenComponent<MudPaper>(17);
            card.AddAttribute(18, "Elevation", 5);
            card.AddAttribute(19, "Class", "px-2");
            card.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudStack>(21);
                content.AddAttribute(22, "Row", true);
                content.AddAttribute(23, "Justify", (Justify?)Justify.SpaceBetween);
                content.AddAttribute(24, "AlignItems", (AlignItems?)AlignItems.Center);
                content.AddAttribute(25, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudText>(26);
                    row.AddAttribute(27, "Typo", Typo.subtitle1);
                    row.AddAttribute(28, "Style", "font-weight: bold");
                    row.AddAttribute(29, "Color", Color.Surface);
                    row.AddAttribute(30, "ChildContent", (RenderFragment)(title => title.AddContent(31, GetTitle(context))));
                    row.CloseComponent();
                    row.OpenComponent<MudIconButton>(32);
                    row.AddAttribute(33, "Icon", ExpandIcon);
                    row.AddAttribute(34, "Color", Color.Default);
                    row.AddAttribute(35, "Size", Size.Small);
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // Status and Name are left out of the card body. Fields that are not
                // MultiGenericField still emit an empty div.
                foreach (var field in Fields.Where(f => f.DisplayName != "Status" && f.DisplayName != "Name"))
                {
                    content.OpenElement(36, "div");
                    if (field is MultiGenericField<TViewModel> multiField)
                    {
                        if (!string.IsNullOrEmpty(field.DisplayName))
                        {
                            content.OpenComponent<MudText>(37);
                            content.AddAttribute(38, "Typo", Typo.button);
                            content.AddAttribute(39, "Class", "pr-1");
                            content.AddAttribute(40, "ChildContent", (RenderFragment)(label => label.AddContent(41, field.DisplayName)));
                            content.CloseComponent();
                        }

                        var text = "";
                        var color = GetColor(field);
                        var value = multiField.GetValue(context);
                        // Date coloring: today shows "Today" and tomorrow shows "Tomorrow", both
                        // in Error color. Any later date keeps its short date but also turns
                        // Error. Past dates keep the attribute color.
                        if (value is DateTime date)
                        {
                            text = date.ToShortDateString();
                            if (date.Date == DateTime.Today)
                            {
                                text = "Today";
                                color = Color.Error;
                            }
                            else if (date.Date == DateTime.Today.AddDays(1))
                            {
                                text = "Tomorrow";
                                color = Color.Error;
                            }
                            else if (date > DateTime.Now)
                            {
                                color = Color.Error;
                            }
                        }
                        else
                        {
                            text = multiField.GetStringValue(context);
                        }

                        content.OpenComponent<MudText>(42);
                        content.AddAttribute(43, "Typo", Typo.button);
                        content.AddAttribute(44, "Color", color);
                        content.AddAttribute(45, "ChildContent", (RenderFragment)(valueText => valueText.AddContent(46, text)));
                        content.CloseComponent();
                    }
                    content.CloseElement();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
