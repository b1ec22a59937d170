/*
 * Edits a nullable date-time parameter through two MudBlazor pickers placed side by side, one for
 * the calendar day and one for the time of day. Each time parameters are set, the incoming value
 * is converted to local time and split into a date half and a time half held in private fields.
 * When either picker changes, its half is updated and both halves are recombined as local time.
 * The result is converted to UTC, stored in Date and raised through DateChanged. Label, Margin and
 * Variant come from the MudInputControl base, and the label appears only on the date picker.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI.Components;

[Authorize]
public class DateTimePicker : MudInputControl
{
    /// <summary>
    /// These are the local-time halves shown by the pickers. OnParametersSet overwrites them from
    /// Date each time it runs, so after a parent re-render they mirror the parent's value.
    /// </summary>
    private DateTime? _date;
    private TimeSpan? _time;

    [Parameter]
    public DateTime? Date { get; set; }

    [Parameter]
    public EventCallback<DateTime?> DateChanged { get; set; }

    [Parameter]
    public bool IsReadOnly { get; set; }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (Date.HasValue)
        {
            // ToLocalTime treats a value of Unspecified kind as UTC and leaves a Local value
            // unchanged. For example, 10:00 UTC in a UTC+2 zone is shown as 12:00.
            _date = Date.Value.ToLocalTime();
            _time = _date?.TimeOfDay;
        }
        else
        {
            _date = null;
            _time = null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        #pragma warning disable
        // Blazor's diffing relies on these literal sequence numbers, so keep each one unique and
        // unchanged when editing this tree.
        __builder.OpenComponent<MudGrid>(0);
        __builder.AddAttribute(1, "Spacing", 0);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudItem>(3);
            // Widths 8 and 4 split the 12-column grid, giving two thirds to the date and one third
            // to the time.
            __builder2.AddAttribute(4, "xs", 8);
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<MudDatePicker>(6);
                __builder3.AddAttribute(7, "Date", _date);
                __builder3.AddAttribute(8, "DateChanged", EventCallback.Factory.Create<System.Nullable<System.DateTime>>(this, OnDateChanged));
                __builder3.AddAttribute(9, "Class", "rounded-r-0 mud-shrink");
                __builder3.AddAttribute(10, "Label", this.Label);
                __builder3.AddAttribute(11, "Margin", this.Margin);
                __builder3.AddAttribute(12, "Variant", this.Variant);
                __builder3.AddAttribute(13, "Editable", true);
                __builder3.AddAttribute(14, "ReadOnly", IsReadOnly);
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(15, "\n    ");
            __builder2.OpenComponent<MudItem>(16);
            __builder2.AddAttribute(17, "xs", 4);
            __builder2.AddAttribute(18, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<MudTimePicker>(19);
                __builder3.AddAttribute(20, "Time", _time);
                __builder3.AddAttribute(21, "TimeChanged", EventCallback.Factory.Create<System.Nullable<System.TimeSpan>>(this, OnTimeChanged));
                __builder3.AddAttribute(22, "Class", "rounded-l-0");
                __builder3.AddAttribute(23, "Margin", this.Margin);
                __builder3.AddAttribute(24, "Variant", this.Variant);
                __builder3.AddAttribute(25, "Editable", true);
                __builder3.AddAttribute(26, "ReadOnly", IsReadOnly);
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
#pragma warning restore
    }

    private void OnDateChanged(DateTime? date)
    {
        _date = date;
        // Both handlers recombine using the other half's current value, so changing only the time
        // keeps the chosen day.
        Date = ToDateTime(_date, _time);
        DateChanged.InvokeAsync(Date);
    }

    private void OnTimeChanged(TimeSpan? time)
    {
        _time = time;
        Date = ToDateTime(_date, _time);
        DateChanged.InvokeAsync(Date);
    }

    /// <summary>
    /// This always returns a value. A missing half is filled from the current local clock, so a
    /// null date becomes today and a null time becomes the current time of day.
    /// </summary>
    private DateTime? ToDateTime(DateTime? date, TimeSpan? time)
    {
        var localDate = DateOnly.FromDateTime(date ?? DateTime.Now);
        var localTime = TimeOnly.FromTimeSpan(time ?? DateTime.Now.TimeOfDay);
        var localDateTime = localDate.ToDateTime(localTime);
        // DateOnly.ToDateTime gives Unspecified kind, which ToUniversalTime treats as local.
        // Picking 13:30 in UTC+2 therefore yields 11:30 UTC.
        return localDateTime.ToUniversalTime();
    }
}
