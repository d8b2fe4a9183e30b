/*
 * Keeps an in-memory picture of the offline bookmarks and their items, seeded from the saved store
 * by Start and rebuilt from the server by Refresh. Refresh lists the entries, walks each one
 * through AddFilesForEntry and AddFile, publishes the result with Use, then downloads, cleans up
 * the local copies and saves. Use swaps three dictionaries under LockObject, and every reader, the
 * nested Filesystem class included, looks them up or copies them under that same lock. RefreshLog
 * keeps a bounded, timestamped history that is shown as a file in the folder.
 */
using DokanNet;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galsatec.Managers.OfflineFiles
{
    /// <summary>
    /// Bookmarks kept available offline, shown in the Offline Files folder at the root of the
    /// drive as "\Offline Files\&lt;bookmark name&gt;\...". A refresh lists the offline entries
    /// (/offline), walks each entry's metadata (/offline/metadata/&lt;id&gt;&lt;path&gt;), downloads
    /// the files whose local copy is missing or out of date, removes the copies no longer listed,
    /// and saves the list, so the folder can be read while the server cannot be reached.
    /// </summary>
    internal static class OfflineFilesManager
    {
        /// <summary>
        /// Guards Entries, Files and FilesByDrivePath. In this code they are only replaced as a
        /// whole by Use, never changed in place, so a copy taken under the lock stays consistent.
        /// </summary>
        private static readonly object LockObject = new();
        /// <summary>
        /// Keyed by offline id.
        /// </summary>
        private static Dictionary<string, OfflineEntry> Entries = new();
        /// <summary>
        /// Keyed by the id AddFile builds. For offline id abc and item path /x/y.txt, that id is
        /// abc, the remote separator, then x/y.txt, and the top item ends with the separator alone.
        /// </summary>
        private static Dictionary<string, OfflineFile> Files = new();
        /// <summary>
        /// Drive paths, in lower case, of every offline file and folder.
        /// </summary>
        private static Dictionary<string, OfflineFile> FilesByDrivePath = new();

        /// <summary>
        /// A semaphore rather than a lock because Refresh awaits while holding it. A second caller
        /// waits its turn instead of being skipped, so refreshes queue up.
        /// </summary>
        private static readonly SemaphoreSlim RefreshLock = new(1, 1);
        /// <summary>
        /// Set by SignedIn and SignedOut and polled by the refresh loop, without LockObject.
        /// </summary>
        private static bool IsSignedIn;
        private static bool IsRefreshLoopRunning;
        /// <summary>
        /// MinValue means no refresh has finished. The refresh loop and the support bundle both
        /// read it.
        /// </summary>
        private static DateTime LastRefreshed = DateTime.MinValue;

        public static string DirectoryDrivePath => SystemSettings.FileSystem.LocalPathSeparatorString + SystemSettings.OfflineFiles.Directory.Name;

        public static bool ShouldShowInExplorer
        {
            get
            {
                lock (LockObject)
                {
                    // The folder is shown only when the setting is on and at least one entry is
                    // known.
                    return Configuration.UseOfflineFiles && Entries.Count > 0;
                }
            }
        }

        /// <summary>
        /// The top of each offline bookmark, named as the bookmark, and the refresh log once there
        /// is one.
        /// </summary>
        public static List<FileItem> RootFilesInfo
        {
            get
            {
                var list = new List<FileItem>();
                lock (LockObject)
                {
                    foreach (var file in Files.Values)
                    {
                        // An empty FullPath marks the top item of a bookmark, which Use renames to
                        // the bookmark's name.
                        if (string.IsNullOrEmpty(file.File.FullPath))
                        {
                            list.Add(file.File);
                        }
                    }
                }
                // RefreshLog has its own lock, so this check runs outside LockObject.
                if (RefreshLog.HasContent)
                {
                    list.Add(RefreshLog.FileItem);
                }
                return list;
            }
        }

        /// <summary>
        /// Shows what was kept offline last time, before the drive mounts and without the server.
        /// </summary>
        public static void Start()
        {
            // Entries are rebuilt from the parents of the stored files. An entry with no stored
            // items therefore does not come back, and parents sharing an id collapse into the last
            // one read.
            var files = OfflineFilesStore.Load();
            var entries = new Dictionary<string, OfflineEntry>();
            foreach (var file in files.Values)
            {
                entries[file.Parent.OfflineId] = file.Parent;
            }
            Use(entries, files);
            Logger.i($"OfflineFiles[Start] {entries.Count} entries, {files.Count} items");
        }

        /// <summary>
        /// Refreshes now, then every Configuration.OfflineFilesRefreshPeriod while signed in.
        /// </summary>
        public static void SignedIn()
        {
            IsSignedIn = true;
            Invalidate("Signed in");

            // Repeated sign-ins start no second loop. If the user signs in again within a minute
            // of signing out, the old loop is still running, sees IsSignedIn true again and simply
            // carries on.
            if (!IsRefreshLoopRunning)
            {
                IsRefreshLoopRunning = true;
                ThreadUtils.RunActionInBackground(async () =>
                {
                    while (IsSignedIn)
                    {
                        // The loop wakes once a minute and refreshes only once the period has
                        // passed since LastRefreshed. With a 15-minute period and a refresh at
                        // 10:00, the next one starts on the first wake at or after 10:15.
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        if (IsSignedIn && DateTime.Now.Subtract(LastRefreshed) >= Configuration.OfflineFilesRefreshPeriod)
                        {
                            // Awaited, so the loop never starts a refresh while its own previous
                            // one is running.
                            await Refresh(null);
                        }
                    }
                    IsRefreshLoopRunning = false;
                });
            }
        }

        /// <summary>
        /// The signed-out user's offline copies are removed along with the rest of their cache.
        /// </summary>
        public static void SignedOut()
        {
            IsSignedIn = false;
            try
            {
                // A failure here is only logged. The in-memory state below is still emptied, which
                // hides the folder.
                GalsatecDatabase.OfflineFiles.Clear();
                if (Directory.Exists(SystemSettings.OfflineFiles.Directory.Location))
                {
                    Directory.Delete(SystemSettings.OfflineFiles.Directory.Location, true);
                }
            }
            catch (Exception e)
            {
                Logger.w($"OfflineFiles[SignOut] Failed to remove offline files. Reason: {e.Message}");
            }
            Use(new Dictionary<string, OfflineEntry>(), new Dictionary<string, OfflineFile>());
            RefreshLog.Clear();
        }

        public static void Invalidate(string reason)
        {
            Logger.i($"OfflineFiles[Invalidate] {reason}");
            // Fire-and-forget. Any errors are caught and logged inside Refresh.
            ThreadUtils.FireAsync(() => Refresh(null), "OfflineFiles.Refresh");
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            List<OfflineFile> files;
            List<OfflineEntry> entries;
            // The lists are copied under the lock and written afterwards, since awaits cannot
            // happen inside a lock.
            lock (LockObject)
            {
                files = Files.Values.ToList();
                entries = Entries.Values.ToList();
            }

            await writer.WriteLineAsync("Offline Files:");
            await writer.WriteLineAsync($"  - Enabled: {Configuration.UseOfflineFiles}");
            await writer.WriteLineAsync($"  - Location: {SystemSettings.OfflineFiles.Directory.Location}");
            await writer.WriteLineAsync($"  - Refresh period: {Configuration.OfflineFilesRefreshPeriod}");
            await writer.WriteLineAsync($"  - Last refreshed: {(LastRefreshed == DateTime.MinValue ? "Never" : LastRefreshed.ToString())}");
            await writer.WriteLineAsync();
            foreach (var entry in entries)
            {
                await writer.WriteLineAsync($"  - {entry.OfflineId}: '{entry.BookMark?.Name}' (share {entry.BookMark?.ShareId}, path '{entry.BookMark?.ShortPath}')");
                foreach (var file in files.Where(f => f.Parent.OfflineId == entry.OfflineId))
                {
                    // Folders print as folder. Files give their on-disk length or "not on disk",
                    // next to the size and date the server reported.
                    var local = file.File.IsDirectory ? "folder" : (File.Exists(file.File.ItemFullLocalPath) ? $"{new FileInfo(file.File.ItemFullLocalPath).Length} bytes on disk" : "not on disk");
                    await writer.WriteLineAsync($"      • '{file.File.FullPath}' ({file.File.Size} bytes, {file.File.Modified}) - {local}");
                }
            }
            await writer.WriteLineAsync();
            await writer.WriteLineAsync("Refresh Log:");
            await writer.WriteLineAsync(RefreshLog.Content);
        }

        #region Refresh

        /// <summary>
        /// One refresh runs at a time. Files under forceDrivePath are downloaded again even if the
        /// local copy looks current; a null path forces none.
        /// </summary>
        private static async Task Refresh(string forceDrivePath)
        {
            // Returns without a log line when the feature is off or the drive is offline.
            if (!Configuration.UseOfflineFiles || FileSystemManager.IsOffline)
            {
                return;
            }

            await RefreshLock.WaitAsync();
            try
            {
                // The error callback completes with null. Null is the only failure signal Request
                // returns.
                string parentsJSON = await Request<string>(completion => GalsatecClient.ListOffline(
                    metadata => completion(metadata),
                    error =>
                    {
                        Logger.e($"OfflineFiles[Refresh] Failed to list offline files. Reason: {error}");
                        completion(null);
                    }));
                if (parentsJSON == null)
                {
                    RefreshLog.Add("Failed to list the offline files");
                    return;
                }

                var entries = new Dictionary<string, OfflineEntry>();
                // Unparseable JSON is treated as an empty list. Invalid entries are dropped, and a
                // repeated id keeps the last one.
                foreach (var entryDict in JSONUtils.ListOfDictionariesForString(parentsJSON) ?? new List<Dictionary<string, object>>())
                {
                    var entry = new OfflineEntry(entryDict);
                    if (entry.IsValid)
                    {
                        entries[entry.OfflineId] = entry;
                    }
                }

                var files = new Dictionary<string, OfflineFile>();
                foreach (var entry in entries.Values)
                {
                    // On failure the entry's previously known items are rebuilt from their saved
                    // dictionaries against the new entries, so they point at the new entry object
                    // and replace any partial items from this walk that share their ids.
                    if (!await AddFilesForEntry(entry, "", entries, files))
                    {
                        // The last known items of an entry that cannot be read are kept.
                        RefreshLog.Add($"Failed to read '{entry.BookMark.Name}'");
                        lock (LockObject)
                        {
                            foreach (var known in Files.Values.Where(f => f.Parent.OfflineId == entry.OfflineId))
                            {
                                files[known.Id] = OfflineFile.OfflineFileForDictionary(known.ExportDictionary, entries);
                            }
                        }
                    }
                }

                // The order matters. DownloadFiles reads the FilesByDrivePath set by Use, cleanup
                // must see the local paths of the files just kept, and Save stores the raw list
                // JSON with the files.
                Use(entries, files);
                await DownloadFiles(forceDrivePath);
                RemoveFilesNoLongerOffline(entries, files);
                OfflineFilesStore.Save(parentsJSON, files);

                LastRefreshed = DateTime.Now;
                RefreshLog.Add($"Refreshed {entries.Count} offline item(s)");
                // The drive and Explorer are told to reread, so the new folder contents appear.
                FileSystemManager.Invalidate(false);
                NativeMethods.SendChangedNotificationForDirectory(DirectoryDrivePath);
            }
            catch (Exception e)
            {
                // LastRefreshed stays unchanged here, so the signed-in loop tries again on its
                // next wake.
                Logger.e($"OfflineFiles[Refresh] Failed. Reason: {e}");
                RefreshLog.Add($"Refresh failed: {e.Message}");
            }
            finally
            {
                // Released on every path, including the early return when listing fails.
                RefreshLock.Release();
            }
        }

        /// <summary>
        /// Adds the item at path (relative to the offline bookmark) and, for a folder, everything
        /// in it. Returns false when any metadata could not be read.
        /// </summary>
        private static async Task<bool> AddFilesForEntry(OfflineEntry entry, string path, Dictionary<string, OfflineEntry> entries, Dictionary<string, OfflineFile> files)
        {
            // An empty path reads the bookmarked item itself. Deeper paths come from the
            // children's own "path" values.
            string metadata = await Request<string>(completion => GalsatecClient.MetadataForOfflineFile(entry.OfflineId, path,
                result => completion(result),
                error =>
                {
                    Logger.e($"OfflineFiles[Refresh] Failed to read '{entry.BookMark.Name}{path}'. Reason: {error}");
                    completion(null);
                }));
            var item = metadata == null ? null : JSONUtils.DictionaryForJSON(metadata);
            if (item == null)
            {
                return false;
            }

            AddFile(entry, item, entries, files);
            // A file is added above and needs no further requests.
            if (!DictUtils.GetBoolean(item, "is_dir"))
            {
                return true;
            }

            bool success = true;
            // Each subfolder costs one metadata request and recursion. Plain files are added
            // straight from the listing. The &= keeps walking the other children after a failure
            // and only reports it at the end.
            foreach (var child in DictUtils.GetList<Dictionary<string, object>>(item, "contents"))
            {
                if (DictUtils.GetBoolean(child, "is_dir"))
                {
                    success &= await AddFilesForEntry(entry, DictUtils.GetString(child, "path") ?? "", entries, files);
                }
                else
                {
                    AddFile(entry, child, entries, files);
                }
            }
            return success;
        }

        private static void AddFile(OfflineEntry entry, Dictionary<string, object> metadata, Dictionary<string, OfflineEntry> entries, Dictionary<string, OfflineFile> files)
        {
            // A copy, so removing "contents" leaves the caller's dictionary unchanged. The stored
            // metadata then describes just this item, not its children.
            var itemMetadata = new Dictionary<string, object>(metadata);
            itemMetadata.Remove("contents");
            var id = entry.OfflineId + SystemSettings.FileSystem.RemotePathSeparatorString + (DictUtils.GetString(itemMetadata, "path") ?? "").Trim(SystemSettings.FileSystem.RemotePathSeparator);
            // The same shape OfflineFile reads and the store saves. writable is false because
            // offline items are read-only.
            var dict = new Dictionary<string, object>
            {
                { "id", id },
                { "offline_id", entry.OfflineId },
                { "share", entry.BookMark.ShareId },
                { "share_name", entry.BookMark.Share?.Name ?? string.Empty },
                { "writable", false },
                { "metadata", itemMetadata },
            };
            // This throws for an offline id missing from entries. Refresh always passes the
            // dictionary the entry came from, so the lookup holds.
            var file = OfflineFile.OfflineFileForDictionary(dict, entries);
            files[file.Id] = file;
        }

        private static async Task DownloadFiles(string forceDrivePath)
        {
            List<KeyValuePair<string, OfflineFile>> files;
            lock (LockObject)
            {
                // The pairs are copied so downloads run without holding LockObject.
                files = FilesByDrivePath.ToList();
            }

            foreach (var (drivePath, offlineFile) in files)
            {
                var file = offlineFile.File;
                if (file.IsDirectory)
                {
                    continue;
                }
                // The keys are lower-case and forceDrivePath may not be, hence the
                // case-insensitive prefix test.
                var forced = forceDrivePath != null && drivePath.StartsWith(forceDrivePath, StringComparison.OrdinalIgnoreCase);
                if (!forced && FileSystemUtils.ShouldUseLocallyCachedFile("offline", drivePath, file.ItemFullLocalPath, file))
                {
                    continue;
                }
                // Downloads run one at a time. A file whose share is unknown is logged and
                // skipped.
                var share = FileSystemManager.ShareForId(file.ShareId);
                if (share == null)
                {
                    RefreshLog.Add($"Cannot download '{file.Name}': its share is not available");
                    continue;
                }
                var result = await DownloadManager.DownloadOfflineFile(file, share);
                RefreshLog.Add(result == NtStatus.Success ? $"Downloaded '{file.Name}'" : $"Failed to download '{file.Name}' ({result})");
            }
        }

        /// <summary>
        /// Copies are kept in a folder per offline entry; folders of entries that are gone, and
        /// copies that are no longer listed, are deleted.
        /// </summary>
        private static void RemoveFilesNoLongerOffline(Dictionary<string, OfflineEntry> entries, Dictionary<string, OfflineFile> files)
        {
            var location = SystemSettings.OfflineFiles.Directory.Location;
            if (!Directory.Exists(location))
            {
                return;
            }
            // The paths to keep, compared case-insensitively. Only files sitting directly inside
            // each entry folder are checked against it.
            var keep = new HashSet<string>(files.Values.Select(f => f.File.ItemFullLocalPath), StringComparer.OrdinalIgnoreCase);
            foreach (var directory in Directory.GetDirectories(location))
            {
                try
                {
                    // A top-level folder whose name is not a current offline id is removed whole.
                    if (!entries.ContainsKey(Path.GetFileName(directory)))
                    {
                        Directory.Delete(directory, true);
                        continue;
                    }
                    foreach (var path in Directory.GetFiles(directory).Where(path => !keep.Contains(path)))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception e)
                {
                    // Each folder has its own try, so one failure does not stop cleanup of the
                    // rest.
                    Logger.w($"OfflineFiles[Refresh] Failed to clean '{directory}'. Reason: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The client reports through callbacks, some of them after returning.
        /// </summary>
        private static async Task<T> Request<T>(Func<Action<T>, Task> request)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the client's callback. TrySetResult ignores later calls, so only the first result
            // counts.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Awaiting the request and then the completion covers callbacks made before the
            // request returns as well as after.
            await request(result => completion.TrySetResult(result));
            return await completion.Task;
        }

        private static void Use(Dictionary<string, OfflineEntry> entries, Dictionary<string, OfflineFile> files)
        {
            // The map is built outside the lock and then swapped in. For bookmark Sales, the top
            // item's key is the folder path, the separator and sales, all lower-cased. Two
            // bookmarks with the same name share keys, and the later file wins.
            var byDrivePath = new Dictionary<string, OfflineFile>();
            foreach (var file in files.Values)
            {
                var bookmarkName = file.Parent.BookMark.Name;
                if (string.IsNullOrEmpty(file.File.FullPath))
                {
                    // The top item shows under its bookmark's name.
                    file.File.OverrideName(bookmarkName);
                }
                byDrivePath[(DirectoryDrivePath + SystemSettings.FileSystem.LocalPathSeparatorString + bookmarkName + file.File.FullPath).ToLowerInvariant()] = file;
            }

            lock (LockObject)
            {
                Entries = entries;
                Files = files;
                FilesByDrivePath = byDrivePath;
            }
        }

        #endregion

        /// <summary>
        /// The offline items as the drive sees them. They are read-only.
        /// </summary>
        public static class Filesystem
        {
            public static bool IsOfflineFileForDrivePath(string drivePath)
            {
                // The trailing separator means the folder itself does not count, only paths
                // beneath it.
                return drivePath != null && drivePath.StartsWith(DirectoryDrivePath + SystemSettings.FileSystem.LocalPathSeparatorString, StringComparison.OrdinalIgnoreCase);
            }

            public static GalsatecFile FindOfflineFileForDrivePath(string drivePath)
            {
                lock (LockObject)
                {
                    // Lower-cased to match the keys Use builds. Returns null when the path is not
                    // tracked.
                    return FilesByDrivePath.TryGetValue(drivePath.ToLowerInvariant(), out var file) ? file.File : null;
                }
            }

            public static IList<FileInformation> FindFiles(string directoryName, string searchPattern)
            {
                // Lower-cased to match the keys. Items whose key's parent directory equals it are
                // listed, sorted by name. The refresh log is not among them.
                var parent = directoryName.ToLowerInvariant();
                var found = new List<FileInformation>();
                lock (LockObject)
                {
                    foreach (var (drivePath, file) in FilesByDrivePath)
                    {
                        var name = file.File.ItemName;
                        if (string.Equals(Path.GetDirectoryName(drivePath), parent) && RegexUtils.IsDosWildcardMatch(name, searchPattern))
                        {
                            found.Add(file.File.ItemFileInfo());
                        }
                    }
                }
                return found.OrderBy(f => f.FileName).ToList();
            }

            public static void ThrowExceptionIfOfflineFileForDrivePath(string drivePath, bool showWarning = false)
            {
                if (!IsOfflineFileForDrivePath(drivePath))
                {
                    return;
                }
                if (showWarning)
                {
                    NotificationManager.ShowWarning(Strings.ERROR_CANNOT_MODIFY_OFFLINE_FILES);
                }
                // Thrown for any path inside the folder, optionally after a warning to the user.
                throw new UnauthorizedAccessException("Offline files cannot be changed: " + drivePath);
            }

            public static void MakeAvailableOffline(string drivePath)
            {
                // An existing bookmark only has its offline status updated. Otherwise a bookmark
                // is added in the background.
                var bookmark = BookmarkManager.FindBookmarkForPath(drivePath);
                if (bookmark != null)
                {
                    BookmarkManager.UpdateOfflineStatus(bookmark, true, false);
                    return;
                }
                ThreadUtils.FireAsync(() => BookmarkManager.AddBookmark(drivePath, true, false), "OfflineFiles.Add");
            }

            /// <summary>
            /// Takes either an item at the top of the Offline Files folder, or the bookmarked item
            /// or bookmark itself.
            /// </summary>
            public static void RemoveFromOfflineFiles(string drivePath)
            {
                GalsatecBookmark bookmark = null;
                if (IsOfflineFileForDrivePath(drivePath))
                {
                    // An item inside the Offline Files folder resolves to its parent bookmark. Any
                    // other path falls back to BookmarkManager below.
                    lock (LockObject)
                    {
                        if (FilesByDrivePath.TryGetValue(drivePath.ToLowerInvariant(), out var file))
                        {
                            bookmark = file.Parent.BookMark;
                        }
                    }
                }
                bookmark ??= BookmarkManager.FindBookmarkForPath(drivePath);
                if (bookmark == null)
                {
                    Logger.w($"OfflineFiles[Remove] No offline bookmark for '{drivePath}'");
                    return;
                }
                BookmarkManager.UpdateOfflineStatus(bookmark, false, false);
            }

            public static void UpdateOfflineFile(string drivePath)
            {
                Logger.i($"OfflineFiles[Update] '{drivePath}'");
                // Runs a full refresh that re-downloads everything under drivePath, even copies
                // that look current.
                ThreadUtils.FireAsync(() => Refresh(drivePath), "OfflineFiles.Update");
            }

            public static void UpdateAllOfflineFiles(string drivePath)
            {
                Logger.i($"OfflineFiles[UpdateAll] from '{drivePath}'");
                // drivePath is only logged. Every item is refreshed without forcing downloads.
                ThreadUtils.FireAsync(() => Refresh(null), "OfflineFiles.UpdateAll");
            }
        }

        /// <summary>
        /// What the refreshes did, newest last, shown as a file in the Offline Files folder.
        /// </summary>
        public static class RefreshLog
        {
            private const string Name = "Refresh Log.txt";
            private const int MaxLines = 200;
            /// <summary>
            /// Also serves as the lock object for the log.
            /// </summary>
            private static readonly List<string> Lines = new();

            public static GalsatecPseudoFileItem FileItem => new GalsatecPseudoFileItem(DirectoryDrivePath, Name);

            public static bool HasContent
            {
                get
                {
                    lock (Lines)
                    {
                        return Lines.Count > 0;
                    }
                }
            }

            public static string Content
            {
                get
                {
                    lock (Lines)
                    {
                        return string.Join(Environment.NewLine, Lines);
                    }
                }
            }

            public static void Add(string line)
            {
                Logger.i($"OfflineFiles[Log] {line}");
                lock (Lines)
                {
                    Lines.Add($"{DateTime.Now} {line}");
                    // After the 201st line, the oldest is dropped, so the log holds at most
                    // MaxLines.
                    if (Lines.Count > MaxLines)
                    {
                        Lines.RemoveAt(0);
                    }
                }
            }

            public static void Clear()
            {
                lock (Lines)
                {
                    Lines.Clear();
                }
            }

            public static bool EqualsDrivePath(string drivePath)
            {
                // True when the path names the log's pseudo file, compared case-insensitively.
                return string.Equals(drivePath, FileItem.ItemFullLocalPath, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The log is written next to the offline copies and opened in the program the system
            /// uses for text.
            /// </summary>
            public static void ShowContent()
            {
                try
                {
                    // Created first so the log can be shown before any copy exists. The file is
                    // rewritten on every call.
                    Directory.CreateDirectory(SystemSettings.OfflineFiles.Directory.Location);
                    var path = Path.Combine(SystemSettings.OfflineFiles.Directory.Location, Name);
                    File.WriteAllText(path, Content);
                    ProcessUtils.OpenWithExplorer(path);
                }
                catch (Exception e)
                {
                    Logger.w($"OfflineFiles[Log] Failed to show the log. Reason: {e.Message}");
                }
            }
        }
    }
}
