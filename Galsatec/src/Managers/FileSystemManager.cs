/*
 * Keeps the list of mounted shares and builds the virtual root of the mounted drive from it: the
 * root file record, and a root listing that holds a sign-in shortcut, Offline Files, My Files and
 * Bookmarks, or the shares directly. Each root item is built lazily into a static field and
 * rebuilt after Invalidate clears it. Assigning MountedShares is what triggers the side effects:
 * it filters out shares that are disabled or have no usable cache directory, pushes Explorer
 * context-menu search queries built from the surviving shares, informs version control,
 * invalidates the root items and runs the mount script. The static constructor wires
 * client-offline, mount-failure, security-threat and drive-config handlers. The first three end in
 * invokeOfflineHandler, which marks notifications offline and then calls OfflineHandler and an
 * optional follow-up action.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Galsatec.Managers
{
    static class FileSystemManager
    {
        /********
         * Vars *
         ********/

        #region Vars

        public static OfflineCallback OfflineHandler { get; set; }

        /// <summary>
        /// Stays null until the first get or set of MountedShares. The getter then creates an empty
        /// list, so readers get an empty list, not null.
        /// </summary>
        private static List<GalsatecShare> _mountedShares;
        /// <summary>
        /// The getter hands out the live list itself. Adding to it directly skips the filtering,
        /// menu, version-control and invalidation steps that only the setter performs.
        /// </summary>
        public static List<GalsatecShare> MountedShares
        {
            get
            {
                if (_mountedShares == null)
                {
                    _mountedShares = new List<GalsatecShare>();
                }

                return _mountedShares;
            }
            set
            {
                // A fresh list is built instead of clearing the old one. That is why
                // CreateShareDirectories can pass the current list back in: the loop below walks
                // the old list while adding to the new one.
                _mountedShares = new List<GalsatecShare>();

                if (value != null)
                {
                    foreach (GalsatecShare share in value)
                    {
                        // A disabled share is logged by Id and never enters the list. It therefore
                        // appears neither in the root listing nor in any context-menu query.
                        if(!Configuration.IsShareEnabled(share))
                        {
                            Logger.i("FileSystemManager:: Share is disabled in registry: " + share.Id.ToString());
                            continue;
                        }

                        // The share is added only after its cache directory is in place. If
                        // creating the directory throws, the share is logged and dropped. A null
                        // cache path adds the share with no directory created.
                        try
                        {
                            string shareCachePath = FileSystemCache.GetCachePathForShare(share);
                            if (shareCachePath != null)
                            {
                                FileSystemUtils.CreateApplicationDirectory(shareCachePath); //creates dir if needed
                            }
                            _mountedShares.Add(share);
                        }
                        catch (Exception ex)
                        {
                            Logger.e("Failed to create share in cache directory: " + ex.Message);
                        }
                    }
                }
                // The menus get the filtered list first, then version control. Invalidate then
                // clears the cached root items so the next read rebuilds them from the new shares.
                // The mount script runs last, with a null script when there is no user profile.
                UpdateWindowsExplorerContextMenu(_mountedShares);

                VersionControlManager.UpdatedShares(_mountedShares);
                Invalidate();

                ProcessUtils.RunEventScript("Mount", LoginManager.UserProfile?.MountScript);
            }
        }

        /// <summary>
        /// Stops at the first share with ShowForSearch set. An empty share list gives false.
        /// </summary>
        public static bool SearchIsEnabledForAnyShare
        {
            get
            {
                foreach (GalsatecShare share in MountedShares)
                {
                    if (share.ShowForSearch) { return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// A null FileName marks this record as stale. Invalidate resets only that member, and the
        /// next read of RootFileInfo fills in every field again.
        /// </summary>
        private static FileInformation _rootFileInfo;
        public static FileInformation RootFileInfo
        {
            get
            {
                if (_rootFileInfo.FileName == null)
                {
                    // All three timestamps take the same moment, the first read after each
                    // invalidation. The root therefore reports when it was last rebuilt.
                    DateTime now = DateTime.Now;
                    _rootFileInfo.FileName = SystemSettings.FileSystem.LocalPathSeparatorString;
                    _rootFileInfo.Attributes = SystemSettings.FileSystem.RootAttributes;
                    _rootFileInfo.CreationTime = now;
                    _rootFileInfo.LastAccessTime = now;
                    _rootFileInfo.LastWriteTime = now;
                    _rootFileInfo.Length = 0;
                }

                return _rootFileInfo;
            }
        }

        private static List<FileItem> _rootContents;
        public static List<FileItem> RootContents
        {
            get
            {
                // Built once per invalidation, from the login state and settings read at that
                // moment. A later sign-in or sign-out shows only after Invalidate clears this
                // list.
                if (_rootContents == null)
                {
                    bool loggedIn = LoginManager.LoggedIn;

                    _rootContents = new List<FileItem>();

                    // Example: signed out, with My Files in use and offline files shown, the root
                    // is [sign-in shortcut, Offline Files]. Signed in it becomes [Offline Files,
                    // My Files, Bookmarks].
                    if (!loggedIn)
                    {
                        // when signed-out, show the sign-in shortcut
                        _rootContents.Add(SignInShortcut);
                    }

                    if (Configuration.UseMyFiles)
                    {
                        // make the offline shortcut first, since the functionality is still available in our offline mode
                        if (OfflineFilesManager.ShouldShowInExplorer)
                        {
                            _rootContents.Add(OfflineFilesDir);
                        }

                        if (loggedIn)
                        {
                            // in the online mode, show these, since we have the functionality available
                            _rootContents.Add(MyFilesDir);
                            _rootContents.Add(BookmarksDir);
                        }
                    }
                    else
                    {
                        // if no "My Files" folder, add all shares to the root directly
                        if (loggedIn)
                        {
                            // Without My Files, a signed-in root lists the shares themselves in
                            // MountedShares order. A signed-out root holds only the sign-in
                            // shortcut.
                            foreach (GalsatecShare share in MountedShares)
                            {
                                _rootContents.Add(share);
                            }
                        }
                    }
                }

                return _rootContents;
            }
        }

        /// <summary>
        /// Invalidate does not reset this field. The shortcut and its localized file name are
        /// therefore built once for the life of the process.
        /// </summary>
        public static GalsatecPseudoFileItem _SignInShortcut;
        public static GalsatecPseudoFileItem SignInShortcut
        {
            get
            {
                if (_SignInShortcut == null)
                {
                    // .webloc extension to have it recogized as a file that opens a URL
                    // with the default program (ie. the user's default web browser).
                    string file = $"Galsatec {Strings.SIGN_IN}.webloc";
                    // The shortcut sits directly under the root path. IsSignInShortcutForDrivePath
                    // compares incoming paths against its full local path.
                    _SignInShortcut = new GalsatecPseudoFileItem(RootFileInfo.FileName, file, false);
                }

                return _SignInShortcut;
            }
        }

        /// <summary>
        /// A snapshot of the shares, refilled only when MyFilesDir is rebuilt. The provider's
        /// lambda reads this field at call time, so every My Files provider sees the latest
        /// snapshot.
        /// </summary>
        private static List<FileItem> _myFilesContent;
        private static GalsatecPseudoFileItem _myFilesDir;
        public static GalsatecPseudoFileItem MyFilesDir
        {
            get
            {
                if (_myFilesDir == null)
                {
                    _myFilesContent = new List<FileItem>();
                    // The shares are copied, not referenced, so changes to the MountedShares list
                    // appear in My Files only after the next rebuild.
                    foreach (GalsatecShare share in MountedShares)
                    {
                        _myFilesContent.Add(share);
                    }

                    _myFilesDir = new GalsatecPseudoFileItem(
                        RootFileInfo.FileName,
                        Strings.MY_FILES,
                        true,
                        new GalsatecContentProvider(() => _myFilesContent));
                }

                return _myFilesDir;
            }
        }

        private static GalsatecPseudoFileItem _bookmarksDir;
        public static GalsatecPseudoFileItem BookmarksDir
        {
            get
            {
                if (_bookmarksDir == null)
                {
                    // The lambda defers reading BookmarkManager.BookmarksFileInfo until the
                    // content provider calls it. The directory item can therefore stay cached
                    // while the bookmarks it lists change.
                    _bookmarksDir = new GalsatecPseudoFileItem(
                        RootFileInfo.FileName,
                        Strings.BOOKMARKS,
                        true,
                        new GalsatecContentProvider(() => BookmarkManager.BookmarksFileInfo));
                }

                return _bookmarksDir;
            }
        }


        private static GalsatecPseudoFileItem _offlineFilesDir;
        public static GalsatecPseudoFileItem OfflineFilesDir
        {
            get
            {
                if (_offlineFilesDir == null)
                {
                    // The folder name comes from the offline-files settings, not from Strings. Its
                    // contents are fetched through OfflineFilesManager.RootFilesInfo when the
                    // provider calls the lambda.
                    _offlineFilesDir = new GalsatecPseudoFileItem(
                        RootFileInfo.FileName,
                        SystemSettings.OfflineFiles.Directory.Name,
                        true,
                        new GalsatecContentProvider(() => OfflineFilesManager.RootFilesInfo));
                }

                return _offlineFilesDir;
            }
        }


        #endregion Vars


        static FileSystemManager()
        {
            // These three assignments replace whatever single listener each manager held. The
            // drive-config hookup below uses += and adds to the event instead.
            GalsatecBaseClient.OfflineListener = clientOfflineHandler;
            MountManager.MountFailedListener = mountFailedHandler;
            SecurityManager.ThreatDetectedListener = threatDetectedHandler;

            Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
        }

        public static void CreateShareDirectories()
        {
            // Assigning the list to itself reruns the whole setter: re-filtering, recreating cache
            // directories, resending the menu queries, invalidating and running the mount script
            // again.
            MountedShares = MountedShares;
        }

        #region Root helpers

        public static bool IsSignInShortcutForDrivePath(string drivePath)
        {
            // string.Equals without a comparison argument is ordinal and case-sensitive, unlike
            // the case-insensitive checks elsewhere here. A path that differs from the shortcut's
            // only in letter case gives false.
            if (string.Equals(drivePath, SignInShortcut.ItemFullLocalPath))
            {
                return true;
            }

            return false;
        }

        public static void SignInShortcutOpened()
        {
            // Signed in: opening the shortcut does nothing.
            if (LoginManager.LoggedIn)
            {
                return;
            }

            // While startup is still signing in, waiting for the server, loading shares or
            // mounting, the Account tab of the settings opens instead. This avoids starting a
            // second sign-in. Only in any other state does startup move to ShowSignIn.
            if (LoginManager.LoggedIn ||
                StartupManager.CurrentState == StartupState.AutoSignIn ||
                StartupManager.CurrentState == StartupState.WaitForConnectionToServer ||
                StartupManager.CurrentState == StartupState.LoadingShares ||
                StartupManager.CurrentState == StartupState.MountingDrive ||
                StartupManager.CurrentState == StartupState.MountTakingLongerThanExpected ||
                StartupManager.CurrentState == StartupState.RefreshGalsatecShares ||
                StartupManager.IsStartingUpAutomatically)
            {
                UIManager.ShowSettings(SettingsWindowItem.AccountTab);
                return;
            }

            StartupManager.UpdateState(StartupState.ShowSignIn);
        }

        public static bool IsBookmarkDirectory(string directory)
        {
            // Case-insensitive exact match on the Bookmarks folder's full path. A file inside that
            // folder does not match.
            return string.Equals(BookmarksDir.ItemFullLocalPath, directory, StringComparison.OrdinalIgnoreCase);
        }

        public static string PathForShareName(string shareName, bool addRootSlash)
        {
            if (Configuration.UseMyFiles)
            {
                // Example: with the My Files folder named "My Files", share "Docs" and
                // addRootSlash true, the result is the root separator followed by "My Files\Docs".
                // Reading MyFilesDir here builds that item if it was invalidated.
                shareName = Path.Combine(MyFilesDir.Name, shareName);
            }

            if (addRootSlash)
            {
                shareName = SystemSettings.FileSystem.LocalPathSeparatorString + shareName;
            }

            return shareName;
        }

        #endregion Root helpers

        #region Helpers

        public static FileItem GetRootDirectoryMatching(string directory)
        {
            // Reading RootContents rebuilds the listing if needed. The case-insensitive scan
            // returns the first root item whose full path matches, or null when none does.
            foreach (FileItem fileItem in RootContents)
            {
                if (string.Equals(fileItem.ItemFullLocalPath, directory, StringComparison.OrdinalIgnoreCase))
                {
                    return fileItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Online and offline come only from the login state, not from the mount or network state.
        /// </summary>
        public static bool IsOffline { get { return (!LoginManager.LoggedIn); } }
        public static bool IsOnline { get { return (LoginManager.LoggedIn); } }


        public static void Invalidate()
        {
            // Clearing these fields only drops the cached items; each is rebuilt on its next read.
            // The sign-in shortcut and the My Files snapshot are not cleared here. The snapshot is
            // refilled when MyFilesDir is next built.
            _rootContents = null;
            _rootFileInfo.FileName = null;

            _myFilesDir = null;
            _bookmarksDir = null;
            _offlineFilesDir = null;
            OfficeCloudDocumentManager.Invalidate();

            // The Explorer notification comes last, so the listing Explorer asks for next is built
            // from the cleared caches.
            InformExplorerToRefreshRootDirectories();
        }

        public static void InformExplorerToRefreshRootDirectories()
        {
            NativeMethods.SendChangedNotificationForDirectory(SystemSettings.FileSystem.LocalPathSeparatorString);

            if (Configuration.UseMyFiles)
            {
                // Reading MyFilesDir right after Invalidate has nulled it rebuilds the folder at
                // once, with a fresh snapshot of the current shares.
                NativeMethods.SendChangedNotificationForDirectory(MyFilesDir.ItemFullLocalPath);
            }
        }

        public static GalsatecShare ShareForId(string shareId)
        {
            // Matches the string ItemShareId with ==, which is ordinal and case-sensitive. Returns
            // the first mounted share found, or null.
            foreach (GalsatecShare share in FileSystemManager.MountedShares)
            {
                if (share.ItemShareId == shareId)
                {
                    return share;
                }
            }

            return null;
        }

        public static GalsatecShare ShareForId(long shareId)
        {
            // Same linear search as above, but on the numeric Id. Shares that were filtered out of
            // MountedShares are never found.
            foreach (GalsatecShare share in FileSystemManager.MountedShares)
            {
                if (share.Id == shareId)
                {
                    return share;
                }
            }

            return null;
        }

        #endregion Helpers

        public static void WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            streamWriter.WriteLine("Drive Letter: " + Configuration.DriveLetter);
            streamWriter.WriteLine($"Online: {IsOnline}");

            streamWriter.WriteLine();

            // Sorting by Id keeps the bundle output stable. The same sorted list feeds the three
            // query sections at the end.
            List<GalsatecShare> shares = MountedShares.OrderBy(x => x.Id).ToList();
            streamWriter.WriteLine($"Mounted Shares (count={shares.Count}):");
            foreach (GalsatecShare share in shares)
            {
                string acl = share.Writable ? "RW" : "RO";
                // Shares whose names are not unique get a visible marker. Shares with unique names
                // get an empty suffix, so their line ends after the quoted name.
                string unique = share.UniqueNames ? "" : "** non-unique content ***";

                // Example: a read-only share with Id 7 named Docs and non-unique names prints as "
                // - [RO] '7: Docs'  ** non-unique content ***".
                streamWriter.WriteLine($"  - [{acl}] '{share.Id}: {share.Name}'  {unique}");

                List<GalsatecShare> pointers = share.Pointers;
                // A null pointer list makes the comparison false, so no Pointers line is written.
                if (pointers?.Count > 0)
                {
                    streamWriter.Write($"         Pointers=[ ");
                    foreach (GalsatecShare pointerShare in pointers)
                    {
                        // A pointer counts as invalid when its Id is not among the mounted shares.
                        // That includes shares skipped as disabled or for a failed cache
                        // directory.
                        if (FileSystemManager.ShareForId(pointerShare.Id) == null)
                        {
                            streamWriter.Write($"***{pointerShare.Id} (invalid)*** ");
                        }
                        else
                        {
                            streamWriter.Write($"{pointerShare.Id} ");
                        }
                    }
                    streamWriter.WriteLine("]");
                }
            }

            streamWriter.WriteLine();
            streamWriter.WriteLine($"Explorer Context Menu AQS - Galsatec Menu:");
            streamWriter.WriteLine("  - " + GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(shares));

            streamWriter.WriteLine();
            streamWriter.WriteLine($"Explorer Context Menu AQS - Duplicate:");
            streamWriter.WriteLine("  - " + DuplicateAdvancedQuerySyntaxForExplorerContextMenu(shares));

            streamWriter.WriteLine();
            streamWriter.WriteLine($"Explorer Context Menu AQS - Duplicate In:");
            streamWriter.WriteLine("  - " + DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(shares));
        }

        /***********
         * Events *
         ***********/
        #region Events

        private static void Configuration_OnDriveConfigChangedListener(string newDriveLetter)
        {
            // The context-menu queries are rebuilt from the current MountedShares.
            UpdateWindowsExplorerContextMenu(MountedShares);
        }

        private static void clientOfflineHandler(string message)
        {
            // Guarded by IsOnline, so the sign-out, the alert and the state change run only when
            // the client reports going offline while signed in.
            if (IsOnline)
            {
                LoginManager.Offline();

                // The follow-up runs after OfflineHandler. The alert is posted to the UI thread,
                // and startup then moves to NoAccountSetup.
                invokeOfflineHandler(message, () =>
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error);
                    });

                    StartupManager.UpdateState(StartupState.NoAccountSetup);
                });
            }
        }


        private static void mountFailedHandler(string driveRoot)
        {
            // Failures for any drive root other than the configured drive letter are logged and
            // ignored. The comparison is case-insensitive.
            if (!String.Equals(driveRoot, Configuration.DriveLetter, StringComparison.OrdinalIgnoreCase))
            {
                Logger.d1("Ignoring mount failure as it does not match our current drive " + driveRoot + " != " + Configuration.DriveLetter);
                return;
            }

            if (IsOnline)
            {
                NotificationManager.Online = false;
            }

            // No follow-up action is given and the login state is left as it is. Only the
            // notifications go offline and OfflineHandler runs.
            invokeOfflineHandler("Mount Failed", null);
        }

        private static void threatDetectedHandler(SecurityThreat securityThreat)
        {
            if (IsOnline)
            {
                NotificationManager.Online = false;
            }
            // Unlike the client-offline path, sign-out here happens whether or not the user was
            // online.
            LoginManager.Offline();

            string detail;
            // The three antivirus cases share one message. Too many renames and a ransom extension
            // share the threat message with the contact-your-administrator suffix added. Any other
            // value gets a fixed English text.
            switch (securityThreat)
            {
                case SecurityThreat.AntivirusQueryError:
                    detail = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.NoAntivirusProtection:
                    detail = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.AntivirusProtectionOutOfDate:
                    detail = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.MaxRenamesExceeded:
                    detail = LocaliseManager.StringWithOption(Strings.SECURITY_THREAT_DETECTED, LocaliseOptions.AppendPleaseContactYourSystemAdministrator);
                    break;
                case SecurityThreat.RansomExtension:
                    detail = LocaliseManager.StringWithOption(Strings.SECURITY_THREAT_DETECTED, LocaliseOptions.AppendPleaseContactYourSystemAdministrator);
                    break;
                default:
                    detail = "Received an unknown threat!";
                    break;
            }

            NotificationManager.ShowError(detail);

            // The follow-up schedules a reconnect only for threats SecurityManager classes as
            // antivirus threats. Other threats leave the client offline.
            invokeOfflineHandler(detail, () =>
            {
                if (SecurityManager.IsAntivirusThreat(securityThreat))
                {
                    StartupManager.ReconnectWhenAntivirusOnline();
                }
            });
        }


        private static void invokeOfflineHandler(string message, Action callback)
        {
            // Fixed order: notifications go offline and the reason is logged, then OfflineHandler
            // runs, then the caller's follow-up.
            NotificationManager.Online = false;

            Logger.w("FileSystemManager:: Offline - " + message);

            if (OfflineHandler != null)
            {
                OfflineHandler();
            }

            if (callback != null)
            {
                callback();
            }
        }

        #endregion

        private static void UpdateWindowsExplorerContextMenu(List<GalsatecShare> mountedShares)
        {
            // The refresh-folder query matches directories inside the drive root, excluding the
            // Bookmarks and Offline Files folders and anything within them.
            string isWithinRootAQS = AdvancedQuerySyntax.IsWithinRoot();
            string isDirectoryAQS = AdvancedQuerySyntax.IsDirectory();

            string isWithinBookmarkDirectoryAQS = AdvancedQuerySyntax.IsBookmarkDirectoryOrWithin();
            string isWithinOfflineFilesDirectoryAQS = AdvancedQuerySyntax.IsOfflineFilesDirectoryOrWithin();
            string isNotWithinSpecialDirectories = AdvancedQuerySyntax.Not(AdvancedQuerySyntax.Or(
                isWithinBookmarkDirectoryAQS,
                isWithinOfflineFilesDirectoryAQS));

            // used for root and sub directories of root
            string refreshFolderAQS = AdvancedQuerySyntax.And(
                isWithinRootAQS,
                isDirectoryAQS,
                isNotWithinSpecialDirectories);

            // Each query is sent separately, so each context-menu entry gets its own rule. The
            // refresh query goes first and is also folded into the Galsatec menu query below.
            WelriNiaComms.SendRefreshDirectoryAQS(refreshFolderAQS);


            string aqs = GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            // The Galsatec menu also covers refreshable folders and the Offline Files folder itself,
            // on top of the share-based query.
            aqs = AdvancedQuerySyntax.Or(
                aqs,
                refreshFolderAQS,
                AdvancedQuerySyntax.IsOfflineFilesDirectory());

            WelriNiaComms.SendGalsatecMenuAQS(aqs);

            // The three share-based queries below reuse mountedShares as given. They come out as a
            // no-match query when the list is empty, or for Duplicate when no share is writable.
            aqs = DuplicateAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendDuplicateItemAQS(aqs);

            aqs = DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendDuplicateInAQS(aqs);

            aqs = CustomFieldsAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendCustomFieldsAQS(aqs);
        }

        /// <summary>
        /// Advanced Query Syntax for Explorer - Galsatec Menu
        /// </summary>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-aqsreference"/>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-syntaxkeywords"/>
        private static string GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // With My Files, anything rooted in Bookmarks, Offline Files or a share matches,
            // folders included, and with no shares only the first two apply. Without My Files,
            // only files rooted in a share match, and with no shares the result is a no-match
            // query.
            if (Configuration.UseMyFiles)
            {
                string rootedInBookmarksAQS = AdvancedQuerySyntax.IsRootedInBookmarkDirectory();
                string rootedInOfflineFilesAQS = AdvancedQuerySyntax.IsRootedInOfflineFilesDirectory();

                if (shares.Count == 0)
                {
                    // when there are no shares, just use bookmarks and offline files
                    return AdvancedQuerySyntax.Or(
                        rootedInBookmarksAQS,
                        rootedInOfflineFilesAQS);
                }

                string rootedInShareAQS = AdvancedQuerySyntax.IsRootedInShare(shares);
                return AdvancedQuerySyntax.Or(
                    rootedInBookmarksAQS,
                    rootedInOfflineFilesAQS,
                    rootedInShareAQS);
            }

            // without "My Files" the shares are only in the root
            if (shares.Count > 0)
            {
                // only files are allowed
                string isFile = AdvancedQuerySyntax.IsFile(includeUnknownKind: true);

                // must be rooted at our share paths
                string rootedInShareAQS = AdvancedQuerySyntax.IsRootedInShare(shares); ;

                // add all those AQS's together to get something like this:
                // (kind:file OR (NOT System.Kind:file OR System.Kind:unknown)) AND (System.ItemPathDisplay:~"O:\Amazon S3" OR System.FileName:~"O:\Amazon S3") 
                return AdvancedQuerySyntax.And(
                    isFile,
                    rootedInShareAQS);
            }

            // no shares, so show nothing
            return AdvancedQuerySyntax.NoMatch();
        }

        /// <summary>
        /// Advanced Query Syntax for Explorer - Duplicate Item
        /// </summary>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-aqsreference"/>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-syntaxkeywords"/>
        private static string DuplicateAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // first filter the shares by those that are writable
            List<GalsatecShare> writableShares = new List<GalsatecShare>(); ;
            // Duplicate is offered only inside writable shares. Example: shares A (read-write) and
            // B (read-only) give a query rooted in A alone, and two read-only shares give no
            // match.
            foreach(GalsatecShare share in shares)
            {
                if (share.Writable)
                {
                    writableShares.Add(share);
                }
            }

            // no writable files means no duplicate functionality
            if (writableShares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            // only allow on files, including unknown kinds
            string isFile = AdvancedQuerySyntax.IsFile(true);

            // must be rooted at our share paths
            string rootedInShareAQS = AdvancedQuerySyntax.IsRootedInShare(writableShares);

            return AdvancedQuerySyntax.And(
                isFile,
                rootedInShareAQS);
        }

        /// <summary>
        /// Advanced Query Syntax for Explorer - Duplicate In
        /// </summary>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-aqsreference"/>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-syntaxkeywords"/>
        private static string DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // Unlike Duplicate, this covers every mounted share, read-only ones included, but only
            // for files, unknown kinds counted.
            if (shares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            string isFile = AdvancedQuerySyntax.IsFile(includeUnknownKind: true);
            string rootedInShareAQS = AdvancedQuerySyntax.IsRootedInShare(shares);
            return AdvancedQuerySyntax.And(
                isFile,
                rootedInShareAQS);
        }


        /// <summary>
        /// Advanced Query Syntax for Explorer - Custom Fields
        /// </summary>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-aqsreference"/>
        /// <see cref="https://docs.microsoft.com/en-us/windows/desktop/search/-search-3x-wds-syntaxkeywords"/>
        private static string CustomFieldsAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // Same query shape as Duplicate In: files, unknown kinds included, rooted in any
            // mounted share, or no match when there are none.
            if (shares.Count == 0)
            {
                // no shares, so show nothing
                return AdvancedQuerySyntax.NoMatch();
            }

            string isFile = AdvancedQuerySyntax.IsFile(includeUnknownKind: true);
            string rootedInShareAQS = AdvancedQuerySyntax.IsRootedInShare(shares);

            return AdvancedQuerySyntax.And(
                isFile,
                rootedInShareAQS);
        }
    }
}
