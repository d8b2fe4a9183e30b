/*
 * Code-behind for the main window, which starts the application when it is built: it shows a
 * starting notice, starts the icon pipe, registers tray-menu callbacks, runs the startup flow and
 * hooks the settings listener. The tray-menu handlers set each item's visibility from login,
 * startup, import and update state when the menu opens, and route clicks to managers or to the
 * confirmation flows. Exit, sign-out, the My Files toggle and cache clearing all go through two
 * confirmation helpers that share the showingConfirmation flag. The settings and uploads windows
 * are kept to one instance each by static flags that their Closed handlers reset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Galsatec.Database;
using Galsatec.IconHandlerPipe;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Import;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Security;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Updates;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using Strings = Galsatec.Properties.Strings;

namespace Galsatec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static and shared by every caller; ShowSettings reuses it while showingSettingsScreen is
        /// true, and ShowAntivirusWarning refreshes it when it is set.
        /// </summary>
        private static SettingsWindow settingsScreen;
        private static UploadsWindow uploadsWindow;
        /// <summary>
        /// Set while an antivirus alert is queued or open, so repeated calls in that time only send
        /// the optional notification instead of stacking alerts.
        /// </summary>
        private static bool isShowingAntivirusWarning = false;
        /// <summary>
        /// Reads and writes take lockObject; ShowSettings sets it true before creating the window
        /// and the window's Closed handler sets it back to false.
        /// </summary>
        private static bool showingSettingsScreen
        {
            get
            {
                lock (lockObject)
                {
                    return _showingSettingsScreen;
                }
            }
            set
            {
                lock (lockObject)
                {
                    _showingSettingsScreen = value;
                }
            }
        }
        /// <summary>
        /// Same locked pattern as showingSettingsScreen, set by ShowUploadsWindow and reset when
        /// the uploads window closes.
        /// </summary>
        private static bool showingUploadsWindow
        {
            get
            {
                lock (lockObject)
                {
                    return _showingUploadsWindow;
                }
            }
            set
            {
                lock (lockObject)
                {
                    _showingUploadsWindow = value;
                }
            }
        }
        /// <summary>
        /// Shared by both confirmation helpers: while a dialog from either is open, any further
        /// request returns false at once, so a second Exit or Sign Out click counts as "no" rather
        /// than opening another dialog.
        /// </summary>
        private static bool showingConfirmation { get; set; }

        private static object lockObject = new object();
        private static bool _showingSettingsScreen = false;
        private static bool _showingUploadsWindow = false;

        /// <summary>
        /// startup runs after InitializeComponent, so the XAML elements such as LogTextBlock
        /// already exist when startup work begins.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            startup();
        }

        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Only removes the runs shown in LogTextBlock.
            LogTextBlock.Inlines.Clear();
        }

        private void DumpDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            GalsatecDatabase.Dump();
        }

        private void CheckDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
        }

        #region Startup methods

        /// <summary>
        /// The steps run in this order inside one try block, so an exception in any step skips all
        /// the later ones; a failure in GalsatecIconPipe.Start, for example, leaves the menu, the
        /// startup flow and the settings listener unset.
        /// </summary>
        private void startup()
        {
            try
            {
                //Show info
                NotificationManager.ShowSilentInfo(Strings.STARTING_GALSATEC);

                //Identity + Icon Server
                GalsatecIconPipe.Start();

                //Setup Notification Manager
                NotificationManager.SetupMenu(OnNotifyIcon_ContextMenuOpening, OnNotifyIcon_ContextMenuClicked);

                //Run the startup flow (check things like update, login, etc)
                automatedStartup();

                //Setup delegate to handle foldder icon click events
                App.ShowSettingsListener = () => ShowSettings();
            }
            catch (Exception e)
            {
                // Only the exception message is logged and startup carries on without rethrowing.
                Logger.e("Startup:: An error occured during startup: " + e.Message);
            }
        }

        //Allow show settings icon on right click
        public static void OnNotifyIcon_ContextMenuOpening(MenuItem menuItem, Dictionary<string, Separator> separators)
        {
            // Called as the menu opens; each item's visibility is chosen from its Tag, and an item
            // whose Tag matches no branch keeps its current visibility.
            if (menuItem != null)
            {
                if (menuItem.Tag.Equals(SystemTrayMenu.ShowApplianceWebsite))
                {
                    // Hidden when there are no login details or the server address is empty;
                    // Separator1, if present, takes the same visibility.
                    Visibility isVisible = (String.IsNullOrEmpty(LoginManager.LoginDetails?.ServerAddress)) ? Visibility.Collapsed : Visibility.Visible;
                    menuItem.Visibility = isVisible;
                    if (separators.TryGetValue("Separator1", out var separator))
                        separator.Visibility = isVisible;
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
                {
                    // All three must hold: not starting up automatically, automatic updates
                    // enabled and UpdateManager started; any one false hides the item.
                    bool isVisible = !StartupManager.IsStartingUpAutomatically && Configuration.IsAutomaticUpdatesEnabled && UpdateManager.Instance.IsStarted;
                    menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.Import))
                {
                    // Hidden while an import runs or while nothing is mounted.
                    bool isVisible = !ImportManager.IsImporting && MountManager.IsMounted;
                    menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles))
                {
                    // RefreshMyFiles and UpdatePassword are both shown only in the SignedIn state.
                    bool isVisible = (StartupManager.CurrentState == StartupState.SignedIn);
                    menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword))
                {
                    bool isVisible = (StartupManager.CurrentState == StartupState.SignedIn);
                    menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
                {
                    //Change sign in icon to sign out icon if needed
                    if (LoginManager.LoggedIn)
                        menuItem.Header = Strings.SIGN_OUT;
                    else
                        menuItem.Header = Strings.SIGN_IN;
                    // The header already reflects LoggedIn; the whole item is hidden while startup
                    // is running automatically.
                    menuItem.Visibility = (StartupManager.IsStartingUpAutomatically) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        //Click notification menu
        public void OnNotifyIcon_ContextMenuClicked(MenuItem menuItem)
        {
            // Routes the click by Tag; a Tag that matches no branch does nothing.
            if (menuItem != null)
            {
                if (menuItem.Tag.Equals(SystemTrayMenu.ShowSettings))
                {
                    ShowSettings();
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.ShowRecentNotifications))
                {
                    NotificationManager.ShowPopup();
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.DownloadActivity))
                {
                    // Opens settings on the DownloadActivity tab instead of the default
                    // AccountTab.
                    ShowSettings(SettingsWindowItem.DownloadActivity);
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
                    var address = LoginManager.LoginDetails?.ServerAddress;
                    if (address != null)
                        UIUtils.OpenBrowser(this, address);
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.RefreshMyFiles))
                {
                    // The state is checked again on click, so a click after the app has left
                    // SignedIn does nothing.
                    if (StartupManager.CurrentState == StartupState.SignedIn)
                        StartupManager.UpdateState(StartupState.RefreshGalsatecShares);
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.UpdatePassword))
                {
                    if (StartupManager.CurrentState == StartupState.SignedIn)
                        SSOPasswordWindow.ShowUpdatePasswordDialog(null, ()=>
                        {
                            // Once the password dialog calls back, shares are refreshed the same
                            // way as RefreshMyFiles.
                            StartupManager.UpdateState(StartupState.RefreshGalsatecShares);
                        });
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.SignOut))
                {
                    // The same item signs out or moves to the sign-in state, matching the header
                    // chosen when the menu opened.
                    if (LoginManager.LoggedIn)
                        ConfirmSignOut(null);
                    else
                        StartupManager.UpdateState(StartupState.ShowSignIn);
                }
                else if (menuItem.Tag.Equals(SystemTrayMenu.CheckForUpdate))
                {
                    UpdateManager.CheckForUpdate();
                }
            }
        }

        private void automatedStartup()
        {
            StartupManager.Startup();
        }

        /// <summary>
        /// Asks for confirmation only when logged in, checks uploads only when sign-out-on-exit or
        /// clear-cache-on-exit is set, then moves to Shutdown; either refusal returns with the
        /// state unchanged.
        /// </summary>
        public static void ConfirmExit(Window window)
        {
            if (LoginManager.LoggedIn)
            {
                string message = LocaliseManager.StringWithOption(Strings.MESSAGE_DRIVE_DISCONNECT, LocaliseOptions.AppendAreYouSure);
                if (!checkOkayToPerformAction(window, Strings.EXIT, message))
                    return;
            }

            if (Configuration.IsSignOutOnExit || Configuration.IsClearCacheOnExit)
            {
                if (!checkOkayToClearCache(window, Strings.EXIT))
                    return;
            }

            StartupManager.UpdateState(StartupState.Shutdown);
        }

        /// <summary>
        /// Unlike exit, the upload check always runs here, and the cache is cleared before the
        /// state moves to SignOut.
        /// </summary>
        public static void ConfirmSignOut(Window window)
        {
            if (LoginManager.LoggedIn)
            {
                string message = LocaliseManager.StringWithOption(Strings.MESSAGE_DRIVE_DISCONNECT, LocaliseOptions.AppendAreYouSure);
                if (!checkOkayToPerformAction(window, Strings.SIGN_OUT, message))
                    return;
            }
            if (!checkOkayToClearCache(window, Strings.SIGN_OUT))
                return;

            CacheCleanerManager.ClearCache("SignOut", true);
            StartupManager.UpdateState(StartupState.SignOut);
        }

        /// <summary>
        /// Both confirmations must pass before anything changes; then the cache is cleared first
        /// and UseMyFiles flipped after, e.g. true becomes false and the notice ends with the
        /// DISABLED string.
        /// </summary>
        public static void ConfirmToggleMyFiles(Window window)
        {
            //Confirm with user we can clear their cache (because we are changing how the system works)
            string message = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!checkOkayToPerformAction(window, Strings.USE_MY_FILES, message))
                return;

            if (checkOkayToClearCache(window, Strings.USE_MY_FILES))
            {
                //Toggle value
                CacheCleanerManager.ClearCache("ToggleMyFiles");
                Configuration.UseMyFiles = !Configuration.UseMyFiles;
                string value = Configuration.UseMyFiles ? Strings.ENABLED : Strings.DISABLED;
                NotificationManager.ShowSilentInfo(Strings.USE_MY_FILES + " - " + value);
            }
        }

        /// <summary>
        /// Only sign-out clears the cache as signing out; this and the My Files toggle do not.
        /// </summary>
        public static void ConfirmClearCache(Window window)
        {
            string message = LocaliseManager.StringWithOption(Strings.CACHE_CLEAR_OVERVIEW, LocaliseOptions.AppendAreYouSure);
            if (!checkOkayToPerformAction(window, Strings.CACHE_CLEAR_CACHE, message))
                return;

            if (checkOkayToClearCache(window, Strings.CACHE_CLEAR_CACHE))
                CacheCleanerManager.ClearCache("ConfirmClearCache"); ;
        }

        /// <summary>
        /// Runs on the UI thread; if the window is already up it is brought forward and switched to
        /// the requested tab, otherwise a new one is created with a Closed handler that resets the
        /// flag.
        /// </summary>
        public static void ShowSettings(SettingsWindowItem item = SettingsWindowItem.AccountTab)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                //Bring to Front if we are already showing it
                if (showingSettingsScreen)
                {
                    UIUtils.BringWindowToFront(settingsScreen);
                    settingsScreen.SelectItem(item);
                }
                else
                {
                    // The flag is set before the window is built so a second call in between takes
                    // the bring-to-front branch.
                    showingSettingsScreen = true;
                    settingsScreen = new SettingsWindow();
                    settingsScreen.Closed += delegate { showingSettingsScreen = false; };
                    settingsScreen.SelectItem(item);
                }
            });
        }

        public static void ShowUploadsWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                //Bring to Front if we are already showing it
                if (showingUploadsWindow)
                {
                    // Null-conditional calls, so nothing is done if the flag is set but no window
                    // is stored.
                    uploadsWindow?.BringIntoView();
                    uploadsWindow?.Focus();
                    uploadsWindow?.Activate();
                }
                else
                {
                    //Show uploads window
                    showingUploadsWindow = true;
                    uploadsWindow = new UploadsWindow();
                    uploadsWindow.Closed += delegate { showingUploadsWindow = false; };
                    uploadsWindow.Show();
                }
            });
        }

        /// <summary>
        /// The settings screen is refreshed even when there is no threat; only then does the method
        /// return early.
        /// </summary>
        public static void ShowAntivirusWarning(Window window, bool sendNotification)
        {
            settingsScreen?.Refresh();

            if (!SecurityManager.IsAntivirusProductThreat)
                return;

            string message;

            // Message priority: the disabled grace period first, then the update grace period with
            // the time remaining, else the disabled-or-out-of-date text.
            if (SecurityManager.IsWithinDisabledGracePeriod)
            {
                message = Strings.ANTIVIRUS_MAY_BE_UPDATING;
            }
            else if (SecurityManager.IsWithinUpdateGracePeriod)
            {
                string time = SecurityManager.UpdateGraceRemaining.HumanizeRemaining();
                // The humanized remaining time is inserted under the "time" key of the localized
                // warning.
                message = LocaliseManager.LocaliseUsingKeyValue(Strings.ANTIVIRUS_GRACE_TIME_REMAINING_WARNING, "time", time);
            }
            else
            {
                message = Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
            }

            if (sendNotification)
                NotificationManager.ShowSilentWarning(message);

            //We don't want to show warning too often, so stop if we are already showing it
            if (!isShowingAntivirusWarning)
            {
                // Set before the alert is posted and cleared in the UI action after UIUtils.Alert
                // returns, so only one alert is queued or open at a time.
                isShowingAntivirusWarning = true;
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(window, message, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    isShowingAntivirusWarning = false;
                });
            }
        }

        #endregion Startup methods
        #region Helper functions

        /// <summary>
        /// Returns false without asking if another confirmation is open; otherwise true only for
        /// Yes.
        /// </summary>
        private static bool checkOkayToPerformAction(Window window, string action, string confirmMessage)
        {
            if (showingConfirmation)
                return false;

            showingConfirmation = true;

            MessageBoxResult result = UIUtils.Alert(window, action, confirmMessage,
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            showingConfirmation = false;

            return (result == MessageBoxResult.Yes);
        }

        /// <summary>
        /// With no uploads, e.g. UploadCount 0, it returns true with no dialog; with uploads it
        /// asks with the localized CHECK_ACTION message naming the action. The shared flag is reset
        /// on both paths.
        /// </summary>
        private static bool checkOkayToClearCache(Window window, string action)
        {
            if (showingConfirmation)
                return false;

            showingConfirmation = true;

            bool isUploading = (UploadManager.UploadCount > 0);

            if (!isUploading)
            {
                showingConfirmation = false;
                return true;
            }

            string message = LocaliseManager.LocaliseUsingKeyValue(Strings.CHECK_ACTION, "action", action, LocaliseOptions.AppendAreYouSure);

            MessageBoxResult result = UIUtils.Alert(window, message, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            showingConfirmation = false;

            return (result == MessageBoxResult.Yes);
        }

        #endregion helpers
    }

}
