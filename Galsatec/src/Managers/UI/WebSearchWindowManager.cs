/*
 * Opens web search windows: one general search window, plus one window per saved-search file keyed
 * by share and server path. ShowSearch requires sign-in and enabled search. ShowSavedSearchForPath
 * checks the path, resolves it to a file and a share, then hands off to ShowSavedSearch, which
 * creates or reuses the window on the UI thread. Closing a saved-search window removes its entry,
 * so the next request builds a new one.
 */
using System.Collections.Generic;
using Galsatec.Managers.FileAssociations;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.UI.WebSearch;
using Galsatec.Managers.i18n;
using Galsatec.Utils;
using System.Windows;
using Galsatec.Properties;
using Galsatec.Logging;

namespace Galsatec.Managers.UI
{
    internal class WebSearchWindowManager
    {
        #region Private: Static: Properties

        private static WebSearchWindow? WebSearchWindow { get; set; } = null;
        /// <summary>
        /// The key is ShareId followed directly by the file's server path. Each window's Closed
        /// handler removes its own entry.
        /// </summary>
        private static readonly Dictionary<string, WebSearchWindow?> SavedSearchWindows = new();

        /// <summary>
        /// True when the user profile allows search or any share does. A missing profile counts as
        /// false for the first part.
        /// </summary>
        public static bool IsSearchEnabled => (LoginManager.UserProfile?.SearchEnabled ?? false) || FileSystemManager.SearchIsEnabledForAnyShare;

        #endregion


        #region Public: Static: Methods

        /// <summary>
        /// Logs and returns when signed out or when no server address is known. When search is
        /// disabled it shows an alert titled with the server's host name, or the app name if none
        /// can be derived. Otherwise it reuses or creates the general window.
        /// </summary>
        public static void ShowSearch()
        {
            string? serverAddress = LoginManager.ServerAddress;
            if (LoginManager.LoggedIn == false || serverAddress == null)
            {
                Logger.w("UI[StartWebSearch] Not signed in - not showing WebSearch.");
                return;
            }

            // Check: Disabled
            if (IsSearchEnabled == false)
            {
                string title = NetUtils.NiceHostname(serverAddress) ?? nameof(Galsatec);
                UIUtils.Alert(null, title, Strings.SEARCH_DISABLED, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Left);
                return;
            }

            // Create
            if (WebSearchWindow == null || WebSearchWindow.IsClosed)
            {
                WebSearchWindow = new WebSearchWindow(serverAddress, null, null);
            }

            // Select
            WebSearchWindow?.ShowWindow();
        }

        /// <summary>
        /// Reports through the callback: false with a generic error for an empty path, false with
        /// NOT_FOUND when the file or share cannot be resolved, and otherwise true. True is sent
        /// right after the hand-off to ShowSavedSearch, whose UI-thread action can still return
        /// without a window if no server address is known by then.
        /// </summary>
        public static void ShowSavedSearchForPath(string? savedSearchPath, FileAssociationsOpenCallback? callback)
        {
            // Check: Valid path
            savedSearchPath = savedSearchPath?.Trim();
            if (string.IsNullOrEmpty(savedSearchPath))
            {
                Logger.e("Search[SAVED] Received empty path");
                callback?.Invoke(false, Strings.ERROR_GENERIC);
                return;
            }

            // Check: Valid file
            if (GalsatecUtils.ParseCommandLinePath(savedSearchPath, out savedSearchPath) is not GalsatecFile file)
            {
                Logger.e($"Search[SAVED] Cannot determine file for '{savedSearchPath}'");
                callback?.Invoke(false, Strings.NOT_FOUND);
                return;
            }

            // Check: Valid share
            if (FileSystemManager.ShareForId(file.ShareId) is not GalsatecShare share)
            {
                Logger.e($"Search[SAVED] Cannot determine share for '{savedSearchPath}'");
                callback?.Invoke(false, Strings.NOT_FOUND);
                return;
            }

            // Open
            ShowSavedSearch(share, file, savedSearchPath);

            // Callback
            callback?.Invoke(true, null);
        }

        #endregion


        #region Private: Static: Helper Methods

        private static void ShowSavedSearch(GalsatecShare share, GalsatecFile file, string savedSearchPath)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Check: Signed out
                string? serverAddress = LoginManager.ServerAddress;
                if (serverAddress == null)
                {
                    Logger.w($"Search[SAVED] Signed-out!");
                    return;
                }

                // Check: Existing window
                string key = share.ShareId + file.ServerPath;
                // A null or closed entry falls through, and the new window below overwrites it.
                if (SavedSearchWindows.TryGetValue(key, out var window) && (window != null) && (window.IsClosed == false))
                {
                    Logger.i($"Search[SAVED] Showing existing window for '{savedSearchPath}'");
                    window.ShowWindow();
                    return;
                }

                // Create
                Logger.i($"Search[SAVED] Opening new window for '{savedSearchPath}'");
                WebSearchWindow newWindow = new(serverAddress, share, file);
                // Stored before the Closed handler is attached. The handler captures the same key
                // so it can remove this entry.
                SavedSearchWindows[key] = newWindow;
                newWindow.ShowWindow();

                newWindow.Closed += (sender, args) =>
                {
                    Logger.i($"Search[SAVED] Closed window for '{savedSearchPath}'");
                    SavedSearchWindows.Remove(key);
                };
            });
        }

        #endregion
    }
}
