/*
 * Runs a user-driven import that copies a chosen local folder tree onto a share of the Galsatec
 * drive. Import asks for a source and a destination, then runs performImport in the background.
 * That first scans the source into ItemsToProcess, with each parent directory placed ahead of its
 * files, then creates or uploads each item in order through GalsatecClient and records the results
 * in the FileSystemCache. All state is static and shared across these steps: counters, byte
 * totals, the cancel flag and the Skip All and Replace All choices. The import window, held in
 * Listener, receives progress, and a second window asks what to do when a file already exists.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using IOPath = System.IO.Path;
using MButton = System.Windows.MessageBoxButton;
using MImage = System.Windows.MessageBoxImage;
using MResult = System.Windows.MessageBoxResult;

using GalsatecCache = Galsatec.Managers.Cache.FileSystemCache;

namespace Galsatec.Managers
{
    /// <summary>
    /// A class to move file details from a given local directory to the Galsatec drive.
    /// </summary>
    class ImportManager
    {
        /// <summary>
        /// Created lazily by the ImportWindow property, which also makes it the Listener.
        /// </summary>
        static ImportWindow? _importWindow = null;
        static FileExistsWindow? _fileExistsWindow = null;
        /// <summary>
        /// Receives prepare and import progress; it stays null until the ImportWindow getter first
        /// runs, so the Listener?. calls before that do nothing.
        /// </summary>
        static Interfaces.GalsatecImportInterface? Listener { get; set; }

        /// <summary>
        /// Guards Import against being started again while a run is in progress; it is cleared on
        /// every early exit and after the background work ends.
        /// </summary>
        public static bool IsImporting { get; protected set; }

        /// <summary>
        /// Sum of the file sizes found while preparing; directory items add zero.
        /// </summary>
        public static ulong BytesToProcess { get; protected set; }

        public static ulong BytesProcessed { get; protected set; }

        public static int SuccessCount { get; protected set; }

        public static int FailCount { get; protected set; }

        public static int SkipCount { get; protected set; }

        /// <summary>
        /// Starts at the item count, directories included, and drops by one per item in importItems
        /// unless the import was cancelled.
        /// </summary>
        public static int FilesRemaining { get; protected set; }


        /// <summary>
        /// Set by Cancel and polled between items, between scanned files and while waiting on the
        /// FileExistsWindow; Import resets it.
        /// </summary>
        static bool CancelImport { get; set; }

        /// <summary>
        /// Set when the user picks Skip All; from then on importItems counts every remaining item,
        /// directories too, as skipped without touching it.
        /// </summary>
        static bool SkipAll { get; set; }

        /// <summary>
        /// Set by Replace All so checkIfFileItemExists uploads over any existing file without
        /// asking again.
        /// </summary>
        static bool ReplaceAll { get; set; }


        /// <summary>
        /// Uses only the first character of the configured letter plus a colon, e.g. a configured
        /// "G" gives "G:".
        /// </summary>
        static string GalsatecDriveLetter => $"{Configuration.DriveLetter[0]}:";

        /// <summary>
        /// Falls back to the user's Documents folder when nothing has been saved yet; setting it
        /// saves the value back to Configuration.
        /// </summary>
        static string InitialImportSourceDirectory
        {
            get
            {
                string dir = Configuration.LastImportSourceDirectory;
                if (string.IsNullOrWhiteSpace(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return dir;
            }
            set => Configuration.LastImportSourceDirectory = value;
        }

        /// <summary>
        /// Falls back to the drive root (e.g. "G:") when no earlier destination was saved.
        /// </summary>
        static string InitialImportDestinationDirectory
        {
            get
            {
                string dir = Configuration.LastImportDestinationDirectory;
                if (string.IsNullOrWhiteSpace(dir)) dir = GalsatecDriveLetter;
                return dir;
            }
            set => Configuration.LastImportDestinationDirectory = value;
        }


        /// <summary>
        /// The files/directories to import
        /// </summary>
        static List<GalsatecImportItem>? ItemsToProcess { get; set; }

        /// <summary>
        /// Creating the window also registers it as Listener, so progress reaches it from then on.
        /// </summary>
        static ImportWindow ImportWindow
        {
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

        static FileExistsWindow FileExistsWindow
        {
            get
            {
                _fileExistsWindow ??= new FileExistsWindow();
                return _fileExistsWindow;
            }
        }


        #region - Import -

        /// <summary>
        /// Import File details from a given local directory to the Galsatec drive.
        /// </summary>
        public static void Import()
        {
            // A second call while an import is running is ignored rather than queued.
            if (IsImporting) return;

            IsImporting = true;
            CancelImport = false;

            // Counters and the Skip All and Replace All choices are reset so the answers from a
            // previous run do not carry over.
            SuccessCount = 0;
            FailCount = 0;
            SkipCount = 0;
            ReplaceAll = false;
            SkipAll = false;

            // show introduction
            if (!Configuration.IsSuppressImportIntroduction)
            {
                // The introduction is shown only while the user has not ticked its suppress box;
                // anything other than OK aborts the import.
                var result = UIUtils.AlertWithSuppressCheckbox(
                    null,
                    Strings.IMPORT_OVERVIEW,
                    MImage.Information,
                    (isChecked) => Configuration.IsSuppressImportIntroduction = isChecked);

                if (result != MResult.OK)
                {
                    IsImporting = false;
                    return;
                }
            }

            // Source Directory
            string? sourceDirectory = chooseSourceDirectory();
            if (sourceDirectory == null)
            {
                IsImporting = false;
                return;
            }

            // Destination Directory
            string? destinationDirectory = chooseDestinationDirectory();
            if (destinationDirectory == null)
            {
                IsImporting = false;
                return;
            }

            // perform import
            ThreadUtils.RunActionInBackground(async () =>
                {
                    await performImport(sourceDirectory, destinationDirectory);
                    IsImporting = false;
                });
        }

        /// <summary>
        /// Only raises the flag; the loops notice it at their next check, and an item already being
        /// processed may still finish or be stopped by the upload progress callback.
        /// </summary>
        public static void Cancel()
        {
            Logger.i($"ImportManager::Cancelling Import");
            CancelImport = true;
        }

        /// <summary>
        /// Order matters: totals and the item list are reset, the window is shown, the source is
        /// scanned, and only then are items imported. When preparation fails or is cancelled it
        /// returns without reporting ImportItemsFinished.
        /// </summary>
        static async Task performImport(string sourceDirectory, string destinationDirectory)
        {
            BytesToProcess = 0;
            BytesProcessed = 0;
            ItemsToProcess = new List<GalsatecImportItem>();

            ShowImportWindow();

            Logger.i("ImportManager:: Preparing Import from directory: " + sourceDirectory);
            Listener?.ImportPrepareStarting(destinationDirectory);

            bool success = PrepareImportUsingSourceDirectory(sourceDirectory);
            Listener?.ImportPrepareFinished(ItemsToProcess.Count);

            if (!success)
            {
                Logger.w("ImportManager: Failed to prepare files for import.");
                return;
            }

            FilesRemaining = ItemsToProcess.Count;
            Listener?.ImportItemsStarting(destinationDirectory, ItemsToProcess.Count, BytesToProcess);
            await importItems(sourceDirectory, destinationDirectory);

            Listener?.ImportItemsFinished(SuccessCount, FailCount, SkipCount);
        }

        /// <summary>
        /// Items are processed in list order, which puts every directory ahead of the files inside
        /// it.
        /// </summary>
        static async Task importItems(string sourceDirectory, string destinationDirectory)
        {
            var items = ItemsToProcess;
            Logger.i($"ImportManager:: Importing {items?.Count ?? 0} files");

            if (items != null)
            {
                foreach (var item in items)
                {
                    try
                    {
                        // Returning here still runs the finally block, but that block skips its
                        // progress update once CancelImport is set.
                        if (CancelImport)
                        {
                            return;
                        }

                        if (SkipAll)
                        {
                            SkipCount++;
                            continue;
                        }

                        await importItem(sourceDirectory, destinationDirectory, item);
                    }
                    catch (Exception ex)
                    {
                        Logger.e("ImportManager:: Failed to import: " + item.RelativePath + ". Error=" + ex.Message);
                        FailCount++;
                        Listener?.ImportItemsFailed(item.RelativePath, ex);
                    }
                    finally
                    {
                        // Progress advances by the item's full size whether it succeeded, failed
                        // or was skipped, so the bar reaches the total even when items fail.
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
        }

        /// <summary>
        /// Works out the drive path and server path of one item and then passes it to the directory
        /// or file routine.
        /// </summary>
        static async Task importItem(string sourceDirectory, string destinationDirectory, GalsatecImportItem item)
        {
            Logger.i("ImportManager:: Import: " + item.RelativePath);

            FileInfo localFile = new FileInfo(IOPath.Combine(sourceDirectory, item.RelativePath));

            // get destination parent folder & server path from cache
            string drivePath = IOPath.Combine(destinationDirectory, item.RelativePath);
            // The server location comes from the cache for the destination path; when it is
            // unknown or has no share, the item fails before any server call.
            if (!GalsatecCache.GetServerDirectory(drivePath, out var share, out var serverDirectory) || share == null)
            {
                throw new Exception("Could not determine its location on server.");
            }

            // Joins the server directory reported by the cache with the item's name using the
            // remote path separator, not the local one.
            string serverPath = serverDirectory + SystemSettings.FileSystem.RemotePathSeparatorString + item.Name;

            if (item.IsDirectory)
            {
                // create directory
                await importDirectoryItem(drivePath, item, share, serverPath, (success, error) =>
                {
                    if (error != null)
                    {
                        // Turns a GalsatecError into an exception carrying its reason, or a
                        // default message when the reason is blank, with the underlying exception
                        // as its inner exception.
                        throw new Exception(string.IsNullOrWhiteSpace(error.Reason) ? "Failed to create directory" : error.Reason, error.Exception);
                    }
                });
            }
            else
            {
                // Import file
                await importFileItem(drivePath, item, share, serverPath, localFile, (success, error) =>
                {
                    if (error != null)
                    {
                        throw new Exception(string.IsNullOrWhiteSpace(error.Reason) ? "Failed to upload file" : error.Reason, error.Exception);
                    }
                });
            }
        }

        /// <summary>
        /// An existing directory counts as a success without a server call, so importing into a
        /// tree that already exists just reuses it.
        /// </summary>
        static async Task importDirectoryItem(string drivePath, GalsatecImportItem item, GalsatecShare share, string serverPath, ImportOperationCallback callback)
        {
            // check fo existing item
            var existingItem = GalsatecCache.GetFile(drivePath);

            // directory already exists?
            if (existingItem?.ItemIsDirectory == true)
            {
                Logger.i("ImportManager:: Directory already exists: " + item.RelativePath);
                SuccessCount++;

                callback?.Invoke(true, null);
                return;
            }

            await GalsatecClient.CreateFolder(share, serverPath, false,
                async newDirectory =>
                {
                    Logger.i("ImportManager:: Created Directory: " + item.RelativePath);
                    // The new directory is put in the cache under its drive path and its parent is
                    // invalidated, so later items placed under it can find their server directory.
                    GalsatecCache.AddFile(drivePath, newDirectory);
                    await GalsatecCache.InvalidateParentDirectory(drivePath);
                    SuccessCount++;

                    callback?.Invoke(true, null);
                },
                error =>
                {
                    Logger.e("ImportManager:: Failed to create directory: " + item.RelativePath + ". Error=" + error);
                    BytesProcessed += item.Size;

                    callback?.Invoke(false, error);
                });
        }

        /// <summary>
        /// Asks checkIfFileItemExists whether to upload, then uploads with the local file's last
        /// write time and updates the cache when it succeeds.
        /// </summary>
        static async Task importFileItem(string drivePath, GalsatecImportItem item, GalsatecShare share, string serverPath, FileInfo localFile, ImportOperationCallback callback)
        {
            // Check if a file, with the same name, already exists at this location
            Exception? existsException = null;
            bool? existsShouldUpload = null;
            await checkIfFileItemExists(localFile, drivePath, (ex, shouldUpload) =>
            {
                existsException = ex;
                existsShouldUpload = shouldUpload;
            });

            // Stop and cancel invoke no callback, so nothing is done for this file.
            if (existsShouldUpload == null)
            {
                return;
            }

            // An error reported while showing the existing-file comparison becomes a failure for
            // this file.
            if (existsException != null)
            {
                throw new Exception("Failed to access file details.", existsException);
            }

            // The user chose Skip or Skip All, or Skip All was already set; this counts as a skip
            // rather than a success or a failure.
            if (existsShouldUpload == false)
            {
                SkipCount++;
                callback?.Invoke(true, null);
                return;
            }

            await GalsatecClient.UploadFile(share, serverPath, true, localFile.FullName, localFile.LastWriteTimeUtc,
                (bytesUploaded, bytesTotal) =>
                {
                    // Adds the bytes sent for this file to the bytes already done, so the bar
                    // moves within a large file; it returns whether the import is still not
                    // cancelled.
                    Listener?.ImportItemsProgress(BytesProcessed + (ulong)bytesUploaded, BytesToProcess);
                    return !CancelImport;
                },
                async uploadedFile =>
                {
                    Logger.i("ImportManager:: Imported File: " + item.RelativePath);
                    // Records the uploaded file in the cache and invalidates its parent so the
                    // drive listing shows it.
                    GalsatecCache.AddFile(drivePath, uploadedFile);
                    await GalsatecCache.InvalidateParentDirectory(drivePath);
                    SuccessCount++;

                    callback?.Invoke(true, null);
                },
                error =>
                {
                    Logger.e("ImportManager:: Failed to import file: " + item.RelativePath + ". Error=" + error);

                    callback?.Invoke(false, error);
                });
        }

        /// <summary>
        /// Reports either an error or the decision to upload (true) or skip (false).
        /// </summary>
        delegate void FileItemExistsCallback(Exception? ex, bool shouldUpload);

        /// <summary>
        /// Resolves a name clash for one file. Skip All and Replace All answer without asking; a
        /// file missing from the cache, or cached but not valid, is uploaded; otherwise the user is
        /// asked. The callback is not invoked for Stop or for a cancel during the wait, and
        /// importFileItem reads that as "do nothing".
        /// </summary>
        static async Task checkIfFileItemExists(FileInfo localFile, string drivePath, FileItemExistsCallback callback)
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

            var fileItem = GalsatecCache.GetFile(drivePath);
            if (fileItem == null || !fileItem.IsValid)
            {
                // file does not exit
                callback?.Invoke(null, true);
                return;
            }

            // show the FileExist window
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // SetFiles may set Response to Error, in which case the window is not shown and
                // the error case below handles it.
                FileExistsWindow.SetFiles(fileItem, localFile);
                if (FileExistsWindow.Response != FileExistsResponse.Error)
                {
                    FileExistsWindow.Show();
                    FileExistsWindow.Visibility = Visibility.Visible;
                }
            });

            // wait for response
            while (FileExistsWindow.Response == FileExistsResponse.None)
            {
                // listen for import cancel
                if (CancelImport)
                {
                    // Cancelling while the prompt is open closes it and returns with no decision.
                    ThreadUtils.RunActionOnUIThread(() => FileExistsWindow.Close());
                    return;
                }

                // wait before checking again
                await Task.Delay(50);
            }

            // handle import response
            switch (FileExistsWindow.Response)
            {
                case FileExistsResponse.Stop:
                    Logger.i("ImportManager:checkIfFileItemExists(): Selected Stop");
                    // Stop cancels the whole import and gives no callback, so the current file is
                    // neither uploaded nor counted.
                    Cancel();
                    break;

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

                case FileExistsResponse.Error:
                    Logger.e("ImportManager:checkIfFileItemExists(): An error occurred when showing file exist details");
                    // Passes the window's exception with shouldUpload false; importFileItem turns
                    // it into a failure for this file.
                    callback?.Invoke(FileExistsWindow.Exception, false);
                    break;
            }
        }

        #endregion

        #region - Import Preparation -

        /// <summary>
        /// Gets file system details from a given source directory into an list of GalsatecFile items
        /// </summary>
        /// <param name="sourceDirectory">The directory to import from</param>
        static bool PrepareImportUsingSourceDirectory(string sourceDirectory)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(sourceDirectory);

                // get directory and recursively subdirectory files
                FileInfo[] sourceFiles = dirInfo.GetFiles("*", SearchOption.AllDirectories);
                foreach (FileInfo fileInfo in sourceFiles)
                {
                    if (CancelImport)
                    {
                        Logger.i($"ImportManager:: prepare source directory cancelled");
                        return false;
                    }

                    prepareImportFile(sourceDirectory, fileInfo);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager:: Failed to import directory: " + sourceDirectory + ". Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    string? msg = "Failed to import files from '" + sourceDirectory + "'.\r\n\r\nError: " + ex.Message;
                    UIUtils.Alert(null, msg, MButton.OK, MImage.Error);

                    // stop import
                    ImportWindow.Close();
                    Cancel();
                });

                return false;
            }
        }

        /// <summary>
        /// Adds one file and any missing parent directories to ItemsToProcess and adds its size to
        /// BytesToProcess; it returns true only when the file was added.
        /// </summary>
        static bool prepareImportFile(string sourceDirectory, FileInfo fileInfo)
        {
            if (CancelImport)
            {
                Logger.d1("ImportManager:: prepare source file cancelled: " + fileInfo.FullName);
                return false;
            }

            try
            {
                // Files whose names match the configured ignore pattern are left out of the list
                // and the byte total.
                if (SystemSettings.FileSystem.IgnoreFilesRegex.IsMatch(IOPath.GetFileName(fileInfo.Name)))
                {
                    Logger.d1("ImportManager:: Skipping: " + fileInfo.FullName);
                    return false;
                }

                // Strips the source folder and one separator, e.g. source "C:\Src\" trimmed to
                // "C:\Src" (6 characters) plus 1 removes 7 characters from "C:\Src\a\b.txt",
                // leaving "a\b.txt".
                string relativePath = fileInfo.FullName.Remove(0, sourceDirectory.TrimEnd(IOPath.DirectorySeparatorChar).Length + 1);

                // add file & all parent directories
                var items = ItemsToProcess;
                if (items != null)
                {
                    // Adding parent directories
                    int insertIndex = Math.Max(items.Count - 1, 0); // always add directories before files
                    // Walks up from the file's folder to the top level; the walk stops at the
                    // first ancestor already listed because its own ancestors were added with it.
                    for (string? dirPath = IOPath.GetDirectoryName(relativePath); !string.IsNullOrWhiteSpace(dirPath); dirPath = IOPath.GetDirectoryName(dirPath))
                    {
                        GalsatecImportItem directoryItem = new GalsatecImportItem(dirPath, 0, true);
                        // This relies on GalsatecImportItem equality; a duplicate directory would
                        // be created twice and counted twice.
                        if (items.Contains(directoryItem))
                        {
                            // parent directories already added
                            break;
                        }
                        else
                        {
                            // insert before file (last item)
                            items.Insert(insertIndex, directoryItem);
                            Listener?.ImportPrepareProgress(items.Count);
                        }
                    }

                    // add file item
                    items.Add(new GalsatecImportItem(relativePath, (ulong)fileInfo.Length, false));
                    Listener?.ImportPrepareProgress(items.Count);

                    // total bytes
                    BytesToProcess += (ulong)fileInfo.Length;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager:: Failed to import file: " + fileInfo.FullName + ". Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    string msg = string.Format("Failed to inspect file '{0}'.\r\n\r\nError: {1}", fileInfo.FullName, ex.Message);
                    if (UIUtils.AlertYN(null, msg, MImage.Error, Strings.OK, Strings.STOP, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonRed) == MResult.No)
                    {
                        Cancel();
                    }
                });

                return false;
            }
        }

        #endregion

        #region - Directory Selection -

        /// <summary>
        /// Choose the source directory to import files from
        /// </summary>
        static string? chooseSourceDirectory()
        {
            try
            {
                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.ShowNewFolderButton = false;
                folderBrowserDialog.Description = Strings.IMPORT_SELECT_SOURCE;
                folderBrowserDialog.SetInitialDirectory(InitialImportSourceDirectory);

                if (folderBrowserDialog.ShowDialogOnTop() != System.Windows.Forms.DialogResult.OK) return null;

                string response = folderBrowserDialog.SelectedPath;
                // Compares the selected path with the drive prefix, e.g. "G:".
                if (response.StartsWith(GalsatecDriveLetter))
                {
                    ThreadUtils.RunActionOnUIThread(() => UIUtils.Alert(null, "You cannot import files into Galsatec from a Galsatec drive.", MButton.OK, MImage.Error));
                    return null;
                }

                InitialImportSourceDirectory = response;
                return response;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager: Failed to select import source. Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() => UIUtils.Alert(null, "Whoops. An error occured when trying to determine the import source.\r\n\r\nError=" + ex.Message, MButton.OK, MImage.Error));
            }

            return null;
        }

        /// <summary>
        /// Returns the selected path with the drive prefix removed, e.g. "G:\Share\Docs" gives
        /// "\Share\Docs", and this form is what importItem combines with each relative path. The
        /// full path, prefix included, is saved for next time.
        /// </summary>
        static string? chooseDestinationDirectory()
        {
            System.Windows.Forms.FolderBrowserDialog? folderBrowserDialog;
            string response;
            string subDir;

            try
            {
                folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.ShowNewFolderButton = true;
                folderBrowserDialog.Description = Strings.IMPORT_SELECT_DESTINATION;
                folderBrowserDialog.SetInitialDirectory(InitialImportDestinationDirectory);

                if (folderBrowserDialog.ShowDialogOnTop() != System.Windows.Forms.DialogResult.OK) return null;

                response = folderBrowserDialog.SelectedPath;

                // ensure it's a subdirectory
                if (!response.StartsWith(GalsatecDriveLetter))
                {
                    // must select directory within a share
                    ThreadUtils.RunActionOnUIThread(() => UIUtils.Alert(null, "You must select a directory within a share on the Galsatec Drive.", MButton.OK, MImage.Error));
                    return null;
                }

                subDir = response[GalsatecDriveLetter.Length..];
                // A selection that is exactly the drive prefix leaves nothing after it and is
                // rejected.
                if (subDir.Length == 0)
                {
                    // must select directory within a share
                    ThreadUtils.RunActionOnUIThread(() => UIUtils.Alert(null, "You must select a directory within a share on the Galsatec Drive.", MButton.OK, MImage.Error));
                    return null;
                }

                // Save for next time
                InitialImportDestinationDirectory = response;

                return subDir;
            }
            catch (Exception ex)
            {
                Logger.e("ImportManager: Failed to select import source. Error=" + ex.Message);
                ThreadUtils.RunActionOnUIThread(() => UIUtils.Alert(null, "Whoops. An error occured when trying to determine the import destination.\r\n\r\nError=" + ex.Message, MButton.OK, MImage.Error));
            }

            return null;
        }

        #endregion

        #region - Import Window -

        /// <summary>
        /// Goes through the ImportWindow property, so the first call also creates the window and
        /// sets Listener.
        /// </summary>
        static void ShowImportWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ImportWindow.Show();
                ImportWindow.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Hides the window instead of closing it, so the same instance and Listener can be reused.
        /// </summary>
        static void CloseImportWindow()
        {
            ThreadUtils.RunActionOnUIThread(() => ImportWindow.Visibility = Visibility.Hidden);
        }

        #endregion

        /// <summary>
        /// Reports the outcome of creating one directory or uploading one file; error is null on
        /// success.
        /// </summary>
        delegate void ImportOperationCallback(bool success, GalsatecError? error);
    }
}
