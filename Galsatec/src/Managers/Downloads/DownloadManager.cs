/*
 * Downloads server files into the local cache and tracks each transfer in a static dictionary
 * keyed by cache path, locking on that dictionary for every read and write. The two public
 * DownloadFile entry points follow the same steps: register an item with AddDownload, record
 * stats, run the private transfer, set the final state, then call RemoveDownload. Because
 * AddDownload refuses a cache path that is already registered, a second request for the same path
 * gets DeviceBusy instead of a second transfer. The private transfer writes to a sibling
 * "_download_" file and moves it onto the cache path only after the copy has finished and was not
 * cancelled.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Trash;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Process;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;
using FileAccess = System.IO.FileAccess;

namespace Galsatec.Managers.Downloads;

internal class DownloadManager
{
    /// <summary>
    /// Keyed by the item's CachePath. The dictionary itself is the lock object, so every caller
    /// must lock it before touching its contents.
    /// </summary>
    public static Dictionary<string, DownloadItem> DownloadsInProgress { get; private set; } = [];
    
    /// <summary>
    /// True while any item is registered, even one that has finished but has not yet been removed
    /// by RemoveDownload.
    /// </summary>
    public static bool IsDownloading
    {
        get
        {
            lock (DownloadsInProgress)
            {
                return DownloadsInProgress.Count > 0;
            }
        }
    }

    public static bool IsDownloadInProgress (string cachePath)
    {
        lock (DownloadsInProgress)
        {
            // An item that is still registered but already finished counts as not in progress.
            return DownloadsInProgress.TryGetValue(cachePath, out DownloadItem? item) && !item.IsFinished;
        }
    }

    /// <summary>
    /// Offline variant: it always passes true for the offline flag and hands the GalsatecFile
    /// through, so the private transfer uses these details and skips the cache lookup.
    /// </summary>
    public static async Task<NtStatus> DownloadOfflineFile(GalsatecFile galsatecFile, GalsatecShare share)
    {
        // Both the name and the server path are needed to build the item. In that case it returns
        // Cancelled without registering anything or recording stats.
        if (galsatecFile.Name == null || galsatecFile.ServerPath == null)
        {
            Logger.w("DownloadManager: Skipping download " + galsatecFile.NamePath + " - invalid details");
                
            // Complete
            return NtStatus.Cancelled;
        }
                
        // Add Download
        var downloadItem = AddDownload(galsatecFile.Name, galsatecFile.ItemFullLocalPath, share, galsatecFile.ServerPath);
        // A null result means a download for this cache path is already registered.
        if (downloadItem == null)
        {
            return NtStatus.DeviceBusy;
        }
        downloadItem.State = ProgressState.Waiting;
        
        // Stats            
        DownloadStatsManager.AddDownload(galsatecFile, ProcessFilterManager.PidForGalsatec);
                
        // Start Transfer
        var result = NtStatus.Success;
        // The private overload catches its own exceptions and reports failure as false.
        // RemoveDownload then runs after either outcome, so the cache path can be requested again.
        if (await DownloadFile(downloadItem, true, galsatecFile))
        {
            downloadItem.State = ProgressState.Complete;
        }
        else
        {
            downloadItem.State = ProgressState.Failed;
            result = NtStatus.ResourceDataNotFound;
        }
                
        // Remove Download
        RemoveDownload(downloadItem);
        return result;
    }

    /// <summary>
    /// Drive-request variant. The pid is only passed to the stats, and the file is looked up in
    /// FileSystemCache by fileName.
    /// </summary>
    public static async Task<NtStatus> DownloadFile(string fileName, string cachePath, GalsatecShare serverShare, string serverPath, int? pid)
    {
        // Add Download
        var downloadItem = AddDownload(fileName, cachePath, serverShare, serverPath);
        if (downloadItem == null)
        {
            return NtStatus.DeviceBusy;
        }
        downloadItem.State = ProgressState.Waiting;
        
        // Stats            
        DownloadStatsManager.AddDownload(fileName, pid);
        
        // Start Transfer
        var result = NtStatus.Success;
        // Whether the file is an offline file is decided from its drive path, not taken from the
        // caller.
        var isOfflineFile = OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName);
        if (await DownloadFile(downloadItem, isOfflineFile))
        {
            downloadItem.State = ProgressState.Complete;
        }
        else
        {
            downloadItem.State = ProgressState.Failed;
            result = NtStatus.ResourceDataNotFound;
        }
        
        // Remove Download
        RemoveDownload(downloadItem);
        return result;
    }
        
    /// <summary>
    /// Turns the outcome into a final state. A failure with IsCanceled set becomes Aborted, and any
    /// other failure becomes Failed.
    /// </summary>
    public static void DownloadComplete(DownloadItem downloadItem, bool success)
    {
        if (success)
        {
            downloadItem.State = ProgressState.Complete;
        }
        else
        {
            if (downloadItem.IsCanceled)
            {
                downloadItem.State = ProgressState.Aborted;
            }
            else
            {
                downloadItem.State = ProgressState.Failed;
            }
        }
    }
        
    /// <summary>
    /// Returns true only when the temp file was moved onto the cache path. A missing cache entry
    /// returns false without calling DownloadComplete, so the caller sets Failed. Every exception
    /// goes to the catch block.
    /// </summary>
    private static async Task<bool> DownloadFile(DownloadItem downloadItem, bool IsOfflineFile, GalsatecFile? galsatecFile = null)
    {
        string? downloadPath = null;
        try
        {
            // Lookup file in cache
            var fileItem = galsatecFile ?? FileSystemCache.GetFile(downloadItem.FileName);
            if (fileItem == null)
            {
                Logger.e("DownloadManager::DownloadFile - Cannot find file in cache: " + downloadItem.FileName);
                return false;
            }
            // This length is passed to CopyStream, and it is the total that progress is reported
            // against.
            downloadItem.LengthInBytes = fileItem.ItemLength;

            // Lock File for Download
            downloadPath = downloadItem.CachePath + "_download_";
            // The temp path is the cache path plus a suffix, for example "docs/a.txt" becomes
            // "docs/a.txt_download_". Only when no cached file exists and the file is offline does
            // it create the parent folder.
            if (File.Exists(downloadItem.CachePath))
            {
                // Local file
                TrashManager.DeleteButKeep(downloadItem.FileName, downloadItem.CachePath);
            }
            else if (IsOfflineFile)
            {
                // Make space for a down-loaded file
                string? dir = System.IO.Path.GetDirectoryName(downloadPath);
                if (dir != null) Directory.CreateDirectory(dir);
            }
            
            // Stream the file
            if (string.IsNullOrEmpty(fileItem.ItemGoogleSuiteLink))
            {
                bool isGoogleDoc = GoogleDocsUtils.IsGoogleFilename(downloadItem.FileName);
                
                Logger.net($"DOWNLOAD: Start [size:{downloadItem.LengthInBytes}b] {fileItem.ItemName} - {downloadItem.ServerPath}");
                // A null stream is turned into an exception, so it takes the same cleanup path as
                // a network failure.
                using (Stream clientStream = await GalsatecClient.GetReadStreamForFilePath(downloadItem.ServerShare, downloadItem.ServerPath, IsOfflineFile) ?? throw new Exception("Null clientStream"))
                using (FileStream saveStream = new(downloadPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Copy
                    downloadItem.State = ProgressState.Transferring;
                    // The callback records progress and returns the negated cancel flag, which is
                    // how a cancellation request reaches the copy loop.
                    NetUtils.CopyStream (clientStream, saveStream, downloadItem.LengthInBytes, isGoogleDoc,
                                         TimeSpan.FromSeconds (0.5), (long bytesRead, long length) =>
                                         {
                                             downloadItem.CurrentProgressInBytes = bytesRead;
                                             return !downloadItem.IsCanceled;
                                         });
                }
            }
            else // This is a google doc
            {
                using FileStream saveStream = new(downloadPath, FileMode.Create, FileAccess.Write,
                                                  FileShare.Read | FileShare.Write | FileShare.Delete);
                using StreamWriter sw = new(saveStream);
                    
                // Write
                downloadItem.State = ProgressState.Transferring;
                // For a Google Suite item the cached file is just the link text on one line.
                // Progress is set to ItemLength so it reads as complete.
                sw.WriteLine(fileItem.ItemGoogleSuiteLink);
                downloadItem.CurrentProgressInBytes = fileItem.ItemLength;
            }

            // Cancellation is checked again after the streams have closed. Throwing sends it
            // through the catch block, which deletes the temp file and sets Aborted.
            if (downloadItem.IsCanceled)
            {
                throw new OperationCanceledException("Cancelled");
            }

            // Complete
            File.Move(downloadPath, downloadItem.CachePath);
            // File.Move throws if a file still sits at the cache path. That exception also ends in
            // the catch block and gives a Failed state.
            FileSystemUtils.UpdateFileInfo(downloadItem.CachePath, fileItem.ItemFileInfo());
            DownloadComplete(downloadItem, true);
            return true;
        }
        catch (Exception e)
        {
            // Cleanup
            Logger.e("DownloadManager::Download '" + downloadItem.FileName + "' failed with exception: " + e.Message);
            // downloadPath is null only if the exception came before it was assigned, so there is
            // no temp file to remove.
            if (downloadPath != null)
            {
                // Local file
                TrashManager.DeletePermanently(downloadItem.FileName, downloadPath);
            }

            // Complete
            DownloadComplete(downloadItem, false);
            return false;
        }
    }

    /// <summary>
    /// The existence check and the Add happen under one lock, so two concurrent callers cannot both
    /// register the same cache path.
    /// </summary>
    private static DownloadItem? AddDownload(string fileName, string cachePath, GalsatecShare serverShare, string serverPath)
    {
        lock (DownloadsInProgress)
        {
            if (DownloadsInProgress.ContainsKey(cachePath))
            {
                return null;
            }
        
            DownloadItem item = new(fileName, cachePath, serverShare, serverPath);
            DownloadsInProgress.Add(item.CachePath, item);
            return item;
        }
    }
        
    /// <summary>
    /// Returns false if no item was registered under this cache path.
    /// </summary>
    private static bool RemoveDownload(DownloadItem downloadItem)
    {
        lock (DownloadsInProgress)
        {
            return DownloadsInProgress.Remove(downloadItem.CachePath);
        }
    }
}
