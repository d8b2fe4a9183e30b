/*
 * Extension methods that format a DateTime as ISO 8601 in UTC, as log and event timestamps, for UI
 * display, or as a localised relative "time ago" string built with Humanizer.
 */
using Galsatec.Managers.i18n;
using Humanizer;

namespace Galsatec.Utils;

internal static class DateTimeExtensions
{
    public static string ToISO8601String(this DateTime date)
    {
        // The value is converted to UTC first, so the literal '+00:00' suffix is correct;
        // Unspecified kinds are treated as local time.
        return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'");
    }

    // 2023-04-15 22:43:22.2281869+01:00
    public static string ToLogTimestamp(this DateTime date)
    {
        // K writes the offset for Local, "Z" for Utc, and nothing for Unspecified values.
        return date.ToString("yyyy-MM-dd HH:mm:ss.ffffffK");  // Windows Event Log, Logs xml etc.
    }

    public static string ToWindowsEventTimestamp(this DateTime date)
    {
        return date.ToString("yyyy-MM-dd HH:mm:ssK"); // Windows Event Log
    }

    public static string ToFormattedDateTime(this DateTime date)
    {
        return date.ToString("dd MMM yyyy HH:mm:ss"); // UI Friendly
    }

    // Friendly view
    public static string TimeAgo(this DateTime date, int switchToDateWhenGreaterThanDaysOld = int.MaxValue)
    {
        // The date is compared against UtcNow, so callers should pass UTC; a local date would be
        // off by its offset.
        var spanAgo = DateTime.UtcNow.Subtract(date);

        if (spanAgo.TotalSeconds < 60)
        {
            return Properties.Strings.LESS_THAN_A_MINUTE_AGO;
        }

        // The int.MaxValue default never switches over; otherwise anything older than N days shows
        // date.ToString() in the current culture.
        if (spanAgo.TotalDays > switchToDateWhenGreaterThanDaysOld)
        {
            return date.ToString();
        }

        // Precision 1 keeps only the largest unit, between minutes and weeks; 10 days gives "1
        // week" and 90 seconds gives "1 minute".
        var span = spanAgo.Humanize(1,
                                    maxUnit: Humanizer.Localisation.TimeUnit.Week,
                                    minUnit: Humanizer.Localisation.TimeUnit.Minute);

        return LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.TIME_AGO, "time", span, LocaliseOptions.None);
    }
}
