/*
 * Keeps per-process download counts, both cumulative and for the current period, keyed by the
 * lowercased process name. It raises a one-time alert when a process goes over the configured
 * files-per-period threshold, and dumps everything to a support bundle. Each public Add method
 * hands its work to ThreadUtils.RunActionInBackground. That work first clears every item's period
 * counters if the configured period has elapsed, then updates the process's DownloadStatsItem
 * under a lock on the shared dictionary. Afterwards it runs the warning check for any process
 * except Galsatec's own and notifies listeners. DownloadStatsItem holds the counters and shows the
 * alert on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Process;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers.Downloads;

internal class DownloadStatsManager
{
    /// <summary>
    /// Also the lock object for every read and write of the per-process items.
    /// </summary>
    private static Dictionary<string, DownloadStatsItem> Statistics { get; } = [];

    private static DateTime TimeStarted { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first ResetStatsIfNeeded call always see the period as elapsed, so the
    /// first real period starts at that call.
    /// </summary>
    private static DateTime TimePeriodStarted { get; set; } = DateTime.MinValue;
    public static List<DownloadStatsItem> DownloadStats
    {
        get
        {
            lock (Statistics)
            {
                // Returns a new list copied under the lock, so callers can enumerate it freely,
                // but it holds the same item objects, whose counters keep changing.
                return [.. Statistics.Values];
            }
        }
    }

    public static event DownloadStatsUpdatedListener? UpdateListeners;

    public static void AddBytesDownloaded(long bytes, bool incrementFilesDownloaded, int? pid) => ThreadUtils.RunActionInBackground(() =>
    {
        ResetStatsIfNeeded();
        IncrementStatisticsForProcess(ProcessInfoManager.ProcessInfoForPid(pid), bytes, incrementFilesDownloaded);
    });

    public static void AddDownload(GalsatecFile? file, int? pid) => ThreadUtils.RunActionInBackground(() =>
    {
        ResetStatsIfNeeded();
        // A null file still counts as one download, of zero bytes.
        IncrementStatisticsForProcess(ProcessInfoManager.ProcessInfoForPid(pid), file?.ItemLength ?? 0, true);
    });

    public static void AddDownload(string fileName, int? pid) => ThreadUtils.RunActionInBackground(() =>
    {
        ResetStatsIfNeeded();
        var processItem = ProcessInfoManager.ProcessInfoForPid(pid);
        // An unknown file is logged and nothing is recorded, not even the file count.
        var item = FileSystemCache.GetFile(fileName, null);
        if (item == null)
        {
            Logger.w($"DownloadStats: Cannot increment stats for unknown file '{fileName}'");
            return;
        }
        IncrementStatisticsForProcess(processItem, item.ItemLength, true);
    });

    private static void ResetStatsIfNeeded()
    {
        var now = DateTime.UtcNow;
        // Periods are not fixed windows: the next one starts at the first call after expiry. For
        // example, with a one-hour period started at 10:00, a call at 10:30 returns here, while a
        // call at 11:05 zeroes all period counters and starts the next period at 11:05.
        if (now.Subtract(TimePeriodStarted) <= SystemSettings.Download.WarningTrigger.Period)
        {
            return;
        }
        Logger.i($"DownloadStatsManager: Resetting period stats");
        lock (Statistics)
        {
            foreach (var item in Statistics.Values)
            {
                item.InvalidatePeriodStats();
            }
        }
        TimePeriodStarted = now;
    }

    private static void IncrementStatisticsForProcess(GalsatecProcessItem processItem, long bytesDownloaded, bool incrementFilesDownloaded)
    {
        // A process with no name is dropped. Lowercasing merges names that differ only in case
        // into one entry.
        var processKey = processItem.ProcessName?.ToLower();
        if (processKey == null)
        {
            return;
        }
        var processPath = processItem.ProcessPath;
        // The lookup, increment and dictionary write all run under the lock.
        DownloadStatsItem statsItem;
        lock (Statistics)
        {
            if (!Statistics.TryGetValue(processKey, out statsItem))
            {
                // A new item keeps this call's path, and later calls under the same name never
                // change it.
                statsItem = new(processKey, processPath);
            }
            statsItem.IncrementStats(incrementFilesDownloaded ? 1 : 0, bytesDownloaded);
            // This write-back only matters for a new item; an existing item is the same reference
            // already in the dictionary.
            Statistics[processKey] = statsItem;
        }

        // Galsatec's own downloads are counted but never checked for the excessive-download
        // warning. The check runs outside the lock.
        if (processItem.ProcessID != ProcessFilterManager.PidForGalsatec)
        {
            statsItem.IssueWarningIfRequired();
        }
        Logger.d1($"DownloadStats: [{processItem.ProcessName}], {statsItem.StringForStatistics()}");
        // Listeners get the updated item and only this call's byte count, not the running total.
        UpdateListeners?.Invoke(statsItem, bytesDownloaded);
    }

    async public static Task WriteInfoToSupportBundleStream(StreamWriter writer)
    {
        // Resetting first keeps the period figures in the bundle from covering an expired period.
        ResetStatsIfNeeded();

        await writer.WriteLineAsync($"Configuration:");

        // Sorted by cumulative bytes, largest first. The snapshot is taken once, but the ordering
        // is recomputed by each of the two loops below.
        var orderedStats = DownloadStats
            .OrderBy((i) => i.BytesDownloaded)
            .Reverse();
        var now = DateTime.UtcNow;

        var number = SystemSettings.Download.WarningTrigger.NumberOfFilesAllowedInPeriod;
        var period = SystemSettings.Download.WarningTrigger.Period.HumanizePeriod();
        // The flag is inverted: when alerts are disabled, this line prints "False".
        var isEnabled = Configuration.DisableExcessiveDownloadAlerts
            ? "False"
            : "True";
        await writer.WriteLineAsync("  - Should Raise alerts: " + isEnabled);
        await writer.WriteLineAsync($"  - Warning Threshold: {number} files per {period}");
        await writer.WriteLineAsync($"  - Excluded Processes: {SystemSettings.Download.WarningTrigger.ExcludedProcesses}");
        await writer.WriteLineAsync();

        await writer.WriteLineAsync($"Start Times:");
        period = now.Subtract(TimeStarted).HumanizePeriod();
        await writer.WriteLineAsync($"  - Time Started: {TimeStarted.ToLogTimestamp()} ({period} ago)");
        period = now.Subtract(TimePeriodStarted).HumanizePeriod();
        await writer.WriteLineAsync($"  - Period Started: {TimePeriodStarted.ToLogTimestamp()} ({period} ago)");
        await writer.WriteLineAsync();

        await writer.WriteLineAsync($"Applications:");
        long totalFiles = 0;
        long totalBytes = 0;
        foreach (var item in orderedStats)
        {
            // These totals sum the cumulative counters, not the period ones.
            totalFiles += item.FilesDownloaded;
            totalBytes += item.BytesDownloaded;
            await writer.WriteLineAsync($"  - [{item.ProcessName}]");
            await writer.WriteLineAsync($"        " + item.StringForStatistics(StatsType.PeriodStatsOnly));
            await writer.WriteLineAsync($"        " + item.StringForStatistics(StatsType.TotalStatsOnly));
        }
        await writer.WriteLineAsync($"Total: {totalBytes.HumaniseBytes()}, {totalFiles} file(s)");

        await writer.WriteLineAsync();
        await writer.WriteLineAsync($"Applications that have triggered a warning:");
        var total = 0;
        foreach (var item in orderedStats)
        {
            if (!item.HasIssuedWarning)
            {
                continue;
            }
            total++;
            await writer.WriteLineAsync($"  - [{item.ProcessName}]");
            await writer.WriteLineAsync($"        " + item.StringForStatistics(StatsType.PeriodStatsOnly));
            await writer.WriteLineAsync($"        " + item.StringForStatistics(StatsType.TotalStatsOnly));
            await writer.WriteLineAsync($"    *** Warning issued at: {item.WarningIssuedTime.ToLogTimestamp()} ***");
        }
        if (total == 0)
        {
            await writer.WriteLineAsync("None.");
        }

        await writer.WriteLineAsync();
        // Appends the streaming and sparse-file sections after the per-process figures.
        await DownloadStreamingStats.WriteInfoToSupportBundleStream(writer);
        await DownloadSparseFileStats.WriteInfoToSupportBundleStream(writer);
    }
}

/// <summary>
/// Counters for one process name. The manager updates them under its dictionary lock, and they are
/// read by the warning check and the support bundle.
/// </summary>
public class DownloadStatsItem(string processName, string? processPath)
{
    public string ProcessName { get; } = processName;
    /// <summary>
    /// A null or empty path falls back to the process name.
    /// </summary>
    public string? ProcessPath { get; } = processPath?.Length > 0 ? processPath : processName;
    public long FilesDownloaded { get; private set; }
    public long BytesDownloaded { get; private set; }
    public long FilesDownloadedInPeriod { get; private set; }
    public long BytesDownloadedInPeriod { get; private set; }

    public DateTime WarningIssuedTime { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// MinValue is the "never warned" sentinel. Only IssueWarningIfRequired sets it and nothing
    /// here clears it, so a process gets at most one alert while its item exists.
    /// </summary>
    public bool HasIssuedWarning => WarningIssuedTime != DateTime.MinValue;

    public void IncrementStats(long files, long bytes)
    {
        FilesDownloaded += files;
        BytesDownloaded += bytes;
        FilesDownloadedInPeriod += files;
        BytesDownloadedInPeriod += bytes;
    }

    /// <summary>
    /// Only the period counters are cleared; totals and the warning state carry over.
    /// </summary>
    public void InvalidatePeriodStats()
    {
        FilesDownloadedInPeriod = 0;
        BytesDownloadedInPeriod = 0;
    }

    public bool IsExcludedFromDownloadActivityWarnings => SystemSettings.Download.WarningTrigger.ExcludedProcesses.IsMatch(ProcessName);

    public void IssueWarningIfRequired()
    {
        // The threshold must be exceeded, not merely reached: with 100 files allowed, the 101st
        // file in the period passes this check.
        if (FilesDownloadedInPeriod <= SystemSettings.Download.WarningTrigger.NumberOfFilesAllowedInPeriod)
        {
            return; // Threshold not exceeded yet
        }
        if (HasIssuedWarning)
        {
            return; // We raised it already
        }
        // The disabled, excluded and user-suppressed cases log and return without setting
        // WarningIssuedTime. They therefore log again on every later increment while the period
        // count stays over the threshold.
        if (Configuration.DisableExcessiveDownloadAlerts)
        {
            Logger.w($"DownloadStats[1] Process {ProcessName} is downloading a lot of files. '{StringForStatistics(StatsType.TotalStatsOnly)}'");
            return; // Warning disabled
        }
        if (IsExcludedFromDownloadActivityWarnings)
        {
            Logger.w($"DownloadStats[2] Process {ProcessName} is downloading a lot of files. '{StringForStatistics(StatsType.TotalStatsOnly)}'");
            return; // Not warning over this program because it is excluded
        }
        var excludedPrograms = Configuration.SuppressedExcessiveDownloads;
        if (excludedPrograms.Contains(ProcessName))
        {
            Logger.w($"DownloadStats[3] Process {ProcessName} is downloading a lot of files. '{StringForStatistics(StatsType.TotalStatsOnly)}'");
            return; // User suppressed warnings for this program
        }
		// Set before the alert is queued, so later increments stop at the HasIssuedWarning check
		// even while the dialog is still open.
		WarningIssuedTime = DateTime.UtcNow;

        // Captured now, so the logged figures are those at the moment of triggering, not when the
        // UI thread runs.
        var stats = StringForStatistics(StatsType.TotalStatsOnly);
		ThreadUtils.RunActionOnUIThread(() =>
		{
			Logger.w($"DownloadStats[4] Process {ProcessName} is downloading a lot of files. '{stats}'");
			var line2 = LocaliseManager.LocaliseUsingKeyValue(
				Strings.MESSAGE_EXCESSIVE_DOWNLOADS,
				"name",
				StringUtils.CapitaliseInitialLetter(ProcessName),
				LocaliseOptions.AppendPleaseContactYourSystemAdministrator
				);
			UIUtils.AlertWithSuppressCheckbox(
				null,
				line2,
				Strings.SUPPRESS_MESSAGE_FOR_THIS_APP,
				MessageBoxImage.Warning,
				isChecked =>
			{
				if (isChecked)
				{
					Logger.w($"DownloadStats[4] User suppressed further alerts for " + ProcessName);
					// Adds to the same collection read for the Contains check above, then assigns
					// it back to the Configuration property.
					excludedPrograms.Add(ProcessName);
					Configuration.SuppressedExcessiveDownloads = excludedPrograms;
				}
			});
		});
    }

    /// <summary>
    /// Defaults to totals. Any value other than the two named ones yields both, joined as
    /// "Period:…, Total:…".
    /// </summary>
    public string StringForStatistics(StatsType statsType = StatsType.TotalStatsOnly) =>
        statsType switch
        {
            StatsType.PeriodStatsOnly => StringForStatisticWithName("Period", FilesDownloadedInPeriod, BytesDownloadedInPeriod),
            StatsType.TotalStatsOnly => StringForStatisticWithName("Total", FilesDownloaded, BytesDownloaded),
            _ => StringForStatistics(StatsType.PeriodStatsOnly) + ", " + StringForStatistics(StatsType.TotalStatsOnly)
        };

    private static string StringForStatisticWithName(string name, long filesDownloaded, long bytesDownloaded)
    {
        // Only exactly 1 takes the singular, so 0 gives "(0 files)" and 1 gives "(1 file)".
        var fileInflection = filesDownloaded == 1 ? "file" : "files";
        return $"{name}:{bytesDownloaded.HumaniseBytes()} ({filesDownloaded} {fileInflection})";
    }
}
