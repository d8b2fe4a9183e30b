/*
 * Mirrors the user's server-side bookmarks as shortcut files in a local bookmarks directory and
 * hands them to the rest of the program as FileItems. StartUp runs on a background thread: it
 * wipes and recreates the directory, then calls Refresh. Refresh fetches the full list from the
 * server page by page, and UpdateFilesystemWithRefreshedBookmarks reconciles that list with the
 * in-memory Bookmarks list, deleting stale shortcuts and creating new ones. Adding, deleting and
 * changing offline status go to the server first and then call Invalidate, which marks the data
 * expired so the next Refresh fetches again. All state is static and shared: Bookmarks is guarded
 * by a lock on the list itself, the refreshing flag by lockObject, and a cached FileItem list is
 * cleared whenever the shortcuts change.
 */
using System;
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.DesktopIni;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;

namespace Galsatec.Managers.Bookmarks
{
    /// <summary>
    /// Every member is static, so there is one bookmark state for the whole process and any thread
    /// may call in.
    /// </summary>
    class BookmarkManager
    {
        /// <summary>
        /// Cached FileItem view of Bookmarks. Null means the next BookmarksFileInfo read rebuilds
        /// it; StartUp, RemoveBookmarkFromFilesystem and InformExplorerBookmarksChanged set it back
        /// to null.
        /// </summary>
        private static List<FileItem> _bookmarksFileInfo = null;
        /// <summary>
        /// Returns the cached list at once. Once StartUp has succeeded, each read also calls
        /// Refresh. Refresh does nothing unless the data has expired and no refresh is running, so
        /// a read can start a background fetch but never waits for its result.
        /// </summary>
        public static List<FileItem> BookmarksFileInfo
        {
            get
            {
                if (_bookmarksFileInfo == null)
                {
                    var src = LockedBookmarks;
                    var num = src.Count;
                    var dst = new List<FileItem>(num);
                    // SetCount gives the list num slots without adding items, so the span from
                    // AsSpan covers exactly num entries for the loop to fill by index. It is built
                    // from a snapshot, so later changes to Bookmarks do not reach it until the
                    // cache is cleared.
                    CollectionsMarshal.SetCount(dst, num);
                    var dstSpan = CollectionsMarshal.AsSpan(dst);

                    int i = 0;
                    foreach (GalsatecBookmark bookmark in src)
                    {
                        // Each GalsatecBookmark is stored directly as a FileItem, so the cached
                        // list holds the same objects as Bookmarks, not copies.
                        dstSpan[i] = bookmark;
                        ++i;
                    }

                    _bookmarksFileInfo = dst;
                }

                // started is true only when StartUp managed to create the bookmarks directory.
                if (started)
                {
                    Refresh();
                }

                return _bookmarksFileInfo;
            }
        }

        /// <summary>
        /// Set by StartUp from the result of creating the directory. It gates only the Refresh in
        /// BookmarksFileInfo; StartUp calls Refresh itself regardless.
        /// </summary>
        private static bool started = false;

        /// <summary>
        /// Guards only _isRefreshing; lastRefreshed and the bookmark lists are read and written
        /// outside this lock.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// DateTime.MinValue makes IsExpired true, so the next Refresh fetches from the server.
        /// </summary>
        private static DateTime lastRefreshed = DateTime.MinValue;

        /// <summary>
        /// Flag that keeps more than one refresh or shortcut rebuild from running at a time.
        /// Refresh returns early while it is set, and InvalidateBookmarks polls until it clears.
        /// </summary>
        private static bool _isRefreshing = false;
        private static bool IsRefreshing
        {
            get { lock (lockObject) { return _isRefreshing; } }
            set
            {
                lock (lockObject) { _isRefreshing = value; }
                if (value)
                {
                    // Starting a pass replaces the list rather than clearing it, so
                    // InvalidBookmarks only ever describes the latest pass. A reader that already
                    // holds the old list, such as the support bundle writer, keeps iterating that
                    // old list.
                    InvalidBookmarks = new List<GalsatecBookmark>();
                }
            }
        }

        private static List<GalsatecBookmark> LockedBookmarks
        {
            get
            {
                // The lock is taken on the list object itself, the same object locked when entries
                // are replaced, added or removed. The returned copy can be iterated while other
                // threads change Bookmarks.
                lock (Bookmarks)
                {
                    return Bookmarks.ToList();
                }
            }
        }

