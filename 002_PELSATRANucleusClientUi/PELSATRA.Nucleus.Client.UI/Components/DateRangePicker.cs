using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI.Components;

/// <summary>A date range picker whose range the page can also set (previous, next, today buttons).</summary>
public class DateRangePicker : MudDateRangePicker
{
    /// <summary>Sets the range to [<paramref name="start"/>, <paramref name="end"/>] and tells the page, as picking it would.</summary>
    public async Task SetDateRange(DateTime start, DateTime end)
    {
        await SetDateRangeAsync(new DateRange(start, end), true);
        StateHasChanged();
    }

    public void Close() => _ = CloseAsync();
}
