/*
 * Computes how long to wait, in Eastern Standard Time wall-clock time, until the next occurrence
 * of a given weekday and time of day.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace PELSATRA.Nucleus.Utilities
{
    public class DateTimeCalculator
    {
        private static readonly TimeZoneInfo _timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

        public static TimeSpan GetDelay(DayOfWeek dayOfWeek, int hour, int min = 0, int second = 0)
        {
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);

            // A weekday equal to today counts as next week, seven days ahead, because DayOfWeek
            // has seven values; for example, from Wednesday (3) to Monday (1) gives 7 + 1 - 3 = 5
            // days.
            var daysUntil = dayOfWeek > now.DayOfWeek ?
                dayOfWeek - now.DayOfWeek :
                Enum.GetValues<DayOfWeek>().Count() +
                dayOfWeek - now.DayOfWeek;

            var target = DateOnly.FromDateTime(now.AddDays(daysUntil));
            var targetTime = new TimeOnly(hour, min, second);
            var targetDate = target.ToDateTime(targetTime);

            return targetDate - now;
        }
    }
}
