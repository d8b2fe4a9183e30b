/*
 * Declares the listener that receives a DownloadStatsItem and a byte count.
 */
namespace Galsatec.Managers.Downloads
{
    public delegate void DownloadStatsUpdatedListener(DownloadStatsItem item, long bytes);
}
