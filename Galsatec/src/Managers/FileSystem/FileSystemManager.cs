/*
 * Keeps the list of mounted shares and builds the virtual root of the mounted drive from it.
 * Assigning MountedShares drops disabled shares, creates their cache directories, pushes new
 * context menu rules to Explorer, tells version control about the shares, clears the cached root
 * items, runs the mount script and starts icon provisioning in the background. The root folder
 * info, root listing, sign-in shortcut and the My Files, Bookmarks and Offline Files folders are
 * built on first access and cached in static fields until Invalidate clears them. The static
 * constructor routes client-offline, mount-failure and threat events into InvokeOfflineHandler. A
 * support-bundle writer reports the shares and the context menu rules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DokanNet;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Cache;
using Galsatec.Net.Client;
using Galsatec.Logging;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Security;
using Galsatec.Managers.Startup;
using Galsatec.Managers.VersionControl;
using Galsatec.Models;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Managers.DesktopIni;
using Galsatec.Managers.UI;
using Galsatec.UI;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Office;

namespace Galsatec.Managers.FileSystem
{
    static class FileSystemManager
    {
        /// <summary>
        /// Runs once, before the first use of any member. Three listeners are assigned, not added,
        /// so each slot holds this class's handler; the drive config event is subscribed with +=
        /// instead.
        /// </summary>
        static FileSystemManager()
        {
            GalsatecBaseClient.OfflineListener = ClientOfflineHandler;
            MountManager.MountFailedListener = MountFailedHandler;
            SecurityManager.ThreatDetectedListener = ThreatDetectedHandler;
            Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
        }

        /// <summary>
        /// Called with no arguments by InvokeOfflineHandler after the client goes offline, the
        /// mount fails or a threat is detected; when null, only the logging and notification steps
        /// run.
        /// </summary>
        public static OfflineCallback OfflineHandler { get; set; }

        #region Mounted shares

        private static List<GalsatecShare> _mountedShares;
        public static List<GalsatecShare> MountedShares
        {
            // Creates an empty list on first read, so callers never get null, even before any
            // shares have been assigned.
            get
            {
                if (_mountedShares is null)
                {
                    _mountedShares = [];
                }

                return _mountedShares;
            }

            set
            {
                // The filtered list is stored before RunPostMountActions runs, because that method
                // reads _mountedShares and not the value passed in.
                _mountedShares = SetupShareCacheDirectories(value);
                RunPostMountActions();
                if (_mountedShares.Count > 0)
                {
                    // The task is discarded and never awaited, so ProvisionShareIconsAsync must
                    // catch its own exceptions. It starts only when at least one share survived
                    // filtering.
                    _ = Task.Run(ProvisionShareIconsAsync);
                }
            }
        }

        /// <summary>
        /// Sets up Galsatec share cache and version directories from given share list.
        /// </summary>
        /// <param name="shares">List of latest shares from Galsatec Server.</param>
        /// <returns>List of setup shares, with disabled ones excluded.</returns>
        static List<GalsatecShare> SetupShareCacheDirectories(IEnumerable<GalsatecShare> shares)
        {
            var enabledShares = new List<GalsatecShare>();

            // A null input gives an empty list, so the setter never stores null.
            if (shares is null)
            {
                return enabledShares;
            }

            foreach (var share in shares)
            {
                // Disabled shares are skipped here, so they never reach the root listing, My Files
                // or the context menu rules.
                if (!Configuration.IsShareEnabled(share))
                {
                    Logger.i($"FileSystemManager:: Share is disabled in registry (id={share.ShareId}");
                    continue;
                }

                try
                {
                    var cachePath = FileSystemCache.GetCachePathForShare(share);
                    // A null cache path skips directory creation, but the share is still kept as
                    // enabled.
                    if (cachePath is not null)
                    {
                        FileSystemUtils.CreateApplicationDirectory(cachePath, FileAttributes.Normal);
                    }
                    // Add comes after directory creation inside the try, so a share whose
                    // directory fails is left out. Example: of three shares, if the second is
                    // disabled and the third throws, only the first is returned.
                    enabledShares.Add(share);
                }
                catch (Exception ex)
                {
                    Logger.e($"Failed to create share in cache directory: {ex.Message}");
                }
            }

            return enabledShares;
        }

        /// <summary>
        /// Invalidate must run after the new list is stored, so the rebuilt root listing and My
        /// Files pick up the new shares. The mount script gets a null path when no user profile is
        /// loaded.
        /// </summary>
        static void RunPostMountActions()
        {
            UpdateWindowsExplorerContextMenu(_mountedShares);
            VersionControlManager.UpdatedShares(_mountedShares);
            Invalidate();
            ProcessUtils.RunEventScript("Mount", LoginManager.UserProfile?.MountScript);
        }

        /// <summary>
        /// Provision per-folder icons for all mounted shares.
        ///
        /// This runs in two passes. On the first pass, the fallback icon files are ensured for every share.
        ///
        /// On the second pass, after a delay, custom icons provided by the server are downloaded
        /// and committed for the shares they belong to.
        /// </summary>
        static async Task ProvisionShareIconsAsync()
        {
            try
            {
                // Each pass works on at most four shares at once.
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 4 };

                // Pass 1: write fallback icons
                int pass1Wrote = 0;
                // The counter is updated with Interlocked because the share callbacks run
                // concurrently.
                await Parallel.ForEachAsync(
                    _mountedShares,
                    parallelOptions,
                    async (share, _) =>
                    {
                        var wasWritten = await ShareIconManager.EnsureShareIconFiles(share);
                        if (wasWritten) Interlocked.Increment(ref pass1Wrote);
                    });

                // Explorer is told to refresh only if at least one fallback icon file was actually
                // written.
                if (pass1Wrote > 0)
                {
                    InformExplorerToRefreshRootDirectories();
                }

                // Pass 2: download custom icons with delay to prioritise Pass 1 (fallback icons)
                int pass2Wrote = 0;
                // Keyed by ShareId, so two shares with the same ID keep only the last downloaded
                // path.
                var downloadedIcons = new ConcurrentDictionary<string, string>(); // shareId -> dest path

                // Pass 2 waits 30 seconds so the fallback icons from pass 1 are written and shown
                // first.
                await Task.Delay(TimeSpan.FromSeconds(30));

                int stagger = 0;
                // This pass reads _mountedShares again after the delay, so it uses whatever list
                // is stored at that point.
                await Parallel.ForEachAsync(
                    _mountedShares,
                    parallelOptions,
                    async (share, _) =>
                    {
                        // The shared counter staggers each download start: the first share to
                        // start waits 150 ms, the second 300 ms, the tenth 1500 ms.
                        await Task.Delay(Interlocked.Increment(ref stagger) * 150);
                        var dest = await ShareIconManager.DownloadShareIcon(share);
                        if (dest is not null)
                        {
                            downloadedIcons[share.ShareId] = dest;
                            Interlocked.Increment(ref pass2Wrote);
                        }
                    });

                if (pass2Wrote > 0)
                {
                    // Now update the desktop ini files for folders where icons were downloaded
                    foreach (var (shareId, dest) in downloadedIcons)
                    {
                        // Each share is looked up again by ID in the current list; if the setter
                        // replaced the list and that ID is gone, the icon is not committed.
                        var share = _mountedShares.FirstOrDefault(s => s.ShareId == shareId);
                        if (share is null) continue;

                        // Commits run one at a time, in dictionary order, after all downloads have
                        // finished.
                        await ShareIconManager.CommitShareIcon(share, dest);
                    }

                    // A single Explorer refresh covers all committed icons.
                    InformExplorerToRefreshRootDirectories();
                }
            }
            catch (Exception ex)
            {
                // A fault in either pass ends provisioning. It is logged as a warning and not
                // rethrown.
                Logger.w($"FileSystemManager: Desktop.ini provisioning faulted. Reason:\n{ex}");
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Becomes true at the first share with ShowForSearch set. It is false when no shares are
        /// mounted.
        /// </summary>
        public static bool SearchIsEnabledForAnyShare {
            get {
                foreach (var share in MountedShares)
                {
                    if (share.ShowForSearch)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Assigning the property to itself reruns the whole setter on the already filtered list:
        /// cache directories, post-mount actions and icon provisioning. Shares dropped earlier
        /// cannot come back this way.
        /// </summary>
        public static void CreateShareDirectories()
        {
            // This just uses all the necessary individual
            // methods supplied by FileSystemCache
            // to create the directories locally
            MountedShares = MountedShares;
        }

        #endregion

        #region Root File System Items

        /// <summary>
        /// A null FileName marks the info as not yet built, and Invalidate resets it. The three
        /// timestamps are set to the moment of rebuild. The field is changed in place without ever
        /// being created with new, so FileInformation is a value type and the getter returns a
        /// copy.
        /// </summary>
        public static FileInformation RootFileInfo
        {
            get
            {
                if (_rootFileInfo.FileName is null)
                {
                    var now = DateTime.Now;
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
        static FileInformation _rootFileInfo;

        static List<FileItem> _rootContents;
        /// <summary>
        /// Built once and cached until Invalidate. Signed out with My Files on and Offline Files
        /// shown gives [sign-in shortcut, Offline Files]. Signed in with My Files on gives [Offline
        /// Files if shown, My Files, Bookmarks]. Signed in with My Files off lists the shares
        /// directly. Signed out with My Files off gives only the sign-in shortcut.
        /// </summary>
        public static List<FileItem> RootContents
        {
            get
            {
                if (_rootContents is null)
                {
                    var loggedIn = LoginManager.LoggedIn;
                    _rootContents = [];

                    if (!loggedIn)
                    {
                        _rootContents.Add(SignInShortcut);
                    }

                    if (Configuration.UseMyFiles)
                    {
                        if (OfflineFilesManager.ShouldShowInExplorer)
                        {
                            // The type pattern also filters out a null folder.
                            if (OfflineFilesDir is GalsatecPseudoFileItem v)
                            {
                                _rootContents.Add(v);
                            }
                        }
                        if (loggedIn)
                        {
                            _rootContents.Add(MyFilesDir);
                            _rootContents.Add(BookmarksDir);
                        }
                    }
                    else if (loggedIn)
                    {
                        foreach (var item in MountedShares)
                        {
                            _rootContents.Add(item);
                        }
                    }
                }

                return _rootContents;
            }
        }

        /// <summary>
        /// Created once in the root folder with a localised name. Invalidate does not clear
        /// _SignInShortcut, so the first name and parent path stay in use.
        /// </summary>
        public static GalsatecPseudoFileItem SignInShortcut
        {
            get
            {
                if (_SignInShortcut is null)
                {
                    var name = $"Galsatec {Strings.SIGN_IN}.webloc";
                    _SignInShortcut = new GalsatecPseudoFileItem(RootFileInfo.FileName, name);
                }
                return _SignInShortcut;
            }
        }
        public static GalsatecPseudoFileItem _SignInShortcut;

        static GalsatecPseudoFileItem _myFilesDir;

        public static GalsatecPseudoFileItem MyFilesDir
        {
            get
            {
                // The snapshot is rebuilt only after Invalidate clears _myFilesDir. Until then,
                // newly mounted shares do not appear under My Files.
                if (_myFilesDir is null)
                {
                    // Precompute a fixed snapshot of the mounted shares.
                    var mounted = MountedShares;
                    int count = mounted.Count;
                    var contents = new List<FileItem>(count);
                    // SetCount sizes the list to the share count with empty slots, and the span
                    // loop then fills each slot in order.
                    CollectionsMarshal.SetCount(contents, count);
                    var span = CollectionsMarshal.AsSpan(contents);
                    int index = 0;
                    foreach (var share in mounted)
                    {
                        span[index] = share;
                        index++;
                    }
                    _myFilesContent = contents; // keep the snapshot alive for MyFilesDir

                    _myFilesDir = new GalsatecPseudoFileItem(RootFileInfo.FileName, Strings.MY_FILES, true, new GalsatecContentProvider(() =>
                    {
                        // Produce a new list instance each invocation from a stable snapshot.
                        var list = new List<FileItem>(_myFilesContent);
                        var desktopIni = DesktopIniManager.MyFilesDesktopIniFile;
                        // The folder's desktop.ini is listed only while its cached file exists on
                        // disk.
                        if (desktopIni is not null && File.Exists(desktopIni.CachePath))
                        {
                            list.Add(desktopIni);
                        }
                        return list;
                    }));
                }
                return _myFilesDir;
            }
        }

        public static GalsatecPseudoFileItem BookmarksDir
        {
            get
            {
                if (_bookmarksDir is null)
                {
                    // Unlike My Files, the bookmarks are read from BookmarkManager on every
                    // listing, so they stay current without Invalidate.
                    _bookmarksDir = new GalsatecPseudoFileItem(RootFileInfo.FileName, Strings.BOOKMARKS, true, new GalsatecContentProvider(() =>
                   {
                       // Produce a new list instance each invocation to prevent caching
                       var list = new List<FileItem>(BookmarkManager.BookmarksFileInfo);
                       var desktopIni = DesktopIniManager.BookmarksDesktopIniFile;
                       if (desktopIni is not null && File.Exists(desktopIni.CachePath))
                       {
                           list.Add(desktopIni);
                       }
                       return list;
                   }));
                }
                return _bookmarksDir;
            }
        }

        public static GalsatecPseudoFileItem OfflineFilesDir
        {
            get
            {
                if (_offlineFilesDir is null)
                {
                    _offlineFilesDir = new GalsatecPseudoFileItem(RootFileInfo.FileName, SystemSettings.OfflineFiles.Directory.Name,
                        true, new GalsatecContentProvider(() =>
                   {
                       // Produce a new list instance each invocation to prevent caching
                       var sourceList = OfflineFilesManager.RootFilesInfo;
                       // A null list from OfflineFilesManager is treated as empty.
                       var list = new List<FileItem>(sourceList ?? Enumerable.Empty<FileItem>());
                       var desktopIni = DesktopIniManager.OfflineFilesDesktopIniFile;
                       if (desktopIni is not null && File.Exists(desktopIni.CachePath))
                       {
                           list.Add(desktopIni);
                       }
                       return list;
                   }
                       ));
                }
                return _offlineFilesDir;
            }
        }

        static GalsatecPseudoFileItem _offlineFilesDir;
        static GalsatecPseudoFileItem _bookmarksDir;
        static List<FileItem> _myFilesContent;

        #endregion

        #region Functions

        /// <summary>
        /// Uses an ordinal, case-sensitive match, unlike the case-insensitive checks below.
        /// </summary>
        public static bool IsSignInShortcutForDrivePath(string drivePath)
        {
            return string.Equals(drivePath, SignInShortcut.ItemFullLocalPath);
        }

        /// <summary>
        /// Does nothing when signed in. During automatic sign-in, connection, share loading or
        /// mounting, it opens the account settings tab instead of starting another sign-in. In any
        /// other state it moves startup to the sign-in screen.
        /// </summary>
        public static void SignInShortcutOpened()
        {
            if (LoginManager.LoggedIn)
            {
                return;
            }

            if (LoginManager.LoggedIn || StartupManager.CurrentState == StartupState.AutoSignIn
                || StartupManager.CurrentState == StartupState.WaitForConnectionToServer
                || StartupManager.CurrentState == StartupState.LoadingShares
                || StartupManager.CurrentState == StartupState.MountingDrive
                || StartupManager.CurrentState == StartupState.MountTakingLongerThanExpected
                || StartupManager.CurrentState == StartupState.RefreshGalsatecShares
                || StartupManager.IsStartingUpAutomatically)
            {
                UIManager.ShowSettings(SettingsWindowItem.AccountTab);
            } else
            {
                StartupManager.UpdateState(StartupState.ShowSignIn, true);
            }
        }

        public static bool IsBookmarkDirectory(string directory)
        {
            return string.Equals(
                BookmarksDir.ItemFullLocalPath,
                directory,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With My Files on, the share name is nested under the My Files folder name, then prefixed
        /// with the local separator when addRootSlash is set. Example: share "Docs" becomes the My
        /// Files name joined with "Docs", and then gets a leading separator.
        /// </summary>
        public static string PathForShareName(string shareName, bool addRootSlash = false)
        {
            if (Configuration.UseMyFiles)
            {// Inside 'MyFiles' directory
                shareName = Path.Combine(MyFilesDir.Name, shareName);
            }
            if (addRootSlash)
            {
                shareName = SystemSettings.FileSystem.LocalPathSeparatorString + shareName;
            }
            return shareName;
        }

        public static FileItem GetRootDirectoryMatching(string directory)
        {
            // Loops over a copy of the cached listing, so changes to that list during the loop do
            // not affect the enumeration. Returns null when nothing matches.
            foreach (var item in RootContents.ToList())
            {
                if (string.Equals(item.ItemFullLocalPath, directory, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Both are derived only from the login state.
        /// </summary>
        public static bool IsOffline => !LoginManager.LoggedIn;
        public static bool IsOnline => LoginManager.LoggedIn;

        /// <summary>
        /// Clears every lazily built root item, so the next access rebuilds it from the current
        /// login state, configuration and shares. _myFilesContent and the sign-in shortcut are left
        /// alone. Office invalidation can be skipped with the flag, but Explorer is always
        /// notified.
        /// </summary>
        public static void Invalidate(bool invalidateOfficeCloudDocumentManager = true)
        {
            // Reset the file system root 
            _rootContents = null;
            _rootFileInfo.FileName = null;
            _myFilesDir = null;
            _bookmarksDir = null;
            _offlineFilesDir = null;

            // Ask Office Cloud Documents to start from a new file list.
            if (invalidateOfficeCloudDocumentManager)
            {
                OfficeCloudDocumentManager.Invalidate();
            }

            // Tell Explorer to refresh the root directories.
            InformExplorerToRefreshRootDirectories();
        }

        public static void InformExplorerToRefreshRootDirectories()
        {
            NativeMethods.SendChangedNotificationForDirectory(SystemSettings.FileSystem.LocalPathSeparatorString);
            
            if (Configuration.UseMyFiles)
            {
                // Reading MyFilesDir here rebuilds it right away if Invalidate has just cleared
                // it.
                NativeMethods.SendChangedNotificationForDirectory(MyFilesDir.ItemFullLocalPath);
            }
        }

        /// <summary>
        /// Matches ItemShareId with exact string equality. A blank ID returns null without
        /// searching.
        /// </summary>
        public static GalsatecShare ShareForId(string shareId)
        {
            if (!string.IsNullOrWhiteSpace(shareId))
            {
                foreach (GalsatecShare share in MountedShares)
                {
                    if (share.ItemShareId == shareId)
                    {
                        return share;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches share names ignoring case and returns the first match. A blank name returns
        /// null.
        /// </summary>
        public static GalsatecShare ShareForName(string shareName)
        {
            if (!string.IsNullOrWhiteSpace(shareName))
            {
                foreach (GalsatecShare share in MountedShares)
                {
                    if (string.Equals(share.Name, shareName, StringComparison.OrdinalIgnoreCase))
                    {
                        return share;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Support Bundle

        /// <summary>
        /// Shares are sorted by ShareId so the bundle output is stable. Read-only shares are tagged
        /// RO, and shares without unique names get a marker. Any pointer whose ShareId is not among
        /// the mounted shares is flagged as invalid. The three rule strings are built from the
        /// sorted list.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            await streamWriter.WriteLineAsync("Drive Letter: " + Configuration.DriveLetter);
            await streamWriter.WriteLineAsync($"Online: {IsOnline}");
            await streamWriter.WriteLineAsync();

            var sortedShares = MountedShares.OrderBy(x => x.ShareId).ToList();
            await streamWriter.WriteLineAsync($"Mounted Shares (count={sortedShares.Count}):");

            foreach (var share in sortedShares)
            {
                var rw = share.Writable ? "RW" : "RO";
                var nonUniqueContent = !share.UniqueNames ? "** non-unique content ***" : "";
                await streamWriter.WriteLineAsync($"  - [{rw}] '{share.ShareId}: {share.Name}'  {nonUniqueContent}");

                var pointers = share.Pointers;
                if (pointers?.Count > 0)
                {
                    await streamWriter.WriteAsync($"         Pointers=[ ");
                    foreach (var pointer in pointers)
                    {
                        if (ShareForId(pointer.ShareId) is null)
                        {
                            await streamWriter.WriteAsync("***" + pointer.ShareId + " (invalid)*** ");
                        }
                        else
                        {
                            await streamWriter.WriteAsync(pointer.ShareId + " ");
                        }
                    }
                    await streamWriter.WriteLineAsync("]");
                }
            }
            await streamWriter.WriteLineAsync();

            await streamWriter.WriteLineAsync("Explorer Context Menu AQS - Galsatec Menu:");
            await streamWriter.WriteLineAsync("  - " + GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(sortedShares));
            await streamWriter.WriteLineAsync();

            await streamWriter.WriteLineAsync("Explorer Context Menu AQS - Duplicate:");
            await streamWriter.WriteLineAsync("  - " + DuplicateAdvancedQuerySyntaxForExplorerContextMenu(sortedShares));
            await streamWriter.WriteLineAsync();

            await streamWriter.WriteLineAsync("Explorer Context Menu AQS - Duplicate In:");
            await streamWriter.WriteLineAsync("  - " + DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(sortedShares));
        }

        #endregion

        #region Event Listeners

        /// <summary>
        /// The new drive letter is not used; the rules are rebuilt from the current shares.
        /// </summary>
        static void Configuration_OnDriveConfigChangedListener(string newDriveLetter)
        {
            UpdateWindowsExplorerContextMenu(MountedShares);
        }

        /// <summary>
        /// Acts only while online, then signs out and goes through the shared offline path. The
        /// alert is shown on the UI thread, and the startup state then returns to no account setup.
        /// </summary>
        static void ClientOfflineHandler(string message)
        {
            if (IsOnline)
            {
                LoginManager.Offline();
                InvokeOfflineHandler(message, () =>
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, message, icon: MessageBoxImage.Error);
                    });
                    StartupManager.UpdateState(StartupState.NoAccountSetup);
                });
            }
        }

        static void MountFailedHandler(string driveRoot)
        {
            // Failures for other drive roots are ignored; drive letters are compared ignoring
            // case.
            if (!string.Equals(driveRoot, Configuration.DriveLetter, StringComparison.OrdinalIgnoreCase))
            {
                Logger.d1($"Ignoring mount failure as it does not match our current drive {driveRoot} != {Configuration.DriveLetter}");
                return;
            }

            if (IsOnline)
            {
                NotificationManager.Online = false;
            }

            // No callback is given, so only the shared offline steps run.
            InvokeOfflineHandler("Mount Failed", null);
        }

        /// <summary>
        /// Signs out whether or not currently online. All three antivirus cases share one message,
        /// and rename or ransom-extension threats get the threat message with the
        /// contact-administrator option.
        /// </summary>
        static void ThreatDetectedHandler(SecurityThreat securityThreat)
        {
            if (IsOnline)
            {
                NotificationManager.Online = false;
            }

            LoginManager.Offline();

            string message;
            switch (securityThreat)
            {
                case SecurityThreat.AntivirusQueryError:
                    message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.NoAntivirusProtection:
                    message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.AntivirusProtectionOutOfDate:
                    message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    break;
                case SecurityThreat.MaxRenamesExceeded:
                case SecurityThreat.RansomExtension:
                    message = LocaliseManager.StringWithOption(Strings.SECURITY_THREAT_DETECTED, LocaliseOptions.AppendPleaseContactYourSystemAdministrator);
                    break;
                default:
                    message = "Received an unknown threat!";
                    break;
            }
            NotificationManager.ShowError(message);

            // Only antivirus threats schedule a reconnect for when antivirus protection is back.
            InvokeOfflineHandler(message, () =>
            {
                if (SecurityManager.IsAntivirusThreat(securityThreat))
                {
                    StartupManager.ReconnectWhenAntivirusOnline();
                }
            });
        }

        /// <summary>
        /// The order is fixed: notification state, then the warning log, then the OfflineHandler
        /// listener, and the caller's callback last.
        /// </summary>
        static void InvokeOfflineHandler(string message, Action callback)
        {
            NotificationManager.Online = false;
            Logger.w($"FileSystemManager:: Offline - {message}");
            OfflineHandler?.Invoke();
            callback?.Invoke();
        }

        #endregion

        #region Windows Explorer Context Menu
        /// <summary>
        /// Each rule string is sent to WelriNiaComms separately. isVirtualDirectory is true for
        /// anything outside the Bookmarks and Offline Files folders. The refresh rule matches
        /// directories inside the drive but outside those two folders.
        /// </summary>
        static void UpdateWindowsExplorerContextMenu(List<GalsatecShare> mountedShares)
        {
            var inGalsatecDrive = AdvancedQuerySyntax.IsWithinGalsatecDrive();
            var isDirectory = AdvancedQuerySyntax.IsDirectory();
            var isBookmarkDirectory = AdvancedQuerySyntax.IsBookmarkDirectoryOrWithin();
            var isOfflineFilesDirectory = AdvancedQuerySyntax.IsOfflineFilesDirectoryOrWithin();
            var isVirtualDirectory = AdvancedQuerySyntax.Not(AdvancedQuerySyntax.Or(new[] { isBookmarkDirectory, isOfflineFilesDirectory }));

            var refreshDirectoryAQS = AdvancedQuerySyntax.And(new[] { inGalsatecDrive, isDirectory, isVirtualDirectory });
            WelriNiaComms.SendRefreshDirectoryAQS(refreshDirectoryAQS);

            var aqs = GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            // The menu rule is widened to also match the refresh rule and the Offline Files folder
            // itself.
            aqs = AdvancedQuerySyntax.Or(new[] { aqs, refreshDirectoryAQS, AdvancedQuerySyntax.IsOfflineFilesDirectory() });
            WelriNiaComms.SendGalsatecMenuAQS(aqs);

            aqs = DuplicateAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendDuplicateItemAQS(aqs);

            aqs = DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendDuplicateInAQS(aqs);

            aqs = CustomFieldsAdvancedQuerySyntaxForExplorerContextMenu(mountedShares);
            WelriNiaComms.SendCustomFieldsAQS(aqs);

            // The rule from MashletsManager is limited to items outside the Bookmarks and Offline
            // Files folders.
            aqs = AdvancedQuerySyntax.And(new[] { isVirtualDirectory, MashletsManager.ContextMenuAQS() });
            WelriNiaComms.SendMashletsAQS(aqs);
        }

        static string GalsatecMenuAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // Cannot just have the file path, or the Wps* Office products throw an error
            if (Configuration.UseMyFiles)
            {
                // In My Files mode, items rooted in Bookmarks or Offline Files always match, and
                // shares are added only if any are mounted. Without My Files, only files in shares
                // match, and with no shares nothing matches.
                var isBookmarkDirectory = AdvancedQuerySyntax.IsRootedInBookmarkDirectory();
                var isOfflineFilesDirectory = AdvancedQuerySyntax.IsRootedInOfflineFilesDirectory();

                if (shares.Count == 0)
                {
                    return AdvancedQuerySyntax.Or(isBookmarkDirectory, isOfflineFilesDirectory);
                }

                var isSharedDirectory = AdvancedQuerySyntax.IsRootedInShare(shares);
                return AdvancedQuerySyntax.Or(isBookmarkDirectory, isOfflineFilesDirectory, isSharedDirectory);
            }
            else if (shares.Count > 0)
            {
                var isFile = AdvancedQuerySyntax.IsFile(allowReadOnly: true);
                var isRootedInShare = AdvancedQuerySyntax.IsRootedInShare(shares);
                return AdvancedQuerySyntax.And(isFile, isRootedInShare);
            }

            return AdvancedQuerySyntax.NoMatch();
        }

        static string DuplicateAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // Only writable shares qualify; with none, the rule matches nothing.
            var writeableShares = new List<GalsatecShare>();
            foreach (var share in shares)
            {
                if (share.Writable)
                {
                    writeableShares.Add(share);
                }
            }

            if (writeableShares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            var isFile = AdvancedQuerySyntax.IsFile(allowReadOnly: true);
            var isRootedInShare = AdvancedQuerySyntax.IsRootedInShare(writeableShares);
            return AdvancedQuerySyntax.And(isFile, isRootedInShare);
        }

        static string DuplicateInAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // With no shares the rule matches nothing; otherwise it matches files, including
            // read-only ones, in any mounted share.
            if (shares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            var isFile = AdvancedQuerySyntax.IsFile(allowReadOnly: true);
            var isRootedInShare = AdvancedQuerySyntax.IsRootedInShare(shares);
            return AdvancedQuerySyntax.And(isFile, isRootedInShare);
        }

        static string CustomFieldsAdvancedQuerySyntaxForExplorerContextMenu(List<GalsatecShare> shares)
        {
            // Builds the same file-in-share rule as Duplicate In, or one that matches nothing when
            // no shares are mounted.
            if (shares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            var isFile = AdvancedQuerySyntax.IsFile(allowReadOnly: true);
            var isRootedInShare = AdvancedQuerySyntax.IsRootedInShare(shares);
            return AdvancedQuerySyntax.And(isFile, isRootedInShare);
        }
        #endregion
    }
}
