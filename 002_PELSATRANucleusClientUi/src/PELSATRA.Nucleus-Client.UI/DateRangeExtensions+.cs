/*
 * Extension methods on MudBlazor's DateRange that test whether a start–end period overlaps the
 * range, check if a single date falls inside it, and count the days of a period that land inside
 * it. DaysWithinRange relies on Contains for each day.
 */
using System;
using System.Linq;

namespace MudBlazor
{
    public static class DateRangeExtensions
    {
        /// <summary>
        /// Used to figure out if the period from start to end overlaps the DateRange.
        /// </summary>
        public static bool IsInSameWeek(this DateRange dateRange, DateTime start, DateTime end)
        {
            // The first clause covers a period that fully encloses the range, and the other two
            // cover a start or end inside it. If Start or End is null, these lifted comparisons
            // are false.
            return ((start < dateRange.Start && end > dateRange.End) ||
                (start >= dateRange.Start && start <= dateRange.End) ||
                (end >= dateRange.Start && end <= dateRange.End));
        }

        public static int DaysWithinRange(this DateRange dateRange, DateTime start, DateTime end)
        {
            // Steps one day at a time from start through end inclusive. For example, an end two
            // days after start gives Days = 2, so 3 days are tested.
            return Enumerable.Range(0, (end - start).Days + 1).Count(d => dateRange.Contains(start.AddDays(d)));
        }

        public static bool Contains(this DateRange dateRange, DateTime date)
        {
            // Both bounds must be set, and both are inclusive.
            return dateRange.Start.HasValue && date >= dateRange.Start.Value && dateRange.End.HasValue && date <= dateRange.End.Value;
        }
    }
}
