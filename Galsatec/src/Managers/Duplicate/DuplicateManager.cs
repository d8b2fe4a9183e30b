/*
 * Runs "duplicate" requests one at a time through a static queue, for both a plain duplicate and a
 * duplicate into a location the user picks. Enqueue appends the item, and if no run is active it
 * starts ProcessNextItemInQueue. Every path for an item ends in ProcessCompletedItem, which
 * reports the state and dequeues the next item, so the chain keeps going until the queue is empty
 * and the processing flag is cleared. User prompts (save dialog, Office-or-Google choice,
 * overwrite confirmation) run on the UI thread, and their answers come back to the background
 * through callbacks. That is why control passes through nested delegates and FireAsync rather than
 * straight-line awaits. A destination on the mounted drive is copied on the server with
 * GalsatecClient.CopyFile. Any other destination is written locally, either from the cached file
 * or as an Office conversion streamed from the server.
 */
using System.Windows;
using DokanNet;
using Galsatec.FileSystem;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using Ookii.Dialogs.Wpf;
using FileAccess = System.IO.FileAccess;

namespace Galsatec.Managers.Duplicate;

internal class DuplicateManager
{
    /// <summary>
    /// Raised on the UI thread when an item starts and again when it reaches its final state.
    /// </summary>
    internal delegate void OnItemProgressHandler(DuplicateProgressItem item);

    public static event OnItemProgressHandler? ItemProgressHandler;

    /// <summary>
    /// Guards both _queue and _processingQueue. Monitor locks are reentrant, so Dequeue can take it
    /// while ProcessNextItemInQueue already holds it.
    /// </summary>
    private static readonly object lockObject = new();
    private static readonly Queue<DuplicateProgressItem> _queue = new();
    /// <summary>
    /// Set by the first Enqueue of a run and cleared only when a dequeue finds the queue empty.
    /// </summary>
    private static bool _processingQueue = false;

    /// <summary>
    /// Only reading the reference is locked. Enqueue and Dequeue both hold lockObject themselves
    /// while they change the queue.
    /// </summary>
    private static Queue<DuplicateProgressItem> ItemQueue
    {
        get
        {
            lock (lockObject)
            {
                return _queue;
            }
        }
    }
    /// <summary>
    /// Locked accessor for the flag. Enqueue and ProcessNextItemInQueue change the field directly
    /// inside their own lock instead.
    /// </summary>
    private static bool ProcessingQueue
    {
        get
        {
            lock (lockObject)
            {
                return _processingQueue;
            }
        }
        set
        {
            lock (lockObject)
            {
                _processingQueue = value;
            }
        }
    }
    
    /// <summary>
    /// If this call starts the run, it awaits the handling of the first item. Otherwise it returns
    /// as soon as the item is queued.
    /// </summary>
    public static async Task Duplicate(string sourcePath)
    {
        await Enqueue(sourcePath, DuplicateEntryType.Duplicate);
    }

    public static async Task DuplicateIn(string sourcePath)
    {
        await Enqueue(sourcePath, DuplicateEntryType.DuplicateIn);
    }

    private static async Task Enqueue(string sourcePath, DuplicateEntryType type)
    {
        DuplicateProgressItem item = new(sourcePath, type);

        // Add
        bool startProcessing;
        lock (lockObject)
        {
            ItemQueue.Enqueue(item);
            // The item is added and the flag is checked in one lock, so only one caller starts
            // processing. For example, A enqueues while the flag is false and drives the queue,
            // while B enqueues while it is true and just returns.
            startProcessing = !_processingQueue;
            _processingQueue = true;
        }

        // Upload
        if (startProcessing)
        {
            await ProcessNextItemInQueue();
        }
    }

