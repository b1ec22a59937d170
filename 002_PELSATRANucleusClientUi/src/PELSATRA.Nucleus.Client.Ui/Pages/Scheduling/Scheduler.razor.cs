/*
 * Shows a scheduling page that loads scheduled events from a model service, turns each one into
 * one calendar entry per assigned user, and lets the user add or edit events through dialogs.
 * OnInitialized starts a one-minute timer that reloads the events on the component's dispatcher
 * and rerenders, and Dispose stops it. The hand-built toolbar binds the previous, next and today
 * buttons to a DateRangePicker whose instance is captured into _picker, so those handlers need the
 * toolbar to have rendered first. Add and edit both report the service result through snackbars
 * and reload the events on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PELSATRA;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Components.Dialogs;
using NLog;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Pages.Scheduling;

[Authorize]
public class Scheduler : ComponentBase, IDisposable
{
    [Inject] protected IDialogService DialogService { get; set; }
    [Inject] protected IModelService<PELSATRA.Nucleus.Data.Models.Scheduling.ScheduledEvent> EventService { get; set; }
    [Inject] protected IMapper Mapper { get; set; }
    [Inject] protected ISnackbar Snackbar { get; set; }

    /// <summary>
    /// Internal Logger
    /// </summary>
    protected readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Runs from today to the last day of the current month, so on the 10th of a 30-day month it is
    /// the 10th to the 30th; the dates are computed when the component is constructed.
    /// </summary>
    protected DateRange _dateRange = new DateRange(DateTime.Today, new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)));
    /// <summary>
    /// Derived from _scheduledEvents by GetViewModels, with one entry per event and user pair.
    /// </summary>
    protected IEnumerable<Event> _events = Enumerable.Empty<Event>();
    /// <summary>
    /// Matches the initial end of _dateRange and is used by OnToday; it is fixed at construction,
    /// so a page left open past the month's end keeps the old month.
    /// </summary>
    protected DateTime _endOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
    protected DateRangePicker _picker;
    protected bool _searching = true;
    /// <summary>
    /// Keeps the full view models so OnEditEvent can look up an event by the id of a calendar
    /// entry.
    /// </summary>
    protected IEnumerable<PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel> _scheduledEvents = Enumerable.Empty<PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel>();

    /// <summary>
    /// Shared by the add and edit dialogs.
    /// </summary>
    private DialogOptions _options = new DialogOptions()
    {
        MaxWidth = MaxWidth.Medium,
        CloseButton = true,
        CloseOnEscapeKey = true
    };

    /// <summary>
    /// Created in OnInitialized and released in Dispose.
    /// </summary>
    private System.Threading.Timer _timer;

    /// <summary>
    /// Built directly with the render tree builder; each sequence number must stay fixed for its
    /// position so the renderer can diff consistently.
    /// </summary>
    protected virtual RenderFragment Toolbar => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, "Row", true);
        builder.AddAttribute(2, "Justify", (Justify?)Justify.FlexStart);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(4);
            content.AddAttribute(5, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.41 16.59L10.83 12l4.58-4.59L14 6l-6 6 6 6 1.41-1.41z\"/>");
            content.AddAttribute(6, "Variant", Variant.Filled);
            content.AddAttribute(7, "Color", Color.Primary);
            content.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrevious));
            content.CloseComponent();

            content.OpenComponent<MudIconButton>(10);
            content.AddAttribute(11, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M8.59 16.59L13.17 12 8.59 7.41 10 6l6 6-6 6-1.41-1.41z\"/>");
            content.AddAttribute(12, "Variant", Variant.Filled);
            content.AddAttribute(13, "Color", Color.Primary);
            content.AddAttribute(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNext));
            content.CloseComponent();

            content.OpenComponent<DateRangePicker>(16);
            content.AddAttribute(17, "Variant", Variant.Filled);
            content.AddAttribute(18, "Clearable", false);
            content.AddAttribute(19, "AutoClose", true);
            content.AddAttribute(20, "DateRange", _dateRange);
            // Writes picker changes back into _dateRange, which OnNext and OnPrevious read to
            // compute the next range.
            content.AddAttribute(21, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, value => _dateRange = value));
            // Captures the picker instance so the navigation handlers can call SetDateRange and
            // Close on it.
            content.AddComponentReferenceCapture(22, value => _picker = (DateRangePicker)value);
            content.CloseComponent();

            content.OpenComponent<MudButton>(24);
            content.AddAttribute(25, "Variant", Variant.Filled);
            content.AddAttribute(26, "Color", Color.Primary);
            content.AddAttribute(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToday));
            content.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Today")));
            content.CloseComponent();

            content.OpenComponent<MudButton>(31);
            content.AddAttribute(32, "Variant", Variant.Filled);
            content.AddAttribute(33, "Color", Color.Primary);
            // Passes the current time including time of day as the new event's date.
            content.AddAttribute(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAddEvent(DateTime.Now)));
            content.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Add Event")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    };

    public void Dispose()
    {
        // The null-conditional call tolerates Dispose running before initialization or running
        // twice.
        _timer?.Dispose();
        _timer = null;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Keeps a second timer from being started if initialization runs again.
        if (_timer == null)
        {
            // A due time of 0 loads immediately, then repeats every 60000 ms; the callback runs on
            // a thread-pool thread, so InvokeAsync moves the load and StateHasChanged onto the
            // component's dispatcher.
            _timer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    await InvokeAsync(async () =>
                    {
                        await GetViewModels();
                        StateHasChanged();
                    });
                }
                catch (Exception ex)
                {
                    // Catching here keeps a failed load from escaping the timer's async callback.
                    _logger.Error(ex, "Failed to load scheduled events");
                }
            }, null, 0, (int)TimeSpan.FromMinutes(1).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Data from the closed dialog is cast to ScheduledEventInput, so a cancelled dialog or any
    /// other result type gives null and nothing is sent.
    /// </summary>
    protected virtual async void OnAddEvent(DateTime date)
    {
        var parameters = new DialogParameters { { "Date", date } };
        var result = (await DialogService.Show<AddEventDialog>($"Add Event", parameters, _options).Result).Data as PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput;
        if (result != null)
        {
            var newEvent = await EventService.Create<PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput, PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel>(new ModelRequest<PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput>() { Value = result });
            // On success the events are reloaded; exactly one message is shown alone, several are
            // each shown, and a null result or an empty message list falls through to the generic
            // error.
            if (newEvent is not null && newEvent.Succeeded)
            {
                Snackbar.Add("Event created!", Severity.Success);
                await GetViewModels();
            }
            else if (newEvent is not null && newEvent.Messages.Count == 1)
            {
                Snackbar.Add(newEvent.Messages.First(), Severity.Error);
            }
            else if (newEvent is not null && newEvent.Messages.Count > 1)
            {
                foreach (var message in newEvent.Messages)
                {
                    Snackbar.Add(message, Severity.Error);
                }
            }
            else
            {
                Snackbar.Add("Failed to create Event", Severity.Error);
            }
        }
    }

    /// <summary>
    /// Looks the entry up in the cached view models, so an event removed since the last refresh
    /// ends in the not-found snackbar.
    /// </summary>
    protected virtual async void OnEditEvent(Models.Event @event)
    {
        var signalEvent = _scheduledEvents.FirstOrDefault(e => e.Id == @event.Id);
        _logger.Trace($"Scheduled Event: {signalEvent?.Id}");
        if (signalEvent is not null)
        {
            var editEvent = Mapper.Map<PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput>(signalEvent);
            // Rebuilds the user id list from the view model's Users after mapping.
            editEvent.UserIds = signalEvent.Users.Select(u => u.Id).ToList();
            var parameters = new DialogParameters { { "Event", editEvent } };
            var result = (await DialogService.Show<UpdateEventDialog>($"Edit Event", parameters, _options).Result).Data as PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput;
            if (result != null)
            {
                var editResults = await EventService.Update<PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput, PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel>(new ModelRequest<PELSATRA.Nucleus.Data.DTOs.ScheduledEventInput>() { Value = result });
                // Uses the same outcome order as OnAddEvent: success reloads, then one message,
                // then several, then a generic error.
                if (editResults is not null && editResults.Succeeded)
                {
                    Snackbar.Add("Event updated!", Severity.Success);
                    await GetViewModels();
                }
                else if (editResults is not null && editResults.Messages.Count == 1)
                {
                    Snackbar.Add(editResults.Messages.First(), Severity.Error);
                }
                else if (editResults is not null && editResults.Messages.Count > 1)
                {
                    foreach (var message in editResults.Messages)
                    {
                        Snackbar.Add(message, Severity.Error);
                    }
                }
                else
                {
                    Snackbar.Add("Failed to update Event", Severity.Error);
                }
            }
        }
        else
        {
            Snackbar.Add($"No event with id ({@event.Id}) could be found", Severity.Error);
        }
    }

    /// <summary>
    /// Requests all events with an empty request; the selected date range is not passed to the
    /// service.
    /// </summary>
    protected virtual async ValueTask GetViewModels()
    {
        var events = await EventService.Get<PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel>(new ModelRequest() { });
        if (events?.Result is not null)
        {
            _scheduledEvents = events.Result;
            // SelectMany is lazy, so the mapping and its trace logs run again each time _events is
            // enumerated. An event with three users yields three entries that differ only in
            // UserId, and an event with no users yields none.
            _events = _scheduledEvents.SelectMany(e =>
            {
                var results = new List<Event>();
                foreach (var user in e.Users)
                {
                    Event newEvent = Mapper.Map<PELSATRA.Nucleus.Client.UI.Models.Event>(e);
                    newEvent.UserId = user.Id;
                    _logger.Trace(System.Text.Json.JsonSerializer.Serialize(newEvent));
                    _logger.Trace(System.Text.Json.JsonSerializer.Serialize(e));
                    results.Add(newEvent);
                }
                return results;
            });
            // Serializing here enumerates _events once, which runs the mapping above.
            _logger.Trace(System.Text.Json.JsonSerializer.Serialize(_events));
        }
        else
        {
            // A null response or a null Result clears both collections rather than keeping stale
            // data.
            _events = Enumerable.Empty<Event>();
            _scheduledEvents = Enumerable.Empty<PELSATRA.Nucleus.Data.ViewModels.ScheduledEventViewModel>();
        }
    }

    protected async void OnNext()
    {
        // Subtraction binds tighter than ??, so a null start or end gives a zero span; only whole
        // days are used. For example, June 10 to June 30 gives 20 days, and the next range is June
        // 30 to July 20, starting on the old end day.
        var diff = _dateRange.End - _dateRange.Start ?? TimeSpan.Zero;
        // Sets the range through the picker rather than assigning _dateRange, so the picker shows
        // the new range and its change callback updates the field.
        await _picker.SetDateRange(_dateRange.Start.Value.AddDays(diff.Days), _dateRange.End.Value.AddDays(diff.Days));
    }

    protected async void OnPrevious()
    {
        var diff = _dateRange.End - _dateRange.Start ?? TimeSpan.Zero;
        // Mirrors OnNext and shifts both ends back by the same whole-day span.
        await _picker.SetDateRange(_dateRange.Start.Value.AddDays(-diff.Days), _dateRange.End.Value.AddDays(-diff.Days));
    }

    protected async void OnToday()
    {
        // Resets to today through the month end captured at construction, then closes the picker's
        // popup.
        await _picker.SetDateRange(DateTime.Today, _endOfMonth);
        _picker.Close();
    }
}
