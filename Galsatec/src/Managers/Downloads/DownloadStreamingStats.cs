/*
 * Holds static counters for streaming downloads: block hits served from memory, disk and server,
 * the memory block cache's current and peak size, and server errors, retries and throttling. It
 * writes a "Streaming Downloads" section of the support bundle from these counters.
 * ServerBlocks.Update raises its own hit counter and passes the bytes to DownloadStatsManager for
 * per-process accounting. The remaining counters are plain settable properties.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers.Downloads;

public static class DownloadStreamingStats
{
    public static class MemoryBlocks
    {
    	private static long _CurrentBlockCacheBytesCached;
    	public static long CurrentBytesCached
        {
    		get => _CurrentBlockCacheBytesCached;
    		set
            {
    			// The peak is raised on every assignment. It only goes down if HighestBytesCached
    			// is assigned directly, which its public setter allows.
    			HighestBytesCached = Math.Max(HighestBytesCached, value);
    			_CurrentBlockCacheBytesCached = value;
    		}
    	}
    	public static long HighestBytesCached { get; set; }
    	public static long PotentialMisses { get; set; }

    	public static long Hits { get; set; }
    }

    // ReSharper disable once MemberHidesStaticFromOuterClass
    public static class ServerBlocks
    {
    	public static long Hits { get; private set; }
    	public static long ThrottleCount { get; set; }
    	public static long ThrottleTimeouts { get; set; }
    	public static long Errors { get; set; }
    	public static long Retries { get; set; }

    	public static void Update(
            int bytesDownloaded,
            bool incrementFilesDownloaded,
            int? processId
            )
        {
            Hits++;
            DownloadStatsManager.AddBytesDownloaded(bytesDownloaded, incrementFilesDownloaded, processId);
        }
    }

    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once MemberHidesStaticFromOuterClass
    public static class DiskBlocks
    {
    	public static long Hits { get; set; }
	}

    async public static Task WriteInfoToSupportBundleStream(StreamWriter writer)
    {
        await writer.WriteLineAsync("Streaming Downloads:");
        await writer.WriteLineAsync();

        // Hit percentages share one denominator across all three sources. A zero total is raised
        // to 1, so an idle stream shows 0 hits against a divisor of 1.
        var totalReads = MemoryBlocks.Hits + ServerBlocks.Hits + DiskBlocks.Hits;
        if (totalReads == 0)
        {
        	totalReads = 1;
        }

        var percent = StringUtils.Percentage(DiskBlocks.Hits, totalReads);
        await writer.WriteLineAsync($"  Disk Blocks Cache:");
        await writer.WriteLineAsync($"    - Hits: {DiskBlocks.Hits} ({percent}%)");
        await writer.WriteLineAsync();

        percent = StringUtils.Percentage(MemoryBlocks.Hits, totalReads);
        await writer.WriteLineAsync($"  Memory Blocks Cache:");
        await writer.WriteLineAsync($"    - Hits: {MemoryBlocks.Hits} ({percent}%)");
        await writer.WriteLineAsync($"    - Potential Misses: {MemoryBlocks.PotentialMisses}");
        await writer.WriteLineAsync("    - Current: " + MemoryBlocks.CurrentBytesCached.HumaniseBytes());
        await writer.WriteLineAsync("    - Highest: " + MemoryBlocks.HighestBytesCached.HumaniseBytes());
        // The limit comes from settings, so the bundle shows the configured ceiling next to the
        // current and peak figures.
        await writer.WriteLineAsync("    - Limit: " + SystemSettings.DownloadStream.BlockCache.MaxCacheSize.HumaniseBytes());
        await writer.WriteLineAsync();

        percent = StringUtils.Percentage(ServerBlocks.Hits, totalReads);
        await writer.WriteLineAsync($"  Server Blocks:");
        await writer.WriteLineAsync($"    - Hits: {ServerBlocks.Hits} ({percent}%)");
        await writer.WriteLineAsync($"    - Errors: {ServerBlocks.Errors}");
        await writer.WriteLineAsync($"    - Retries: {ServerBlocks.Retries}");
        // This percentage is measured against ThrottleCount, the number of throttled requests, not
        // against total reads, so it shows what share of throttles ended in a timeout.
        percent = StringUtils.Percentage(
            ServerBlocks.ThrottleTimeouts,
            ServerBlocks.ThrottleCount
        );
        await writer.WriteLineAsync($"    - Throttle Timeouts: {ServerBlocks.ThrottleTimeouts} ({percent}%)");
        await writer.WriteLineAsync();
    }
}