    /// <summary>
    /// Returns null on an empty queue. The catch also returns null, which ProcessNextItemInQueue
    /// treats as the end of the run.
    /// </summary>
    private static DuplicateProgressItem? Dequeue()
    {
        lock (lockObject)
        {
            try
            {
                if (ItemQueue.Count > 0)
                {
                    DuplicateProgressItem upload = ItemQueue.Dequeue();
                    return upload;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.w("Completed processing items to be 'duplicated'. Error=" + ex.Message);
                return null;
            }
        }
    }

    private static async Task ProcessNextItemInQueue()
    {
        // Get
        DuplicateProgressItem? item;
        lock (lockObject)
        {
            // The flag is cleared in the same lock as the empty check. An Enqueue that comes after
            // this therefore sees false and starts a new run, rather than leaving its item
            // stranded.
            item = Dequeue();
            if (item == null)
            {
                _processingQueue = false;
                return;
            }
        }

        // Notify Start
        ThreadUtils.RunActionOnUIThread(() =>
        {
            // The start notification carries the item in whatever state it had when created.
            ItemProgressHandler?.Invoke(item);
        });

        // Process
        switch (item.Type)
        {
            // Each handler must end in ProcessCompletedItem, because that call is the only thing
            // that advances the queue.
            case DuplicateEntryType.Duplicate:
                {
                    await DuplicateItem(item);
                    break;
                }
            case DuplicateEntryType.DuplicateIn:
                {
                    await DuplicateItemIn(item);
                    break;
                }
            default:
                // An unknown type is marked Failed so the next item still runs.
                Logger.e("DuplicateManager::processEntry: Unknown type: '" + item.Type.ToString() + "'");
                await ProcessCompletedItem(item, ProgressState.Failed);
                break;
        }
    }

    /// <summary>
    /// Uses the item's own path as the destination, so the server copy goes into the same directory
    /// under the same name.
    /// </summary>
    private static async Task DuplicateItem(DuplicateProgressItem item)
    {
        Logger.d1("DuplicateManager::Duplicate(" + item.FilePath + ")");
        
        GalsatecFile? galsatecFile = ParsePath(item.FilePath, out var sourceShare);
        // ParsePath has already shown the error notification, so only the state is set here.
        if (galsatecFile == null || sourceShare == null)
        {
            // Complete
            await ProcessCompletedItem(item, ProgressState.Failed);
            return;
        }
        
        await DuplicateFileOnServer(item, sourceShare, galsatecFile, item.FilePath);
    }

    /// <summary>
    /// Also called again from CheckWhetherToOverwrite when the user picks "choose again". The item
    /// is still the current one, so the queue does not advance in between.
    /// </summary>
    private static async Task DuplicateItemIn(DuplicateProgressItem item)
    {
        GalsatecFile? galsatecFile = ParsePath(item.FilePath, out var sourceShare);
        if (galsatecFile == null || sourceShare == null)
        {
            // Complete
            await ProcessCompletedItem (item, ProgressState.Failed);
            return;
        }

        // The dialog callback is synchronous, so FireAsync is needed to run the async work inside
        // it.
        ChooseDestination (item.FilePath, (destination) =>
        {
            ThreadUtils.FireAsync(async () =>
            {
                // Null means the dialog was dismissed, which counts as Aborted rather than Failed.
                if (destination == null)
                {
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Aborted);
                    return;
                }
                
                // Copy?
                if (!destination.StartsWith(Configuration.DriveLetter))
                {
                    await DuplicateFileToNonGalsatecLocation(item, sourceShare, galsatecFile, destination);
                }
                else
                {
                    await DuplicateFileOnServer(item, sourceShare, galsatecFile, destination);
                }
            }, "Duplicate.ChooseDestination");
        });
    }

    private static async Task DuplicateFileOnServer(DuplicateProgressItem item,
                                                    GalsatecShare sourceShare, GalsatecFile sourceGalsatecFile, string destination)
    {
        // Destination
        string destPath = destination.Substring(Configuration.DriveLetter.Length - 1);
        string destName = Path.GetFileName(destPath);
        // Resolves the destination share and its server directory from the cache. If it cannot,
        // the item fails without contacting the server.
        if (!FileSystemCache.GetServerDirectory(destPath, out GalsatecShare? destinationShare, out string serverDirectory)
            || destinationShare == null)
        {
            Logger.e("DuplicateManager:: Cannot determine destination for: " + item.FilePath);
            await ProcessCompletedItem(item, ProgressState.Failed);
            return;
        }
        
        // Google Name Fixes
        if (!string.IsNullOrEmpty (sourceGalsatecFile.ItemGoogleSuiteLink))
        {
            // Remove Extension
            string? extn = Path.GetExtension(destName);
            // A Google Suite item loses its extension on the server, for example "Report.ext"
            // becomes "Report". GetExtension returns an empty string when there is none, and
            // slicing off zero characters leaves the name as it was.
            if (extn != null)
            {
                destName = destName[..^extn.Length];
            }
        }
        
        // Server path
        string serverDestPath = serverDirectory + SystemSettings.FileSystem.RemotePathSeparatorString + destName;

        // Duplicate
        Logger.d1($"DuplicateManager: Duplicating: {sourceGalsatecFile.ItemName} to {serverDestPath}");
        // Completion is reported only from the callbacks. Success invalidates the cached parent
        // directory, notifies the shell about the destination, and marks Complete; the error
        // callback marks Failed.
        await GalsatecClient.CopyFile(sourceShare, sourceGalsatecFile.ItemServerPath, destinationShare, serverDestPath, false, file =>
        {
            // Complete
            ThreadUtils.FireAsync(async () =>
            {
                await FileSystemCache.InvalidateParentDirectory(destPath);
                NativeMethods.SendChangedNotificationForFile(destination, false);
                await ProcessCompletedItem(item, ProgressState.Complete);
            }, "Duplicate.CopyFile");
        }, error =>
        {
            Logger.e($"DuplicateManager:: Copy FAILED: {destName}, error={error?.ToString()}");
            ThreadUtils.FireAsync(() => ProcessCompletedItem(item, ProgressState.Failed), "Duplicate.CopyFileFailed");
        });
    }