        private static List<GalsatecBookmark> _bookmarks = new();
        private static List<GalsatecBookmark> Bookmarks { get => _bookmarks; set => _bookmarks = value; }
        /// <summary>
        /// Server bookmarks whose shortcut could not be created during the current pass. They never
        /// enter Bookmarks, and nothing in this class reads them except the support bundle.
        /// </summary>
        private static List<GalsatecBookmark> InvalidBookmarks = new();

        private static bool IsExpired
        {
            // Example: if ExpireTime were five minutes and the last refresh was six minutes ago,
            // this is true. With lastRefreshed at MinValue the elapsed span is enormous, so it is
            // always true.
            get => DateTime.Now.Subtract(lastRefreshed) > SystemSettings.Bookmarks.ExpireTime;
        }

        public static void StartUp()
        {
            // The caller returns immediately; all startup work, including the first server fetch,
            // happens on a background thread.
            ThreadUtils.RunActionInBackground(() =>
            {
                Logger.i("BookmarkManager: Starting Up");

                // Update the shell context menu
                UpdateWindowsExplorerContextMenu();

                // Holds the refreshing flag while state is reset so that a concurrent Refresh
                // returns instead of fetching into lists that are about to be replaced.
                IsRefreshing = true;
                lastRefreshed = DateTime.MinValue;
                Bookmarks = new List<GalsatecBookmark>();
                _bookmarksFileInfo = null;

                // Clean up anything leftover from the last run
                try
                {
                    // The recursive delete removes every shortcut left on disk, so the only
                    // shortcuts after startup are the ones rebuilt from the server list.
                    if (Directory.Exists(SystemSettings.Bookmarks.Directory))
                    {
                        Directory.Delete(SystemSettings.Bookmarks.Directory, true);
                    }

                    // Not awaited, so startup goes on to create the directory without waiting for
                    // desktop.ini creation to finish.
                    Task.Run(async () =>
                    {
                        await DesktopIniManager.CreateDesktopIniForBookmarks();
                    });
                }
                catch (Exception ex)
                {
                    // A failed delete is only logged; startup still tries to create the directory
                    // and fetch bookmarks.
                    Logger.e($"BookmarkManager: Start up - failed to delete bookmark directory. Reason:\n{ex}");
                }

                // Startup - create directories
                started = DriveUtils.CreateDirectoryWithAttributes(SystemSettings.Bookmarks.Directory, SystemSettings.Bookmarks.DirectoryAttributes, false);
                // On failure started stays false. BookmarksFileInfo then never triggers a refresh,
                // although the single Refresh below still runs.
                if (!started)
                {
                    Logger.e("BookmarkManager: Failed to start up!");
                }

                // The flag must be cleared before Refresh, which otherwise returns at once.
                // lastRefreshed was reset above, so this Refresh does fetch; it also subscribes
                // the drive-config handler afterwards.
                IsRefreshing = false;

                Refresh();

                // Listen for drive change events
                Galsatec.Settings.Configuration.OnDriveConfigChanged += new OnDriveLetterChanged(Configuration_OnDriveLetterChangedListener);
            });
        }

        /// <summary>
        /// Returns true when the item is already bookmarked or when the create-success callback has
        /// set success by the time CreateBookmark's task completes. It returns false when My Files
        /// is off, when a sanity check fails, or when the server reports an error.
        /// </summary>
        public static async Task<bool> AddBookmark(string filename, bool makeAvailableOffline, bool silent)
        {
            if (!Galsatec.Settings.Configuration.UseMyFiles)
            {
                return false;
            }

            // First - check whether the file already exists as a bookmark
            var filenameOnly = Path.GetFileName(filename);
            // This lookup runs before the sanity checks. A shortcut inside the bookmarks directory
            // whose file name matches a NameInBookmarkDirectory is therefore reported as already
            // bookmarked and returns true, and never reaches the first check below.
            GalsatecBookmark? existing = FindBookmarkForPath(filename);
            if (existing != null)
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_EXISTS, "item", filenameOnly); 
                NotificationManager.ShowInfo(message, ignoreRepeat: false, silent: silent, callback: null);
                return true;
            }

