/*
 * Drives the tray-icon menu, the app's top-level windows and its confirmation dialogs. Start wires
 * the menu's opening and click callbacks and the search hotkey. The opening handler sets each
 * item's header and visibility from sign-in, import and update state, and the click handler routes
 * to the Show and Confirm methods or to StartupManager state changes. Confirm methods chain a
 * yes/no prompt with an ongoing-uploads check and only then request the new startup state. Cached
 * window properties keep one live instance per window type and recreate it once closed, and the
 * ShowingExitConfirmation flag stops a second prompt from opening while one is showing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Import;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Security;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Trash;
using Galsatec.Managers.Updates;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using NHotkey.Wpf;

namespace Galsatec.Managers.UI
{
    class UIManager
    {
        #region Private: Static: Properties

        /// <summary>
        /// Cached window instances, reused while open and replaced once IsClosed is true. New
        /// instances are created only inside UI-thread actions.
        /// </summary>
        private static SettingsWindow? SettingsWindow { get; set; } = null;
        private static UploadsWindow? UploadsWindow { get; set; } = null;
        private static DownloadActivityWindow? DownloadActivityWindow { get; set; } = null;
        /// <summary>
        /// Shared guard for CheckOkayToPerformAction and CheckUploadsDone. While it is true, either
        /// helper returns false at once, which every Confirm method treats as a cancel.
        /// </summary>
        private static bool ShowingExitConfirmation { get; set; } = false;
        /// <summary>
        /// Set before the antivirus alert is queued and cleared once the alert returns, so repeat
        /// calls in between only send notifications.
        /// </summary>
        private static bool IsShowingAntivirusWarning { get; set; } = false;

        #endregion


        #region Public: Static: Methods

        /// <summary>
        /// The menu and hotkey steps are each wrapped separately, so a failure in one is logged and
        /// does not stop the other.
        /// </summary>
        public static void Start()
        {
            Logger.i("IU[Start] Starting up");

            // Set SettingsWindow Callback
            App.ShowSettingsListener = () => ShowSettings(SettingsWindowItem.AccountTab);

            // Menu: Wire-up callbacks
            try { NotificationManager.SetupMenu(OnNotifyIcon_ContextMenuOpening, OnNotifyIcon_ContextMenuClicked); }
            catch (Exception e) { Logger.e($"IU[Start] Failed to setup menu. Reason: {e.Message}"); }

            // Search: Hotkey
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Registration runs on the UI thread. Any exception is logged as a warning, and
                // the rest of the app carries on without the hotkey.
                try
                {
                    // Note: Use AddOrReplace and not AddOrUpdate as the latter will overwrite the existing handler instead of adding to it.
                    HotkeyManager.Current.AddOrReplace("WebSearch", SystemSettings.Search.Hotkey.Key, SystemSettings.Search.Hotkey.ModifierKeys, WebSearchHotkey_Pressed);  // Important! Key and ModifierKeys *cannot* be both null
                }
                catch (Exception e) { Logger.w($"IU[Start] Failed to register hotkey. Reason: {e.Message}"); }
            });
        }

        /// <summary>
        /// Asks before shutting down: first a disconnect prompt when signed in, then an uploads
        /// check when sign-out or cache clearing on exit is configured. A No answer, or a prompt
        /// that is already open, cancels the exit. With a null window both checks are skipped.
        /// </summary>
        public static void ConfirmExit(System.Windows.Window? window)
        {
            if (window != null) // Null indicates we are exiting after automatic update
            {
                // Confirm: Signing out
                if (LoginManager.LoggedIn)
                {
                    string message = LocaliseManager.StringWithOption(Strings.MESSAGE_DRIVE_DISCONNECT, LocaliseOptions.AppendAreYouSure);
                    if (!CheckOkayToPerformAction(window, Strings.EXIT, message))
                    {
                        return;
                    }
                }

                // Confirm: Clear Cache
                if (Settings.Configuration.IsSignOutOnExit || Settings.Configuration.IsClearCacheOnExit)
                {
                    if (!CheckUploadsDone(window, Strings.EXIT))
                    {
                        return;
                    }
                }

            } // else confirmation goes though updater

            StartupManager.UpdateState(StartupState.Shutdown, true);
        }

        /// <summary>
        /// Unlike ConfirmExit, the uploads check runs whenever a window is given, not only when
        /// exit settings ask for it. A null window goes straight to the SignOut state.
        /// </summary>
        public static void ConfirmSignOut(System.Windows.Window? window)
        {
            if (window != null) // Null indicates we are signing out after automatic update
            {
                // Confirm: Signing out
                if (LoginManager.LoggedIn)
                {
                    string message = LocaliseManager.StringWithOption(Strings.SIGN_OUT, LocaliseOptions.AppendAreYouSure);
                    if (!CheckOkayToPerformAction(window, Strings.SIGN_OUT, message))
                    {
                        return;
                    }
                }

                // Confirm: Clear Cache
                if (!CheckUploadsDone(window, Strings.SIGN_OUT))
                {
                    return;
                }
            }

            StartupManager.UpdateState(StartupState.SignOut, true);
        }

        /// <summary>
        /// Clears the cache and flips UseMyFiles only after both the confirmation and the uploads
        /// check pass. A null window is passed on to the alerts instead of skipping them.
        /// </summary>
        public static void ConfirmToggleMyFiles(System.Windows.Window? window)
        {
            string message = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!CheckOkayToPerformAction(window, Strings.USE_MY_FILES, message))
            {
                return;
            }

            // Confirm: Clear Cache
            if (CheckUploadsDone(window, Strings.USE_MY_FILES))
            {
                // Perform: Clear Cache
                CacheCleanerManager.ClearCache("ToggleMyFiles");

                // Toggle: Use my files
                Settings.Configuration.UseMyFiles = !Settings.Configuration.UseMyFiles;

                // Reads the setting after the toggle, so the notice reports the new state. For
                // example, false becomes true and the notice shows ENABLED.
                string enabledString = Settings.Configuration.UseMyFiles ? Strings.ENABLED : Strings.DISABLED;
                NotificationManager.ShowSilentInfo(Strings.USE_MY_FILES + " - " + enabledString);
            }
        }


        /// <summary>
        /// Uses the same two-step gate as ConfirmToggleMyFiles. The string passed to ClearCache is
        /// this method's own name.
        /// </summary>
        public static void ConfirmClearCache(Window? window)
        {
            string message = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!CheckOkayToPerformAction(window, Strings.CACHE_CLEAR_CACHE, message))
            {
                return;
            }

            if (CheckUploadsDone(window, Strings.CACHE_CLEAR_CACHE))
            {
                CacheCleanerManager.ClearCache("ConfirmClearCache");
            }
        }

        /// <summary>
        /// Always dispatches to the UI thread. A closed or never-created window is replaced by a
        /// new one before the requested tab is selected, and the default is the same account tab
        /// that the App listener opens.
        /// </summary>
        public static void ShowSettings(SettingsWindowItem item = SettingsWindowItem.AccountTab)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Create
                if ((SettingsWindow == null) || (SettingsWindow.IsClosed))
                {
                    SettingsWindow = new SettingsWindow();
                }

                // Select
                SettingsWindow.SelectItem(item);
            });
        }

        /// <summary>
        /// Reuses the open uploads window or creates a new one, then shows it, all inside a
        /// UI-thread action.
        /// </summary>
        public static void ShowUploadsWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Create
                if ((UploadsWindow == null) || (UploadsWindow.IsClosed))
                {
                    UploadsWindow = new UploadsWindow();
                }

                // Select
                UploadsWindow?.ShowWindow();
            });
        }

        /// <summary>
        /// Refreshes any open settings window first. It warns only while the update grace period
        /// runs, putting the humanised remaining time into the message's 'time' placeholder.
        /// </summary>
        public static void ShowAntivirusUpdateGraceNotification()
        {
            // Refresh
            SettingsWindow?.Refresh();

            if (SecurityManager.IsWithinUpdateGracePeriod)
            {
                string graceTimespanLocalised = SecurityManager.UpdateGraceRemaining.HumanizeRemaining();
                string message = LocaliseManager.LocaliseUsingKeyValue(Strings.ANTIVIRUS_GRACE_TIME_REMAINING_WARNING, "time", graceTimespanLocalised);
                NotificationManager.ShowWarning(message, null);
            }
        }

        /// <summary>
        /// Does nothing unless the antivirus product counts as a threat. It picks one message in
        /// this order: disabled grace first, then update grace with the remaining time, else the
        /// generic disabled-or-out-of-date text. The notification is optional, and the alert dialog
        /// is shown unless one is already up.
        /// </summary>
        public static void ShowAntivirusWarning(System.Windows.Window? window, bool sendNotification)
        {
            // Refresh
            SettingsWindow?.Refresh();

            // Check: Ignore warning*(s)*
            if (!SecurityManager.IsAntivirusProductThreat)
            {
                return;
            }

            // Assemble : Warning
            string message;
            if (SecurityManager.IsWithinDisabledGracePeriod)
            {
                message = Strings.ANTIVIRUS_MAY_BE_UPDATING;
            }
            else if (SecurityManager.IsWithinUpdateGracePeriod)
            {
                string updateGraceRemainingString = SecurityManager.UpdateGraceRemaining.HumanizeRemaining();
                message = LocaliseManager.LocaliseUsingKeyValue(Strings.ANTIVIRUS_GRACE_TIME_REMAINING_WARNING, "time", updateGraceRemainingString);
            }
            else
            {
                message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
            }

            // Send: Notification
            if (sendNotification)
            {
                NotificationManager.ShowSilentWarning(message, null);
            }

            // The flag is set here, before the UI-thread action runs, so a second call that
            // arrives before the alert appears still sees it and skips a duplicate dialog.
            if (!IsShowingAntivirusWarning)
            {
                IsShowingAntivirusWarning = true;
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(window, message, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Left);
                    // Cleared only after Alert returns, that is, once the dialog has been
                    // dismissed.
                    IsShowingAntivirusWarning = false;
                });
            }
        }

        /// <summary>
        /// Follows the same create-or-reuse pattern as ShowUploadsWindow, here for the download
        /// activity window.
        /// </summary>
        public static void ShowDownloadActivity()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Create
                if ((DownloadActivityWindow == null) || (DownloadActivityWindow.IsClosed))
                {
                    DownloadActivityWindow = new DownloadActivityWindow();
                }

                // Select
                DownloadActivityWindow?.ShowWindow();
            });
        }

        /// <summary>
        /// Opens the web app in the browser from a background thread. When signed out it opens the
        /// bare server address. When signed in it asks the server for a pre-authenticated redirect
        /// and opens that, falling back to the bare address if the request reports an error.
        /// Nothing opens when no server address is known.
        /// </summary>
        public static void StartWebApp()
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                string? address = LoginManager.LoginDetails?.ServerAddress;
                if (address == null)
                {
                    Logger.w($"UI[StartWebApp] Cannot open web app as we have no server address");
                    return;
                }

                // Logged out: Just open address as browser will automatically redirect to login screen
                if (!LoginManager.LoggedIn)
                {
                    Logger.d1($"UI[StartWebApp] Signed out - Opening web address '{address}");
                    UIUtils.OpenBrowser(null, address);
                    return;
                }

                // Logged in: Request device token - remove_device variable forces re-registration
                PostData variables = new();
                // The token lifetime in minutes comes from settings and is sent as text.
                variables.Add("ttl", $"{SystemSettings.WebApp.Network.TimeToLiveInMinutes}");
                variables.Add("remove_device", "1");

                // The request URL is the server address with the configured endpoint appended by
                // plain string concatenation. The success callback opens the returned redirect,
                // and the error callback opens the plain address instead.
                await GalsatecClient.WebRedirectWithAuthTokenForUrl(address + SystemSettings.WebApp.Network.Endpoint, variables, (redirectUri) =>
                {
                    // Receipt: WebRedirect to open
                    Logger.d1($"UI[StartWebApp] Signed in - Opening pre-authenticated session '{address}");
                    UIUtils.OpenBrowser(null, redirectUri);

                }, (error) =>
                {
                    Logger.w($"UI[StartWebApp] Failed to open webapp for address: {address}. Reason: {error}");
                    UIUtils.OpenBrowser(null, address);
                });               
            });
        }

        #endregion


        #region Private: Static: Helper Methods

        /// <summary>
        /// Shows a Yes/No question and returns true only for Yes. If another prompt guarded by
        /// ShowingExitConfirmation is open, it returns false without asking, so the caller cancels
        /// its action. The flag is cleared once Alert returns its result.
        /// </summary>
        private static bool CheckOkayToPerformAction(System.Windows.Window? window, string action, string confirmMessage)
        {
            if (ShowingExitConfirmation)
            {
                return false;
            }
            ShowingExitConfirmation = true;

            MessageBoxResult alertResult = UIUtils.Alert(window, action, confirmMessage, MessageBoxButton.YesNo, MessageBoxImage.Question, HorizontalAlignment.Left);
            ShowingExitConfirmation = false;
            return (alertResult == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Returns true at once when no uploads are running (an UploadCount of 0 or less) and asks
        /// Yes/No otherwise. The flag must be reset on both paths, or every later prompt from
        /// either helper would be refused.
        /// </summary>
        private static bool CheckUploadsDone(Window? window, string action)
        {
            // Check: Limit concurrent dialogs
            if (ShowingExitConfirmation)
            {
                return false;
            }
            ShowingExitConfirmation = true;

            // Check: Uploads ongoing
            if (UploadManager.UploadCount <= 0)
            {
                ShowingExitConfirmation = false;
                return true;
            }

            // Alert: Uploads ongoing
            string message = LocaliseManager.LocaliseUsingKeyValue(Strings.CHECK_ACTION, "action", action);
            MessageBoxResult alertResult = UIUtils.Alert(window, message, MessageBoxButton.YesNo, MessageBoxImage.Warning, HorizontalAlignment.Left);
            ShowingExitConfirmation = false;

            // Handle: Option chosen
            return (alertResult == MessageBoxResult.Yes);
        }

        #endregion

        #region Private: Static: Event Handlers

        /// <summary>
        /// Registered in Start under the name WebSearch. It opens the same search window as the
        /// tray menu item.
        /// </summary>
        private static void WebSearchHotkey_Pressed(object? sender, NHotkey.HotkeyEventArgs e)
        {
            Logger.i("WebSearch Hotkey Pressed");
            WebSearchWindowManager.ShowSearch();
        }

        /// <summary>
        /// Called with one menu item at a time and adjusts that item by its Tag. Separator0 follows
        /// the appliance website item. Separator2 is set by both the Import and RefreshMyFiles
        /// branches, so whichever of them is handled last decides its visibility.
        /// </summary>
        private static void OnNotifyIcon_ContextMenuOpening(MenuItem? menuItem, Dictionary<string, Separator> separators)
        {
            if (menuItem == null) return;

            // The website item is hidden whenever no server address is known, whether or not the
            // user is signed in.
            if (menuItem.Tag.Equals(SystemTrayMenu.ShowApplianceWebsite))
            {
                // Update: Visiblity
                Visibility visibility = Visibility.Visible;

                if (string.IsNullOrEmpty(LoginManager.LoginDetails?.ServerAddress))
                {
                    visibility = Visibility.Collapsed;
                }

                menuItem.Visibility = visibility;

                // Update: Separator
                if (separators.TryGetValue("Separator0", out var separator))
                {
                    separator.Visibility = visibility;
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowSearchWindow))
            {
                // Update: Header
                menuItem.Header = Strings.SEARCH + " (" + SystemSettings.Search.Hotkey.HumanReadableValue + ")";

                // Update: Visibility
                bool searchEnabled = LoginManager.LoggedIn && WebSearchWindowManager.IsSearchEnabled;
                // Visible only when signed in and search is enabled by the profile or by some
                // share. The header above shows the current hotkey.
                menuItem.Visibility = searchEnabled.ToVisibility();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
            {
                // Update: Visibility
                bool visible = !StartupManager.IsStartingUpAutomatically
                               && Settings.Configuration.IsAutomaticUpdatesEnabled
                               && UpdateManager.Instance.IsStarted;

                // Hidden during automatic startup, when automatic updates are off, or before
                // UpdateManager has started.
                menuItem.Visibility = visible.ToVisibility();
            }
            

            else if (menuItem.Tag.Equals(SystemTrayMenu.WorkingFileRecovery))
            {
                // Update: Visibility
                bool visible = true;
                // The working file recovery item is always shown.
                menuItem.Visibility = visible.ToVisibility();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.Import))
            {
                // Update: Visibility
                Visibility visibility = (!ImportManager.IsImporting && LoginManager.LoggedIn).ToVisibility();
                // Hidden while an import is running or when signed out.
                menuItem.Visibility = visibility;

                // Update: Separator
                if (separators.TryGetValue("Separator2", out var separator))
                {
                    separator.Visibility = visibility;
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles))
            {
                // Update: Visibility
                Visibility visibility = LoginManager.LoggedIn.ToVisibility();
                menuItem.Visibility = visibility;

                // Update: Separator
                if (separators.TryGetValue("Separator2", out var separator))
                {
                    separator.Visibility = visibility;
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword))
            {
                // Update: Visibility
                bool visible = LoginManager.LoggedIn;
                menuItem.Visibility = visible.ToVisibility();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
            {
                // Update: Header
                if (LoginManager.LoggedIn)
                {
                    // The same item signs in or out depending on state, and the click handler
                    // branches on that state too.
                    menuItem.Header = Strings.SIGN_OUT;
                }
                else
                {
                    menuItem.Header = Strings.SIGN_IN;
                }

                // Update: Visibility
                menuItem.Visibility = StartupManager.IsStartingUpAutomatically.ToInvertedVisibility();
            }
        }

        /// <summary>
        /// Routes each tray menu click by its Tag. Tags that match no branch do nothing.
        /// </summary>
        private static void OnNotifyIcon_ContextMenuClicked(MenuItem? menuItem)
        {
            if (menuItem == null) return;

            if (menuItem.Tag.Equals(SystemTrayMenu.ShowSettings))
            {
                ShowSettings();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowSearchWindow))
            {
                WebSearchWindowManager.ShowSearch();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowRecentNotifications))
            {
                NotificationManager.ShowPopup();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.DownloadActivity))
            {
                // This item opens the settings window on its download activity tab, not the
                // separate DownloadActivityWindow.
                ShowSettings(SettingsWindowItem.DownloadActivity);
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.WorkingFileRecovery))
            {
                TrashManager.ShowTrashBrowser();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowUploads))
            {
                ShowUploadsWindow();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.Import))
            {
                ImportManager.Import();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.Exit))
            {
                // Exit from the tray goes straight to the Shutdown state, without ConfirmExit's
                // prompts.
                StartupManager.UpdateState(StartupState.Shutdown, true);
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowApplianceWebsite))
            {
                StartWebApp();
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles))
            {
                if (LoginManager.LoggedIn)
                {
                    // Sign-in is checked again at click time. When signed out, the click does
                    // nothing.
                    StartupManager.UpdateState(StartupState.RefreshGalsatecShares, true);
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword))
            {
                if (LoginManager.LoggedIn)
                {
                    // The callback passed here requests the same refresh state as the refresh
                    // item.
                    SSOPasswordWindow.ShowUpdatePasswordDialog(null, () =>
                    {
                        StartupManager.UpdateState(StartupState.RefreshGalsatecShares, true);
                    });
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
            {
                if (LoginManager.LoggedIn)
                {
                    // Passing null skips ConfirmSignOut's prompt and its uploads check and goes
                    // straight to the SignOut state.
                    ConfirmSignOut(null);
                }
                else
                {
                    StartupManager.UpdateState(Startup.StartupState.ShowSignIn, true);
                }
            }

            else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
            {
                UpdateManager.CheckForUpdate();
            }
        }

        #endregion
    }
}
