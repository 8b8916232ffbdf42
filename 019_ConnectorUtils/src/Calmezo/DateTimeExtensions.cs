/*
 * Formats DateTime values as ISO 8601 text and converts between UTC and a NodaTime time zone.
 */
using System.Globalization;
using NodaTime;

namespace Calmezo
{
    public static class DateTimeExtensions
    {
        public static string ToIso8601String(this System.DateTime dateTime, bool includeDate = true, bool includeTime = true, bool isUtc = true, bool includeMS = false)
        {
            // With the defaults the format is "yyyy-MM-ddTHH:mm:ssZ"; the Z is literal text, and
            // the value is not converted to UTC first.
            var format = (includeDate ? "yyyy-MM-dd" : "") + (includeTime ? "THH:mm:ss" + (includeMS ? ".fff" : "") + (isUtc ? "Z" : "") : "");
            return dateTime.ToString(format, CultureInfo.InvariantCulture);
        }

        public static System.DateTime FromUtc(this System.DateTime dateTimeUtc, DateTimeZone destinationTimeZone)
        {
            // Instant.FromDateTimeUtc requires Kind Utc, and the result is the zone's local time
            // with Kind Unspecified.
            return Instant
                .FromDateTimeUtc(dateTimeUtc)
                .InZone(destinationTimeZone)
                .ToDateTimeUnspecified();
        }

        public static System.DateTime ToUtc(this System.DateTime dateTime, DateTimeZone sourceTimeZone)
        {
            // Ignores the input's Kind. InZoneLeniently resolves local times in a daylight-saving
            // gap or overlap instead of throwing.
            return LocalDateTime
                .FromDateTime(dateTime)
                .InZoneLeniently(sourceTimeZone)
                .ToDateTimeUtc();
        }
    }
}
