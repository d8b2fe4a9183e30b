/*
 * Runs a user-driven bulk copy of a local folder tree onto the Galsatec drive, using only static
 * state. Import checks the IsImporting guard and resets the counters. It then asks for a source
 * folder and a destination folder, and hands off to PerformImport in the background. PerformImport
 * first builds ItemsToProcess from the local tree; ImportItems then walks that list in order,
 * creating folders or uploading files on the server and updating FileSystemCache. Progress, counts
 * and failures go to Listener, while Cancel, SkipAll and ReplaceAll are flags read between and
 * during entries, and the IsImporting guard keeps runs from overlapping.
 */
using DokanNet;
using Galsatec.Interfaces;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace Galsatec.Managers.Import
{
    internal class ImportManager
    {
        /// <summary>
        /// Both windows are created lazily by the properties below and then reused across imports.
        /// </summary>
        private static ImportWindow? _importWindow;
        private static FileExistsWindow? _fileExistsWindow;

        /// <summary>
        /// Receives every progress and result notification; it is set only when the ImportWindow
        /// getter first creates the window, so until then each Listener?. call does nothing.
        /// </summary>
        private static GalsatecImportInterface? Listener { get; set; }
        /// <summary>
        /// Set by Import before any dialog appears, and cleared on every early exit and after the
        /// background PerformImport completes; a second Import call while it is true returns at
        /// once.
        /// </summary>
        public static bool IsImporting { get; protected set; } = false;

        /// <summary>
        /// Byte totals for progress: BytesToProcess is the sum of file sizes found during
        /// preparation, and BytesProcessed grows by each entry's size once that entry is finished,
        /// failed or skipped.
        /// </summary>
        public static ulong BytesToProcess { get; protected set; } = 0;
        public static ulong BytesProcessed { get; protected set; } = 0;
        /// <summary>
        /// SuccessCount and SkipCount are kept by the per-entry methods and FailCount by the catch
        /// in ImportItems; a file the user skips counts as skipped, not as a success.
        /// </summary>
        public static int SuccessCount { get; protected set; } = 0;
        public static int FailCount { get; protected set; } = 0;
        public static int SkipCount { get; protected set; } = 0;
        /// <summary>
        /// Starts at the number of prepared entries, directories included, and drops by one for
        /// each entry the loop finishes while not cancelled.
        /// </summary>
        public static int FilesRemaining { get; protected set; } = 0;

        /// <summary>
        /// CancelImport is set by Cancel; SkipAll and ReplaceAll record the user's "all" answers
        /// from the file-exists dialog and are cleared at the start of each Import.
        /// </summary>
        private static bool CancelImport { get; set; } = false;
        private static bool SkipAll { get; set; } = false;
        private static bool ReplaceAll { get; set; } = false;

        /// <summary>
        /// First character of the configured drive letter plus a colon, so a setting of "G" or
        /// "G:\" gives "G:"; used both as a path prefix test and as the part stripped from the
        /// chosen destination.
        /// </summary>
        private static string GalsatecDriveLetter => $"{Configuration.DriveLetter[0]}:";

        /// <summary>
        /// Last source folder the user picked, falling back to the user's Documents folder when
        /// none is stored; the setter persists the value through Configuration.
        /// </summary>
        private static string InitialImportSourceDirectory
        {
            get
            {
                string thisDir = Configuration.LastImportSourceDirectory;
                if (string.IsNullOrWhiteSpace(thisDir))
                {
                    thisDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                return thisDir;
            }
            set => Configuration.LastImportSourceDirectory = value;
        }
        /// <summary>
        /// Last destination picked, stored as the full drive path, falling back to the drive root
        /// such as "G:" when none is stored.
        /// </summary>
        private static string InitialImportDestinationDirectory
        {
            get
            {
                string thisDir = Configuration.LastImportDestinationDirectory;
                if (string.IsNullOrWhiteSpace(thisDir))
                {
                    thisDir = GalsatecDriveLetter;
                }
                return thisDir;
            }
            set => Configuration.LastImportDestinationDirectory = value;
        }

        /// <summary>
        /// Ordered work list built during preparation; each directory entry sits ahead of the files
        /// and folders beneath it, so folders are created before their contents are uploaded.
        /// </summary>
        private static List<GalsatecImportItem>? ItemsToProcess { get; set; }

        ///////////////////////////////////////////////////////////////////////////////////////////
        //                                                                                       //
        //  Import property methods                                                              //
        //                                                                                       //
        ///////////////////////////////////////////////////////////////////////////////////////////

        private static ImportWindow ImportWindow
        {
            // Creating the window here is also what wires up Listener, so anything that needs
            // progress events must touch this property first.
            get
            {
                if (_importWindow == null)
                {
                    _importWindow = new ImportWindow();
                    Listener = _importWindow;
                }
                return _importWindow;
            }
            set => _importWindow = value;
        }

        private static FileExistsWindow FileExistsWindow
        {
            get
            {
                // One dialog is reused for every conflict prompt; SetFiles loads each new pair of
                // files before it is shown.
                _fileExistsWindow ??= new FileExistsWindow();
                return _fileExistsWindow;
            }
        }

        /// <summary>
        /// Allows a static import to begin, uses underlying ImportRoute
        /// </summary>
        public static void Import()
        {
            // Re-entrancy guard: while a run is in progress, including while its dialogs are open,
            // further calls do nothing.
            if (IsImporting)
            {
                return;
            }

            // Only the entry counters are reset here; the byte totals and the work list are reset
            // in PerformImport.
            IsImporting = true;
            CancelImport = false;

            //
            // Reset the counters
            //
            SuccessCount = 0;
            FailCount = 0;
            SkipCount = 0;

            ReplaceAll = false;
            SkipAll = false;

            //
            // Introduce to the user what's about to happen
            //
            if (!Configuration.IsSuppressImportIntroduction)
            {
                // The introduction can be dismissed for good through its checkbox; any answer
                // other than OK abandons the import before any folder is chosen.
                if (UIUtils.AlertWithSuppressCheckbox(null, Strings.IMPORT_OVERVIEW, MessageBoxImage.Information, isChecked => Configuration.IsSuppressImportIntroduction = isChecked) != MessageBoxResult.OK)
                {
                    IsImporting = false;
                    return;
                }
            }

            //
            // Ask for the local FROM on the filesystem and the target destination on the Galsatec drive
            //
            string? sourceDirectory = ChooseSourceDirectory();
            if (sourceDirectory == null)
            {
                IsImporting = false;
                return;
            }

            string? destinationDirectory = ChooseDestinationDirectory();
            if (destinationDirectory == null)
            {
                IsImporting = false;
                return;
            }

            // Import with the given details
            ThreadUtils.RunActionInBackground(async () =>
            {
                await PerformImport(sourceDirectory, destinationDirectory);
                IsImporting = false;
            });
        }

        /// <summary>
        /// Allows a manual break from the performImport loop
        /// </summary>
        public static void Cancel()
        {
            Logger.i("ImportManager::Cancelling Import");
            // Only sets a flag: ImportItems stops before its next entry, a running upload's
            // progress callback starts returning false, and a waiting conflict prompt is closed.
            CancelImport = true;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////
        //                                                                                       //
        //  Shared import pipeline                                                               //
        //                                                                                       //
        ///////////////////////////////////////////////////////////////////////////////////////////

        private static async Task PerformImport(string sourceDirectory, string destinationDirectory)
        {
            // Reset the counters
            BytesToProcess = 0;
            BytesProcessed = 0;
            ItemsToProcess = new List<GalsatecImportItem>();

            // Showing the window goes through the ImportWindow getter, which is what sets Listener
            // for the events raised below.
            ShowImportWindow();

            Logger.i("ImportManager:: Preparing Import from directory: " + sourceDirectory);
            Listener?.ImportPrepareStarting(destinationDirectory);
            bool prepareSuccess = PrepareImportUsingSourceDirectory(sourceDirectory);
            // ImportPrepareFinished is raised even when preparation failed or was cancelled, with
            // however many entries were gathered; the item phase is then skipped.
            Listener?.ImportPrepareFinished(ItemsToProcess.Count);

            if (!prepareSuccess)
            {
                Logger.w("ImportManager: Failed to prepare files for import.");
                return;
            }

            FilesRemaining = ItemsToProcess.Count;
            Listener?.ImportItemsStarting(destinationDirectory, ItemsToProcess.Count, BytesToProcess);
            await ImportItems(sourceDirectory, destinationDirectory);
            Listener?.ImportItemsFinished(SuccessCount, FailCount, SkipCount);
        }

        /// <summary>
        /// Processes the entries strictly one after another, awaiting each, so a Skip All, Replace
        /// All or Stop answer on one conflict applies to every later entry.
        /// </summary>
        private static async Task ImportItems(string sourceDirectory, string destinationDirectory)
        {
            List<GalsatecImportItem>? items = ItemsToProcess;
            Logger.i($"ImportManager:: Importing {items?.Count ?? 0} files");
            if (items == null)
            {
                return;
            }

            foreach (GalsatecImportItem item in items)
            {
                try
                {
                    // Cancelling ends the loop before this entry is touched; the remaining entries
                    // are neither counted nor reported.
                    if (CancelImport)
                    {
                        return;
                    }
                    // After Skip All, every remaining entry, directories included, is counted as
                    // skipped without checking the server, and its bytes still advance progress in
                    // the finally block.
                    if (SkipAll)
                    {
                        SkipCount++;
                        continue;
                    }
                    await ImportItem(sourceDirectory, destinationDirectory, item);
                }
                catch (Exception e)
                {
                    // Any exception from the entry, including those thrown from the result
                    // callbacks in ImportItem, is logged, counted once as a failure and reported;
                    // the loop then goes on to the next entry.
                    Logger.e("ImportManager:: Failed to import: " + item.RelativePath + ". Error=" + e.Message);
                    FailCount++;
                    Listener?.ImportItemsFailed(item.RelativePath, e);
                }
                finally
                {
                    // Progress advances whether the entry succeeded, failed or was skipped, but
                    // not after a cancel, so the bars stay where the user stopped. Example:
                    // entries of sizes 4 and 6 with BytesToProcess 10 report 4/10, then 10/10.
                    if (!CancelImport)
                    {
                        BytesProcessed += item.Size;
                        Listener?.ImportItemsProgress(BytesProcessed, BytesToProcess);
                        FilesRemaining--;
                        Listener?.ImportItemsRemaining(FilesRemaining);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the local entry to a drive path and a server path: with destination \Share\Docs and
        /// relative path sub\a.txt, drivePath is \Share\Docs\sub\a.txt, and serverPath is the
        /// server directory that FileSystemCache gives for it, then the remote separator, then the
        /// item's Name.
        /// </summary>
        private static async Task ImportItem(string sourceDirectory, string destinationDirectory, GalsatecImportItem item)
        {
            Logger.i("ImportManager:: Import: " + item.RelativePath);
            FileInfo localFile = new FileInfo(Path.Combine(sourceDirectory, item.RelativePath));
            string drivePath = Path.Combine(destinationDirectory, item.RelativePath);

            // Without a share for the path there is nowhere to send the entry, so the whole entry
            // fails and the loop counts it.
            if (!FileSystemCache.GetServerDirectory(drivePath, out GalsatecShare? share, out string? serverDirectory) || share == null)
            {
                throw new Exception("Could not determine its location on server.");
            }
            string serverPath = serverDirectory + SystemSettings.FileSystem.RemotePathSeparatorString + item.Name;

            if (item.IsDirectory)
            {
                // Each result callback turns a reported error into an exception, using the
                // server's reason or a fixed fallback text when the reason is blank, so that the
                // failure reaches the catch in ImportItems; success needs no action here.
                await ImportDirectoryItem(drivePath, item, share, serverPath, (success, error) =>
                {
                    if (error != null)
                    {
                        throw new Exception(string.IsNullOrWhiteSpace(error.Reason) ? "Failed to create directory" : error.Reason, error.Exception);
                    }
                });
            }
            else
            {
                await ImportFileItem(drivePath, item, share, serverPath, localFile, (success, error) =>
                {
                    if (error != null)
                    {
                        throw new Exception(string.IsNullOrWhiteSpace(error.Reason) ? "Failed to upload file" : error.Reason, error.Exception);
                    }
                });
            }
        }

        /// <summary>
        /// A directory that the cache already shows as a directory counts as a success with no
        /// server call; a cached plain file at the same path does not stop the create request.
        /// </summary>
        private static async Task ImportDirectoryItem(string drivePath, GalsatecImportItem item, GalsatecShare share, string serverPath, ImportOperationCallback? callback)
        {
            FileItem? existing = FileSystemCache.GetFile(drivePath, null);
            if (existing != null && existing.ItemIsDirectory)
            {
                Logger.i("ImportManager:: Directory already exists: " + item.RelativePath);
                SuccessCount++;
                callback?.Invoke(true, null);
                return;
            }

            await GalsatecClient.CreateFolder(share, serverPath, false, newDirectory =>
            {
                Logger.i("ImportManager:: Created Directory: " + item.RelativePath);
                // The new folder is added to the cache at once, and its parent's cached listing is
                // invalidated in the background without holding up the next entry.
                FileSystemCache.AddFile(drivePath, newDirectory);
                ThreadUtils.FireAsync(() => FileSystemCache.InvalidateParentDirectory(drivePath), "Import.CreateFolder");
                SuccessCount++;
                callback?.Invoke(true, null);
            }, error =>
            {
                Logger.e("ImportManager:: Failed to create directory: " + item.RelativePath + ". Error=" + error?.ToString());
                BytesProcessed += item.Size;
                callback?.Invoke(false, error);
            });
        }

        private static async Task ImportFileItem(string drivePath, GalsatecImportItem item, GalsatecShare share, string serverPath, FileInfo localFile, ImportOperationCallback? callback)
        {
            // Stays null when the file is skipped, or when the conflict wait ends through a cancel
            // or Stop; in those cases there is nothing to await.
            Task? uploadTask = null;
            await CheckIfFileItemExists(localFile, drivePath, (ex, shouldUpload) =>
            {
                if (ex != null)
                {
                    // Thrown inside the callback, which CheckIfFileItemExists invokes directly, so
                    // it comes out of the await above and the entry is counted as failed.
                    throw new Exception("Failed to access file details.", ex);
                }
                if (!shouldUpload)
                {
                    // A skip still reports success to the callback but is counted only in
                    // SkipCount.
                    SkipCount++;
                    callback?.Invoke(true, null);
                    return;
                }

                // The upload is kept and awaited below, so ImportItems moves to the next item
                // only after this one completes, and its callbacks run within the try there.
                uploadTask = GalsatecClient.UploadFile(share, serverPath, true, localFile.FullName, localFile.LastWriteTimeUtc, (bytesUploaded, bytesTotal) =>
                {
                    // BytesProcessed moves only when an entry finishes, so adding the bytes sent
                    // so far gives a live total: 10 MB from earlier entries plus 3 MB sent shows
                    // 13 MB. The return value, false once Cancel has been called, is handed back
                    // to UploadFile.
                    Listener?.ImportItemsProgress(BytesProcessed + (ulong)bytesUploaded, BytesToProcess);
                    return !CancelImport;
                }, uploadedFile =>
                {
                    Logger.i("ImportManager:: Imported File: " + item.RelativePath);
                    // As with folders, the cache is updated right away and the parent listing is
                    // invalidated in the background.
                    FileSystemCache.AddFile(drivePath, uploadedFile);
                    ThreadUtils.FireAsync(() => FileSystemCache.InvalidateParentDirectory(drivePath), "Import.UploadFileCallback");
                    SuccessCount++;
                    callback?.Invoke(true, null);
                }, error =>
                {
                    Logger.e("ImportManager:: Failed to import file: " + item.RelativePath + ". Error=" + error?.ToString());
                    callback?.Invoke(false, error);
                });
            });
            if (uploadTask != null)
            {
                await uploadTask;
            }
        }

        /// <summary>
        /// Decides, through the callback, whether a file should be uploaded. A standing Skip All or
        /// Replace All answers without looking; otherwise a missing or invalid cache entry means
        /// upload, and an existing one brings up the conflict dialog.
        /// </summary>
        private static async Task CheckIfFileItemExists(FileInfo localFile, string drivePath, FileItemExistsCallback? callback)
        {
            if (SkipAll)
            {
                callback?.Invoke(null, false);
                return;
            }
            if (ReplaceAll)
            {
                callback?.Invoke(null, true);
                return;
            }

            FileItem? fileItem = FileSystemCache.GetFile(drivePath, null);
            if (fileItem == null || !fileItem.IsValid)
            {
                callback?.Invoke(null, true);
                return;
            }

            // The dialog is filled on the UI thread; if SetFiles ends in the Error response, the
            // dialog is not shown and the switch below passes on the window's exception.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                FileExistsWindow.SetFiles(fileItem, localFile);
                if (FileExistsWindow.Response != FileExistsResponse.Error)
                {
                    FileExistsWindow.Show();
                    FileExistsWindow.Visibility = Visibility.Visible;
                }
            });

            // Polls every 50 ms until the dialog has an answer. A cancel during the wait closes
            // the dialog and returns without calling the callback, so no upload starts and the
            // entry is not counted.
            while (FileExistsWindow.Response == FileExistsResponse.None)
            {
                if (CancelImport)
                {
                    ThreadUtils.RunActionOnUIThread(FileExistsWindow.Close);
                    return;
                }
                await Task.Delay(50);
            }

            switch (FileExistsWindow.Response)
            {
                // Stop cancels the whole import and, like the cancel above, never calls the
                // callback.
                case FileExistsResponse.Stop:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Stop");
                    Cancel();
                    break;
                // The "all" answers set flags that later entries read: ImportItems skips outright
                // after Skip All, and later conflicts are answered without the dialog after
                // Replace All.
                case FileExistsResponse.SkipAll:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Skip All");
                    SkipAll = true;
                    callback?.Invoke(null, false);
                    break;
                case FileExistsResponse.Skip:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Skip: " + localFile.Name);
                    callback?.Invoke(null, false);
                    break;
                case FileExistsResponse.ReplaceAll:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Replace All");
                    ReplaceAll = true;
                    callback?.Invoke(null, true);
                    break;
                case FileExistsResponse.Replace:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Replace: " + localFile.Name);
                    callback?.Invoke(null, true);
                    break;
                // ImportFileItem's callback turns this into the "Failed to access file details."
                // exception.
                case FileExistsResponse.Error:
                    Logger.e("ImportManager:checkIfFileItemExists(): An error occurred when showing file exist details");
                    callback?.Invoke(FileExistsWindow.Exception, false);
                    break;
            }
        }

        /// <summary>
        /// Walks every file under the source, at any depth, into ItemsToProcess. Only files are
        /// enumerated, so a directory gets an entry only as an ancestor of some file, and empty
        /// folders are not imported.
        /// </summary>
        private static bool PrepareImportUsingSourceDirectory(string sourceDirectory)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectory);
                foreach (FileInfo fileInfo in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Cancel may come from the window or from a Stop answer in PrepareImportFile's
                    // error prompt; the scan stops before the next file.
                    if (CancelImport)
                    {
                        Logger.i("ImportManager:: prepare source directory cancelled");
                        return false;
                    }
                    // A false result only means this file was left out; the scan continues.
                    PrepareImportFile(sourceDirectory, fileInfo);
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure to list the tree aborts the whole import: the user is told, the window
                // is closed and Cancel is set.
                Logger.e("ImportManager:: Failed to import directory: " + sourceDirectory + ". Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    string message = "Failed to import files from '" + sourceDirectory + "'.\r\n\r\nError: " + ex.Message;
                    UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    ImportWindow.Close();
                    Cancel();
                });
                return false;
            }
        }

        /// <summary>
        /// Adds one file to the list together with any ancestor directories it still needs, and
        /// adds its size to BytesToProcess. Returns false when the file is ignored, the import is
        /// cancelled or the file could not be inspected.
        /// </summary>
        private static bool PrepareImportFile(string sourceDirectory, FileInfo fileInfo)
        {
            if (CancelImport)
            {
                Logger.d1("ImportManager:: prepare source file cancelled: " + fileInfo.FullName);
                return false;
            }

            try
            {
                // Names matching the configured ignore pattern are left out entirely: no entry, no
                // bytes and no parent directories.
                if (SystemSettings.FileSystem.IgnoreFilesRegex.IsMatch(Path.GetFileName(fileInfo.Name)))
                {
                    Logger.d1("ImportManager:: Skipping: " + fileInfo.FullName);
                    return false;
                }

                string relativePath = Path.GetRelativePath(sourceDirectory, fileInfo.FullName);
                List<GalsatecImportItem>? items = ItemsToProcess;
                if (items != null)
                {
                    // Every missing ancestor is inserted at this one index, ahead of the last
                    // entry. Example: with an empty list and x\y\f.txt, x\y goes in at 0, then x
                    // goes in at 0 and pushes it down, then f.txt is appended, giving x, x\y,
                    // x\y\f.txt.
                    int insertIndex = Math.Max(items.Count - 1, 0);
                    // Climbs from the nearest parent towards the root and stops at the first
                    // ancestor already listed, because that ancestor's own parents were added or
                    // found when it was added.
                    for (string? parentDirectory = Path.GetDirectoryName(relativePath); !string.IsNullOrWhiteSpace(parentDirectory); parentDirectory = Path.GetDirectoryName(parentDirectory))
                    {
                        GalsatecImportItem directoryItem = new GalsatecImportItem(parentDirectory, 0, true);
                        // Relies on GalsatecImportItem equality to find existing directory
                        // entries; each check scans the whole list.
                        if (items.Contains(directoryItem))
                        {
                            break;
                        }
                        items.Insert(insertIndex, directoryItem);
                        Listener?.ImportPrepareProgress(items.Count);
                    }

                    // Directory entries carry size 0, so only files contribute to BytesToProcess.
                    items.Add(new GalsatecImportItem(relativePath, (ulong)fileInfo.Length, false));
                    Listener?.ImportPrepareProgress(items.Count);
                    BytesToProcess += (ulong)fileInfo.Length;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager:: Failed to import file: " + fileInfo.FullName + ". Error=" + ex.Message);
                // Inspection errors are handled per file: the user can carry on with OK, or choose
                // Stop to cancel the whole import.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    string message = "Failed to inspect file '" + fileInfo.FullName + "'.\r\n\r\nError: " + ex.Message;
                    if (UIUtils.AlertYN(null, message, MessageBoxImage.Error, Strings.OK, Strings.STOP, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonRed) == MessageBoxResult.No)
                    {
                        Cancel();
                    }
                });
                return false;
            }
        }

        /// <summary>
        /// Shows a folder picker for the local source and returns the chosen path, or null when the
        /// user cancels, picks a folder on the Galsatec drive, or the picker fails; only an
        /// accepted folder is remembered for next time.
        /// </summary>
        private static string? ChooseSourceDirectory()
        {
            try
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    ShowNewFolderButton = false,
                    Description = Strings.IMPORT_SELECT_SOURCE,
                };
                dialog.SetInitialDirectory(InitialImportSourceDirectory);
                if (dialog.ShowDialogOnTop() != System.Windows.Forms.DialogResult.OK)
                {
                    return null;
                }

                string selectedPath = dialog.SelectedPath;
                // Sources on the Galsatec drive are refused. This is a plain prefix test on the
                // drive letter, e.g. "V:".
                if (selectedPath.StartsWith(GalsatecDriveLetter))
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, "You cannot import files into Galsatec from a Galsatec drive.", MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    });
                    return null;
                }

                InitialImportSourceDirectory = selectedPath;
                return selectedPath;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager: Failed to select import source. Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(null, "Whoops. An error occured when trying to determine the import source.\r\n\r\nError=" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                });
                return null;
            }
        }

        /// <summary>
        /// Shows a folder picker for the destination and returns the choice without the drive
        /// letter, so G:\Share\Docs becomes \Share\Docs, which ImportItem later joins with each
        /// relative path.
        /// </summary>
        private static string? ChooseDestinationDirectory()
        {
            try
            {
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    Description = Strings.IMPORT_SELECT_DESTINATION,
                };
                dialog.SetInitialDirectory(InitialImportDestinationDirectory);
                if (dialog.ShowDialogOnTop() != System.Windows.Forms.DialogResult.OK)
                {
                    return null;
                }

                string selectedPath = dialog.SelectedPath;
                if (!selectedPath.StartsWith(GalsatecDriveLetter))
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, "You must select a directory within a share on the Galsatec Drive.", MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    });
                    return null;
                }

                string destinationDirectory = selectedPath.Substring(GalsatecDriveLetter.Length);
                // Picking the drive root leaves only separators: G:\ becomes \, which trims to
                // empty and is refused, since the destination must be inside a share.
                if (destinationDirectory.TrimEnd(Path.DirectorySeparatorChar).Length == 0)
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, "You must select a directory within a share on the Galsatec Drive.", MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    });
                    return null;
                }

                // The full path, drive letter included, is remembered so that the next picker
                // opens at the same place.
                InitialImportDestinationDirectory = selectedPath;
                return destinationDirectory;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager: Failed to select import source. Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(null, "Whoops. An error occured when trying to determine the import destination.\r\n\r\nError=" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                });
                return null;
            }
        }

        /// <summary>
        /// Runs on the UI thread; going through the ImportWindow getter creates the window on first
        /// use.
        /// </summary>
        private static void ShowImportWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ImportWindow.Show();
                ImportWindow.Visibility = Visibility.Visible;
            });
        }

        private static void CloseImportWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ImportWindow.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Answer from CheckIfFileItemExists: an exception when the file details could not be read,
        /// otherwise whether to upload.
        /// </summary>
        private delegate void FileItemExistsCallback(Exception? ex, bool shouldUpload);
        /// <summary>
        /// Per-entry result used by ImportItem; a non-null error is turned into an exception there.
        /// </summary>
        private delegate void ImportOperationCallback(bool success, GalsatecError? error);
    }
}
