/*
 * Keeps a local list of the user's server-side bookmarks, mirrors each one as a shortcut in a
 * local bookmarks directory, and exposes them as a FileItem list. StartUp clears that directory
 * and the in-memory state, recreates the directory and triggers the first Refresh. Refresh pulls
 * the bookmark pages from GalsatecClient.ListBookmarks, and UpdateFilesystemWithRefreshedBookmarks
 * reconciles them with the held list by deleting stale shortcuts and writing new ones. Add, delete
 * and offline-status changes go to the server first, then call Invalidate to force a new refresh.
 * The shared static state is the _bookmarks list (locked on the list itself), the IsRefreshing
 * flag (locked on lockObject) and lastRefreshed, which decides expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

using Galsatec.Logging;
using Galsatec.Managers.DesktopIni;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Cache;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Models;
using Galsatec.Managers.FileSystem;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers
{
    class BookmarkManager
    {
        /// <summary>
        /// Lazily built snapshot handed out by BookmarksFileInfo; StartUp,
        /// RemoveBookmarkFromFilesystem and InformExplorerBookmarksChanged set it to null so the
        /// next read rebuilds it from the current bookmarks.
        /// </summary>
        private static List<FileItem>? _bookmarksFileInfo = null;
        /// <summary>
        /// Builds the snapshot from a locked copy of the bookmarks. Once StartUp has succeeded,
        /// each read also calls Refresh, which returns at once unless the cache is expired and no
        /// refresh is running; the returned list is the state before any refresh started by this
        /// read.
        /// </summary>
        public static List<FileItem> BookmarksFileInfo
        {
            get
            {
                if (_bookmarksFileInfo == null)
                {
                    // LockedBookmarks returns a copy, so the loop below is not disturbed by other
                    // threads changing _bookmarks.
                    var src = LockedBookmarks;
                    int count = src.Count;
                    var list = new List<FileItem>(count);
                    // SetCount sizes the list without adding elements, so the span over its
                    // backing array can be filled by index; for 3 bookmarks, Count becomes 3 and
                    // the span covers indices 0 to 2.
                    CollectionsMarshal.SetCount(list, count);
                    Span<FileItem> span = CollectionsMarshal.AsSpan(list);
                    int i = 0;
                    foreach (var bookmark in src)
                        span[i++] = bookmark;
                    _bookmarksFileInfo = list;
                }
                // started is true only after StartUp manages to create the bookmarks directory;
                // before that, reading the property never contacts the server.
                if (started)
                    Refresh();
                
                return _bookmarksFileInfo;
            }
        }

        static bool started = false;

        /// <summary>
        /// Guards only _isRefreshing; the bookmark list is locked on the list instance itself.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// DateTime.MinValue marks the cache as expired. StartUp and Invalidate reset it, and a
        /// finished or failed refresh sets it to the current time.
        /// </summary>
        private static DateTime lastRefreshed = DateTime.MinValue;
        private static bool _isRefreshing = false;
        // the local bookmark cache
        private static List<GalsatecBookmark> _bookmarks = new List<GalsatecBookmark>();
        // bookmarks that failed to load because they couldn't be located on an inactive shared drive
        private static List<GalsatecBookmark> InvalidBookmarks = new List<GalsatecBookmark>();
        /// <summary>
        /// Single-flight flag that StartUp, Refresh and InvalidateBookmarks set around their work.
        /// Setting it to true also replaces InvalidBookmarks with an empty list, so that list only
        /// describes the latest pass.
        /// </summary>
        private static bool IsRefreshing
        {
            get { lock (lockObject) return _isRefreshing; }
            set { lock(lockObject) _isRefreshing = value; if(value) InvalidBookmarks = new();}
        }
        
        /// <summary>
        /// The copy is taken under a lock on whichever list instance is current; callers iterate
        /// the copy and may then change _bookmarks.
        /// </summary>
        private static List<GalsatecBookmark> LockedBookmarks
        {
            get
            {
                lock(Bookmarks)
                    return Bookmarks.ToList();
            }
        }

        private static List<GalsatecBookmark> Bookmarks
        {
            get { return _bookmarks; }
            set { _bookmarks = value; }
        }
        
        /// <summary>
        /// Compares the time since lastRefreshed with the configured ExpireTime; resetting
        /// lastRefreshed to DateTime.MinValue makes the elapsed span cover almost the whole
        /// calendar, and that is how Invalidate forces the next Refresh through.
        /// </summary>
        private static bool IsExpired
        {
            get { return DateTime.Now.Subtract(lastRefreshed) > SystemSettings.Bookmarks.ExpireTime; }
        }
        
        /// <summary>
        /// All work runs through ThreadUtils.RunActionInBackground, so the caller returns before
        /// the directory is rebuilt or the first refresh starts.
        /// </summary>
        public static void StartUp()
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                Logger.i("BookmarkManager: Starting Up");

                UpdateWindowsExplorerContextMenu();

                // Holding the flag while state is reset keeps Refresh, which the BookmarksFileInfo
                // getter can call, and InvalidateBookmarks away from the half-cleared list.
                IsRefreshing = true;
                lastRefreshed = DateTime.MinValue;
                Bookmarks = new List<GalsatecBookmark>();
                _bookmarksFileInfo = null;

                try
                {
                    // The directory is removed with all its shortcuts, so every shortcut is
                    // recreated from the server list by the refresh below; a deletion failure is
                    // only logged, and the create call further down decides started.
                    if (Directory.Exists(SystemSettings.Bookmarks.Directory))
                        Directory.Delete(SystemSettings.Bookmarks.Directory, true); // recursive
                    // The desktop.ini creation is started but not awaited, so it can run at the
                    // same time as the directory creation below.
                    Task.Run(async () =>
                    {
                        await DesktopIniManager.CreateDesktopIniForBookmarks();
                    });
                }
                catch (Exception e)
                {
                    Logger.e($"BookmarkManager: Start up - failed to delete bookmark directory. Reason:\n{e}");
                }

                // started records whether the directory was created, and it gates the refresh made
                // from the BookmarksFileInfo getter.
                started = DriveUtils.CreateDirectoryWithAttributes(SystemSettings.Bookmarks.Directory, SystemSettings.Bookmarks.DirectoryAttributes, false);
                if (!started)
                    Logger.e("BookmarkManager: Failed to start up!");

                // Must be cleared before Refresh, which returns immediately while the flag is set.
                IsRefreshing = false;

                // lastRefreshed was reset to DateTime.MinValue above, so this refresh is not
                // skipped for being unexpired.
                Refresh();
                
                // The subscription comes last, so a drive configuration change only rewrites
                // shortcuts after startup has finished its own reset.
                Configuration.OnDriveConfigChanged += Configuration_OnDriveLetterChangedListener;
            });
        }

        /// <summary>
        /// Returns true when the item is already bookmarked (after an info notice) or the server
        /// accepted the new bookmark. It returns false when My Files is off or the item fails one
        /// of the checks below; most failed checks show a warning that honours silent. The result
        /// is read from success after CreateBookmark is awaited, so it reflects whichever callback
        /// ran before that await completed.
        /// </summary>
        public static async Task<bool> AddBookmark(string filename, bool makeAvailableOffline, bool silent)
        {
            if (!Configuration.UseMyFiles) return false;
            string name = Path.GetFileName(filename);
            
            // FindBookmarkForPath matches either a shortcut name inside the bookmarks directory or
            // a cached drive destination, so both forms of path count as already bookmarked.
            if (FindBookmarkForPath(filename) != null)
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_EXISTS, "item", name);
                NotificationManager.ShowInfo(message, silent: silent);
                return true; // fine
            }
            
            // Only the parent directory is tested; a path with no parent becomes an empty string
            // here.
            if( FileSystemManager.IsBookmarkDirectory(Path.GetDirectoryName(filename) ?? String.Empty) )
            {
                Logger.w("BookmarkManager:: Cannot bookmark a bookmark (" + filename + ")");
                return false;
            }

            // Any path for which GetRootDirectoryMatching returns a value is refused with the same
            // log line and warning as the later checks.
            if (FileSystemManager.GetRootDirectoryMatching(filename) != null)
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_ADDED, "item", name);
                NotificationManager.ShowWarning(message, silent);
                return false;
            }
            
            // The as cast yields null for a cache entry that is not a GalsatecFile; the
            // null-conditional test below routes that case to the same rejection.
            var file = FileSystemCache.GetFile(filename) as GalsatecFile;
            
            if (String.IsNullOrEmpty(file?.ItemServerPath))
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_ADDED, "item", name);
                NotificationManager.ShowWarning(message, silent);
                return false;
            }
            
            // file cannot be null here, because the previous check rejects a null file together
            // with an empty server path.
            if( file.IsShortcutLink )
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_ADDED, "item", name);
                NotificationManager.ShowWarning(message, silent);
                return false;
            }
            
            var share = FileSystemManager.ShareForId(file.ItemShareId);

            if (share == null)
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_ADDED, "item", name);
                NotificationManager.ShowWarning(message, silent);
                return false;
            }
            
            var success = false;
            // On success the notice gets the offline-files title prefixed when requested, and
            // Invalidate(true) forces a refresh so the new bookmark's shortcut is created during
            // reconciliation. An offline bookmark also invalidates the offline files manager.
            // Errors always show a notification, whatever silent says.
            await GalsatecClient.CreateBookmark(share, file, makeAvailableOffline, bookmark =>
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_ADDED, "item", name);
                if (makeAvailableOffline)
                    message = Strings.OFFLINE_FILES + ":\n" + message;
                NotificationManager.ShowInfo(message, silent: silent);
                success = true;
                Invalidate(true);
                if (makeAvailableOffline)
                    OfflineFilesManager.Invalidate("Created Bookmark " + bookmark.Name);
            }, error =>
            {
                Logger.e($"BookmarkManager:: Failed to add bookmark: {filename}. Reason:\n{error}");
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_ADDED, "item", name);
                NotificationManager.ShowError(message);
                success = false;
            });

            return success;
        }

        /// <summary>
        /// Resolves the path with FindBookmarkForPath; an unknown path gives a warning that ignores
        /// silent, and the method returns false.
        /// </summary>
        public static async Task<bool> DeleteBookmark(string filename)
        {
            if (!Configuration.UseMyFiles) return false;
            string name = Path.GetFileName(filename);
            
            var bookmark = FindBookmarkForPath(filename);
            if (bookmark == null)
            {
                Logger.w("BookmarkManager: Cannot delete bookmark as it cannot be found: " + filename);
                
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_FOUND, "item", name);
                NotificationManager.ShowWarning(message);              
                return false;
            }

            return await DeleteBookmark(bookmark);
        }
        
        /// <summary>
        /// Shows a three-way dialog on the UI thread with No as the default. Yes deletes the
        /// bookmark on the server, passing silent. No leaves the bookmark and sends change
        /// notifications for the bookmarks and offline files directories. Any other result, such as
        /// the third button, keeps the bookmark but switches it to online only.
        /// </summary>
        public static void DeleteBookmarkForOfflineFile(GalsatecBookmark bookmark, bool silent)
        {
            ThreadUtils.RunActionOnUIThread(async () =>
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.REMOVE_ITEM, "item", bookmark.Name ?? String.Empty, LocaliseOptions.AppendAreYouSure);
                var result = UIUtils.AlertYNC(null, Strings.REMOVE_FROM_OFFLINE_FILES, message,
                    MessageBoxImage.Warning,
                    Strings.YES,
                    Strings.NO,
                    Strings.REMOVE_BUT_KEEP_BOOKMARK,
                    SystemSettings.Styles.CButtonRed,
                    SystemSettings.Styles.CButtonDefault,
                    SystemSettings.Styles.CButtonAmber,
                    MessageBoxResult.No);

                if( result == MessageBoxResult.Yes)
                    await DeleteBookmarkConfirmed(bookmark, silent);
                else if( result == MessageBoxResult.No)
                {
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.BookmarksDir.ItemFullLocalPath, true);
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.OfflineFilesDir?.ItemFullLocalPath, true);
                }
                else
                    UpdateOfflineStatus(bookmark, false, silent);
            });
        }
        
        public static async Task<bool> DeleteBookmark(GalsatecBookmark bookmark)
        {
            // Offline bookmarks go through the confirmation dialog and return false at once, even
            // if the user later confirms; the deletion then happens inside the dialog callback.
            if (bookmark.IsOfflineFile)
            {
                CheckWhetherToDeleteOfflineBookmark(bookmark, async () =>
                {
                    await DeleteBookmarkConfirmed(bookmark, false);
                });
                return false;
            }
            
            return await DeleteBookmarkConfirmed(bookmark, false);
        }
        
        /// <summary>
        /// Rewrites the shortcut for every bookmark already held. It polls once a second until no
        /// refresh is running and then takes the flag itself, which also empties InvalidBookmarks.
        /// </summary>
        public static void InvalidateBookmarks()
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                UpdateWindowsExplorerContextMenu();
                
                while (IsRefreshing)
                    await Task.Delay(TimeSpan.FromSeconds(1));
                
                IsRefreshing = true;
                
                Logger.d1("BookmarkManager: Drive Config Changed - updating bookmarks");               
                // Existing CachedDriveDestination values are reused, and AddBookmarkToFilesystem
                // maps them through DriveUtils.DrivePathForPath when it writes each shortcut; the
                // per-bookmark result is not collected here.
                foreach (var bookmark in LockedBookmarks)
                    AddBookmarkToFilesystem(bookmark);
                
                IsRefreshing = false;
            });
        }

        /// <summary>
        /// Any drive configuration change triggers a full rewrite of all held bookmark shortcuts.
        /// </summary>
        private static void Configuration_OnDriveLetterChangedListener(string newDriveLetter)
        {
            InvalidateBookmarks();
        }
        
        /// <summary>
        /// Does nothing unless the cache has expired and no refresh is running. Pages from
        /// ListBookmarks are accumulated into one list; for example, pages of 50, 50 and 12 entries
        /// with more = true, true, false give 112 bookmarks before reconciliation starts.
        /// </summary>
        private static void Refresh()
        {
            if (!IsExpired)
                return;
            if (IsRefreshing)
                return;
            IsRefreshing = true;
            
            ThreadUtils.RunActionInBackground(async () =>
            {
                var refreshedBookmarks = new List<GalsatecBookmark>();
                await GalsatecClient.ListBookmarks((bookmarks, more) =>
                {
                    refreshedBookmarks.AddRange(bookmarks);
                    
                    // more is false on the last page. Reconciliation runs as a separate background
                    // action, and the flag is cleared only after it finishes, so another refresh
                    // cannot start while shortcuts are still being rewritten.
                    if (!more)
                    {
                        ThreadUtils.RunActionInBackground(() =>
                        {
                            UpdateFilesystemWithRefreshedBookmarks(refreshedBookmarks);
                            lastRefreshed = DateTime.Now;
                            IsRefreshing = false;
                        });
                    }
                    
                }, error =>
                {
                    Logger.e($"BookmarkManager: Failed to retrieve bookmarks. Reason:\n{error}");
                    // A failed listing still stamps lastRefreshed, so the next attempt waits for
                    // ExpireTime unless Invalidate resets it.
                    lastRefreshed = DateTime.Now;
                    IsRefreshing = false;
                });
            });
        }

        /// <summary>
        /// Works in two passes. The first drops every held bookmark that is missing from the server
        /// list, deleting its shortcut and list entry. The second walks the server list in order:
        /// bookmarks already held are replaced in place, new ones are added only if their shortcut
        /// could be written, and the rest go to InvalidBookmarks.
        /// </summary>
        private static void UpdateFilesystemWithRefreshedBookmarks(List<GalsatecBookmark> refreshedBookmarks)
        {
            foreach (var bookmark in LockedBookmarks)
            {
                // Contains depends on GalsatecBookmark equality; any local bookmark not in the
                // server list loses its shortcut.
                if (refreshedBookmarks.Contains(bookmark)) continue;
                RemoveBookmarkFromFilesystem(bookmark);
                InformExplorerBookmarksChanged();
            }

            // dupeName holds the previous entry's name, so only consecutive equal names are
            // numbered: "Report", "report", "Report", "Notes" gives "report (1)" and "Report (2)",
            // while "A", "B", "A" gets no suffixes.
            string dupeName = "";
            var dupeCount = 0;
            
            foreach (var bookmark in refreshedBookmarks)
            {
                var name = bookmark.Name ?? String.Empty;

                // The first entry of a run is not renamed here and keeps whatever
                // NameInBookmarkDirectory it already had.
                if (string.Equals(name, dupeName, StringComparison.OrdinalIgnoreCase))
                {
                    dupeCount++;
                    bookmark.NameInBookmarkDirectory = $"{name} ({dupeCount})";
                }
                else dupeCount = 0;
                
                dupeName = name;
                
                // IndexOf uses GalsatecBookmark equality, the same test the first pass uses with
                // Contains.
                var idx = Bookmarks.IndexOf(bookmark);
                if (idx != -1)
                {
                    // The server copy replaces the held one, but the resolved destination is
                    // carried over, and no shortcut is rewritten for a bookmark that is already
                    // held.
                    bookmark.CachedDriveDestination = Bookmarks[idx].CachedDriveDestination;
                    lock (Bookmarks)
                        Bookmarks[idx] = bookmark;
                }
                else if (AddBookmarkToFilesystem(bookmark))
                {
                    lock (Bookmarks)
                        Bookmarks.Add(bookmark);
                    InformExplorerBookmarksChanged();
                }
                else
                    InvalidBookmarks.Add(bookmark);
            }
        }
        
        private static void UpdateWindowsExplorerContextMenu()
        {
            // Called at startup and on drive changes, so the query sent follows the current My
            // Files setting and mounted shares.
            WelriNiaComms.SendBookmarksAQS(AdvancedQuerySyntaxForWindowsExplorerContextMenu());
        }

        /// <summary>
        /// With My Files disabled or no mounted shares the query matches nothing; otherwise it
        /// matches items rooted in any mounted share or in the bookmarks directory.
        /// </summary>
        private static string AdvancedQuerySyntaxForWindowsExplorerContextMenu()
        {
            var mountedShares = FileSystemManager.MountedShares;
            if (!Configuration.UseMyFiles || mountedShares.Count == 0)
                return AdvancedQuerySyntax.NoMatch();
            return AdvancedQuerySyntax.Or(new []
            {
                AdvancedQuerySyntax.IsRootedInShare(mountedShares),
                AdvancedQuerySyntax.IsRootedInBookmarkDirectory()
            });
        }

        /// <summary>
        /// Writes the refresh state, every held bookmark, every invalid bookmark from the latest
        /// pass and the context-menu query for a support bundle. The query is recomputed here, so
        /// it reflects the current shares rather than the last one sent.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            await streamWriter.WriteLineAsync("State:");
            await streamWriter.WriteLineAsync($"  - LastRefreshed: {lastRefreshed}");
            await streamWriter.WriteLineAsync($"  - IsRefreshing:  {IsRefreshing}");
            await streamWriter.WriteLineAsync($"  - IsExpired:     {IsExpired}");
            
            await streamWriter.WriteLineAsync();
            
            var bookmarks = LockedBookmarks;
            await streamWriter.WriteLineAsync($"Number of bookmarks: {bookmarks.Count}");
            foreach (var bookmark in bookmarks)
            {
                await streamWriter.WriteLineAsync("  - " + bookmark.BookmarkId + ": " + bookmark.Name);
                await streamWriter.WriteLineAsync($"    Share:       '{bookmark.ItemShareId}: {bookmark.Share?.Name}'");
                await streamWriter.WriteLineAsync("    ShortPath:   '" + bookmark.ShortPath + "'");
                await streamWriter.WriteLineAsync("    Destination: '" + bookmark.CachedDriveDestination + "'");
                await streamWriter.WriteLineAsync("    LocalPath:   '" + bookmark.LocalPath + "'");
                await streamWriter.WriteLineAsync("    MimeType:    '" + bookmark.MimeType + "'");
                await streamWriter.WriteLineAsync($"    DateCreated: {bookmark.DateCreated}");
                await streamWriter.WriteLineAsync($"    IsDirectory: {bookmark.IsDirectory}");
            }

            await streamWriter.WriteLineAsync();
            
            bookmarks = InvalidBookmarks;
            await streamWriter.WriteLineAsync($"Number of invalid bookmarks: {bookmarks.Count}");
            foreach (var bookmark in bookmarks)
            {
                await streamWriter.WriteLineAsync("  - " + bookmark.BookmarkId + ": " + bookmark.Name);
                await streamWriter.WriteLineAsync($"    Share:       '{bookmark.ItemShareId}: {bookmark.Share?.Name}'");
                await streamWriter.WriteLineAsync("    ShortPath:   '" + bookmark.ShortPath + "'");
                await streamWriter.WriteLineAsync("    Destination: '" + bookmark.CachedDriveDestination + "'");
                await streamWriter.WriteLineAsync("    LocalPath:   '" + bookmark.LocalPath + "'");
                await streamWriter.WriteLineAsync("    MimeType:    '" + bookmark.MimeType + "'");
                await streamWriter.WriteLineAsync($"    DateCreated: {bookmark.DateCreated}");
                await streamWriter.WriteLineAsync($"    IsDirectory: {bookmark.IsDirectory}");
            }
            
            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("Explorer Context Menu AQS:");
            await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntaxForWindowsExplorerContextMenu());
        }

        /// <summary>
        /// Asks the same three-way question as DeleteBookmarkForOfflineFile, but with a delete
        /// title and a deferred action: Yes invokes confirmedCallback, No only sends directory
        /// change notifications, and any other result makes the bookmark online only without
        /// silencing the notice.
        /// </summary>
        private static void CheckWhetherToDeleteOfflineBookmark(GalsatecBookmark bookmark, Action? confirmedCallback)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                var prompt = LocaliseManager.LocaliseUsingKeyValue(Strings.DELETE_ITEM, "item", Strings.BOOKMARK, LocaliseOptions.None);
                prompt = prompt + " - " + bookmark.Name;
                var message = LocaliseManager.StringWithOption(Strings.MESSAGE_BOOKMARK_IS_AVAILABLE_OFFLINE, LocaliseOptions.AppendAreYouSure);
                var result = UIUtils.AlertYNC(null, prompt, message,
                    MessageBoxImage.Warning,
                    Strings.YES,
                    Strings.NO,
                    Strings.REMOVE_BUT_KEEP_BOOKMARK,
                    SystemSettings.Styles.CButtonRed,
                    SystemSettings.Styles.CButtonDefault,
                    SystemSettings.Styles.CButtonAmber,
                    MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                    confirmedCallback?.Invoke();
                else if( result == MessageBoxResult.No)
                {
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.BookmarksDir.ItemFullLocalPath, true);
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.OfflineFilesDir?.ItemFullLocalPath, true);
                }
                else
                    UpdateOfflineStatus(bookmark, false, false);
            });
        }

        /// <summary>
        /// Changes whether a bookmark is kept offline. It returns without contacting the server
        /// when the bookmark is already in the requested state or has no BookmarkId.
        /// </summary>
        public static void UpdateOfflineStatus(GalsatecBookmark bookmark, bool makeAvailableOffline, bool silent)
        {
            if (bookmark.IsOfflineFile == makeAvailableOffline)
            {
                Logger.w("Bookmarks[OfflineStatus]: '" + bookmark.Name + "' - is already available " +
                         (makeAvailableOffline ? "offline" : "online only"));
                return;
            }

            var bookmarkId = bookmark.BookmarkId;
            if (bookmarkId == null)
            {
                Logger.w("Bookmarks[OfflineStatus]: '" + bookmark.Name + "' - skipping (null bookmarkId)");
                return;
            }
            
            GalsatecClient.UpdateBookmarkOfflineStatus(bookmarkId, makeAvailableOffline, () =>
            {
                Logger.i("Bookmarks[OfflineStatus]: '" + bookmark.Name + "' - Updated to be available " +
                         (makeAvailableOffline ? "offline" : "online only"));
                
                string message;
                
                if (makeAvailableOffline)
                {
                    message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_ADDED, "item", bookmark.Name ?? String.Empty);
                    message = Strings.OFFLINE_FILES + ":\n" + message;
                }
                else
                {
                    // Given the early return, this branch is reached only for a bookmark that was
                    // offline when the call began.
                    string sourceDirectory = bookmark.IsOfflineFile
                        ? Strings.OFFLINE_FILES
                        : Strings.BOOKMARKS;
                    message = LocaliseManager.LocaliseUsingKeysAndValues(Strings.DELETED_FILE_FROM_FOLDER, 
                        new []{ "file", "folder" }, 
                        new []{ bookmark.Name ?? String.Empty, sourceDirectory });
                }
                
                NotificationManager.ShowInfo(message, silent:silent);
                
                // Success and failure both force a refresh and invalidate the offline files
                // manager, so local state is rebuilt from the server either way.
                Invalidate(true);
                OfflineFilesManager.Invalidate($"Update bookmark status {bookmark.Name}={makeAvailableOffline}");
            }, error =>
            {
                Logger.e("Bookmarks[OfflineStatus]: '" + bookmark.Name +
                         "' - Failed to update bookmark's offline status. Reason: " + error.Reason);
                NotificationManager.ShowError(bookmark.Name + "\n" + Strings.ERROR_GENERIC);
                Invalidate(true);
                OfflineFilesManager.Invalidate($"Failed to update bookmark status {bookmark.Name}={makeAvailableOffline}");
            });
        }

        /// <summary>
        /// Deletes on the server first; a failure shows a warning that honours silent and returns
        /// false. On success the notice names the offline files or bookmarks folder according to
        /// IsOfflineFile.
        /// </summary>
        private static async Task<bool> DeleteBookmarkConfirmed(GalsatecBookmark bookmark, bool silent)
        {
            if (!await DeleteBookmarkOnServer(bookmark))
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.BOOKMARK_CANNOT_BE_DELETED, "item", bookmark.Name ?? String.Empty);
                NotificationManager.ShowWarning(message, silent);
                return false;
            }
            
            string source = bookmark.IsOfflineFile ? Strings.OFFLINE_FILES : Strings.BOOKMARKS;
            var info = LocaliseManager.LocaliseUsingKeysAndValues(Strings.DELETED_FILE_FROM_FOLDER, 
                new [] { "file", "folder" }, 
                new [] { bookmark.Name ?? String.Empty, source});
            NotificationManager.ShowInfo(info, silent:silent);
            return true;
        }
        
        /// <summary>
        /// On success the shortcut and list entry are removed at once instead of waiting for the
        /// next refresh. The result is read from success after the call is awaited.
        /// </summary>
        private static async Task<bool> DeleteBookmarkOnServer(GalsatecBookmark bookmark)
        {
            var success = false;
            var bookmarkId = bookmark.BookmarkId;
            if (bookmarkId == null)
            {
                Logger.w("BookmarkManager:: Failed to delete: " + bookmark.NameInBookmarkDirectory + "' - skipping (null bookmarkId)");
                return false;
            }
            await GalsatecClient.DeleteBookmark(bookmarkId, (headers, result) =>
            {
                Logger.d1("BookmarkManager:: Deleted: " + bookmark.NameInBookmarkDirectory);
                RemoveBookmarkFromFilesystem(bookmark);
                InformExplorerBookmarksChanged();

                if (bookmark.IsOfflineFile)
                    OfflineFilesManager.Invalidate("Deleted " + bookmark.Name);
                
                success = true;
            }, error =>
            {
                Logger.e($"BookmarkManager:: Failed to delete: {bookmark.NameInBookmarkDirectory}. Reason:\n{error}");
                success = false;
            });
            return success;
        }

        /// <summary>
        /// The list entry and the snapshot are removed before the shortcut file is deleted, so a
        /// File.Delete failure is logged with the entry already gone; File.Delete does not throw
        /// for a file that is absent.
        /// </summary>
        private static void RemoveBookmarkFromFilesystem(GalsatecBookmark bookmark)
        {
            try
            {
                Logger.d1("BookmarkManager: Delete Bookmark: " + bookmark.Name);
                lock (Bookmarks)
                    Bookmarks.Remove(bookmark);
                _bookmarksFileInfo = null;
                if (bookmark.LocalPath != null)
                    File.Delete(bookmark.LocalPath);
            }
            catch (Exception e)
            {
                Logger.e($"BookmarkManager: Failed to delete bookmark from filesystem ({bookmark.Name}). Reason:\n{e}");
            }
        }

        /// <summary>
        /// Returns true only when a shortcut was written. With My Files off, the cached destination
        /// is cleared so it is resolved again later.
        /// </summary>
        private static bool AddBookmarkToFilesystem(GalsatecBookmark bookmark)
        {
            if (!Configuration.UseMyFiles)
            {
                bookmark.CachedDriveDestination = null;
                return false;
            }
            
            if (bookmark.LocalPath == null)
            {
                Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (no local path)");
                return false;
            }
            
            // The destination is resolved once and cached on the bookmark, which needs both Share
            // and ShortPath; later calls reuse the cached value without a lookup.
            if (bookmark.CachedDriveDestination == null)
            {
                if (bookmark.Share == null || bookmark.ShortPath == null)
                {
                    Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (no details)");
                    return false;
                }

                bookmark.CachedDriveDestination =
                    FileSystemCache.FindDrivePathForLink(bookmark.Share, bookmark.ShortPath, out _);
                
                if (bookmark.CachedDriveDestination == null)
                {
                    Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (path not found)");
                    return false;
                }
            }

            try
            {
                // The cached path is mapped through DrivePathForPath on every write, so a changed
                // drive configuration is applied without resolving the destination again.
                var driveDestination = DriveUtils.DrivePathForPath(bookmark.CachedDriveDestination);
                
                GalsatecUtils.CreateShortcut(bookmark.LocalPath, bookmark.ToolTip, driveDestination);
                return true;
            }
            catch(Exception e)
            {
                Logger.e($"BookmarkManager: Failed to create bookmark ({bookmark.Name}. Reason:\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Has two matching modes, and the first match wins in each. For a path whose parent is the
        /// bookmarks directory, the file name is compared case-insensitively with
        /// NameInBookmarkDirectory, so "report (1)" finds a bookmark named "Report (1)". For any
        /// other path, the whole path is compared with CachedDriveDestination.
        /// </summary>
        public static GalsatecBookmark? FindBookmarkForPath(string filename)
        {
            var bookmarks = LockedBookmarks;
            if (FileSystemManager.IsBookmarkDirectory(Path.GetDirectoryName(filename) ?? String.Empty))
            {
                string queryFilename = Path.GetFileName(filename);
                
                foreach( var bookmark in bookmarks )
                    if (string.Equals(queryFilename, bookmark.NameInBookmarkDirectory, StringComparison.OrdinalIgnoreCase))
                        return bookmark;
                return null;
            }
            
            foreach( var bookmark in bookmarks )
                if (string.Equals(filename, bookmark.CachedDriveDestination, StringComparison.OrdinalIgnoreCase))
                    return bookmark;
            return null;
        }

        /// <summary>
        /// Resetting lastRefreshed lets the next Refresh run, whether now with forceRefresh or from
        /// the BookmarksFileInfo getter; a refresh that is already running still makes it skip.
        /// </summary>
        private static void Invalidate(bool forceRefresh = false)
        {
            lastRefreshed = DateTime.MinValue;
            if (forceRefresh)
                Refresh();
            InformExplorerBookmarksChanged();
        }

        /// <summary>
        /// The snapshot is cleared at once, before the notification is sent in the background, so
        /// the next BookmarksFileInfo read rebuilds from the current list.
        /// </summary>
        private static void InformExplorerBookmarksChanged()
        {
            _bookmarksFileInfo = null;
            ThreadUtils.RunActionInBackground(() =>
            {
                string bookmarksPath = FileSystemManager.BookmarksDir.ItemFullLocalPath;
                NativeMethods.SendChangedNotificationForDirectory(bookmarksPath[1..], true);
            });
        }
    }
}