            // Sanity check 1: need parent - check the directory is not the bookmarks directory
            if (FileSystemManager.IsBookmarkDirectory(Path.GetDirectoryName(filename) ?? string.Empty))
            {
                // Reached only for an item in the bookmarks directory that matched no known
                // bookmark name.
                Logger.w("BookmarkManager:: Cannot bookmark a bookmark (" + filename + ")");
                return false;
            }

            // Sanity check 2: the item must not match a root directory
            if (FileSystemManager.GetRootDirectoryMatching(filename) != null)
            {
                // An item that is itself a root directory cannot be bookmarked; the user sees the
                // generic cannot-be-added warning, which respects silent.
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_ADDED, "item", filenameOnly);
                NotificationManager.ShowWarning(message, silent, null);
                return false;
            }

            // Sanity check 3: get item and check that it has a server path
            GalsatecFile? myFile = FileSystemCache.GetFile(filename, null) as GalsatecFile;
            // If the item is not cached, or is not a GalsatecFile, the ?. yields null and this
            // check fails as well. From here on myFile is non-null.
            if (string.IsNullOrEmpty(myFile?.ItemServerPath))
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_ADDED, "item", filenameOnly);
                NotificationManager.ShowWarning(message, silent, null);
                return false;
            }

            // Sanity check 4: Check that it is not a link
            if (myFile.IsShortcutLink)
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_ADDED, "item", filenameOnly);
                NotificationManager.ShowWarning(message, silent, null);
                return false;
            }

            // Sanity check 5: check the share can be found
            GalsatecShare? share = FileSystemManager.ShareForId(myFile.ItemShareId);
            // The share is resolved from the file's share id; the server call needs both the share
            // and the file.
            if (share == null)
            {
                Logger.w("BookmarkManager:: Cannot retrieve parent path for " + filename);
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_ADDED, "item", filenameOnly);
                NotificationManager.ShowWarning(message, silent, null);
                return false;
            }

            // Captured by both callbacks; it keeps false if neither one runs.
            var success = false;
            await GalsatecClient.CreateBookmark(share, myFile, makeAvailableOffline,
            onBookmarkCreated: (GalsatecBookmark bookmark) =>
            {
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_ADDED, "item", filenameOnly);
                if (makeAvailableOffline) 
                {
                    // The Offline Files label is placed on its own line above the localised added
                    // message.
                    message = Properties.Strings.OFFLINE_FILES + ":\n" + message;
                }

                NotificationManager.ShowInfo(message, ignoreRepeat: false, silent: silent, callback: null);
                success = true;

                // Invalidate
                Invalidate(true);

                // Invalidate(true) has already forced a fresh fetch, so the new shortcut appears
                // once Refresh reconciles. The offline files view is invalidated only when the
                // bookmark was made available offline.
                if (makeAvailableOffline)
                {
                   OfflineFilesManager.Invalidate($"Created Bookmark " + bookmark.Name);
                }
            },
            onServerError: (GalsatecError error) =>
            {
                Logger.e($"BookmarkManager:: Failed to add bookmark: {filename}. Reason:\n{error}");
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_ADDED, "item", filenameOnly);
                NotificationManager.ShowError(message);
                success = false;
            });

            return success;
        }

        /// <summary>
        /// Resolves the path with FindBookmarkForPath, either by shortcut name or by drive
        /// destination, and warns the user when nothing matches. The warning here is not silent.
        /// </summary>
        public static async Task<bool> DeleteBookmark(string filename)
        {
            if (!Galsatec.Settings.Configuration.UseMyFiles)
            {
                return false;
            }

            var filenameOnly = Path.GetFileName(filename);
            GalsatecBookmark? bookmark = FindBookmarkForPath(filename);
            if (bookmark == null)
            {
                Logger.w($"BookmarkManager: Cannot delete bookmark as it cannot be found: {filename}");
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_FOUND, "item", filenameOnly));
                return false;
            }

            // For an offline bookmark this returns false even if the user goes on to confirm the
            // deletion.
            return await DeleteBookmark(bookmark);
        }

        /// <summary>
        /// Asks the user on the UI thread with three choices; No is the default. Yes deletes the
        /// bookmark on the server in the background. No only sends change notifications so that
        /// Explorer redraws both folders. Any other result keeps the bookmark but turns off offline
        /// availability.
        /// </summary>
        public static void DeleteBookmarkForOfflineFile(GalsatecBookmark bookmark, bool silent)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                var msg = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.REMOVE_ITEM, "item", bookmark.Name ?? string.Empty, LocaliseOptions.AppendAreYouSure);
                var result = UIUtils.AlertYNC(null, Properties.Strings.REMOVE_FROM_OFFLINE_FILES, msg, MessageBoxImage.Exclamation, Properties.Strings.YES, Properties.Strings.NO, Properties.Strings.REMOVE_BUT_KEEP_BOOKMARK,
                                              SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    ThreadUtils.RunActionInBackground(async () =>
                    {
                        await DeleteBookmarkConfirmed(bookmark, silent);
                    });
                }
                else if(result == MessageBoxResult.No)
                {
                    // Refresh file system as user cancelled
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.BookmarksDir.ItemFullLocalPath, notifyShell: true);
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.OfflineFilesDir?.ItemFullLocalPath, notifyShell: true);
                }
                else
                {
                    UpdateOfflineStatus(bookmark, false, silent);
                }
            });
        }

        /// <summary>
        /// An offline bookmark needs confirmation first. The dialog runs asynchronously, so the
        /// caller gets false at once and never learns the final outcome; other bookmarks are
        /// deleted directly and the server result is returned.
        /// </summary>
        public static async Task<bool> DeleteBookmark(GalsatecBookmark bookmark)
        {
            if (bookmark.IsOfflineFile)
            {
                CheckWhetherToDeleteOfflineBookmark(bookmark, () =>
                {
                    // Don't await, to release handle on the file
                    ThreadUtils.FireAsync(() => DeleteBookmarkConfirmed(bookmark, false), "Bookmark.DeleteOffline");
                });

                // Async so return false immediately
                return false;
            }

            return await DeleteBookmarkConfirmed(bookmark, false);
        }

        /// <summary>
        /// Rewrites the shortcut for every bookmark already held, without contacting the server; it
        /// is used when the drive configuration changes. Each bookmark keeps its
        /// CachedDriveDestination, so AddBookmarkToFilesystem skips the destination lookup and only
        /// recreates the shortcut.
        /// </summary>
        public static void InvalidateBookmarks()
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                // Update the shell context menu
                UpdateWindowsExplorerContextMenu();

                // Polls once a second until any running refresh finishes, so the rebuild never
                // overlaps a reconciliation pass.
                while (IsRefreshing)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }

                // Setting the flag also empties InvalidBookmarks. Shortcuts that fail here are not
                // added to it, because the result of AddBookmarkToFilesystem is ignored below.
                IsRefreshing = true;
                Logger.d1("BookmarkManager: Drive Config Changed - updating bookmarks");
                foreach (GalsatecBookmark currentBookmark in LockedBookmarks)
                {
                    AddBookmarkToFilesystem(currentBookmark);
                }
                IsRefreshing = false;
            });
        }

        /// <summary>
        /// Subscribed in StartUp. Any drive configuration change rebuilds every shortcut through
        /// InvalidateBookmarks.
        /// </summary>
        private static void Configuration_OnDriveLetterChangedListener(string newDriveLetter)
        {
            InvalidateBookmarks();
        }

        /// <summary>
        /// Expiry is checked before the refreshing flag, and either one stops the call. Otherwise
        /// the flag is set here and cleared in whichever server callback finishes the pass.
        /// </summary>
        private static void Refresh()
        {
            if (!IsExpired)
            {
                return;
            }

            if (IsRefreshing)
            {
                return;
            }

            IsRefreshing = true;

            // Start a background task to get bookmarks
            ThreadUtils.RunActionInBackground(async () =>
            {
                // Pages are collected here until the server signals that no more follow;
                // reconciliation runs only on the complete list.
                List<GalsatecBookmark> refreshedBookmarks = new();
                await GalsatecClient.ListBookmarks(
                onBookmarks: (List<GalsatecBookmark> bookmarks, bool more) =>
                {
                    refreshedBookmarks.AddRange(bookmarks);
                    if (!more)
                    {
                        // Reconciliation runs as a separate background action. lastRefreshed is
                        // stamped only after it finishes, and the flag stays set until then so no
                        // second fetch can start.
                        ThreadUtils.RunActionInBackground(() =>
                        {
                            UpdateFilesystemWithRefreshedBookmarks(refreshedBookmarks);
                            lastRefreshed = DateTime.Now;
                            IsRefreshing = false;
                        });
                    }
                },
                onServerError: (GalsatecError error) =>
                {
                    Logger.e($"BookmarkManager: Failed to retrieve bookmarks. Reason:\n{error}");
                    // A failed fetch still stamps lastRefreshed, so the next attempt waits a full
                    // ExpireTime instead of retrying on every BookmarksFileInfo read.
                    lastRefreshed = DateTime.Now;
                    IsRefreshing = false;
                });
            });
        }

        /// <summary>
        /// Makes Bookmarks and the shortcut files match the server list. Step 1 removes entries the
        /// server no longer returns; step 2 adds or updates entries in the server's order.
        /// </summary>
        private static void UpdateFilesystemWithRefreshedBookmarks(List<GalsatecBookmark> refreshedBookmarks)
        {
            //
            // Synchronize the bookmarks in the file system with the server
            //

            // Step 1: See if there are any bookmarks we have locally that are no longer valid
            foreach (GalsatecBookmark currentBookmark in LockedBookmarks)
            {
                // Contains and IndexOf go by GalsatecBookmark equality, which decides whether a
                // server entry matches a local one.
                if (!refreshedBookmarks.Contains(currentBookmark))
                {
                    // Removal also deletes the shortcut file and clears the FileItem cache;
                    // Explorer is notified once for each removed bookmark.
                    RemoveBookmarkFromFilesystem(currentBookmark);
                    InformExplorerBookmarksChanged();
                }
            }

            // Step 2: Add or sync new ones
            var previousName = "";
            // Counts consecutive duplicate names to give them unique shortcut names. Example: for
            // the server order "Report", "report", "Notes", the second becomes "report (1)" and
            // "Notes" resets the count. Only neighbouring names are compared, so "A", "B", "A"
            // gets no suffix, and the first of a run keeps its name.
            var numInARow = 0;
            foreach (GalsatecBookmark refreshedBookmark in refreshedBookmarks)
            {
                string newName = refreshedBookmark.Name ?? string.Empty;
                if (string.Equals(newName, previousName, StringComparison.OrdinalIgnoreCase))
                {
                    numInARow++;
                    refreshedBookmark.NameInBookmarkDirectory = $"{newName} ({numInARow})";
                }
                else
                {
                    numInARow = 0;
                }
                previousName = newName;

                // This is an equality match, read without the lock. A known bookmark is replaced
                // by the server copy but keeps its resolved destination, and no shortcut is
                // written for it here.
                var index = Bookmarks.IndexOf(refreshedBookmark);
                if (index != -1)
                {
                    refreshedBookmark.CachedDriveDestination = Bookmarks[index].CachedDriveDestination;
                    lock (Bookmarks) { Bookmarks[index] = refreshedBookmark; }
                }
                else if (AddBookmarkToFilesystem(refreshedBookmark))
                {
                    lock (Bookmarks) { Bookmarks.Add(refreshedBookmark); }

                    // Advise the shell
                    InformExplorerBookmarksChanged();
                }
                else
                {
                    // A failed bookmark does not enter Bookmarks, so IndexOf misses it on the next
                    // pass and its shortcut is tried again.
                    InvalidBookmarks.Add(refreshedBookmark);
                }
            }
        }

        private static void UpdateWindowsExplorerContextMenu()
        {
            // The AQS string limits which Explorer items get the bookmark context menu.
            var aqs = AdvancedQuerySyntaxForWindowsExplorerContextMenu();
            WelriNiaComms.SendBookmarksAQS(aqs);
        }

        /// <summary>
        /// Returns the no-match query when My Files is off or no share is mounted. Otherwise it ORs
        /// a condition for items rooted in any mounted share with one for items rooted in the
        /// bookmarks directory.
        /// </summary>
        private static string AdvancedQuerySyntaxForWindowsExplorerContextMenu()
        {
            var shares = FileSystemManager.MountedShares;
            if (!Galsatec.Settings.Configuration.UseMyFiles || shares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            string sharesAqs = AdvancedQuerySyntax.IsRootedInShare(shares);
            string bookmarksAqs = AdvancedQuerySyntax.IsRootedInBookmarkDirectory();

            return AdvancedQuerySyntax.Or(sharesAqs, bookmarksAqs);
        }

        /// <summary>
        /// Writes refresh state, each held bookmark, each invalid bookmark, and the current
        /// context-menu AQS. The held bookmarks come from a locked snapshot.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            await streamWriter.WriteLineAsync("State:");
            await streamWriter.WriteLineAsync($"  - LastRefreshed: {lastRefreshed}");
            await streamWriter.WriteLineAsync($"  - IsRefreshing:  {IsRefreshing}");
            await streamWriter.WriteLineAsync($"  - IsExpired:     {IsExpired}");
            await streamWriter.WriteLineAsync();

            var lockedBookmarks = LockedBookmarks;
            await streamWriter.WriteLineAsync($"Number of bookmarks: {lockedBookmarks.Count}");
            foreach (GalsatecBookmark bookmark in lockedBookmarks)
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

            // Only the reference is taken, with no copy or lock; a later refresh swaps in a new
            // list and leaves this one unchanged.
            var lockedInvalidBookmarks = InvalidBookmarks;
            await streamWriter.WriteLineAsync($"Number of invalid bookmarks: {lockedInvalidBookmarks.Count}");
            foreach (GalsatecBookmark bookmark in lockedInvalidBookmarks)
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
            // The query is rebuilt from the current configuration here, not read from the last
            // value sent.
            await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntaxForWindowsExplorerContextMenu());
        }

        /// <summary>
        /// Same three-way dialog as DeleteBookmarkForOfflineFile, with a delete title and a message
        /// saying the bookmark is available offline. On Yes the callback runs on the UI thread.
        /// </summary>
        private static void CheckWhetherToDeleteOfflineBookmark(GalsatecBookmark bookmark, Action confirmedCallback)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                var title = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.DELETE_ITEM, "item", Properties.Strings.BOOKMARK);
                title += " - " + bookmark.Name;
                var message = LocaliseManager.StringWithOption(Properties.Strings.MESSAGE_BOOKMARK_IS_AVAILABLE_OFFLINE, LocaliseOptions.AppendAreYouSure);
                var result = UIUtils.AlertYNC(null, title, message, MessageBoxImage.Exclamation, Properties.Strings.YES, Properties.Strings.NO, Properties.Strings.REMOVE_BUT_KEEP_BOOKMARK,
                                              SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber, MessageBoxResult.No);
                if (result == MessageBoxResult.Yes)
                {
                    confirmedCallback?.Invoke();
                }
                else if (result == MessageBoxResult.No)
                {
                    // Refresh file system as user cancelled
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.BookmarksDir.ItemFullLocalPath, notifyShell: true);
                    NativeMethods.SendChangedNotificationForDirectory(FileSystemManager.OfflineFilesDir?.ItemFullLocalPath, notifyShell: true);
                }
                else
                {
                    // Keeping the bookmark here always notifies, because silent is passed as
                    // false.
                    UpdateOfflineStatus(bookmark, false, false);
                }
            });
        }

        /// <summary>
        /// Changes only the offline flag on the server. It returns without calling the server when
        /// the bookmark is already in the requested state or has no id. Both callbacks invalidate
        /// the bookmarks and offline files, so the views resync whether the update worked or not.
        /// </summary>
        public static void UpdateOfflineStatus(GalsatecBookmark bookmark, bool makeAvailableOffline, bool silent)
        {
            if (bookmark.IsOfflineFile == makeAvailableOffline) // Already correct, no need to change
            {
                Logger.w($"Bookmarks[OfflineStatus]: '{bookmark.Name}' - is already available {(makeAvailableOffline ? "offline" : "online only")}");
                return;
            }

            var bookmarkId = bookmark.BookmarkId;
            if (bookmarkId == null)
            {
                Logger.w($"Bookmarks[OfflineStatus]: '{bookmark.Name}' - skipping (null bookmarkId)");
                return;
            }

            GalsatecClient.UpdateBookmarkOfflineStatus(bookmarkId, makeAvailableOffline,
                                                    onUpdatedBookmarkStatus: () =>
                                                    {
                                                        Logger.i($"Bookmarks[OfflineStatus]: '{bookmark.Name}' - Updated to be available {(makeAvailableOffline ? "offline" : "online only")}");
                                                        string msg;
                                                        if (makeAvailableOffline)
                                                        {
                                                            msg = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_ADDED, "item", bookmark.Name ?? string.Empty);
                                                            msg = Properties.Strings.OFFLINE_FILES + ":\n" + msg;
                                                        }
                                                        else
                                                        {
                                                            // Reached only when makeAvailableOffline is false,
                                                            // and the check at entry means IsOfflineFile was
                                                            // then true. Unless the object changed meanwhile,
                                                            // the message names the Offline Files folder.
                                                            var folder = bookmark.IsOfflineFile ? Properties.Strings.OFFLINE_FILES : Properties.Strings.BOOKMARKS;
                                                            msg = LocaliseManager.LocaliseUsingKeysAndValues(Properties.Strings.DELETED_FILE_FROM_FOLDER, new[] { "file", "folder" }, new[] { bookmark.Name ?? string.Empty, folder });
                                                        }

                                                        NotificationManager.ShowInfo(msg, ignoreRepeat: false, silent: silent, callback: null);
                                                        Invalidate(true);
                                                        OfflineFilesManager.Invalidate($"Update bookmark status {bookmark.Name}={makeAvailableOffline}");
                                                    },
                                                    onServerError: (GalsatecError error) =>
                                                    {
                                                        Logger.e($"Bookmarks[OfflineStatus]: '{bookmark.Name}' - Failed to update bookmark's offline status. Reason: " + error.Reason);
                                                        NotificationManager.ShowError(bookmark.Name + "\n" + Properties.Strings.ERROR_GENERIC);
                                                        Invalidate(true);
                                                        OfflineFilesManager.Invalidate($"Failed to update bookmark status {bookmark.Name}={makeAvailableOffline}");
                                                    });
        }

        /// <summary>
        /// The success message names the Offline Files or Bookmarks folder from the bookmark's
        /// offline flag. The failure warning respects silent; the success message is passed silent
        /// as well.
        /// </summary>
        private static async Task<bool> DeleteBookmarkConfirmed(GalsatecBookmark bookmark, bool silent)
        {
            if (!await DeleteBookmarkOnServer(bookmark))
            {
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.BOOKMARK_CANNOT_BE_DELETED, "item", bookmark.Name ?? string.Empty), silent, null);
                return false;
            }

            var whereFrom = bookmark.IsOfflineFile ? Properties.Strings.OFFLINE_FILES : Properties.Strings.BOOKMARKS;
            NotificationManager.ShowInfo(LocaliseManager.LocaliseUsingKeysAndValues(Properties.Strings.DELETED_FILE_FROM_FOLDER, new[] { "file", "folder" }, new[] { bookmark.Name ?? string.Empty, whereFrom }), ignoreRepeat: false, silent: silent, callback: null);
            return true;
        }

        /// <summary>
        /// The local shortcut and list entry are removed only in the success callback, so after a
        /// server error the bookmark stays visible. A null id fails at once without calling the
        /// server.
        /// </summary>
        private static async Task<bool> DeleteBookmarkOnServer(GalsatecBookmark bookmark)
        {
            var success = false;
            var bookmarkId = bookmark.BookmarkId;
            if (bookmarkId == null)
            {
                Logger.w($"BookmarkManager:: Failed to delete: {bookmark.NameInBookmarkDirectory}' - skipping (null bookmarkId)");
                return false;
            }


            await GalsatecClient.DeleteBookmark(bookmarkId,
            onSuccess: (headers, result) =>
            {
                Logger.d1($"BookmarkManager:: Deleted: {bookmark.NameInBookmarkDirectory}");
                // Offline files are invalidated only for offline bookmarks, because only they
                // appear in that view.
                RemoveBookmarkFromFilesystem(bookmark);
                InformExplorerBookmarksChanged();
                if (bookmark.IsOfflineFile)
                {
                    OfflineFilesManager.Invalidate($"Deleted {bookmark.Name}");
                }
                success = true;
            },
            onServerError: (GalsatecError error) =>
            {
                Logger.e($"BookmarkManager:: Failed to delete: {bookmark.NameInBookmarkDirectory}. Reason:\n{error}");
                success = false;
            });

            return success;
        }

        /// <summary>
        /// Removes the bookmark from the list by equality, clears the FileItem cache and deletes
        /// the shortcut file. Any exception is logged and not rethrown, so callers carry on.
        /// </summary>
        private static void RemoveBookmarkFromFilesystem(GalsatecBookmark bookmark)
        {
            try
            {
                Logger.d1("BookmarkManager: Delete Bookmark: " + bookmark.Name);
                // Remove changes the live list under the same lock that LockedBookmarks takes.
                lock (Bookmarks) { Bookmarks.Remove(bookmark); }
                _bookmarksFileInfo = null;

                if (bookmark.LocalPath != null)
                {
                    // File.Delete does not throw when the file is already gone, so a missing
                    // shortcut is not an error.
                    File.Delete(bookmark.LocalPath);
                }
            }
            catch (Exception ex)
            {
                Logger.e($"BookmarkManager: Failed to delete bookmark from filesystem ({bookmark.Name}). Reason:\n{ex}");
            }
        }

        /// <summary>
        /// Returns true only when the shortcut file was written. When My Files is off the cached
        /// destination is cleared, so it is looked up again once the feature returns.
        /// </summary>
        private static bool AddBookmarkToFilesystem(GalsatecBookmark bookmark)
        {
            if (!Galsatec.Settings.Configuration.UseMyFiles)
            {
                bookmark.CachedDriveDestination = null;
                return false;
            }

            // Can we find its path
            if (bookmark.LocalPath == null)
            {
                Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (no local path)");
                return false;
            }

            // Find target from local server
            if (bookmark.CachedDriveDestination == null)
            {
                // The destination is resolved once and then cached on the bookmark. A failed
                // lookup leaves it null, so the next call tries again.
                if (bookmark.Share == null || bookmark.ShortPath == null)
                {
                    Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (no details)");
                    return false;
                }

                bool isLink;
                bookmark.CachedDriveDestination = FileSystemCache.FindDrivePathForLink(bookmark.Share, bookmark.ShortPath, out isLink);
                if (bookmark.CachedDriveDestination == null)
                {
                    Logger.w("Bookmark[ADDFS] Cannot find destination for " + bookmark.Name + " (path not found)");
                    return false;
                }
            }

            try
            {
                // The shortcut at LocalPath points to the drive path of the cached destination and
                // uses the bookmark's tooltip.
                string myDrivePath = DriveUtils.DrivePathForPath(bookmark.CachedDriveDestination);
                GalsatecUtils.CreateShortcut(bookmark.LocalPath, bookmark.ToolTip, myDrivePath, openTarget: false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.e($"BookmarkManager: Failed to create bookmark ({bookmark.Name}. Reason:\n{ex}");
                return false;
            }
        }

        /// <summary>
        /// Works in two modes and returns the first case-insensitive match. A path whose parent is
        /// the bookmarks directory matches on its file name against NameInBookmarkDirectory, so
        /// "Report (1)" finds "report (1)". Any other path is compared whole against
        /// CachedDriveDestination, so a bookmark whose destination is still unresolved never
        /// matches.
        /// </summary>
        public static GalsatecBookmark? FindBookmarkForPath(string filename)
        {
            var bookmarks = LockedBookmarks;

            if (FileSystemManager.IsBookmarkDirectory(Path.GetDirectoryName(filename) ?? string.Empty))
            {
                // This is a nickname - find me
                var filenameOnly = Path.GetFileName(filename);
                foreach (var bookmark in bookmarks)
                {
                    if (string.Equals(filenameOnly, bookmark.NameInBookmarkDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        return bookmark;
                    }
                }
                return null;
            }
            else
            {
                foreach (var bookmark in bookmarks)
                {
                    if (string.Equals(filename, bookmark.CachedDriveDestination, StringComparison.OrdinalIgnoreCase))
                    {
                        return bookmark;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Marks the data expired. With forceRefresh, Refresh runs now; if a refresh is already
        /// running it returns early, and the expired state makes the next Refresh fetch. Every call
        /// in this class passes true.
        /// </summary>
        private static void Invalidate(bool forceRefresh)
        {
            lastRefreshed = DateTime.MinValue;
            if (forceRefresh)
            {
                Refresh();
            }

            InformExplorerBookmarksChanged();
        }

        private static void InformExplorerBookmarksChanged()
        {
            // The FileItem cache is cleared synchronously, so the next BookmarksFileInfo read
            // rebuilds it even before the notification is sent.
            _bookmarksFileInfo = null;

            ThreadUtils.RunActionInBackground(() =>
            {
                var fullLocalPath = FileSystemManager.BookmarksDir.ItemFullLocalPath;
                // Drops only the first character, so a path such as "X:\A\B" is sent as ":\A\B".
                var drivePath = fullLocalPath[1..]; // Remove the user drive as we can't listen for it
                NativeMethods.SendChangedNotificationForDirectory(drivePath, notifyShell: true);
            });
        }
    }
}
