/*
 * Downloads server files into a local cache path while tracking each transfer in a static
 * dictionary keyed by cache path and guarded by locking that dictionary. Both public entry points
 * register an item through AddDownload, log it with DownloadStatsManager and run the private
 * worker. The worker streams into a temporary sibling file and then moves it into place. They then
 * set the item's final state and unregister it, so the same cache path can be downloaded again.
 * Progress and cancellation pass through the shared DownloadItem while the copy runs.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galsatec.Managers
{
    internal class DownloadManager
    {
        /// <summary>
        /// Keys are cache paths, so at most one entry exists per local file. Every access in this
        /// class locks on this dictionary instance, and the getter returns that same object.
        /// </summary>
        public static Dictionary<string, DownloadItem> DownloadsInProgress { get; private set; } = new Dictionary<string, DownloadItem>();
        public static bool IsDownloading
        {
            get
            {
                bool downloading = false;
                lock (DownloadsInProgress)
                {
                    downloading = DownloadsInProgress.Count > 0;
                }
                return downloading;
            }
        }

        /// <summary>
        /// True only while an entry exists and is not finished. A path with no entry, such as one
        /// whose download has been removed, reports false.
        /// </summary>
        public static bool IsDownloadInProgress(string cachePath)
        {
            lock (DownloadsInProgress)
            {
                if (DownloadsInProgress.TryGetValue(cachePath, out DownloadItem? item))
                {
                    return !item.IsFinished;
                }
                return false;
            }
        }

        /// <summary>
        /// Always treats the file as offline. A second request for a cache path already in the
        /// dictionary gets DeviceBusy and does not touch the running item. Any failure becomes
        /// ResourceDataNotFound.
        /// </summary>
        public static NtStatus DownloadOfflineFile(GalsatecFile galsatecFile, GalsatecShare share)
        {
            DownloadItem? item = AddDownload(galsatecFile.Name, galsatecFile.ItemFullLocalPath, share, galsatecFile.ServerPath);
            if (item == null)
            {
                return NtStatus.DeviceBusy;
            }

            item.State = ProgressState.Waiting;
            DownloadStatsManager.AddDownload(galsatecFile, ProcessFilterManager.PidForGalsatec);

            bool offlineFileUpdated = DownloadFile(item, true, galsatecFile);
            NtStatus result;
            if (offlineFileUpdated)
            {
                item.State = ProgressState.Complete;
                result = DokanResult.Success;
            }
            else
            {
                item.State = ProgressState.Failed;
                result = NtStatus.ResourceDataNotFound;
            }

            // Removal happens on both outcomes. If it were skipped, AddDownload would return null
            // for this cache path forever.
            RemoveDownload(item);
            return result;
        }

        /// <summary>
        /// Unlike the overload above, the pid is passed straight through to the download
        /// statistics.
        /// </summary>
        public static NtStatus DownloadFile(string fileName, string cachePath, GalsatecShare serverShare, string serverPath, int? pid)
        {
            DownloadItem? item = AddDownload(fileName, cachePath, serverShare, serverPath);
            if (item == null)
            {
                return NtStatus.DeviceBusy;
            }

            item.State = ProgressState.Waiting;
            DownloadStatsManager.AddDownload(fileName, pid);

            // Offline status is looked up from the drive path here; the overload taking a
            // GalsatecFile always treats it as offline.
            bool isFileOffline = Managers.OfflineFiles.OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName);
            bool fileUpdated = DownloadFile(item, isFileOffline);
            NtStatus result;
            if (fileUpdated)
            {
                item.State = ProgressState.Complete;
                result = DokanResult.Success;
            }
            else
            {
                item.State = ProgressState.Failed;
                result = NtStatus.ResourceDataNotFound;
            }

            RemoveDownload(item);
            return result;
        }

        /// <summary>
        /// Success takes precedence over cancellation. A cancelled download that did not succeed
        /// ends as Aborted, and anything else ends as Failed.
        /// </summary>
        public static void DownloadComplete(DownloadItem downloadItem, bool success)
        {
            if (success)
            {
                downloadItem.State = ProgressState.Complete;
            }
            else if (downloadItem.IsCanceled)
            {
                downloadItem.State = ProgressState.Aborted;
            }
            else
            {
                downloadItem.State = ProgressState.Failed;
            }
        }

        /// <summary>
        /// The size and metadata come from galsatecFile when given; otherwise the file is looked up
        /// in FileSystemCache by name. Writing to a temporary path first means an interrupted
        /// transfer never occupies CachePath. Returns true only after the move and the metadata
        /// update both succeed. Any exception deletes the temporary file and returns false.
        /// </summary>
        private static bool DownloadFile(DownloadItem downloadItem, bool IsOfflineFile, GalsatecFile? galsatecFile = null)
        {
            string? tmpCachePath = null;
            FileItem fileItem;

            try
            {
                // Calculate size
                if (galsatecFile != null)
                {
                    fileItem = galsatecFile;
                }
                else
                {
                    fileItem = FileSystemCache.GetFile(downloadItem.FileName, null);
                    if (fileItem == null)
                    {
                        Logger.e($"{nameof(DownloadManager)}::{nameof(DownloadFile)} - Cannot find file in cache: {downloadItem.FileName}");
                        return false;
                    }
                }
                downloadItem.LengthInBytes = fileItem.ItemLength;
                // Example: a CachePath of C:\cache\a.docx downloads into C:\cache\a.docx_download_
                // in the same directory.
                tmpCachePath = downloadItem.CachePath + "_download_";

                // Check existing file
                if (File.Exists(downloadItem.CachePath))
                {
                    // Move it to the recovery bin first
                    TrashManager.DeleteButKeep(downloadItem.FileName, downloadItem.CachePath);
                }
                else if (IsOfflineFile)
                {
                    // The parent directory is created only when no file exists yet and the file is
                    // offline. CreateDirectory does nothing if the directory is already there.
                    string? dir = Path.GetDirectoryName(tmpCachePath);
                    Directory.CreateDirectory(dir);
                }

                // An empty link means real content is streamed from the server. Otherwise the
                // local file only holds the link text.
                if (string.IsNullOrEmpty(fileItem.ItemGoogleSuiteLink))
                {
                    // Standard file
                    bool isGoogleFile = GoogleDocsUtils.IsGoogleFilename(downloadItem.FileName);
                    Logger.net($"DOWNLOAD: Start [size:{downloadItem.LengthInBytes}b] {fileItem.ItemName} - {downloadItem.ServerPath}");

                    using Stream networkStream = GalsatecClient.GetReadStreamForFilePath(downloadItem.ServerShare, downloadItem.ServerPath, IsOfflineFile);
                    using FileStream destinationStream = new(tmpCachePath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                    downloadItem.State = ProgressState.Transferring;

                    // The callback records bytes read for progress display. It returns false once
                    // the item is cancelled, which is how a cancel request reaches the copy loop.
                    NetUtils.CopyStream(networkStream, destinationStream, downloadItem.LengthInBytes, isGoogleFile, TimeSpan.FromSeconds(0.5), (long bytesRead, long length) =>
                    {
                        downloadItem.CurrentProgressInBytes = bytesRead;
                        return !downloadItem.IsCanceled;
                    });
                }
                else
                {
                    // Google Suite link file
                    using FileStream destinationStream = new(tmpCachePath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                    using StreamWriter writer = new(destinationStream);
                    downloadItem.State = ProgressState.Transferring;
                    writer.WriteLine(fileItem.ItemGoogleSuiteLink);
                    // Progress is set to the full item length so the item reads as complete, even
                    // though the written link text has a different size.
                    downloadItem.CurrentProgressInBytes = fileItem.ItemLength;
                }

                // A cancel is turned into an exception so the catch block removes the temporary
                // file and DownloadComplete chooses Aborted.
                if (downloadItem.IsCanceled)
                {
                    throw new Exception($"{nameof(DownloadManager)}::Download Cancelled: {downloadItem.FileName}");
                }

                // Move tmp file and update file info
                File.Move(tmpCachePath, downloadItem.CachePath);
                // File.Move without overwrite throws if the destination exists, which is why an
                // existing copy is moved out of CachePath earlier. Afterwards the server's file
                // info is applied to the local copy.
                FileSystemUtils.UpdateFileInfo(downloadItem.CachePath, fileItem.ItemFileInfo());
                DownloadComplete(downloadItem, true);
                return true;
            }
            catch (Exception exception)
            {
                Logger.e($"{nameof(DownloadManager)}::Download '{downloadItem.FileName}' failed with exception: {exception.Message}");
                // tmpCachePath is still null if the failure happened before it was assigned, for
                // example when the cache lookup throws.
                TrashManager.DeletePermanently(downloadItem.FileName, tmpCachePath);
                DownloadComplete(downloadItem, false);
                return false;
            }
        }

        /// <summary>
        /// The check and the insert run under one lock, so two concurrent requests for the same
        /// cache path cannot both get an item. The loser gets null.
        /// </summary>
        private static DownloadItem? AddDownload(string fileName, string cachePath, GalsatecShare serverShare, string serverPath)
        {
            lock (DownloadsInProgress)
            {
                if (!DownloadsInProgress.ContainsKey(cachePath))
                {
                    DownloadItem item = new DownloadItem(fileName, cachePath, serverShare, serverPath);
                    DownloadsInProgress.Add(item.CachePath, item);
                    return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns false if the entry was already gone.
        /// </summary>
        private static bool RemoveDownload(DownloadItem downloadItem)
        {
            lock (DownloadsInProgress)
            {
                return DownloadsInProgress.Remove(downloadItem.CachePath);
            }
        }
    }
}
