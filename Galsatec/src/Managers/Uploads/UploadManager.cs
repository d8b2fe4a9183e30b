using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Office;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.Managers.Uploads;

/// <summary>
/// Sends the uploads table to the server. The latest entry of each file is uploaded, by up to
/// Configuration.NumberOfUploadWorkers transfers at once; once it is sent, that entry and the
/// older ones of the file are removed, so a file written again during its upload is sent again.
/// A failed upload is put back by RetryDelay; a stalled one (the file was written, moved or
/// deleted meanwhile, or uploads stopped) is cancelled and left in the table.
/// </summary>
internal class UploadManager
{
    private static readonly TimeSpan CheckPeriod = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    public static event OnUploadItemProgress? ItemProgressHandler;
    public static event OnUploadBatchProgress? BatchProgressHandler;

    private static readonly object LockObject = new();
    private static readonly Dictionary<string, DBUploadItem> UploadsInProgress = new();
    private static readonly SemaphoreSlim KickSignal = new(0);
    private static bool Started;

    public static int UploadCount => GalsatecDatabase.Uploads.Count();

    public static bool IsUploading
    {
        get
        {
            lock (LockObject)
            {
                return UploadsInProgress.Count > 0;
            }
        }
    }

    /// <summary>
    /// Starts the upload loop on first use, and has it look at the table now.
    /// </summary>
    public static void Kick()
    {
        lock (LockObject)
        {
            if (!Started)
            {
                Started = true;
                ThreadUtils.RunActionInBackground(RunLoop);
            }
        }
        if (KickSignal.CurrentCount == 0)
        {
            KickSignal.Release();
        }
    }

    /// <summary>
    /// The number of workers is read on every pass, so a change applies from the next one.
    /// </summary>
    public static void Reconfigure()
    {
        Logger.i($"Uploads[Config] Workers={Configuration.NumberOfUploadWorkers}");
        Kick();
    }

    /// <summary>
    /// Cancels the transfer of this file, if one is running. Returns whether one was.
    /// </summary>
    public static bool StallUploadsForFilename(string fileName)
    {
        lock (LockObject)
        {
            if (UploadsInProgress.TryGetValue(fileName, out var item))
            {
                Logger.i($"Uploads[Stall] '{item.DisplayName}'");
                item.IsCanceled = true;
                return true;
            }
            return false;
        }
    }

    public static void StallUploadsInProgress()
    {
        lock (LockObject)
        {
            foreach (var item in UploadsInProgress.Values)
            {
                item.IsCanceled = true;
            }
        }
    }

    public static void DeleteAllUploads()
    {
        Logger.w("Uploads[Delete] Removing all uploads");
        StallUploadsInProgress();
        GalsatecDatabase.Uploads.Clear();
        BatchProgressHandler?.Invoke(new List<DBUploadItem>(), new List<DBUploadItem>(), 0);
    }

    private static async Task RunLoop()
    {
        Logger.i("Uploads[Start] Watching for uploads");
        while (true)
        {
            await KickSignal.WaitAsync(CheckPeriod);
            try
            {
                StartUploads();
            }
            catch (Exception e)
            {
                Logger.e($"Uploads[Loop] Failed. Reason: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Files still being written, entries put back after a failure, and everything while signed
    /// out wait for a later pass.
    /// </summary>
    private static void StartUploads()
    {
        var batch = GalsatecDatabase.Uploads.GetUploads();
        var totalUploads = GalsatecDatabase.Uploads.Count();

        if (!FileSystemManager.IsOffline)
        {
            foreach (var item in batch)
            {
                lock (LockObject)
                {
                    if (UploadsInProgress.Count >= Configuration.NumberOfUploadWorkers)
                    {
                        break;
                    }
                    if (UploadsInProgress.ContainsKey(item.FileName) || item.Timestamp > DateTime.UtcNow || OpenFileManager.WasDataWrittenRecently(item.FileName))
                    {
                        continue;
                    }
                    UploadsInProgress[item.FileName] = item;
                }
                ThreadUtils.RunActionInBackground(() => Upload(item));
            }
        }

        List<DBUploadItem> inProgress;
        lock (LockObject)
        {
            inProgress = new List<DBUploadItem>(UploadsInProgress.Values);
        }
        BatchProgressHandler?.Invoke(inProgress, batch, totalUploads);
    }

    private static async Task Upload(DBUploadItem item)
    {
        try
        {
            var share = FileSystemManager.ShareForId(item.ServerShareId);
            if (share == null || !File.Exists(item.CachePath))
            {
                // Nothing can be sent: the share has gone, or the file was removed after it was
                // queued.
                Logger.w($"Uploads[Drop] '{item.DisplayName}' (share:{share != null}, file:{File.Exists(item.CachePath)})");
                GalsatecDatabase.Uploads.DeleteUploadsBeforeDateTime(item.FileName, item.Timestamp);
                return;
            }

            item.LengthInBytes = new FileInfo(item.CachePath).Length;
            item.ModifiedFileTime = File.GetLastWriteTimeUtc(item.CachePath);
            item.State = ProgressState.Transferring;
            ItemProgressHandler?.Invoke(item);
            Logger.net($"UPLOAD: Start [size:{item.LengthInBytes}b] {item.DisplayName} - {item.ServerPath}");

            GalsatecFile? uploadedFile = null;
            await GalsatecClient.UploadFile(share, item.ServerPath, true, item.CachePath, item.ModifiedFileTime,
                (bytesUploaded, bytesTotal) =>
                {
                    item.CurrentProgressInBytes = bytesUploaded;
                    ItemProgressHandler?.Invoke(item);
                    return !item.IsCanceled;
                },
                file => { uploadedFile = file; },
                error => { Logger.e($"Uploads[Fail] '{item.DisplayName}'. Reason: {error}"); });

            if (uploadedFile != null)
            {
                item.UploadedFile = uploadedFile;
                // The listing learns of the file before its upload rows go, so its server path is
                // always found through one or the other.
                FileSystemCache.UploadedItem(item);
                GalsatecDatabase.Uploads.DeleteUploadsBeforeDateTime(item.FileName, item.Timestamp);
                OfficeLocalDocumentManager.UploadedFile(item.FileName);
                item.State = ProgressState.Complete;
                Logger.net($"UPLOAD: Complete {item.DisplayName}");
            }
            else if (item.IsCanceled)
            {
                item.State = ProgressState.Aborted;
            }
            else
            {
                item.State = ProgressState.Failed;
                // The file's entries move to RetryDelay from now, keeping their order.
                GalsatecDatabase.Uploads.UpdateLatestDateForUploadItem(item.FileName, DateTime.UtcNow.Subtract(item.Timestamp) + RetryDelay);
            }
            ItemProgressHandler?.Invoke(item);
        }
        catch (Exception e)
        {
            Logger.e($"Uploads[Fail] '{item.DisplayName}'. Reason: {e.Message}");
        }
        finally
        {
            lock (LockObject)
            {
                UploadsInProgress.Remove(item.FileName);
            }
            Kick();
        }
    }
}
