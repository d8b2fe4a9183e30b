/*
 * Runs file duplication requests one at a time. Duplicate and DuplicateIn put an item on a shared
 * static queue, and the first caller to find the queue idle starts processing it. Each item either
 * becomes a server-side copy under the Galsatec drive or, for DuplicateIn with a destination
 * outside the drive, a local byte copy or an Office download. Dialogs run on the UI thread and
 * hand their answers to background callbacks, so an item usually finishes inside a callback. Every
 * ending path calls processCompletedItem, which reports the item's state and pulls the next one.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Galsatec.Managers {
    internal class DuplicateManager {
        // Events
        internal delegate void OnItemProgressHandler(DuplicateProgressItem item);
        /// <summary>
        /// Raised on the UI thread for an item once when processing of it starts and again when
        /// processCompletedItem sets its final state.
        /// </summary>
        public static event OnItemProgressHandler ItemProgressHandler;
        /// <summary>
        /// Guards both the queue and the processing flag; enqueue and processNextItemInQueue use
        /// the backing fields inside this lock so that a test and its update happen as one step.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// The lock only covers fetching the reference; the Enqueue and Dequeue calls that use it
        /// are made inside lockObject by their callers.
        /// </summary>
        private static Queue<DuplicateProgressItem> queue {
            get
            {
                lock (lockObject) {
                    return _queue;
                }
            }
        }
        /// <summary>
        /// Items wait here in arrival order until the running chain reaches them.
        /// </summary>
        private static readonly Queue<DuplicateProgressItem> _queue = new Queue<DuplicateProgressItem>();
        /// <summary>
        /// Used only where a single read or write is enough; enqueue and processNextItemInQueue
        /// change _processingQueue directly inside their own lock.
        /// </summary>
        private static bool processingQueue {
            get
            {
                lock (lockObject) {
                    return _processingQueue;
                }
            }
            set
            {
                lock (lockObject) {
                    _processingQueue = value;
                }
            }
        }
        /// <summary>
        /// True from the moment an enqueue starts the chain until processNextItemInQueue finds the
        /// queue empty.
        /// </summary>
        private static bool _processingQueue = false;

        /// <summary>
        /// Copies the file to a destination chosen by duplicateFileOnServer from the path itself,
        /// with no dialog.
        /// </summary>
        public static async Task Duplicate(string sourcePath) {
            await enqueue(sourcePath, DuplicateEntryType.Duplicate);
        }

        /// <summary>
        /// Asks the user for a destination first, which may be outside the Galsatec drive.
        /// </summary>
        public static async Task DuplicateIn(string sourcePath) {
            await enqueue(sourcePath, DuplicateEntryType.DuplicateIn);
        }

        #region Private Methods
        /// <summary>
        /// Wraps the path in a progress item and starts the processing chain only if none is
        /// running. Later callers just enqueue and return, and the running chain picks their items
        /// up after the current one completes.
        /// </summary>
        private static async Task enqueue(String sourcePath, DuplicateEntryType type) {
            var item = new DuplicateProgressItem(sourcePath, type);

            // Add to the queue
            bool startProcessing = false;
            // The check and the set share one lock, so if two callers enqueue at the same moment
            // only one gets startProcessing and two chains never run at once.
            lock (lockObject) {
                queue.Enqueue(item);
                if (_processingQueue is false) {
                    _processingQueue = true;
                    startProcessing = true;
                }
            }

            // Invoke handler
            if (startProcessing) {
                // This runs outside the lock so that dialogs and network work are not done while
                // holding it.
                await processNextItemInQueue();
            }
        }

        /// <summary>
        /// Returns null when the queue is empty; an exception is logged and also treated as empty,
        /// which ends the chain.
        /// </summary>
        private static DuplicateProgressItem dequeue() {
            lock (lockObject) {
                try {
                    if (queue.Count > 0) {
                        return queue.Dequeue();
                    }
                    else {
                        return null;
                    }
                }
                catch (Exception e) {
                    Logger.w($"Completed processing items to be 'duplicated'. Error={e.Message}");
                    return null;
                }
            }
        }

        private static async Task processNextItemInQueue() {
            DuplicateProgressItem item;
            // Monitor locks are re-entrant, so dequeue can take lockObject again while it is held
            // here. Clearing the flag in this same lock means an enqueue arriving now either sees
            // the item taken or restarts the chain itself.
            lock (lockObject) {
                item = dequeue();
                if (item == null) {
                    _processingQueue = false;
                    return;
                }
            }

            // Show a progress modal inititally
            ThreadUtils.RunActionOnUIThread(() => {
                // Posted to the UI thread because handlers update the progress modal.
                ItemProgressHandler?.Invoke(item);
            });

            // Each branch must eventually reach processCompletedItem, either directly or from a
            // callback, or the next queued item is never started.
            switch (item.Type) {
                case DuplicateEntryType.Duplicate:
                    await duplicateItem(item);
                    break;

                case DuplicateEntryType.DuplicateIn:
                    await duplicateItemIn(item);
                    break;

                default:
                    Logger.e("DuplicateManager::processEntry: Unknown type: '" + item.Type.ToString() + "'");
                    await processCompletedItem(item, ProgressState.Failed);
                    break;
            }
        }

        private static async Task duplicateItem(DuplicateProgressItem item) {
            Logger.d1("DuplicateManager::Duplicate(" + item.FilePath + ")");

            // parsePath has already logged the problem and shown the error notification when it
            // returns null.
            var sourceGalsatecFile = parsePath(item.FilePath, out var sourceShare);
            if (sourceGalsatecFile == null || sourceShare == null) {
                // Error logged and user informed, update UI
                await processCompletedItem(item, ProgressState.Failed);
                return;
            }

            // The source path is passed as the destination, so destination and source share a
            // name; duplicateFileOnServer relies on the copy call with replaceDestIfFileExists
            // false.
            await duplicateFileOnServer(item, sourceShare, sourceGalsatecFile, item.FilePath);
        }

        private static async Task duplicateItemIn(DuplicateProgressItem item) {
            var sourceGalsatecFile = parsePath(item.FilePath, out var sourceShare);
            if (sourceGalsatecFile == null || sourceShare == null) {
                // Error logged and user informed, update UI
                await processCompletedItem(item, ProgressState.Failed);
                return;
            }

            // chooseDestination returns as soon as the dialog is scheduled, so this method returns
            // before the item is done. A null destination means the dialog was cancelled and the
            // item is marked Aborted. Otherwise the destination prefix decides the route.
            chooseDestination(item.FilePath, async (string? destination) => {
                if (destination == null) {
                    // User has aborted the operation
                    await processCompletedItem(item, ProgressState.Aborted);
                } else {
                    // Any path not starting with the configured drive letter is treated as a local
                    // or external location that must be written through the file system.
                    if (destination.StartsWith(Configuration.DriveLetter) == false) {
                        await duplicateFileToNonGalsatecLocation(item, sourceShare, sourceGalsatecFile, destination);
                    }
                    else {
                        await duplicateFileOnServer(item, sourceShare, sourceGalsatecFile, destination);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves the destination to a server directory plus a relative path, then asks the
        /// server to copy the source there. Completion and failure are reported through the
        /// CopyFile callbacks.
        /// </summary>
        private static async Task duplicateFileOnServer(DuplicateProgressItem item, GalsatecShare sourceShare, GalsatecFile sourceGalsatecFile, string destination) {
            // NOTE: This only supports copying with-in Galsatec directories
            string destPath = destination.Substring(Configuration.DriveLetter.Length - 1);
            string destName = Path.GetFileName(destPath);
            // Failing to resolve the directory, or resolving it with no directory file, fails the
            // item before any server call.
            if (FileSystemCache.GetServerDirectory(destPath, out var destDirFile, out var destRelativePath) == false ||
                destDirFile == null) {
                Logger.e("DuplicateManager:: Cannot determine destination for: " + item.FilePath);
                await processCompletedItem(item, ProgressState.Failed);
                return;
            }
            if (string.IsNullOrEmpty(sourceGalsatecFile.ItemGoogleSuiteLink) == false) {
                // Google Workspace files are saved without their file extension
                string? extension = Path.GetExtension(destName);
                if (extension != null) {
                    // Drops the extension from the end of the name. For "Report.docx" the
                    // extension is five characters and the name eleven, so Remove(6, 5) leaves
                    // "Report". With no extension, GetExtension returns an empty string and Remove
                    // changes nothing.
                    destName = destName.Remove(destName.Length - extension.Length, extension.Length);
                }
            }
            // Joined with the remote separator because the server path format can differ from the
            // local one.
            string destFilePath = destRelativePath + SystemSettings.FileSystem.RemotePathSeparatorString + destName;

            Logger.d1("DuplicateManager: Duplicating: " + sourceGalsatecFile.ItemName + " to " + destFilePath);

            await GalsatecClient.CopyFile(
                sourceShare,
                sourceGalsatecFile.ItemServerPath,
                destDirFile,
                destFilePath,
                replaceDestIfFileExists: false,
                onSuccess: async (GalsatecFile? file) => {
                    // Refresh the parent directory
                    await FileSystemCache.InvalidateParentDirectory(destPath);
                    // The cached listing of the parent directory is invalidated first, so a
                    // refresh triggered by this notification reads fresh contents.
                    NativeMethods.SendChangedNotificationForFile(destination, false);

                    // Update the UI
                    await processCompletedItem(item, ProgressState.Complete);
                },
                onError: async (GalsatecError? error) => {
                    // Error may be null, in which case the message shows an empty error.
                    Logger.e($"DuplicateManager:: Copy FAILED: {destName}, error={error?.ToString()}");
                    await processCompletedItem(item, ProgressState.Failed);
                }
            );
        }

        /// <summary>
        /// Picks between a raw copy and an Office download once the prompt in
        /// checkWhetherToConvertToOffice has been answered. The cache path is resolved first
        /// because the raw copy reads through it.
        /// </summary>
        private static async Task duplicateFileToNonGalsatecLocation(DuplicateProgressItem item, GalsatecShare? sourceShare, GalsatecFile? galsatecFile, string destination) {
            // To copy an opened file, need to get the cache path so the connection remains open
            string sourcePath = item.FilePath.Substring(Configuration.DriveLetter.Length - 1);
            // A missing cache path fails the item even if the user would later have chosen the
            // Office download, which does not use it.
            string? cachePath = FileSystemCache.GetCachePathForFilename(sourcePath, null);
            if (cachePath == null) {
                Logger.w("DuplicateManager::parsePath: Cannot get cachePath for filename: " + sourcePath);
                await processCompletedItem(item, ProgressState.Failed);
                return;
            }


            // Yes downloads the Office conversion, No copies the file as stored, and Cancel or any
            // other result aborts. The default label shares the Cancel case so that an unexpected
            // dialog result cannot leave the item unfinished.
            checkWhetherToConvertToOffice(galsatecFile, async (MessageBoxResult result) => {
                switch (result) {
                    case MessageBoxResult.Yes:
                        // Both routes are void and finish the item from their own callbacks.
                        downloadOfficeVersionToNonGalsatecLocation(item, sourceShare, galsatecFile, destination);
                        break;
                    case MessageBoxResult.No:
                        copyFileToNonGalsatecLocation(item, sourcePath, cachePath, destination);
                        break;
                    default:
                    case MessageBoxResult.Cancel:
                        await processCompletedItem(item, ProgressState.Aborted);
                        break;
                }
            });
        }

        #region Private Methods
        /// <summary>
        /// Receives the Yes, No or Cancel answer from the save-format prompt, always on a
        /// background thread or on the caller's thread when no prompt is needed.
        /// </summary>
        internal delegate void SaveAsGoogleOrOfficeCallback(MessageBoxResult result);

        /// <summary>
        /// This method manages the outcome of copying Google Suite files to non-Galsatec locations as
        /// Google Suite files are pointer files, and saving the pointer file itself is of no use to
        /// anyone.
        ///
        /// This method warns about the loss of data and then performs the outcome of the chosen action.
        /// 
        /// The available options for the user are:
        /// 
        /// - "Save As Office Files":
        ///     Downloads the equivalent MS Office files within Google Workspace for the file chosen
        /// - "Save As Google Files":
        ///     Saves the files as its original Google pointer file as before.
        /// - "Cancel":
        ///     Cancels the action
        /// </summary>
        private static void checkWhetherToConvertToOffice(GalsatecFile? galsatecFile, SaveAsGoogleOrOfficeCallback callback) {
            // galsatecFile is dereferenced without a null check, so callers must pass a non-null
            // file. A missing link skips the prompt and behaves as if the user chose No.
            if (galsatecFile.GoogleSuiteLink is null) {
                // Has to be an office file as no GoogleSuiteLink exists, so save immediately as is
                callback?.Invoke(MessageBoxResult.No);   // Simulate users choice
                return;
            }

            // The prompt must be shown on the UI thread. The answer is then passed to a background
            // thread so the download or copy that follows does not block the UI.
            ThreadUtils.RunActionOnUIThread(() => {
                var result = UIUtils.AlertYNC(null,
                                LocaliseManager.LocaliseUsingKeyValue(Strings.SAVE_AS_OFFICE_OR_GOOGLE, "file", galsatecFile.Name ?? "Unknown"),
                                MessageBoxImage.Question,
                                btnYesLabel: Strings.SAVE_AS_OFFICE,
                                btnNoLabel: Strings.SAVE_AS_GOOGLE,
                                btnCancelLabel: Strings.CANCEL,
                                btnYesStyle: SystemSettings.Styles.CButtonDefault,
                                btnNoStyle: SystemSettings.Styles.CButtonDefault,
                                btnCancelStyle: SystemSettings.Styles.CButtonAmber);

                ThreadUtils.RunActionInBackground(() => {
                    callback?.Invoke(result);
                });
            });
        }

        /// <summary>
        /// Downloads the MS Office version of the Google file to the user-chosen destination
        /// </summary>
        private static void downloadOfficeVersionToNonGalsatecLocation(DuplicateProgressItem item, GalsatecShare? serverShare, GalsatecFile? folderFile, String googlePath) {
            // The Office name is derived from the chosen destination, not the source, so the
            // user's chosen folder and name are kept with an Office extension.
            string? officeFileName = GoogleDocsUtils.GetOfficeFilenameForGoogleFilename(googlePath);
            if (officeFileName is null) {
                Logger.e("DuplicateManager:: Unable to convert filename to its office equivalent: " + googlePath);
                _ = processCompletedItem(item, ProgressState.Failed);
                return;
            }

            // The overwrite check runs on the converted name because that is the file that will
            // actually be written.
            checkWhetherToOverwrite(item, officeFileName, async (string? saveFileName) => {
                if (saveFileName is null) {
                    Logger.i("DuplicateManager:: User has cancelled the operation");
                    await processCompletedItem(item, ProgressState.Aborted);
                    return;
                }

                // folderFile here is the source file passed on from
                // duplicateFileToNonGalsatecLocation. Without a server path there is nothing to
                // read, so the item is marked Aborted.
                if (folderFile.ServerPath is null) {
                    Logger.i("DuplicateManager:: Skipping (null ServerPath)");
                    await processCompletedItem(item, ProgressState.Aborted);
                    return;
                }

                try {
                    // Download the MS office equivalent
                    Logger.i($"DuplicateManager:: Converting '{Path.GetFileName(googlePath)}' to {Path.GetFileName(saveFileName)}");
                    // The server read stream supplies the Office version; a null stream is turned
                    // into an exception so the catch below marks the item Failed.
                    using (var stream = await GalsatecClient.GetReadStreamForFilePath(serverShare, folderFile.ServerPath, false)) {
                        if (stream == null) {
                            throw new Exception($"Null clientStream");
                        }

                        // FileMode.Create truncates an existing file, which
                        // checkWhetherToOverwrite has already let the user confirm.
                        using (var fileStream = new FileStream(saveFileName, FileMode.Create, FileAccess.Write)) {
                            NetUtils.CopyStream(stream, fileStream, 0, true, TimeSpan.FromSeconds(0.5), (long bytesRead, long length) => {
                                // Keep copying
                                return true;
                            });
                        }
                    }

                    // All done
                    await processCompletedItem(item, ProgressState.Complete);
                }
                catch (Exception e) {
                    Logger.e($"DuplicateManager:: Failed to download file to: '{saveFileName}'. Error={e.Message}");
                    await processCompletedItem(item, ProgressState.Failed);
                }
            });
        }

        /// <summary>
        /// Copies the file to the user-chosen destination
        /// </summary>
        private static void copyFileToNonGalsatecLocation(DuplicateProgressItem item, string? sourcePath, string cachePath, string destination) {
            // Raw bytes are copied only after the user has agreed to overwrite or the target is
            // free.
            checkWhetherToOverwrite(item, destination, async (string? saveFileName) => {
                if (saveFileName is null) {
                    Logger.i("DuplicateManager:: User has cancelled the operation");
                    await processCompletedItem(item, ProgressState.Aborted);
                    return;
                }

                // Duplicate the file
                Logger.i($"DuplicateManager:: Copying '{item.DisplayName}' to '{saveFileName}'");
                try {
                    // Copies in 4096-byte blocks until Read returns 0. Only the number of bytes
                    // actually read is written, so a short final block is not padded.
                    byte[] buffer = new byte[4096];

                    // Reads through the Galsatec stream over the local cache path rather than the
                    // drive path.
                    using (Galsatec.FileSystem.GalsatecWidget.FileStream bs = new Galsatec.FileSystem.GalsatecWidget.FileStream(sourcePath, cachePath, FileMode.Open, FileAccess.Read, null)) {
                        using (FileStream fs = new FileStream(saveFileName, FileMode.Create, FileAccess.Write)) {
                            int read;
                            while ((read = bs.Read(buffer, 0, buffer.Length)) != 0) {
                                fs.Write(buffer, 0, read);
                            }
                        }
                    }

                    // All done
                    await processCompletedItem(item, ProgressState.Complete);
                }
                catch (Exception e) {
                    Logger.e($"DuplicateManager:: Failed to copy file to: '{saveFileName}'. Error={e.Message}");
                    await processCompletedItem(item, ProgressState.Failed);
                }
            });
        }

        /// <summary>
        /// Resolves a drive path to its Galsatec file and share. It returns null, after logging and
        /// showing an error notification, for a null path, an invalid file, a directory, a shortcut
        /// link, or a file whose share is not found. Callers check both the result and the share.
        /// </summary>
        private static GalsatecFile? parsePath(string? path, out GalsatecShare? sourceShare) {
            if (path is null) {
                Logger.w("DuplicateManager::parsePath: Cannot parse null path: " + path);
                NotificationManager.ShowError(
                    LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID, "file", Strings.UNKNOWN));
                sourceShare = null;
                return null;
            }

            // ParseCommandLinePath overwrites path through its out parameter, so the messages
            // below show the parsed form.
            if (GalsatecUtils.ParseCommandLinePath(path, out path) is not GalsatecFile galsatecFile || galsatecFile.IsValid == false || galsatecFile.IsDirectory || galsatecFile.IsShortcutLink) {
                // NOTE: Does not support shortcut links; that would introduce a *bunch* of complexity and bugs!
                Logger.w("DuplicateManager::parsePath: Cannot duplicate item for: " + path);
                NotificationManager.ShowError(
                    LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID, "file", Path.GetFileName(path)));
                sourceShare = null;
                return null;
            }

            // Get the share config for this file for the connection
            sourceShare = FileSystemManager.ShareForId(galsatecFile.ItemShareId);
            if (sourceShare is null) {
                // Not one of ours?
                Logger.w("DuplicateManager::parsePath: Cannot find share for: " + path);
                NotificationManager.ShowError(
                    LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID, "file", Path.GetFileName(path)));
                // sourceShare is already null here from the lookup above.
                return null;
            }

            return galsatecFile;
        }

        internal delegate void ChooseLocationCallback(string? destination);
        /// <summary>
        /// Shows a save dialog seeded with the source's folder, name and extension, then calls back
        /// on a background thread with the chosen path, or with null on cancel.
        /// </summary>
        private static void chooseDestination(string? sourcePath, ChooseLocationCallback callback) {
            ThreadUtils.RunActionOnUIThread(() => {
                // Setup the save dialog
                string? dir = Path.GetDirectoryName(sourcePath);
                string? ext = Path.GetExtension(sourcePath);
                string? name = Path.GetFileNameWithoutExtension(sourcePath);
                string? filename = Path.GetFileName(sourcePath);
                VistaSaveFileDialog saveDialog = new VistaSaveFileDialog() {
                    Title = LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM, "file", name),
                    FileName = filename,
                    AddExtension = true,
                    DefaultExt = ext,
                    InitialDirectory = dir,
                    Filter = SystemSettings.Duplicate.FilterString,
                    OverwritePrompt = false,        // Let us handle this
                    RestoreDirectory = true
                };

                var result = saveDialog.ShowDialog();
                ThreadUtils.RunActionInBackground(() => {
                    if (result == true) {
                        string? saveFileName = saveDialog.FileName;
                        // When offering a choice between using a Galsatec server & not,
                        // saving a file to wherever, but not extension, produces:
                        //
                        // 1. PDF saved to server with extension: <empty>, when-ever used Galsatec server's is chosen
                        // 2. PDF saved to non-Galsatec location with extension: .pdf, when-ever non-Galsatec location chosen
                        //
                        // Patch up #1 with adding the extension is one has been specified
                        if (ext is not null && saveFileName.EndsWith(ext) == false) {
                            saveFileName = saveFileName + ext;
                        }
                        callback?.Invoke(saveFileName);
                    }
                    else {
                        // Signal Cancel
                        callback?.Invoke(null);
                    }
                });
            });
        }

        internal delegate void OverwriteFileCallback(string? filename);
        /// <summary>
        /// Passes the path straight on when no file exists there. Otherwise it asks the user and
        /// hands on the same path for Overwrite, null for Cancel, or reopens the destination dialog
        /// for Choose Again.
        /// </summary>
        private static void checkWhetherToOverwrite(DuplicateProgressItem item, String filePath, OverwriteFileCallback callback) {
            // No file there means the callback runs synchronously on the caller's thread with no
            // prompt.
            if (File.Exists(filePath) == false) {
                // No issues continue 
                callback?.Invoke(filePath);
                return;
            }

            string name = Path.GetFileName(filePath);
            ThreadUtils.RunActionOnUIThread(() => {
                var result = UIUtils.AlertYNC(null,
                                LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_OVERWRITE_OR_CANCEL_ITEM, "name", name),
                                MessageBoxImage.Question,
                                btnYesLabel: Strings.OVERWRITE,
                                btnNoLabel: Strings.CHOOSE_AGAIN,
                                btnCancelLabel: Strings.CANCEL,
                                btnYesStyle: SystemSettings.Styles.CButtonRed,
                                btnNoStyle: SystemSettings.Styles.CButtonDefault,
                                btnCancelStyle: SystemSettings.Styles.CButtonAmber);

                ThreadUtils.RunActionInBackground(async () => {
                    if (result == MessageBoxResult.Cancel) {
                        callback?.Invoke(null);
                    }
                    else if (result == MessageBoxResult.Yes) {
                        callback?.Invoke(filePath);
                    }
                    else {
                        // Choose againg
                        await duplicateItemIn(item);
                    }
                });
            });
        }
        #endregion

        /// <summary>
        /// The shared end point of every route. It records the final state and notifies the UI only
        /// if a handler is attached, then recurses into processNextItemInQueue to start the next
        /// item or clear the processing flag.
        /// </summary>
        private static async Task processCompletedItem(DuplicateProgressItem item, ProgressState state) {
            item.State = state;
            if (ItemProgressHandler != null) {
                // Must be on the UI thread
                ThreadUtils.RunActionOnUIThread(() => {
                    ItemProgressHandler?.Invoke(item);
                });
            }
            await processNextItemInQueue();
        }
        #endregion
    }
}
