/*
 * Shifts a weekday index from 0 to 6 by one place, in a direction set by the current culture's
 * first day of the week.
 */
using System.Globalization;

namespace System
{
    public sealed class Dates
    {
        internal static int GetNumOfDay(int numOfDay)
        {
            // Negative input gives 0 instead of wrapping.
            if (numOfDay < 0)
                return 0;

            if (numOfDay > 6)
                numOfDay %= 7;

            var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

            // Saturday-first cultures move the index back one, so 0 wraps to 6; cultures other
            // than Saturday or Monday keep it unchanged.
            if (firstDayOfWeek == DayOfWeek.Saturday)
            {
                if (numOfDay == 0)
                    numOfDay = 6;
                else
                    numOfDay--;

                if (numOfDay == 7)
                    numOfDay = 0;
            }
            else if (firstDayOfWeek == DayOfWeek.Monday)
            {
                // Monday-first cultures move it forward one: 6 becomes 7, then wraps to 0.
                if (numOfDay >= 0)
                    numOfDay++;

                if (numOfDay == 7)
                    numOfDay = 0;
            }

            return numOfDay;
        }
    }
}
