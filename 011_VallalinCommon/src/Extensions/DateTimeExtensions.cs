using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Common.Extensions
{
    public static class DateTimeExtensions
    {
        private static readonly DayOfWeek[] Days = { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday };

        /// <summary>
        /// Расчет разницы во времени между текущей датой и датой (timeOfDay) плюс сколько дней прошло с этой даты
        /// </summary>
        public static TimeSpan CalculateDifferenceWith(this DateTime source, TimeSpan timeOfDay, IEnumerable<DayOfWeek> activeDays = null)
        {
            // Null means every day is active, and Distinct drops repeated days.
            activeDays = (activeDays ?? Days).OrderBy(x => x).Distinct();
            // Example: source Monday 10:00, timeOfDay 08:00, active Monday and Wednesday. Today's
            // time has passed, and Wednesday is 2 days ahead, so the result is 2 days minus 2
            // hours, or 1.22:00. An empty or today-only set falls back to 7 days.
            var diff = activeDays.Contains(source.DayOfWeek) && timeOfDay >= source.TimeOfDay
                ? timeOfDay - source.TimeOfDay
                : TimeSpan.FromDays(activeDays.Where(x => x != source.DayOfWeek)
                                              // Calc diff between day in option and today
                                              .Select(x => (7 + (int)x - (int)source.DayOfWeek) % 7)
                                              // Find closest day
                                              .DefaultIfEmpty(7)
                                              .Min()) + (timeOfDay - source.TimeOfDay);

            return diff;
        }
    }
}
