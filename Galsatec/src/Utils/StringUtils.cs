using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Galsatec.Utils;

public static class StringUtils
{
    private const string Mask = "********";

    /// <summary>
    /// Masks the values of the named query parameters (any case) so the address can be logged:
    /// "https://h/p?token=abc&amp;a=1" with ["token"] gives "https://h/p?token=********&amp;a=1".
    /// </summary>
    public static string SensitiseURL(string url, IEnumerable<string> sensitiveParams)
    {
        if (string.IsNullOrEmpty(url) || sensitiveParams == null)
        {
            return url;
        }

        foreach (var param in sensitiveParams)
        {
            url = Regex.Replace(url, "([?&#]" + Regex.Escape(param) + "=)[^&#]*", "${1}" + Mask, RegexOptions.IgnoreCase);
        }

        return url;
    }

    /// <summary>
    /// A secret in a form fit for logs. By default the first and last four characters stay, so
    /// two log lines can be matched; showEnds false hides all of it. showLength adds the length.
    /// Null and empty values are named as such.
    /// </summary>
    public static string SensitiveString(string value, bool showEnds = true, bool showLength = false)
    {
        if (value == null)
        {
            return "(null)";
        }

        if (value.Length == 0)
        {
            return "(empty)";
        }

        // Short values would be mostly revealed by their ends, so they are masked whole.
        string masked = showEnds && value.Length > 12
            ? value[..4] + Mask + value[^4..]
            : Mask;

        return showLength ? $"{masked} ({value.Length} chars)" : masked;
    }

    public static string CapitaliseInitialLetter(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
    }

    /// <summary>
    /// value as a percentage of total, to one decimal place: (1, 3) gives "33.3". A zero total
    /// gives "NaN" or "∞" rather than throwing.
    /// </summary>
    public static string Percentage(long value, long total)
    {
        return (value * 100d / total).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compares dotted versions number by number, a missing number counting as 0: "8.10" is at
    /// least "8.9", and "8" equals "8.0". Only the leading digits of each part count ("2-beta" is
    /// 2). A null or empty version, such as an unknown server version, never satisfies a
    /// requirement.
    /// </summary>
    public static bool VersionIsGreaterOrEqualToRequiredVersion(string version, string requiredVersion)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        var have = VersionNumbers(version);
        var need = VersionNumbers(requiredVersion);
        for (int i = 0; i < Math.Max(have.Count, need.Count); i++)
        {
            long a = i < have.Count ? have[i] : 0;
            long b = i < need.Count ? need[i] : 0;
            if (a != b)
            {
                return a > b;
            }
        }

        return true;
    }

    private static List<long> VersionNumbers(string version)
    {
        return version.Trim().Split('.')
            .Select(part => Regex.Match(part, "^\\d+").Value)
            .Select(digits => long.TryParse(digits, out long n) ? n : 0)
            .ToList();
    }
}
