using System;
using System.Globalization;
using Humanizer;
using Humanizer.Localisation;

namespace Galsatec.Utils;

public static class TimespanExtensions
{
    /// <summary>
    /// Up to two units, from seconds to days: 90 minutes gives "1 hour, 30 minutes". A zero or
    /// negative period gives zeroText when one is passed (for example "Disabled"), otherwise
    /// "0 seconds".
    /// </summary>
    public static string HumanizePeriod(this TimeSpan period, string zeroText = null)
    {
        if (period <= TimeSpan.Zero)
        {
            return zeroText ?? TimeSpan.Zero.Humanize(minUnit: TimeUnit.Second);
        }

        return period.Humanize(2, maxUnit: TimeUnit.Day, minUnit: TimeUnit.Second);
    }

    /// <summary>
    /// Time left, in the form of HumanizePeriod; time already run out shows as "0 seconds".
    /// </summary>
    public static string HumanizeRemaining(this TimeSpan remaining)
    {
        return remaining.HumanizePeriod();
    }

    /// <summary>
    /// For log lines: "12.5s ago". TimeSpan.MinValue is the "not yet" sentinel and gives "never".
    /// </summary>
    public static string DebugAgo(this TimeSpan span)
    {
        if (span == TimeSpan.MinValue)
        {
            return "never";
        }

        return span.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + "s ago";
    }
}
