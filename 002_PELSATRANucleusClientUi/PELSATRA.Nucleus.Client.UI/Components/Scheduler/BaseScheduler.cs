using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Models;

namespace PELSATRA.Nucleus.Client.UI.Components.Scheduler;

/// <summary>
/// A table of scheduled events between <see cref="StartDate"/> and <see cref="EndDate"/>, grouped by
/// <see cref="GroupDefinition"/>; each group header shows its name and its hours, in red where a day's hours go over
/// <see cref="MaxHoursPerDay"/>. The subclasses choose the grouping and the events shown.
/// </summary>
public abstract class BaseScheduler : ComponentBase
{
    /// <summary>Hours a person can be scheduled for on one day.</summary>
    protected const decimal MaxHoursPerDay = 8;

    [Parameter] public DateTime StartDate { get; set; } = DateTime.Today;
    [Parameter] public DateTime EndDate { get; set; } = DateTime.Today.AddDays(7);
    [Parameter] public IEnumerable<Event> Events { get; set; } = Enumerable.Empty<Event>();
    [Parameter] public EventCallback<Event> EventClicked { get; set; }

    protected virtual TableGroupDefinition<Event> GroupDefinition { get; } = new() { GroupName = "Events" };

    protected virtual IEnumerable<Event> GetEvents() => Events;

    protected virtual string GetGroupName(TableGroupData<object, Event> context) => context.Key?.ToString() ?? "";

    protected virtual string GetHours(TableGroupData<object, Event> context) =>
        context.Items.Sum(e => e.Hours * ((e.End - e.Start).Days + 1)).ToString("0.00");

    /// <summary>True when on some day of the range the events of the group add up to more than <see cref="MaxHoursPerDay"/>.</summary>
    protected virtual bool OverMax(string groupName, IEnumerable<Event> events)
    {
        for (var day = StartDate.Date; day <= EndDate.Date; day = day.AddDays(1))
        {
            var current = day;
            if (events.Where(e => e.Start.Date <= current && current <= e.End.Date).Sum(e => e.Hours) > MaxHoursPerDay)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The table; the subclasses render it.</summary>
    protected RenderFragment Render => builder =>
    {
        builder.OpenComponent<MudTable<Event>>(0);
        builder.AddAttribute(1, "Items", GetEvents());
        builder.AddAttribute(2, "GroupBy", GroupDefinition);
        builder.AddAttribute(3, "Dense", true);
        builder.AddAttribute(4, "Hover", true);
        builder.AddAttribute(5, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<Event>>(this, args => EventClicked.InvokeAsync(args.Item)));
        builder.AddAttribute(6, "HeaderContent", (RenderFragment)(header =>
        {
            foreach (var title in new[] { "Start", "End", "Hours a day" })
            {
                header.OpenComponent<MudTh>(7);
                header.AddAttribute(8, "ChildContent", (RenderFragment)(th => th.AddContent(9, title)));
                header.CloseComponent();
            }
        }));
        builder.AddAttribute(10, "GroupHeaderTemplate", (RenderFragment<TableGroupData<object, Event>>)(group => header =>
        {
            var overMax = OverMax(group.GroupName, group.Items);
            header.OpenComponent<MudTh>(11);
            header.AddAttribute(12, "colspan", 3);
            header.AddAttribute(13, "ChildContent", (RenderFragment)(th =>
            {
                th.OpenComponent<MudText>(14);
                th.AddAttribute(15, "Color", overMax ? Color.Error : Color.Default);
                th.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, $"{GetGroupName(group)}: {GetHours(group)} h")));
                th.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.AddAttribute(18, "RowTemplate", (RenderFragment<Event>)(e => row =>
        {
            foreach (var text in new[] { e.Start.ToShortDateString(), e.End.ToShortDateString(), e.Hours.ToString("0.00") })
            {
                row.OpenComponent<MudTd>(19);
                row.AddAttribute(20, "ChildContent", (RenderFragment)(td => td.AddContent(21, text)));
                row.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };
}