    private static async Task DuplicateFileToNonGalsatecLocation(DuplicateProgressItem item,
                                                              GalsatecShare sourceShare, GalsatecFile galsatecFile, string destination)
    {
        // Uses the same prefix strip as DuplicateFileOnServer, giving the drive-relative source
        // path.
        string sourcePath = item.FilePath.Substring(Configuration.DriveLetter.Length - 1);
        
        // The local copy reads through the cache, so without a cache path the item cannot be
        // copied.
        string? cachePath = FileSystemCache.GetCachePathForFilename(sourcePath, null);
        
        if (cachePath == null)
        {
            Logger.w("DuplicateManager::ParsePath: Cannot get cachePath for filename: " + sourcePath);
            
            // Complete
            await ProcessCompletedItem (item, ProgressState.Failed);
            return;
        }

        // Yes downloads an Office conversion, No copies the file as it is, and Cancel or any other
        // reply aborts the item.
        CheckWhetherToConvertToOffice(galsatecFile, (MessageBoxResult result) =>
        {
            switch (result)
            {
                case MessageBoxResult.Yes:
                    {
                        // Save As Office (must be done first)
                        DownloadOfficeVersionToNonGalsatecLocation(item, sourceShare, galsatecFile, destination);
                        break;
                    }
                case MessageBoxResult.No:
                    {
                        // Save As Google (note: Google-file may also != GoogleSuiteLink so not appropriate)
                        CopyFileToNonGalsatecLocation(item, sourcePath, cachePath, destination);
                        break;
                    }
                case MessageBoxResult.Cancel:
                default:
                    {
                        // Complete
                        ThreadUtils.FireAsync(() => ProcessCompletedItem(item, ProgressState.Aborted),
                            "Duplicate.ConvertToOfficeAborted");
                        break;
                    }
            }
        });
    }

    internal delegate void SaveAsGoogleOrOfficeCallback (MessageBoxResult result);

    /// <summary>
    /// Files with no GoogleSuiteLink skip the question and go straight to the plain copy (No).
    /// Otherwise the reply is collected on the UI thread and delivered on a background thread.
    /// </summary>
    private static void CheckWhetherToConvertToOffice(GalsatecFile galsatecFile, SaveAsGoogleOrOfficeCallback callback)
    {
        // This is an office file
        if (galsatecFile.GoogleSuiteLink == null)
        {
            // Save As Google
            callback?.Invoke(MessageBoxResult.No);
            return;
        }

        ThreadUtils.RunActionOnUIThread(() =>
        {
            // Question
            var result = UIUtils.AlertYNC(null,
                                          LocaliseManager.LocaliseUsingKeyValue(Strings.SAVE_AS_OFFICE_OR_GOOGLE,
                                                                                "file", galsatecFile.Name ?? "Unknown"),
                                          MessageBoxImage.Question,
                                          Strings.SAVE_AS_OFFICE, Strings.SAVE_AS_GOOGLE, Strings.CANCEL,
                                          SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber
                                         );
            
            // Callback
            ThreadUtils.RunActionInBackground(() =>
            {
                // Reply
                callback?.Invoke(result);
            });
        });
    }

    internal delegate void OverwriteFileCallback (string filename);
    
