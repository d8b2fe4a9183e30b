/*
 * Coordinates the tray application's windows, menus and confirmation dialogs as static state.
 * Start wires the settings listener, the tray menu callbacks and the global search hotkey. The
 * menu-opening callback then adjusts each item's visibility and header from login and manager
 * state, and the click callback routes each tag to an action. The Confirm methods chain up to two
 * dialogs that share the ShowingExitConfirmation flag, so only one prompt can be up at a time. On
 * approval they push a StartupManager state or clear the cache. Window instances are cached and
 * recreated once closed, and they are touched inside RunActionOnUIThread.
 */
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using NHotkey;
using NHotkey.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galsatec.Managers
{
    class UIManager
    {
        /// <summary>
        /// Each window is reused until it reports IsClosed, then replaced by a fresh instance on
        /// the next request.
        /// </summary>
        private static SettingsWindow? SettingsWindow { get; set; } = null;
        private static UploadsWindow? UploadsWindow { get; set; } = null;
        private static DownloadActivityWindow? DownloadActivityWindow { get; set; } = null;
        /// <summary>
        /// Shared guard for both confirmation helpers. While it is set, any further prompt returns
        /// false immediately, which callers treat the same as the user choosing No.
        /// </summary>
        private static bool ShowingExitConfirmation { get; set; } = false;
        /// <summary>
        /// Prevents stacking antivirus alerts. It is cleared inside the UI-thread action only after
        /// the modal alert returns.
        /// </summary>
        private static bool IsShowingAntivirusWarning { get; set; } = false;

        // MARK: - Public methods
        public static void Start()
        {
            // Expected to run once at startup. The menu setup is noted as one-time, and the hotkey
            // registration replaces any existing registration under the same name.
            Logger.i($"IU[{nameof(Start)}] Starting up)");
            App.ShowSettingsListener = () =>
            {
                ShowSettings();
            };

            // Setup context menu - this should be done once
            try
            {
                // A failure is only logged, and startup continues without the tray menu.
                NotificationManager.SetupMenu(OnNotifyIcon_ContextMenuOpening, OnNotifyIcon_ContextMenuClicked);
            }
            catch (Exception e)
            {
                Logger.e($"IU[{nameof(Start)}] Failed to setup menu. Reason: {e.Message}");
            }

            // Hot key setup
            ThreadUtils.RunActionOnUIThread(() =>
            {
                try
                {
                    // Runs on the UI thread because the WPF hotkey manager is used. Failure only
                    // logs a warning; search stays reachable from the tray menu.
                    HotkeyManager.Current.AddOrReplace("WebSearch", SystemSettings.Search.Hotkey.Key, SystemSettings.Search.Hotkey.ModifierKeys, WebSearchHotkey_Pressed);
                }
                catch (Exception e)
                {
                    Logger.w($"IU[{nameof(Start)}] Failed to register hotkey. Reason: {e.Message}");
                }
            });
        }

        /// <summary>
        /// When logged in, the user confirms disconnecting first. If sign-out or cache clearing on
        /// exit is configured, pending uploads are also checked. Any No, or a prompt already
        /// showing, cancels the exit; otherwise shutdown is requested.
        /// </summary>
        public static void ConfirmExit(Window? window)
        {
            if (LoginManager.LoggedIn)
            {
                string confirmMessage = LocaliseManager.StringWithOption(Strings.MESSAGE_DRIVE_DISCONNECT, LocaliseOptions.AppendAreYouSure);
                if (!CheckOkayToPerformAction(window, Strings.EXIT, confirmMessage))
                {
                    return;
                }
            }

            if (Configuration.IsSignOutOnExit || Configuration.IsClearCacheOnExit)
            {
                if (!CheckOkayToClearCache(window, Strings.EXIT))
                {
                    return;
                }
            }

            StartupManager.UpdateState(StartupState.Shutdown, true);
        }

        /// <summary>
        /// Unlike exit, sign-out always runs the pending-upload check, even when logged out.
        /// </summary>
        public static void ConfirmSignOut(Window? window)
        {
            if (LoginManager.LoggedIn)
            {
                string confirmMessage = LocaliseManager.StringWithOption(Strings.SIGN_OUT, LocaliseOptions.AppendAreYouSure);
                if (!CheckOkayToPerformAction(window, Strings.SIGN_OUT, confirmMessage))
                {
                    return;
                }
            }

            if (!CheckOkayToClearCache(window, Strings.SIGN_OUT))
            {
                return;
            }

            StartupManager.UpdateState(StartupState.SignOut, true);
        }

        /// <summary>
        /// The cache is cleared before UseMyFiles is flipped. The flag is then read after the flip,
        /// so going from false to true reports ENABLED.
        /// </summary>
        public static void ConfirmToggleMyFiles(Window? window)
        {
            string confirmMessage = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!CheckOkayToPerformAction(window, Strings.USE_MY_FILES, confirmMessage))
            {
                return;
            }

            if (CheckOkayToClearCache(window, Strings.USE_MY_FILES))
            {
                CacheCleanerManager.ClearCache("ToggleMyFiles", true, null);

                Configuration.UseMyFiles = !Configuration.UseMyFiles;

                string enabled = Configuration.UseMyFiles ? Strings.ENABLED : Strings.DISABLED;
                NotificationManager.ShowSilentInfo($"{Strings.USE_MY_FILES} - {enabled}");
            }
        }

        public static void ConfirmClearCache(Window? window)
        {
            string confirmMessage = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!CheckOkayToPerformAction(window, Strings.CACHE_CLEAR_CACHE, confirmMessage))
            {
                return;
            }

            if (CheckOkayToClearCache(window, Strings.CACHE_CLEAR_CACHE))
            {
                CacheCleanerManager.ClearCache(nameof(ConfirmClearCache), false, null);
            }
        }

        /// <summary>
        /// Defaults to the account tab. The requested item is selected on an existing window or on
        /// a newly created one.
        /// </summary>
        public static void ShowSettings(SettingsWindowItem item = SettingsWindowItem.AccountTab)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (SettingsWindow == null || SettingsWindow.IsClosed)
                {
                    SettingsWindow = new SettingsWindow();
                }
                SettingsWindow.SelectItem(item);
            });
        }

        public static void ShowUploadsWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (UploadsWindow == null || UploadsWindow.IsClosed)
                {
                    UploadsWindow = new UploadsWindow();
                }
                UploadsWindow?.ShowWindow();
            });
        }

        /// <summary>
        /// The settings window is refreshed first. A warning is shown only while the update grace
        /// period is running, with the remaining time filled into the message.
        /// </summary>
        public static void ShowAntivirusUpdateGraceNotification()
        {
            SettingsWindow?.Refresh();
            if (SecurityManager.IsWithinUpdateGracePeriod)
            {
                var humanized = SecurityManager.UpdateGraceRemaining.HumanizeRemaining();
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ANTIVIRUS_GRACE_TIME_REMAINING_WARNING, "time", humanized));
            }
        }

        /// <summary>
        /// Nothing happens unless the antivirus product is a threat. The message is chosen in this
        /// order: the disabled grace period, then the update grace period, then the generic
        /// disabled-or-out-of-date text.
        /// </summary>
        public static void ShowAntivirusWarning(Window window, bool sendNotification)
        {
            string message;
            SettingsWindow?.Refresh();
            if (!SecurityManager.IsAntivirusProductThreat)
            {
                return;
            }

            if (SecurityManager.IsWithinDisabledGracePeriod)
            {
                message = Strings.ANTIVIRUS_MAY_BE_UPDATING;
            }else if (SecurityManager.IsWithinUpdateGracePeriod)
            {
                var humanized = SecurityManager.UpdateGraceRemaining.HumanizeRemaining();
                message = LocaliseManager.LocaliseUsingKeyValue(Strings.ANTIVIRUS_GRACE_TIME_REMAINING_WARNING, "time", humanized);
            }
            else
            {
                message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
            }

            // The silent notification is sent whenever it is requested, even when the modal alert
            // below is skipped.
            if (sendNotification)
            {
                NotificationManager.ShowSilentWarning(message);
            }

            if (!IsShowingAntivirusWarning)
            {
                // The flag is set before dispatching, so repeated calls made before the UI thread
                // runs the alert also skip showing it.
                IsShowingAntivirusWarning = true;
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(window, message, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                    IsShowingAntivirusWarning = false;
                });
            }
        }

        public static void ShowDownloadActivity()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (DownloadActivityWindow == null || DownloadActivityWindow.IsClosed)
                {
                    DownloadActivityWindow = new DownloadActivityWindow();
                }
                DownloadActivityWindow?.ShowWindow();
            });
        }

        public static void StartWebApp()
        {
            // Without a server address nothing can be opened, signed in or not.
            string? address = LoginManager.LoginDetails?.ServerAddress;
            if (address == null)
            {
                Logger.w($"UI[{nameof(StartWebApp)}] Cannot open web app as we have no server address");
                return;
            }

            // A signed-out user gets the plain address, with no token exchange.
            if (!LoginManager.LoggedIn)
            {
                // Not logged in open non-redirect link
                Logger.d1($"UI[{nameof(StartWebApp)}] Signed out - Opening web address '{address}");
                UIUtils.OpenBrowser(null, address);
                return;
            }

            PostData postData  = new();
            // The time-to-live comes from settings in minutes. Both values are sent as strings.
            postData.Add("ttl", $"{SystemSettings.WebApp.Network.TimeToLiveInMinutes}");
            postData.Add("remove_device", "1");

            // Logged in - open with token for passwordless redirect
            GalsatecClient.WebRedirectWithAuthTokenForUrl(address + SystemSettings.WebApp.Network.Endpoint, postData, (redirectUri) =>
            {
                Logger.d1($"UI[{nameof(StartWebApp)}] Signed in - Opening pre-authenticated session '{address}");
                UIUtils.OpenBrowser(null, redirectUri);
            }, (GalsatecError error) =>
            {
                Logger.w($"UI[{nameof(StartWebApp)}] Failed to open webapp for address: {address}. Reason: {error}");
                UIUtils.OpenBrowser(null, address);
            });
        }

        
        // MARK: - Private methods
        private static bool CheckOkayToPerformAction(Window? window, string action, string confirmMessage)
        {
            // Returns false without any dialog if another prompt is up. Otherwise it returns true
            // only when the user picks Yes.
            if (ShowingExitConfirmation)
            {
                return false;
            }

            ShowingExitConfirmation = true;
            MessageBoxResult result = UIUtils.Alert(window, action, confirmMessage, MessageBoxButton.YesNo, MessageBoxImage.Question, HorizontalAlignment.Center);
            ShowingExitConfirmation = false;
            return result == MessageBoxResult.Yes;
        }

        private static bool CheckOkayToClearCache(Window? window, string action)
        {
            if (ShowingExitConfirmation)
            {
                return false;
            }

            ShowingExitConfirmation = true;
            // With no pending uploads there is nothing to warn about. The flag is reset here
            // because this path returns before the dialog.
            if (UploadManager.UploadCount <= 0)
            {
                ShowingExitConfirmation = false;
                return true;
            }
            
            // The action name is substituted into the warning, for example the localised Exit or
            // Sign Out text.
            string message = LocaliseManager.LocaliseUsingKeyValue(Strings.CHECK_ACTION, "action", action);
            MessageBoxResult result = UIUtils.Alert(window, message, MessageBoxButton.YesNo, MessageBoxImage.Warning, HorizontalAlignment.Center);
            ShowingExitConfirmation = false;
            return result == MessageBoxResult.Yes;
        }

        // MARK: - Hotkeys
        private static void WebSearchHotkey_Pressed(object? sender, HotkeyEventArgs? e)
        {
            // Both the hotkey and the tray Search item open the same search window.
            Logger.i("WebSearch Hotkey Pressed");
            Managers.UI.WebSearchWindowManager.ShowSearch();
        }

        // MARK: - Context Menu
        private static void OnNotifyIcon_ContextMenuOpening(MenuItem? menuItem, Dictionary<string, Separator> separators)
        {
            // Called per menu item as the tray menu opens. Items are matched by their Tag, and a
            // null item is ignored.
            if (menuItem == null)
            {
                return;
            }

            if (menuItem.Tag.Equals(SystemTrayMenu.ShowApplianceWebsite))
            {
                // The website item and Separator0 are hidden together whenever no server address
                // is known, signed in or not.
                Visibility visibility = string.IsNullOrEmpty(LoginManager.LoginDetails?.ServerAddress) ? Visibility.Collapsed : Visibility.Visible;
                menuItem.Visibility = visibility;
                if (separators.TryGetValue("Separator0", out Separator? setting0))
                {
                    setting0.Visibility = visibility;
                }
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowSearchWindow))
            {
                // The header is rebuilt on every opening, so a changed hotkey shows up without
                // restarting.
                menuItem.Header = $"{Strings.SEARCH} ({SystemSettings.Search.Hotkey.HumanReadableValue})";
                bool showSearch = LoginManager.LoggedIn && Managers.UI.WebSearchWindowManager.IsSearchEnabled;
                menuItem.Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
            {
                // Shown only when all three hold: not auto-starting, automatic updates enabled,
                // and the update manager started.
                bool showUpdateCheck = !StartupManager.IsStartingUpAutomatically && Configuration.IsAutomaticUpdatesEnabled && UpdateManager.Instance.IsStarted;
                menuItem.Visibility = showUpdateCheck ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.WorkingFileRecovery))
			{
                // Always show trash browser for bringing back offline files
				bool isVisible = true;
				menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
			}
            else if (menuItem.Tag.Equals(SystemTrayMenu.Import))
            {
                // Import and RefreshMyFiles both set Separator2, so whichever of these items is
                // processed later decides its visibility.
                Visibility visibility = ((!ImportManager.IsImporting) && LoginManager.LoggedIn) ? Visibility.Visible : Visibility.Collapsed;
                menuItem.Visibility = visibility;
                if (separators.TryGetValue("Separator2", out Separator setting2))
                {
                    setting2.Visibility = visibility;
                }
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles))
            {
                // The refresh item is shown only while signed in.
                Visibility visibility = LoginManager.LoggedIn ? Visibility.Visible : Visibility.Collapsed;
                menuItem.Visibility = visibility;
                if (separators.TryGetValue("Separator2", out Separator setting2))
                {
                    setting2.Visibility = visibility;
                }
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword))
            {
                bool isVisible = LoginManager.LoggedIn;
                menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
            {
                // One item serves both sign-in and sign-out, switching its header with the login
                // state. It is hidden entirely during automatic startup.
                menuItem.Header = LoginManager.LoggedIn ? Strings.SIGN_OUT : Strings.SIGN_IN;
                menuItem.Visibility = StartupManager.IsStartingUpAutomatically ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private static void OnNotifyIcon_ContextMenuClicked(MenuItem? menuItem)
        {
            if (menuItem == null)
            {
                return;
            }

            // Click routing by Tag, where the first matching branch wins.
            if (menuItem.Tag.Equals(SystemTrayMenu.ShowSettings))
            {
                ShowSettings();
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowSearchWindow))
            {
                Managers.UI.WebSearchWindowManager.ShowSearch();
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowRecentNotifications))
            {
                NotificationManager.ShowPopup();
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.DownloadActivity))
            {
                // Download activity opens inside the settings window on its DownloadActivity item,
                // not as the separate activity window.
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
                ConfirmExit(null);
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.ShowApplianceWebsite))
            {
                StartWebApp();
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles) && LoginManager.LoggedIn)
            {
                // This branch and the password branch below also require login. Otherwise the
                // click matches nothing further and is ignored.
                StartupManager.UpdateState(StartupState.RefreshGalsatecShares, true);
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword) && LoginManager.LoggedIn)
            {
                // The callback requests a share refresh so the shares are reloaded after the
                // password is updated.
                SSOPasswordWindow.ShowUpdatePasswordDialog(null, () =>
                {
                    StartupManager.UpdateState(StartupState.RefreshGalsatecShares, true);
                });
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
            {
                // Signed in, the click goes through the sign-out confirmations. Signed out, it
                // goes straight to the sign-in state.
                if (LoginManager.LoggedIn)
                {
                    ConfirmSignOut(null);
                }
                else
                {
                    StartupManager.UpdateState(StartupState.ShowSignIn, true);
                }
            }
            else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
            {
                UpdateManager.Instance.CheckForUpdate();
            }
        }
    }
}
