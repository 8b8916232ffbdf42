/*
 * Extension methods on int that turn a count into a TimeSpan of that many milliseconds, seconds,
 * minutes or hours; for example, 5.Seconds() gives five seconds.
 */
using System;

namespace Calmezo
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan Milliseconds(this int number)
        {
            return TimeSpan.FromMilliseconds(number);
        }

        public static TimeSpan Seconds(this int number)
        {
            return TimeSpan.FromSeconds(number);
        }

        public static TimeSpan Minutes(this int number)
        {
            return TimeSpan.FromMinutes(number);
        }

        public static TimeSpan Hours(this int number)
        {
            return TimeSpan.FromHours(number);
        }
    }
}