    /// <summary>
    /// The destination path is renamed to the matching office extension before the overwrite check.
    /// A name with no office mapping completes the item as Failed.
    /// </summary>
    private static void DownloadOfficeVersionToNonGalsatecLocation(DuplicateProgressItem item, GalsatecShare serverShare, GalsatecFile folderFile, string googlePath)
    {
        // Get Office Path
        string? saveFileName = GoogleDocsUtils.GetOfficeFilenameForGoogleFilename(googlePath);
        // Null means the name has no Office equivalent. The item fails before any overwrite
        // prompt.
        if (saveFileName == null)
        {
            Logger.e("DuplicateManager:: Unable to convert filename to its office equivalent: " + googlePath);
            ThreadUtils.FireAsync(() => ProcessCompletedItem(item, ProgressState.Failed), "Duplicate.ConvertToOfficeFailed");
            return;
        }
        
        // Confirm Overwrite
        CheckWhetherToOverwrite(item, saveFileName, (string? saveFileName) =>
        {
            // The parameter shadows saveFileName. Null means the user cancelled at the overwrite
            // prompt.
            ThreadUtils.FireAsync(async () =>
            {
                if (saveFileName == null)
                {
                    // Skip
                    Logger.i("DuplicateManager:: User has cancelled the operation");
                    await ProcessCompletedItem (item, ProgressState.Aborted);
                    return;
                }
                
                // A missing server path ends the item as Aborted, not Failed.
                if (folderFile.ServerPath == null)
                {
                    Logger.i("DuplicateManager:: Skipping (null ServerPath)");
                    
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Aborted);
                    return;
                }
                
                // Download File
                try
                {
                    Logger.i("DuplicateManager:: Converting '" + Path.GetFileName(googlePath) + "' to " + Path.GetFileName(saveFileName));
                    // The stream is requested with offlineFile false. CopyStream gets a length of
                    // 0 and a progress callback that always returns true, so this copy has no
                    // cancellation hook.
                    using (Stream clientStream = await GalsatecClient.GetReadStreamForFilePath(serverShare, folderFile.ServerPath, offlineFile: false) ?? throw new Exception("Null clientStream"))
                    using (FileStream saveStream = new(saveFileName, FileMode.Create, FileAccess.Write))
                    {
                        NetUtils.CopyStream(clientStream, saveStream, 0, isGoogleDoc: true,
                                            TimeSpan.FromSeconds(0.5), (_, _) => true);
                    }
                
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Complete);
                }
                catch (Exception e)
                {
                    Logger.e("DuplicateManager:: Failed to download file to: '" + saveFileName + "'. Error=" + e.Message);
                    
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Failed);
                }
            }, "Duplicate.ConvertToOffice");
        });
    }
    
    /// <summary>
    /// Copies the cached content to a local path, reading it through the drive's own FileStream,
    /// which is built from the drive-relative path and the cache path.
    /// </summary>
    private static void CopyFileToNonGalsatecLocation(DuplicateProgressItem item, string sourcePath, string cachePath, string destination)
    {
        // Confirm Overwrite
        CheckWhetherToOverwrite(item, destination, (string? saveFileName) =>
        {
            ThreadUtils.FireAsync(async () =>
            {
                if (saveFileName == null)
                {
                    // Skip
                    Logger.i("DuplicateManager:: User has cancelled the operation");
                    await ProcessCompletedItem (item, ProgressState.Aborted);
                    return;
                }
                
                // Copy locally
                Logger.i("DuplicateManager:: Copying '" + item.DisplayName + "' to '" + saveFileName + "'");
                try
                {
                    byte[] buffer = new byte[4096];
                    using (Galsatec.FileSystem.GalsatecWidget.FileStream readStream = new(sourcePath, cachePath, FileMode.Open, FileAccess.Read, null))
                    using (FileStream writeStream = new(saveFileName, FileMode.Create, FileAccess.Write))
                    {                        
                        int bytes;
                        // Copies in 4096-byte chunks until Read returns 0 at end of stream.
                        while ((bytes = readStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            writeStream.Write(buffer, 0, bytes);
                        }
                    }
                    
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Complete);
                }
                catch (Exception e)
                {
                    Logger.e("DuplicateManager:: Failed to copy file to: '" + saveFileName + "'. Error=" + e.Message);
                    
                    // Complete
                    await ProcessCompletedItem (item, ProgressState.Failed);
                }
            }, "Duplicate.CopyCallback");
        });
    }

    /// <summary>
    /// Each failure shows a localised error and returns null. Success returns the file and sets the
    /// share. ParseCommandLinePath rewrites path, and the later messages use the rewritten value.
    /// </summary>
    private static GalsatecFile? ParsePath(string path, out GalsatecShare? sourceShare)
    {
        // Validate
        if (path == null)
        {
            Logger.w("DuplicateManager::ParsePath: Cannot parse null path: " + path);
            NotificationManager.ShowError(LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID,
                                                                                "file", Strings.UNKNOWN));
            sourceShare = null;
            return null;
        }

        // Parse File
        GalsatecFile? file = GalsatecUtils.ParseCommandLinePath(path, out path) as GalsatecFile;
        // Only valid regular files can be duplicated; directories and shortcut links are refused.
        if (file == null || !file.IsValid || file.IsDirectory || file.IsShortcutLink)
        {
            Logger.w("DuplicateManager::ParsePath: Cannot duplicate item for: " + path);
            NotificationManager.ShowError(
                LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID,
                                                      "file", Path.GetFileName(path)));
            sourceShare = null;
            return null;
        }
                
        // Source
        sourceShare = FileSystemManager.ShareForId(file.ItemShareId);
        // The share is found from the file's ItemShareId. This failure returns with sourceShare
        // still null.
        if (sourceShare == null)
        {
            Logger.w("DuplicateManager::ParsePath: Cannot find share for: " + path);
            NotificationManager.ShowError(
                LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID,
                                                      "file", Path.GetFileName(path)));
            return null;
        }

        return file;
    }

    internal delegate void ChooseLocationCallback(string? destination);
    
    /// <summary>
    /// The save dialog opens in the source folder with the source name filled in. Its own overwrite
    /// prompt is off, because local destinations go through CheckWhetherToOverwrite afterwards.
    /// </summary>
    private static void ChooseDestination(string sourcePath, ChooseLocationCallback callback)
    {
        ThreadUtils.RunActionOnUIThread(() =>
        {
            string? directory = Path.GetDirectoryName(sourcePath);
            string? extension = Path.GetExtension(sourcePath);
            string filename = Path.GetFileNameWithoutExtension(sourcePath);
            // ext holds the whole file name, extension included, and is used as the dialog's
            // initial FileName.
            string ext = Path.GetFileName(sourcePath);
                
            // Ask user for destination
            VistaSaveFileDialog saveDialog = new()
            {
                Title = LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM, "file", filename),
                FileName = ext,
                AddExtension = true,
                DefaultExt = extension,
                InitialDirectory = directory,
                Filter = SystemSettings.Duplicate.FilterString,
                OverwritePrompt = false,
                RestoreDirectory = true,
            };
            // Only a true result counts as chosen. The source extension is appended if the chosen
            // name lacks it, for example ".txt" with "copy" gives "copy.txt". An empty extension
            // is never appended, because EndsWith("") is true.
            bool? result = saveDialog.ShowDialog();
            
            // Reply
            ThreadUtils.RunActionInBackground(() =>
            {
                // Callback
                if (result == true)
                {
                    // Source
                    string fileName = saveDialog.FileName;
                    
                    // Add Extension
                    if (extension != null && !fileName.EndsWith(extension))
                    {
                        // Doesn't appear to work automatically as it should, so force now
                        fileName += extension;
                    }
                    
                    // Callback
                    callback?.Invoke(fileName);
                }
                else
                {
                    callback?.Invoke(null);
                }
            });
        });
    }
    
    /// <summary>
    /// If the path does not exist, the callback runs at once on the calling thread with the same
    /// path. Otherwise a three-way prompt decides: Cancel gives null, Yes gives the path, and any
    /// other reply reopens the destination dialog for the same item.
    /// </summary>
    private static void CheckWhetherToOverwrite(DuplicateProgressItem item, string filePath, OverwriteFileCallback callback)
    {
        if (!File.Exists(filePath))
        {
            callback?.Invoke(filePath);
            return;
        }

        // Get Name
        string name = Path.GetFileName(filePath);
        
        // Callback on UI Thread
        ThreadUtils.RunActionOnUIThread(() =>
        {
            // Confirm
            var result = UIUtils.AlertYNC(null,
                                          LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_OVERWRITE_OR_CANCEL_ITEM,
                                                                                "name", name),
                                          MessageBoxImage.Question,
                                          Strings.OVERWRITE, Strings.CHOOSE_AGAIN, Strings.CANCEL, 
                                          SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber
                                         );
            
            // Callback
            ThreadUtils.RunActionInBackground(async () =>
            {
                // Reply
                if (result == MessageBoxResult.Cancel)
                {
                    callback?.Invoke(null);
                }
                else if (result == MessageBoxResult.Yes)
                {
                    callback?.Invoke(filePath);
                }
                else
                {
                    // Choose again
                    await DuplicateItemIn(item);
                }
            });
        });
    }

    /// <summary>
    /// Sets the final state, notifies listeners on the UI thread (skipping the hop when nobody is
    /// subscribed), then pulls the next item, so each completion continues the run.
    /// </summary>
    private static async Task ProcessCompletedItem(DuplicateProgressItem item, ProgressState state)
    {
        item.State = state;
        if (ItemProgressHandler != null)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ItemProgressHandler?.Invoke(item);
            });
        }
        await ProcessNextItemInQueue();
    }
}
