/*
 * Counts sparse-file block reads served from the local disk versus fetched from the server, and
 * writes these counts and each sparse file's downloaded byte ranges, read from the database, into
 * a support bundle text stream. ServerBlocks.Update raises its own hit counter and passes the byte
 * count to DownloadStatsManager, which records it against the requesting process. DiskBlocks.Hits
 * is a plain settable counter.
 */
using System.IO;
using System.Threading.Tasks;
using Galsatec.Utils;

namespace Galsatec.Managers.Downloads;
using Galsatec.Database;

 
class DownloadSparseFileStats
{
    async public static Task WriteInfoToSupportBundleStream(StreamWriter writer)
    {
        await writer.WriteLineAsync("Sparse File Downloads:");
        await writer.WriteLineAsync();

        // A zero total is raised to 1 so the percentage calls below never divide by zero; with no
        // reads, both lines show 0 hits out of 1.
        var totalReads = ServerBlocks.Hits + DiskBlocks.Hits;
        if (totalReads == 0)
        {
        	totalReads = 1;
        }
        var percent = StringUtils.Percentage(DiskBlocks.Hits, totalReads);
        await writer.WriteLineAsync($"  Disk Blocks Cache:");
        await writer.WriteLineAsync($"    - Hits: {DiskBlocks.Hits} ({percent}%)");
        await writer.WriteLineAsync();

        percent = StringUtils.Percentage(ServerBlocks.Hits, totalReads);
        await writer.WriteLineAsync($"  Server Blocks:");
        await writer.WriteLineAsync($"    - Hits: {ServerBlocks.Hits} ({percent}%)");
        await writer.WriteLineAsync();

        await writer.WriteLineAsync($"  Sparse Files:");
        var sparseFiles = GalsatecDatabase.SparseFiles.ListFiles();
        // A null list writes only the heading.
        if (sparseFiles != null)
        {
            // String CompareTo is culture-sensitive, so the listing follows culture rules rather
            // than ordinal byte order.
            sparseFiles.Sort((filename1, filename2) =>
                filename1.CompareTo(filename2)
            );
            foreach (var filename in sparseFiles)
            {
                var downloaded = GalsatecDatabase.SparseFiles.GetSizeWrittenToDiskForFileName(filename);
                await writer.WriteLineAsync($"    • {filename} (downloaded: {downloaded.HumaniseBytes()})");
                var downloadedRanges = GalsatecDatabase.SparseFiles.GetWrittenRangesForFileName(filename);
                // Ranges are sorted by offset, so each Range[i] index is its position in file
                // order, not the order the database stored it in.
                downloadedRanges.Sort((range1, range2) =>
                    range1.Offset.CompareTo(range2.Offset)
                );
                for (int i = 0; i < downloadedRanges.Count; i++)
                {
                    var range = downloadedRanges[i];
                    await writer.WriteLineAsync($"      - Range[{i}]: {range.Offset} - {range.Extent} [{range.Length.HumaniseBytes()} ({range.Length} bytes)]");
                }
                await writer.WriteLineAsync();
            }
        }
    }

    // ReSharper disable once MemberHidesStaticFromOuterClass
    public static class ServerBlocks
    {
    	public static long Hits { get; private set; }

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
}
