/*
 * Declares the callback that receives a DownloadItem to report download progress.
 */
using Galsatec.Models;

namespace Galsatec.Managers.Downloads
{
    public delegate void DownloadProgressHandler(DownloadItem downloadItem);
}
