/*
 * Keeps recovered working files in a "restore" folder inside the cache directory and tracks them
 * in a lazily loaded static list. DeleteWithoutKeeping removes a file outright, DeletePermanently
 * sends it to the Recycle Bin or deletes it directly, and DeleteButKeep moves it into the trash
 * under a timestamped name, falling back to DeletePermanently. The list is read from disk on first
 * use, grows as files are kept, is pruned when read sorted, and is cleared when the trash is
 * purged on sign-out or cache relocation. Start creates the folder and wires up that relocation
 * purge.
 */
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Notifications;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.Managers.Trash
{
    internal class TrashManager
    {
        /// <summary>
        /// Raised after DeleteButKeep adds a new item to the cache and after Invalidate empties it,
        /// so listeners can update without re-reading the folder.
        /// </summary>
        public static event TrashItemAddedListener? TrashItemAddedListener;
        public static event TrashClearedListener? TrashClearedListener;

        /// <summary>
        /// Null means not loaded yet; the CachedTrashItems getter fills it from disk on first read,
        /// so code reads the property rather than this field.
        /// </summary>
        private static List<TrashItem>? _CachedTrashItems;
        private static string? _TrashDirectory;
        private static TrashBrowserWindow? TrashBrowserWindow { get; set; }

        private static List<TrashItem>? CachedTrashItems
        {
            get
            {
                _CachedTrashItems ??= GetContent();

                return _CachedTrashItems;
            }
            set => _CachedTrashItems = value;
        }

        /// <summary>
        /// A sorted list of Trash items (according to their date deleted) with items which no longer exist removed.
        /// </summary>
        public static List<TrashItem> TrashItemsSortedByAge
        {
            get
            {
                List<TrashItem> items;

                // On the first load the list was just enumerated from disk, so pruning is skipped;
                // later reads drop entries whose files no longer exist and store the pruned copy
                // as the new cache.
                if (_CachedTrashItems == null)
                {
                    items = CachedTrashItems;
                }
                else
                {
                    items = RemoveDeletedEntriesFromContent(CachedTrashItems);

                    CachedTrashItems = items;
                }

                // Sorts the cached list itself in place, oldest deletion first, and returns that
                // same list, so callers share the cache rather than a copy.
                items.Sort((item1, item2) => item1.DateDeleted.CompareTo(item2.DateDeleted));

                return items;
            }
        }

        /// <summary>
        /// The total disk space used by the Trash.
        /// </summary>
        public static long TotalSpaceUsed
        {
            get
            {
                long diskSpaceUsed = 0;

                // Sums cached sizes without pruning vanished files, loading the cache from disk
                // first if it has not been read.
                foreach (TrashItem item in CachedTrashItems!)
                    diskSpaceUsed += item.Size;

                return diskSpaceUsed;
            }
        }

        public static string TrashDirectory
        {
            get
            {
                // Computed once from SystemSettings.Cache.Directory; Invalidate clears the backing
                // field so the next read follows a changed cache location.
                _TrashDirectory ??= Path.Combine(SystemSettings.Cache.Directory, "restore");

                return _TrashDirectory;
            }
            private set => _TrashDirectory = null;
        }

        #region Public Methods

        /// <summary>
        /// Commences proceedings.
        /// </summary>
        public static void Start()
        {
            Logger.i("TrashManager: Starting");

            FileSystemUtils.CreateApplicationDirectory(TrashDirectory, FileAttributes.Directory);

            // The handler receives the previous cache location so Invalidate deletes the trash
            // folder there and recreates one under the new location.
            Configuration.OnCacheLocationChanged += oldCacheLocation =>
            {
                Invalidate("CacheLocationChanged", oldCacheLocation);
            };
        }

        public static void SignOut()
        {
            // Trash contents survive sign-out only when the user chose to preserve working files.
            if (!Configuration.PreserveWorkingFilesOnSignOut)
                Invalidate("signed-out");
        }

        /// <summary>
        /// Whether the given cache path is stored within the Trash.
        /// </summary>
        public static bool IsTrashFileForCachePath(string? cachePath)
        {
            // A plain prefix test against the current trash folder; a null path is never a trash
            // file.
            return cachePath != null && cachePath.StartsWith(TrashDirectory);
        }

        /// <summary>
        /// Displays (and initialises) the trash browser window.
        /// </summary>
        public static void ShowTrashBrowser()
        {
            // A closed window is replaced with a new one; otherwise the existing window is shown
            // again.
            if (TrashBrowserWindow == null || TrashBrowserWindow.IsClosed)
                TrashBrowserWindow = new();

            TrashBrowserWindow?.ShowWindow();
        }

        /// <summary>
        /// Deletes the specified working file without keeping it (much like DeletePermanently except with a delay.)
        /// Use this when preserving the working file is okay (because we're just going to overwrite it later.)
        /// </summary>
        /// <param name="cachePath"></param>
        public static async Task DeleteWithoutKeeping(string? cachePath)
        {
            // File.Exists returns false for null, so a null path does nothing; the 50 ms delay is
            // awaited only after a successful delete, and failures are logged and swallowed.
            if (File.Exists(cachePath))
            {
                try
                {
                    File.Delete(cachePath);

                    await Task.Delay(50);
                }
                catch (Exception e)
                {
                    Logger.w($"TrashManager: Failed to remove {cachePath}. Reason: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Deletes the specified working file permanently. Use this when the user has explicitly requested for the directory
        /// item to be deleted.
        /// </summary>
        public static void DeletePermanently(string niceName, string? cachePath)
        {
            if (cachePath != null && File.Exists(cachePath))
            {
                // niceName only feeds log messages here and in DeleteFile; the file acted on is
                // always cachePath.
                niceName = TempFileMapper.FilenameForFileAtPath(niceName, true);

                try
                {
                    FileInfo cacheFileInfo = new(cachePath);

                    // Empty files skip the Recycle Bin and are deleted directly.
                    if (cacheFileInfo.Length == 0)
                    {
                        DeleteFile(niceName, cachePath);

                        return;
                    }

                    // Sparse files also skip the Recycle Bin; their stored ranges are removed from
                    // the database, keyed by the cache path, before the file is deleted.
                    if (cacheFileInfo.Attributes.HasFlag(FileAttributes.SparseFile))
                    {
                        Logger.w($"TrashManager: Permanently deleting a sparse file: '{niceName}'");

                        GalsatecDatabase.SparseFiles.DeleteRangesForFileName(cachePath);

                        DeleteFile(niceName, cachePath);

                        return;
                    }

                    // OnlyErrorDialogs shows UI only when recycling fails; any exception falls
                    // through to the catch, which deletes the file directly.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(cachePath,
                                      Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                                      Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

                    Logger.i($"TrashManager: Recycled '{niceName}'");
                }
                catch (Exception e)
                {
                    Logger.w($"TrashManager: Failed to recycle '{niceName}'. Reason: {e.Message}");

                    DeleteFile(niceName, cachePath); // fallback
                }
            }
        }

        /// <summary>
        /// Keeps (rather than deletes) the specified working file until User preferences indicated otherwise.
        /// Use this when the user has indirectly removed a directory entry via an action unrelated to deletion.
        /// </summary>
        public static void DeleteButKeep(string niceName, string? cachePath)
        {
            if (cachePath != null && File.Exists(cachePath))
            {
                try
                {
                    niceName = TempFileMapper.FilenameForFileAtPath(niceName, true);

                    // Touched before the FileInfo is taken, because the TrashItem built from that
                    // FileInfo takes its DateDeleted from LastWriteTime, which the support report
                    // uses to compute time until cleaning.
                    FileSystemUtils.TouchFile(cachePath);

                    FileInfo cacheFileInfo = new(cachePath);

                    // Empty, sparse and oversized files (at or above LargeFileSize) are not kept;
                    // they go through DeletePermanently instead.
                    if (cacheFileInfo.Length == 0 || cacheFileInfo.Attributes.HasFlag(FileAttributes.SparseFile))
                    {
                        DeletePermanently(niceName, cachePath);

                        return;
                    }

                    if (cacheFileInfo.Length >= SystemSettings.CacheCleaner.Size.LargeFileSize)
                    {
                        Logger.w($"TrashManager: '{niceName}' is too large to keep ({cacheFileInfo.Length.HumaniseBytes()})");

                        DeletePermanently(niceName, cachePath);

                        return;
                    }

                    string timestampSeparator = SystemSettings.TrashManager.TimestampSeparator;
                    string timestampFormat = SystemSettings.TrashManager.TimestampFormat;

                    string extension = Path.GetExtension(niceName) ?? "";
                    niceName = Path.GetFileNameWithoutExtension(niceName);

                    // Shortens the base name so name, separator, timestamp format and extension
                    // fit within MAX_PATH; e.g. MAX_PATH 100, a 15-character format, a 1-character
                    // separator and ".docx" leave 79 characters. The extension is set aside first
                    // so truncation never cuts it.
                    int maxPathLength = SystemSettings.TrashManager.MAX_PATH - timestampFormat.Length - timestampSeparator.Length - extension.Length;

                    if (niceName.Length > maxPathLength)
                        niceName = niceName.Substring(0, maxPathLength);

                    niceName += extension;

                    string timestamp = DateTime.UtcNow.ToString(timestampFormat);

                    // The timestamp suffix added here is what TrashItem.HumanisedName strips back
                    // off when displaying the item.
                    string trashFileName = $"{FileSystemUtils.FileNameByAddingPostfixIdentifier(niceName, timestamp, timestampSeparator)}";
                    string trashF8ilepath = Path.Combine(TrashDirectory, trashFileName);

                    TrashItem trashItem = new(trashF8ilepath, cacheFileInfo);

                    // Owner files are deleted outright rather than kept; the TrashItem is built
                    // first only to run that check on the trash name.
                    if (trashItem.IsOwnerFile)
                    {
                        DeleteFile(niceName, cachePath);

                        return;
                    }

                    File.Move(cachePath, trashF8ilepath);

                    // Equality is by trash path, so an item already cached for that path is
                    // neither added twice nor announced again.
                    if (!CachedTrashItems!.Contains(trashItem))
                    {
                        CachedTrashItems.Add(trashItem);

                        TrashItemAddedListener?.Invoke(trashItem);
                    }

                    Logger.i($"TrashManager: Keeping '{niceName}'");
                }
                catch (Exception e)
                {
                    Logger.w($"TrashManager: Failed to keep '{niceName}'. Reason: {e.Message}");

                    // If keeping fails the user is warned and removal continues through
                    // DeletePermanently; if the move had already happened, DeletePermanently finds
                    // nothing at cachePath and does nothing.
                    NotificationManager.ShowWarning(
                        $"{Strings.WORKING_FILE_RECOVERY}\n" +
                        $"{Strings.FAILED_TO_SAVE_FILE}\n" +
                        $"{niceName}");

                    DeletePermanently(niceName, cachePath); // fallback
                }
            }
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            long totalSize = 0;

            // Reading TrashItemsSortedByAge prunes and sorts the cache, so the report lists
            // existing items oldest first.
            var content = TrashItemsSortedByAge;

            content.ForEach(item => totalSize += item.Size);

            await writer.WriteLineAsync("Trash Manager:");
            await writer.WriteLineAsync($"  - Location: {TrashDirectory}");
            await writer.WriteLineAsync($"  - Item Count: {content.Count}");
            await writer.WriteLineAsync($"  - Total Space Used: {totalSize.HumaniseBytes()}");
            await writer.WriteLineAsync();
            await writer.WriteLineAsync("Items:");

            DateTime now = DateTime.Now;

            foreach (TrashItem item in content)
            {
                TimeSpan timeElapsed = now.Subtract(item.DateDeleted);

                // Remaining time is the configured expiry minus the time since deletion; a 7-day
                // expiry and an item deleted 2 days ago reports 5 days, and overdue items give a
                // negative span.
                TimeSpan timeUntilCleaned = Configuration.CacheFileExpiry - timeElapsed;

                await writer.WriteLineAsync($"  - '{item.HumanisedName}'");
                await writer.WriteLineAsync($"        • Date Deleted:       {item.HumanisedDateDeleted}");
                await writer.WriteLineAsync($"        • File Size:          {item.HumanisedSize}");
                await writer.WriteLineAsync($"        • Filename:           {item.RawName}");
                await writer.WriteLineAsync($"        • Likely Type:        {item.HumanisedLikelyFileTypes}");
                await writer.WriteLineAsync($"        • Will be cleaned in: {timeUntilCleaned.HumanizeRemaining()}");
            }

            await writer.WriteLineAsync();
            await writer.WriteLineAsync("Note:");
            await writer.WriteLineAsync("Files will be cleaned sooner should disk space be low.");
        }

        #endregion Public Methods

        #region Private Methods

        private static List<TrashItem>? RemoveDeletedEntriesFromContent(List<TrashItem>? originalContent)
        {
            // Removes from a copy while iterating the original, because removing from the list
            // being enumerated would throw.
            List<TrashItem>? content = new(originalContent);

            foreach (TrashItem item in originalContent!)
            {
                if (!File.Exists(item.RawFilePath))
                    content.Remove(item);
            }

            return content;
        }

        private static List<TrashItem> GetContent()
        {
            List<TrashItem> content = new();

            try
            {
                DirectoryInfo info = new(TrashDirectory);

                // Only top-level files are listed; an enumeration error is logged and whatever was
                // collected so far, possibly nothing, is returned.
                var items = info.EnumerateFiles("*", SearchOption.TopDirectoryOnly);

                foreach (var item in items)
                {
                    TrashItem trashItem = new(item.FullName, item);

                    content.Add(trashItem);
                }
            }
            catch (Exception e)
            {
                Logger.w($"TrashManager: Failed to list content. Reason:{e.Message}");
            }

            return content;
        }

        /// <summary>
        /// Deletes directly without the Recycle Bin; a null or missing path is ignored and failures
        /// are only logged.
        /// </summary>
        private static void DeleteFile(string niceName, string? cachePath)
        {
            if (cachePath != null && File.Exists(cachePath))
            {
                niceName = TempFileMapper.FilenameForFileAtPath(niceName, true);

                try
                {
                    File.Delete(cachePath);

                    Logger.i($"TrashManager: Deleted '{niceName}'");
                }
                catch (Exception e)
                {
                    Logger.w($"TrashManager: Failed to delete '{niceName}'. Reason: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Invalidates the contents of the Trash (much like logging out :D), purging the Trash directory
        /// </summary>
        private static void Invalidate(string reason, string? overriddenOldCacheLocation = null)
        {
            try
            {
                // Clearing the backing field makes TrashDirectory recompute from the current cache
                // setting before the folder is recreated below.
                _TrashDirectory = null;

                // After a cache move, the folder under the old location is deleted rather than the new one.
                string trashDirectory = overriddenOldCacheLocation != null ? Path.Combine(overriddenOldCacheLocation, "restore") : TrashDirectory;

                if (Directory.Exists(trashDirectory))
                    Directory.Delete(trashDirectory, true);

                FileSystemUtils.CreateApplicationDirectory(TrashDirectory, FileAttributes.Directory);

                // If the cache was never loaded, this getter first reads the freshly created empty
                // folder, then the list is cleared.
                CachedTrashItems!.Clear();

                TrashClearedListener?.Invoke();

                Logger.w($"TrashManager: Removed recovery files ({reason})");
            }
            catch (Exception e)
            {
                Logger.e($"TrashManager: Failed to remove recovery (${reason}). Reason: {e.Message}");
            }
        }

        #endregion Private Methods
    }
}
