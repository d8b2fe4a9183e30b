/*
 * Drives a settings window whose tabs show and change values held in Configuration,
 * SecurityConfiguration and several static managers. Click and selection handlers write a setting
 * and then call UpdateUIControls, which rebuilds every tab from the stored values, so the controls
 * read their state back from configuration rather than keeping their own. The constructor
 * subscribes to manager events that call Refresh or UpdateUIControls through
 * ThreadUtils.RunActionOnUIThread, so changes made elsewhere reach the controls on the UI thread.
 * A busy overlay mirrors StartupManager.CurrentState, and RemountShares unmounts and remounts the
 * drive when the drive type or letter changes, guarded by the RemountingDrive flag. Modal dialogs
 * go through ShowDialog, which dims the window using the shared dimGrid and originalContent pair.
 */
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Security;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Trash;
using Galsatec.Managers.UI;
using Galsatec.Managers.Updates;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Net.Proxy;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI.Services.ListServices;
using Galsatec.Utils;
using Humanizer;
using Humanizer.Localisation;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EllaVia;
using FontAwesomeIcons = Galsatec.Settings.FontAwesomeIcons;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Galsatec.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Holds the window content saved by UIUtils.DimWindow so UIUtils.UnDimWindow can put it
        /// back; ButtonViewCertificate_Click and ShowDialog share it, so each dim must be followed
        /// by its undim.
        /// </summary>
        private UIElement? originalContent = null;
        /// <summary>
        /// Passed by reference together with originalContent to the dim and undim helpers, which
        /// set and clear it.
        /// </summary>
        private Grid? dimGrid = null;
        /// <summary>
        /// Set by the Closing handler and never cleared in this class, so callers can tell the
        /// window has started closing.
        /// </summary>
        public bool IsClosed { get; private set; }
        /// <summary>
        /// Guard for RemountShares: true from the start of an unmount until the background remount
        /// has called StartupManager.MountDrive; read and written under lock(this).
        /// </summary>
        private bool RemountingDrive { get; set; }

        /// <summary>
        /// Show returns at once, so the caller carries on while the window stays open, and the
        /// window is then raised above other windows.
        /// </summary>
        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        /// <summary>
        /// The five tab items are cast straight to MainTab.SelectedIndex, so their enum values must
        /// match the tab order in the markup. DownloadActivity selects tab 1 and opens the download
        /// activity view without calling ShowWindow, and any other item does nothing.
        /// </summary>
        public void SelectItem(SettingsWindowItem item)
        {
            if(item == SettingsWindowItem.AccountTab ||
                item == SettingsWindowItem.DriveInfoTab ||
                item == SettingsWindowItem.OfficeTab ||
                item == SettingsWindowItem.SecurityTab ||
                item == SettingsWindowItem.AdvancedTab)
            {
                // yeah yeah, hacky.. whatever
                if(item == SettingsWindowItem.OfficeTab && !OfficeUtils.IsAnyOfficeAppInstalled)
                {
                    // UpdateOfficeTab collapses the Office tab when no Office app is installed, so
                    // the request goes to index 3 instead of a hidden tab.
                    MainTab.SelectedIndex = 3;
                }
                else
                {
                    MainTab.SelectedIndex = (int)item;
                }

                // The index is set before showing, so the window appears already on the chosen
                // tab.
                ShowWindow();
                return;
            }
            else if(item == SettingsWindowItem.DownloadActivity)
            {
                MainTab.SelectedIndex = 1;
                UIManager.ShowDownloadActivity();
                return;
            }
        }

        /// <summary>
        /// Can be called from any thread because the rebuild is marshalled onto the UI thread;
        /// calls made while the window is hidden are dropped.
        /// </summary>
        public void Refresh()
        {
            if(IsVisible)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UpdateUIControls();
                });
            }
        }

        /// <summary>
        /// Sets the two labels that are built in code rather than in the markup, then subscribes to
        /// manager events so changes made elsewhere refresh the window.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            TextBoxCertificatePrompts.Text = StringUtils.CapitaliseInitialLetter(Strings.CERTIFICATE_PROMPTS);
            ButtonChangePasswordText.Text = LocaliseManager.LocaliseUsingKeyValue(Strings.CHANGE_ITEM, "item", Strings.PASSWORD, LocaliseOptions.None);

            // This is an assignment, not an added handler, so this window replaces any offline
            // callback FileSystemManager held before.
            FileSystemManager.OfflineHandler = new OfflineCallback(OnFilesystemOffline);
            StartupManager.OnStateChange += StartupManager_OnStateChange;
            NotificationManager.OnContextMenuItemUpdated += (menuItem) => Refresh();
            SecurityManager.CheckCompletedListener += () => Refresh();
            // The cache cleaner supplies the new size, so only the cache size text and the clear
            // button are updated rather than every tab.
            CacheCleanerManager.CacheCleanerListener += (long cacheSize) => ThreadUtils.RunActionOnUIThread(() => UpdateCacheSize(cacheSize));
            Configuration.AsynchronousSettingChanged += () => Refresh();
            Closing += SettingsWindow_Closing;
            // Caps the height at 95% of the primary screen; on a 1080 pixel screen the cap is
            // 1026, so a preferred height of 1100 becomes 1026 while 900 stays 900.
            Height = Math.Min(SystemParameters.PrimaryScreenHeight * 0.95, SystemSettings.PreferredSettingsScreenHeight); // will fit on any screen
        }

        /// <summary>
        /// Records the close without cancelling it, so the window still closes.
        /// </summary>
        private void SettingsWindow_Closing(object? sender, CancelEventArgs e)
        {
            IsClosed = true;
        }

        private void ButtonShowNotifications_Click(object sender, RoutedEventArgs e)
        {
            NotificationManager.ShowPopup();
        }

        private void ButtonViewCertificate_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no connection has captured a certificate yet; UpdateSecurityTab
            // also collapses this button in that case.
            X509Certificate2? certificate = GalsatecBaseClient.LastConnectCertificate;
            if(certificate != null)
            {
                UIUtils.DimWindow(this, ref dimGrid, ref originalContent);
                // The dialog title is chosen from IsTrustedCertificate, matching the text
                // UpdateSecurityTab puts on the button.
                string certificateTitle = GalsatecBaseClient.IsTrustedCertificate ? Strings.SERVER_CERTIFICATE_IS_TRUSTED : Strings.SERVER_CERTIFICATE_IS_NOT_TRUSTED;
                NativeMethods.ShowCertificate(this, certificateTitle, certificate);
                UIUtils.UnDimWindow(this, ref dimGrid, ref originalContent);
            }
        }

        private void ButtonDriveType_Click(object sender, RoutedEventArgs e)
        {
            // The button only opens the drop-down; the choice itself is handled in
            // ComboxDriveType_SelectionChanged.
            ComboxDriveType.IsDropDownOpen = true;
        }

        /// <summary>
        /// Switches between the removable and network drive types, remounts so the change takes
        /// effect, and warns if Office auto checkouts now conflict. UpdateDriveTab clears this
        /// combo box, refills it and sets its selection, which raises this handler again; the early
        /// returns below end that loop because the configuration already matches.
        /// </summary>
        private void ComboxDriveType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection occurs while the combo box is cleared and refilled, so it is
            // ignored.
            if(ComboxDriveType.SelectedItem is not string selectedDriveType ||
               string.IsNullOrWhiteSpace(selectedDriveType))
            {
                return;
            }

            bool oldUseRemovableDrive = Configuration.IsUseRemovableDrive;
            if(oldUseRemovableDrive && selectedDriveType.Equals(Strings.DRIVE_TYPE_REMOVABLE)) //if old value is removable and selected new value is removable
            {
                return;
            }
            else if(!oldUseRemovableDrive && selectedDriveType.Equals(Strings.DRIVE_TYPE_NETWORK)) //if old value is network and selected new value is network
            {
                return;
            }

            // value changed.. 
            Configuration.IsUseRemovableDrive = !Configuration.IsUseRemovableDrive; // update the configuration
            // With only two drive types, negating the flag selects the other one; the controls are
            // rebuilt so the new type shows before the remount starts.
            UpdateUIControls();

            // When the drive is not mounted this only refreshes the controls; when mounted it
            // unmounts and remounts in the background.
            RemountShares();

            CheckOfficeCheckoutsDriveType();
        }

        /// <summary>
        /// The conflict check runs after the toggle, so turning auto checkouts on while a removable
        /// drive is in use raises the warning.
        /// </summary>
        private void ButtonOfficeAutoCheckouts_Click(object sender, RoutedEventArgs e)
        {
            Configuration.AutoCheckoutOfficeFiles = !Configuration.AutoCheckoutOfficeFiles;
            UpdateUIControls();

            CheckOfficeCheckoutsDriveType();
        }

        private void ButtonChangeAccount_Click(object sender, RoutedEventArgs e)
        {
            // One button serves both sign-out and sign-in, depending on LoginManager.LoggedIn;
            // UpdateAccountTab sets its text to match.
            if(LoginManager.LoggedIn) // if logged in, then sign out
            {
                UIManager.ConfirmSignOut(this);
            }
            else
            {
                // if not logged in, then log in
                StartupManager.UpdateState(StartupState.ShowSignIn, true);

                UpdateUIControls();
            }
        }

        private void ButtonOpenDriveAtStartup_Click(object sender, RoutedEventArgs e)
        {
            // Each toggle handler like this one flips one boolean setting and rebuilds the
            // controls, so the check mark matches the stored value.
            Configuration.IsOpenDriveAtStartup = !Configuration.IsOpenDriveAtStartup;
            UpdateUIControls();
        }

        private void ButtonToggleMyFiles_Click(object sender, RoutedEventArgs e)
        {
            // The confirm dialog decides whether the My Files setting changes; the controls are
            // rebuilt after it returns, whatever the answer.
            UIManager.ConfirmToggleMyFiles(this);
            UpdateUIControls();
        }

        private void ButtonClearCacheOnExit_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsClearCacheOnExit = !Configuration.IsClearCacheOnExit;
            UpdateUIControls();
        }

        private void ButtonIgnoreWindowsShortcuts_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsDisplayWindowsShortcuts = !Configuration.IsDisplayWindowsShortcuts;
            UpdateUIControls();
        }

        private void ButtonDisableUploadNotifications_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsDisableUploadNotifications = !Configuration.IsDisableUploadNotifications;
            UpdateUIControls();
        }

        private void ButtonDisablePrompts_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsDisableCertificatePrompts = !Configuration.IsDisableCertificatePrompts;
            UpdateUIControls();
        }

        private void ButtonDisableCheckouts_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsDisableCheckouts = !Configuration.IsDisableCheckouts;
            UpdateUIControls();
        }

        private void ButtonDetectRenameThreats_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UserSelectedDetectRenameThreats = !Configuration.UserSelectedDetectRenameThreats;
            UpdateUIControls();
        }

        private void ButtonDetectExtensionThreats_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UserSelectedDetectExtensionThreats = !Configuration.UserSelectedDetectExtensionThreats;
            UpdateUIControls();
        }

        private void ButtonWebsite_Click(object sender, RoutedEventArgs e)
        {
            UIManager.StartWebApp();
        }

        private void ButtonDriveStatus_Click(object sender, RoutedEventArgs e)
        {
            // Explorer opens only when mounted; UpdateDriveTab also turns off hit testing on this
            // button while unmounted.
            if(MountManager.IsMounted)
            {
                ProcessUtils.StartExplorerWithGalsatecDrive();
            }
        }

        private void StartupManager_OnStateChange(StartupState state)
        {
            // For MountTakingLongerThanExpected only the busy overlay and its progress bar are
            // updated; every other state rebuilds all tabs.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if(state == StartupState.MountTakingLongerThanExpected)
                {
                    UpdateBusyProgress();
                }
                else
                {
                    UpdateUIControls();
                }
            });
        }

        /// <summary>
        /// Handler given to FileSystemManager in the constructor; the rebuild is marshalled onto
        /// the UI thread.
        /// </summary>
        private void OnFilesystemOffline()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                UpdateUIControls();
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // First full build of the controls once the window content has loaded.
            UpdateUIControls();
        }

        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            UIManager.ConfirmExit(this);
        }

        private void ButtonChangePassword_Click(object sender, RoutedEventArgs e)
        {
            ChangePasswordRequired();
        }

        /// <summary>
        /// Stores a newly chosen drive letter, asking for confirmation first when the drive is
        /// mounted because the change remounts it.
        /// </summary>
        private void ComboxDriveLetter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items.Clear in UpdateUIControls raises this event with only removed items, so an
            // empty AddedItems means nothing was picked.
            if(e.AddedItems.Count == 0)
            {
                return; // no item has been selected
            }

            if(ComboxDriveLetter.SelectedItem is not string selectedLetter ||
               string.IsNullOrWhiteSpace(selectedLetter))
            {
                return;
            }

            // UpdateDriveTab sets SelectedItem to the stored letter, which re-enters this handler
            // and stops at this comparison.
            string? oldDriveLetter = Configuration.DriveLetter;
            if(oldDriveLetter == selectedLetter) //if old value same as new
            {
                return;
            }

            // value changed.. 
            if(MountManager.IsMounted) //if we are mounted and letter has changed then ask if they are sure
            {
                MessageBoxResult result = UIUtils.Alert(this, Strings.MESSAGE_ARE_YOU_SURE_CONTINUE, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if(result != MessageBoxResult.Yes)
                {
                    Logger.w("Drive[CHANGE] Ignoring - the user changed their mind");
                    // Restoring the old letter raises this handler again, and it returns at the
                    // equality check above.
                    ComboxDriveLetter.SelectedItem = oldDriveLetter; //change selection back to old selection
                    return;
                }

                // user confirmed drive letter change
                Logger.i("Drive[CHANGE] User confirmed new drive letter: " + selectedLetter);
            }

            // RemountShares stores the letter, remounting first when the drive is mounted.
            RemountShares(selectedLetter);
        }

        private void ButtonChooseDrive_Click(object sender, RoutedEventArgs e)
        {
            // Opens the drop-down; ComboxDriveLetter_SelectionChanged handles the pick.
            ComboxDriveLetter.IsDropDownOpen = true;
        }

        /// <summary>
        /// Maps a chosen display string back to a TimeSpan: the stored expiry is humanised with
        /// maxUnit Day and compared, and if it differs, the first entry of AvailableTimes whose
        /// humanised text matches is stored.
        /// </summary>
        private void ComboxCacheExpiryTimes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(ComboxCacheExpiryTimes.SelectedItem is not string selectedTime ||
               string.IsNullOrWhiteSpace(selectedTime))
            {
                return;
            }

            // Humanizer with its default precision keeps only the largest unit, so 36 hours and 1
            // day both read "1 day", and with maxUnit Day, 14 days reads "14 days" rather than "2
            // weeks"; when two available times share a text, the first in the list wins.
            string actualCacheExpiry = Configuration.CacheFileExpiry.Humanize(maxUnit: TimeUnit.Day);
            if(selectedTime.Equals(actualCacheExpiry))
            {
                return; // nothing changed
            }

            //display value differs from actual setting value, therefore, update setting value
            foreach(TimeSpan expiryTime in SystemSettings.CacheCleaner.Expiry.AvailableTimes)
            {
                // If no entry matches, the setting is left unchanged and the refresh below puts
                // the combo box back on the stored value.
                if(expiryTime.Humanize(maxUnit: TimeUnit.Day).Equals(selectedTime))
                {
                    Configuration.CacheFileExpiry = expiryTime;
                    break;
                }
            }

            // update UI
            UpdateAdvancedSettingsTab();
        }

        private void ButtonCacheExpiry_Click(object sender, RoutedEventArgs e)
        {
            ComboxCacheExpiryTimes.IsDropDownOpen = true;
        }

        private void ButtonHelp_Click(object sender, RoutedEventArgs e)
        {
            UIUtils.OpenBrowser(this, SystemSettings.UI.HelpURL);
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            // Loops so that closing the credits window returns to the about window; the loop ends
            // when the about dialog closes with a result other than true.
            bool showAboutWindow = false;
            do
            {
                AboutGalsatecWindow aboutGalsatecWindow = new AboutGalsatecWindow();
                // ShowDialog here is this class's wrapper, which dims the window and rebuilds the
                // controls after each dialog.
                if(ShowDialog(aboutGalsatecWindow) == true)
                {
                    GalsatecCreditsWindow galsatecCreditsWindow = new GalsatecCreditsWindow();
                    ShowDialog(galsatecCreditsWindow);
                    showAboutWindow = true;
                }
                else
                {
                    showAboutWindow = false;
                }
            }
            while(showAboutWindow);

            UpdateUIControls();
        }

        private void ButtonClearCache_Click(object sender, RoutedEventArgs e)
        {
            UIManager.ConfirmClearCache(this);
        }

        private void ButtonCheckForUpdatesAutomatically_Click(object sender, RoutedEventArgs e)
        {
            // This setting lives on UpdateManager rather than Configuration, and
            // UpdateAdvancedSettingsTab reads it back from there.
            UpdateManager.AutomaticCheckForUpdates = !UpdateManager.AutomaticCheckForUpdates;
            UpdateUIControls();
        }

        private void ButtonSSOAutoSignIn_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsSSOAutoSignIn = !Configuration.IsSSOAutoSignIn;
            UpdateUIControls();
        }

        private void ButtonAntivirusWarning_Click(object sender, RoutedEventArgs e)
        {
            // If the threat has cleared since the tab was built, the rebuild collapses this button
            // instead of showing a warning.
            if(SecurityManager.IsAntivirusProductThreat)
            {
                UIManager.ShowAntivirusWarning(this, false);
            }
            else
            {
                UpdateUIControls();
            }
        }

        /// <summary>
        /// The items are the strings "1" to Max built in UpdateAdvancedSettingsTab, so int.Parse
        /// expects digits; if parsing fails, the tab refresh is skipped and the failure is only
        /// logged.
        /// </summary>
        private void ComboUploadWorkers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if(ComboUploadWorkers.SelectedItem is string numberOfUploadWorkers)
                {
                    Configuration.NumberOfUploadWorkers = int.Parse(numberOfUploadWorkers);
                    // Reconfigure is called only after the new count has been stored.
                    UploadManager.Reconfigure();
                }

                UpdateAdvancedSettingsTab();
            }
            catch(Exception)
            {
                Logger.w("AdvancedSettings: Failed to parse selected number of uploads.");
            }
        }

        private void ButtonUploadWorkers_Click(object sender, RoutedEventArgs e)
        {
            ComboUploadWorkers.IsDropDownOpen = true;
        }

        private void ButtonUploadOnChange_Click(object sender, RoutedEventArgs e)
        {
            Configuration.IsUploadOnChange = !Configuration.IsUploadOnChange;
            UpdateUIControls();
        }

        private void ButtonCacheViewDetails_Click(object sender, RoutedEventArgs e)
        {
            UIManager.ShowDownloadActivity();
        }

        private void ButtonDownloadActivityAlerts_Click(object sender, RoutedEventArgs e)
        {
            Configuration.DisableExcessiveDownloadAlerts = !Configuration.DisableExcessiveDownloadAlerts;
            UpdateUIControls();
        }

        private void ButtonAllowOfficeAssistOpen_Click(object sender, RoutedEventArgs e)
        {
            Configuration.OfficeAssistAllowOpen = !Configuration.OfficeAssistAllowOpen;
            UpdateUIControls();

            // The warning appears only when the option has just been turned on, not when it is
            // turned off.
            if(Configuration.OfficeAssistAllowOpen)
            {
                UIUtils.Alert(this, "Galsatec", Strings.MESSAGE_ALLOW_OFFICE_ASSIST_OPEN, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ButtonAdminUpdates_Click(object sender, RoutedEventArgs e)
        {
            Configuration.AdminUpdates = !Configuration.AdminUpdates;
        }

        private void ButtonWorkingFileRecovery_Click(object sender, RoutedEventArgs e)
        {
            TrashManager.ShowTrashBrowser();
        }

        private void ButtonPreserveWorkingRecoveryFilesOnSignOut_Click(object sender, RoutedEventArgs e)
        {
            Configuration.PreserveWorkingFilesOnSignOut = !Configuration.PreserveWorkingFilesOnSignOut;
            UpdateUIControls();
        }

        private void ButtonServices_Click(object sender, RoutedEventArgs e)
        {
            ListServicesWindow.ShowWindow();
        }

        /// <summary>
        /// Opens the change password dialog with a callback that shows a confirmation alert, then
        /// rebuilds the controls once the dialog closes.
        /// </summary>
        private void ChangePasswordRequired()
        {
            ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow(password =>
            {
                UIUtils.Alert(this, Strings.PASSWORD_CHANGED);
            });

            ShowDialog(changePasswordWindow);
            UpdateUIControls();
        }

        /// <summary>
        /// Remounts the Galsatec drive, generally used after changing a setting which will require a remount to take effect.
        /// </summary>
        private void RemountShares(string? newDriveLetter = null)
        {
            // The flag is checked under the lock, so a remount request that arrives while one is
            // running is dropped, not queued.
            lock(this)
            {
                if(RemountingDrive)
                {
                    return; // already remounting
                }
            }

            // if we don't need to unmount first, then save new letter now and update the UI
            if(!MountManager.IsMounted) //if not connected
            {
                //removing certain characters, but still set the drive[CHANGE]
                if(newDriveLetter != null)
                {
                    // Without a mount there is nothing to unmount, so the letter is stored at
                    // once; RemountingDrive stays false on this path.
                    Configuration.UpdateDriveLetter(newDriveLetter, "RemountShares1");
                }

                UpdateUIControls();
                return; // nothing to do
            }

            // already mounted, so need to unmount first and then save new letter and then remount
            lock(this)
            {
                // Set before the unmount starts, so a second drive type or letter change made
                // during the remount returns at the check above.
                RemountingDrive = true;
            }

            // Shows the overlay with no cancel button and no progress bar; a later
            // UpdateBusyProgress call replaces or hides it according to
            // StartupManager.CurrentState.
            ShowStatusInProgress(Strings.DISCONNECTING_DRIVE, null);

            // The new letter is written only inside the unmount callback, so the configuration
            // keeps the old letter while the old mount is being removed.
            MountManager.UnmountDrive((Exception? ex) =>
            {
                ThreadUtils.RunActionInBackground(async () =>
                {
                    // set new drive letter (without special chars) now..
                    if(newDriveLetter != null)
                    {
                        Configuration.UpdateDriveLetter(newDriveLetter, "RemountShares2");
                    }

                    // Waits one second after the unmount callback before mounting again; the flag
                    // is cleared only after MountDrive returns.
                    await Task.Delay(TimeSpan.FromSeconds(1)); // give it a chance to unmount
                    StartupManager.MountDrive();
                    lock(this)
                    {
                        RemountingDrive = false;
                    }
                });
            });
        }

        /// <summary>
        /// Runs a modal dialog centred on this window, dims the window while it is open and
        /// rebuilds the controls afterwards; the true, false or null result comes straight from
        /// Window.ShowDialog.
        /// </summary>
        private bool? ShowDialog(Window dialog, bool centreInParent = true)
        {
            // WPF rejects an Owner that has never been shown, so when this window is hidden the
            // dialog opens without an owner and without centring.
            if(IsVisible && centreInParent)
            {
                dialog.Owner = this;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            UIUtils.DimWindow(this, ref dimGrid, ref originalContent);

            bool? result = dialog.ShowDialog();

            UIUtils.UnDimWindow(this, ref dimGrid, ref originalContent);

            UpdateUIControls(); // force refresh of window in case UI changed while dimmed

            return result;
        }

        /// <summary>
        /// Rebuilds every tab from configuration. The drive letter list is cleared first because
        /// UpdateDriveTab fills only an empty list, so each full rebuild re-reads the letters that
        /// are currently free; the busy overlay is updated last.
        /// </summary>
        private void UpdateUIControls()
        {
            // remove any existing items and then add all available drive letters..
            try
            {
                // Clearing raises ComboxDriveLetter_SelectionChanged with no added items, which
                // that handler ignores; a failure is logged and the rebuild continues.
                ComboxDriveLetter.Items.Clear();
            }
            catch(Exception ex)
            {
                Logger.w("Settings: Failed to clear drive letters. Reason: " + ex.Message);
            }

            // Account tab
            UpdateAccountTab();

            // Drive tab
            UpdateDriveTab();

            // Office tab
            UpdateOfficeTab();

            // Security tab
            UpdateSecurityTab();

            // Advanced Settings tab
            UpdateAdvancedSettingsTab();

            // Information tab
            UpdateInfoTab();

            UpdateBusyProgress();
        }

        private void UpdateAccountTab()
        {
            // The profile is read only when signed in, so the name is empty while signed out,
            // though the server address still comes from any stored login details.
            bool loggedIn = LoginManager.LoggedIn;
            GalsatecUserProfile? profile = loggedIn ? LoginManager.UserProfile : null;

            TextServerAddress.Content = NetUtils.NiceHostname(LoginManager.LoginDetails?.ServerAddress);
            TextUserFullName.Content = profile?.NiceDisplayName;
            ButtonChangeAccount.Style = SystemSettings.Styles.ButtonDefault;

            if(!loggedIn) // no user?
            {
                TextChangeAccount.Text = Strings.SIGN_IN;
                ImageUser.Source = SystemSettings.Images.User;
                ButtonChangePassword.Visibility = Visibility.Collapsed;
                ButtonServices.Visibility = Visibility.Collapsed;
            }
            else // user exists
            {
                TextChangeAccount.Text = Strings.SIGN_OUT;
                ImageUser.Source = SystemSettings.Images.UserTrusted;

                // A missing profile counts as not allowed to change the password.
                bool canChangePassword = profile?.CanChangePassword ?? false;
                ButtonChangePassword.Visibility = canChangePassword ? Visibility.Visible : Visibility.Collapsed;
                ButtonServices.Visibility = Visibility.Visible;
            }

            // SSO auto sign-in shows its checked state and is greyed out when the user may not
            // change it, and it is hidden entirely when SSO is not available.
            UpdateSetting(TextSSOAutoSignIn, ButtonSSOAutoSignIn, Configuration.IsSSOAutoSignIn, Configuration.IsUserCanChangeSSOAutoSignIn);
            ButtonSSOAutoSignIn.Visibility = Configuration.IsSSOAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the drive tab from configuration and MountManager; the letter and refresh period
        /// lists are filled only when empty, while the drive type list is rebuilt on every call.
        /// </summary>
        private void UpdateDriveTab()
        {
            //update the drive status button text
            ButtonDriveStatus.IsHitTestVisible = MountManager.IsMounted;

            // the drive letters
            if(ComboxDriveLetter.Items.Count == 0) // not been populated yet, then add all available drive letters..
            {
                // UpdateUIControls empties this list first, but direct calls such as the one from
                // the offline files toggle keep the existing list.
                foreach(string letter in DriveUtils.AvailableDriveLetters())
                {
                    ComboxDriveLetter.Items.Add(letter);
                }
            }

            // the drive or volume label
            TextVolumeLabel.Text = Configuration.VolumeLabel;
            UpdateSetting(ButtonVolumeLabel, Configuration.IsUserCanChangeVolumeLabel);

            // the drive letter button
            string? driveLetter = Configuration.DriveLetter;
            if(string.IsNullOrWhiteSpace(driveLetter))
            {
                // With no letter stored, the button turns amber and asks for a choice, and the
                // combo box selection is left alone.
                ButtonChooseDrive.Style = SystemSettings.Styles.ButtonAmber;
                TextChooseDrive.Text = Strings.CHOOSE_A_DRIVE_LETTER;
            }
            else
            {
                ButtonChooseDrive.Style = SystemSettings.Styles.ButtonDefault;
                TextChooseDrive.Text = LocaliseManager.LocaliseUsingKeyValue(Strings.DRIVE_LETTER_LABEL, "letter", driveLetter, LocaliseOptions.None);
                // Setting the selection re-enters ComboxDriveLetter_SelectionChanged, which
                // returns because the letter equals the stored one.
                ComboxDriveLetter.SelectedItem = driveLetter;
            }

            // the drive status button
            if(MountManager.IsMountedWithLetter(driveLetter))
            {
                // Three cases: mounted at the stored letter counts as connected, mounted under a
                // different letter is still online but asks for a reconnect, and not mounted is
                // offline.
                UpdateDriveStatus(online: true, Strings.DISCONNECT_DRIVE, SystemSettings.Styles.ButtonDefault, Visibility.Collapsed);
            }
            else if(MountManager.IsMounted)
            {
                UpdateDriveStatus(online: true, Strings.RECONNECT_DRIVE, SystemSettings.Styles.ButtonAmber, Visibility.Visible);
            }
            else
            {
                UpdateDriveStatus(online: false, Strings.CONNECT_DRIVE, SystemSettings.Styles.ButtonAmber, Visibility.Visible);
            }

            // drive type
            ComboxDriveType.Items.Clear();

            if(!GalsatecUtils.IsUsingTerminalServices) //cannot show removable drive option if we use remote desktop (since folder permissions are CurrentUser only)
            {
                ComboxDriveType.Items.Add(Strings.DRIVE_TYPE_REMOVABLE);
            }

            ComboxDriveType.Items.Add(Strings.DRIVE_TYPE_NETWORK);

            if(Configuration.IsUseRemovableDrive) // currently is removable drive
            {
                ComboxDriveType.SelectedItem = Strings.DRIVE_TYPE_REMOVABLE;
                TextBoxDriveType.Text = Strings.DRIVE_TYPE_REMOVABLE;
            }
            else
            {
                ComboxDriveType.SelectedItem = Strings.DRIVE_TYPE_NETWORK;
                TextBoxDriveType.Text = Strings.DRIVE_TYPE_NETWORK;
            }

            // excessive download alerts
            UpdateSetting(TextBoxDownloadActivityAlerts, ButtonDownloadActivityAlerts, !Configuration.DisableExcessiveDownloadAlerts, Configuration.UserCanChangeExcessiveDownloadAlerts);

            // disable settings that the user cannot change
            UpdateSetting(ButtonDriveType, Configuration.IsUserCanSelectDriveType);
            // The drive type and letter are locked on both the button and the combo box, so
            // neither can open the choice when the user may not change it.
            ComboxDriveType.IsEnabled = Configuration.IsUserCanSelectDriveType;
            UpdateSetting(ButtonChooseDrive, Configuration.IsUserCanSelectDriveLetter);
            ComboxDriveLetter.IsEnabled = Configuration.IsUserCanSelectDriveLetter;

            // Each UpdateSetting call shows the current on or off state and greys out the button
            // when the user may not change it.
            UpdateSetting(TextBoxOpenDriveAtStartup, ButtonOpenDriveAtStartup, Configuration.IsOpenDriveAtStartup, Configuration.IsUserCanChangeOpenDriveAtStartup);
            UpdateSetting(TextBoxToggleMyFiles, ButtonToggleMyFiles, Configuration.UseMyFiles, Configuration.IsUserCanChangeUseMyFiles);
            UpdateSetting(TextBoxToggleOfflineFiles, ButtonToggleOfflineFiles, Configuration.UseOfflineFiles, Configuration.IsUserCanChangeUseOfflineFiles);
            UpdateSetting(TextBoxIgnoreWindowsShortcuts, ButtonIgnoreWindowsShortcuts, Configuration.IsDisplayWindowsShortcuts, Configuration.IsUserCanChangeDisplayWindowsShortcuts);

            // offline file refresh period
            if(ComboxOfflineFilesRefreshPeriods.Items.Count == 0) //if not populated yet, then add all available options
            {
                foreach(TimeSpan availablePeriod in SystemSettings.OfflineFiles.Refresh.AvailablePeriods)
                {
                    // Periods are shown in humanised form;
                    // ComboxOfflineFilesRefreshPeriods_SelectionChanged maps the chosen text back
                    // to a TimeSpan.
                    string period = availablePeriod.Humanize(maxUnit: TimeUnit.Day);
                    ComboxOfflineFilesRefreshPeriods.Items.Add(period);
                }
            }

            string offlineFilesRefreshPeriod = Configuration.OfflineFilesRefreshPeriod.Humanize(maxUnit: TimeUnit.Day);
            TextBoxOfflineFilesRefreshPeriod.Text = $"{Strings.REFRESH}: {offlineFilesRefreshPeriod}";
            // Selecting the stored period re-enters the selection handler, which returns because
            // the texts match.
            ComboxOfflineFilesRefreshPeriods.SelectedItem = offlineFilesRefreshPeriod;
            // The refresh period follows the same permission as the offline files toggle.
            UpdateSetting(ButtonOfflineFilesRefreshPeriod, Configuration.IsUserCanChangeUseOfflineFiles);
            ComboxOfflineFilesRefreshPeriods.IsEnabled = Configuration.IsUserCanChangeUseOfflineFiles;
        }

        private void UpdateOfficeTab()
        {
            // When this tab is collapsed, SelectItem sends Office tab requests to another index.
            OfficeTabItem.Visibility = OfficeUtils.IsAnyOfficeAppInstalled ? Visibility.Visible : Visibility.Collapsed; // only show the [Office] tab if the user has any Office apps installed
            UpdateSetting(TextBoxOfficeAutoCheckouts, ButtonOfficeAutoCheckouts, Configuration.AutoCheckoutOfficeFiles, Configuration.IsUserCanChangeAutoCheckoutOfficeFiles);

            // The three assist rows share one localised label, each with its app name appended.
            TextBoxOfficeAssistWordText.Text = Strings.USE_OFFICE_ASSIST + " (Word)";
            UpdateSetting(TextBoxOfficeAssistWord, ButtonOfficeAssistWord, Configuration.UseOfficeAssistWord, Configuration.IsUserCanChangeOfficeAssistWord);

            TextBoxOfficeAssistExcelText.Text = Strings.USE_OFFICE_ASSIST + " (Excel)";
            UpdateSetting(TextBoxOfficeAssistExcel, ButtonOfficeAssistExcel, Configuration.UseOfficeAssistExcel, Configuration.IsUserCanChangeOfficeAssistExcel);

            TextBoxOfficeAssistPowerPointText.Text = Strings.USE_OFFICE_ASSIST + " (PowerPoint)";
            UpdateSetting(TextBoxOfficeAssistPowerPoint, ButtonOfficeAssistPowerPoint, Configuration.UseOfficeAssistPowerPoint, Configuration.IsUserCanChangeOfficeAssistPowerPoint);
        }

        private void UpdateSecurityTab()
        {
            // antivirus warning
            if(SecurityManager.IsAntivirusProductThreat)
            {
                // The warning is amber while either grace period is running and red once both have
                // passed.
                bool isGracePeriod = SecurityManager.IsWithinDisabledGracePeriod || SecurityManager.IsWithinUpdateGracePeriod;
                ButtonAntivirusWarning.Style = isGracePeriod ? SystemSettings.Styles.CButtonAmber : SystemSettings.Styles.CButtonRed;
                ButtonAntivirusWarning.Visibility = Visibility.Visible;
            }
            else
            {
                ButtonAntivirusWarning.Visibility = Visibility.Collapsed;
            }

            // view server certificate details
            if(GalsatecBaseClient.LastConnectCertificate == null)
            {
                // Hidden rather than Collapsed keeps the marker's layout space, so nearby controls
                // do not move when it appears.
                ButtonBadCertificate.Visibility = Visibility.Hidden;
                ButtonViewCertificate.Visibility = Visibility.Collapsed;
            }
            else
            {
                // A trusted certificate gives a green locked button; an untrusted one gives a red
                // unlocked button and also shows the bad certificate marker.
                if(GalsatecBaseClient.IsTrustedCertificate)
                {
                    ButtonBadCertificate.Visibility = Visibility.Hidden;
                    ButtonViewCertificate.Visibility = Visibility.Visible;
                    ButtonViewCertificate.Style = SystemSettings.Styles.ButtonGreen;
                    TextIconViewCertificate.Text = FontAwesomeIcons.Locked;
                    TextViewCertificate.Text = Strings.SERVER_CERTIFICATE_IS_TRUSTED;
                }
                else
                {
                    ButtonBadCertificate.Visibility = Visibility.Visible;
                    ButtonViewCertificate.Visibility = Visibility.Visible;
                    ButtonViewCertificate.Style = SystemSettings.Styles.ButtonRed;
                    TextIconViewCertificate.Text = FontAwesomeIcons.UnLocked;
                    TextViewCertificate.Text = Strings.SERVER_CERTIFICATE_IS_NOT_TRUSTED;
                }
            }

            // certificate prompts
            UpdateSetting(TextBoxDisablePrompts, ButtonDisablePrompts, !Configuration.IsDisableCertificatePrompts, Configuration.IsUserCanChangeCertificatePrompts);

            // av required
            if(Configuration.IsWindowsServerOS) //if we're using a Windows server OS, we don't actually need AV installed at all (so hide it)
            {
                // On a Windows server OS the antivirus requirement row is hidden; its
                // UpdateSetting call below still runs.
                TextBoxIsAntivirusRequired.Visibility = Visibility.Collapsed;
                ButtonIsAntivirusRequired.Visibility = Visibility.Collapsed;
            }
            else
            {
                TextBoxIsAntivirusRequired.Visibility = Visibility.Visible;
                ButtonIsAntivirusRequired.Visibility = Visibility.Visible;
            }

            // drive env requirements
            UpdateSetting(TextBoxIsBitLockerRequired, ButtonIsBitLockerRequired, SecurityConfiguration.IsRequireBitlocker, false);
            // The BitLocker and antivirus requirements are display only and pass false, so their
            // buttons are greyed out; the threat detection rows show the SecurityConfiguration
            // value and follow their own permissions.
            UpdateSetting(TextBoxIsAntivirusRequired, ButtonIsAntivirusRequired, SecurityConfiguration.IsRequireAntivirus, false);
            UpdateSetting(TextBoxDetectRenameThreats, ButtonDetectRenameThreats, SecurityConfiguration.IsRequireDetectRenameThreat, SecurityConfiguration.IsUserCanChangeRequireDetectRenameThreats);
            UpdateSetting(TextBoxDetectExtensionThreats, ButtonDetectExtensionThreats, SecurityConfiguration.IsRequireDetectExtensionsThreat, SecurityConfiguration.IsUserCanChangeRequireDetectExtensionThreats);

            // av grace periods
            string periodDescription = SecurityConfiguration.AVGracePeriod.HumanizePeriod(Strings.DISABLED);
            // Both grace periods are shown as text with read-only buttons; the antivirus period
            // passes DISABLED and the update period passes NO_LIMIT as the alternative text.
            TextBoxAVGracePeriod.Text = periodDescription;
            UpdateSetting(ButtonAVGracePeriod, false);

            periodDescription = SecurityConfiguration.AVUpdateGracePeriod.HumanizePeriod(Strings.NO_LIMIT);
            TextBoxAVUpdateGracePeriod.Text = periodDescription;
            UpdateSetting(ButtonAVUpdateGracePeriod, false);
        }

        /// <summary>
        /// Handlers that change only advanced settings call this directly instead of rebuilding
        /// every tab.
        /// </summary>
        private void UpdateAdvancedSettingsTab()
        {
            // upload notifications
            UpdateSetting(TextBoxDisableUploadNotifications, ButtonDisableUploadNotifications, !Configuration.IsDisableUploadNotifications, Configuration.IsUserCanChangeUploadNotifications);

            // upload on change
            UpdateSetting(TextBoxUploadOnChange, ButtonUploadOnChange, Configuration.IsUploadOnChange, true);

            // automatic updates
            UpdateSetting(TextBoxCheckForUpdatesAutomatically, ButtonCheckForUpdatesAutomatically, UpdateManager.AutomaticCheckForUpdates, Configuration.IsUserCanChangeAutomaticUpdates);

            // preserve working folder on sign out
            UpdateSetting(TextBoxPreserveWorkingRecoveryFilesOnSignOut, ButtonPreserveWorkingRecoveryFilesOnSignOut, Configuration.PreserveWorkingFilesOnSignOut, Configuration.IsUserCanChangePreserveWorkingFilesOnSignOut);

            // admin updates..
            UpdateSetting(TextBoxAdminUpdates, ButtonAdminUpdates, Configuration.AdminUpdates, Configuration.IsUserCanChangeAdminUpdates);
            // The UAC shield icon appears only when the admin updates option can be changed.
            ImageAdminUpdates.Source = Configuration.IsUserCanChangeAdminUpdates ? ImageUtils.ImageSourceForIcon(SystemSettings.Updates.UACShield) : null;

            // number of upload workers
            if(ComboUploadWorkers.Items.Count == 0) //if not populated yet
            {
                // Builds the strings "1" to Max, for example "1" to "4" when Max is 4;
                // ComboUploadWorkers_SelectionChanged parses them back to numbers.
                for(int i = 0; i < SystemSettings.Upload.Workers.Max; i++)
                {
                    ComboUploadWorkers.Items.Add($"{i + 1}");
                }
            }

            string numberStr = $"{Configuration.NumberOfUploadWorkers}";
            ComboUploadWorkers.SelectedItem = numberStr;
            TextBoxUploadWorkers.Text = $"({numberStr})";
            UpdateSetting(ButtonUploadWorkers, Configuration.IsUserCanChangeNumberOfUploadWorkers);
            // This combo box is locked with IsHitTestVisible rather than IsEnabled, unlike the
            // other combo boxes here.
            ComboUploadWorkers.IsHitTestVisible = Configuration.IsUserCanChangeNumberOfUploadWorkers;

            // proxy address
            string? proxyAddress = Configuration.Proxy;
            // A blank or missing proxy is shown as the localised none text.
            TextBlockProxyAddress.Text = string.IsNullOrWhiteSpace(proxyAddress) ? Strings.NONE : proxyAddress;
            UpdateSetting(ButtonProxyAddress, Configuration.IsUserCanChangeProxy);

            // cache expiry time..
            if(ComboxCacheExpiryTimes.Items.Count == 0) //if not populated yet, then add all available options
            {
                foreach(TimeSpan availableTime in SystemSettings.CacheCleaner.Expiry.AvailableTimes)
                {
                    string time = availableTime.Humanize(maxUnit: TimeUnit.Day);
                    ComboxCacheExpiryTimes.Items.Add(time);
                }
            }

            string cacheFileExpiry = Configuration.CacheFileExpiry.Humanize(maxUnit: TimeUnit.Day);
            TextBoxCacheExpiry.Text = $"{Strings.CACHE_DELETE_FILES_AFTER} {cacheFileExpiry}";
            // Selecting the stored expiry re-enters ComboxCacheExpiryTimes_SelectionChanged, which
            // returns because the texts match.
            ComboxCacheExpiryTimes.SelectedItem = cacheFileExpiry;
            UpdateSetting(ButtonCacheExpiry, Configuration.IsUserCanChangeCacheFileExpiry);
            ComboxCacheExpiryTimes.IsEnabled = Configuration.IsUserCanChangeCacheFileExpiry;

            // clear cache on exit
            UpdateSetting(TextBoxClearCacheOnExit, ButtonClearCacheOnExit, Configuration.IsClearCacheOnExit, Configuration.IsUserCanChangeClearCacheOnExit);

            // cache location
            TextBoxCacheLocation.Text = SystemSettings.Cache.Directory;
            // The text shows SystemSettings.Cache.Directory, the same folder
            // ButtonCacheLocation_Click opens the folder picker on.
            UpdateSetting(ButtonCacheLocation, Configuration.UserCanChangeCacheLocation);
        }

        private void UpdateInfoTab()
        {
            // The website link is shown only when stored login details include a server address.
            ButtonWebsite.Visibility = LoginManager.LoginDetails?.ServerAddress == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // configure the drive status controls, based on the current drive status..
        // also update the system tray menu
        private void UpdateDriveStatus(bool online, string mountButtonText, Style mountButtonStyle, Visibility mountButtonVisibility)
        {
            // the main settings drive status button your click to [Connect/Disconnect]
            string text;
            Style backgroundStyle;
            string icon;

            // When online, the status depends on sign-in: signed in shows the online status in
            // green, and signed out shows the offline files status in amber. When not mounted, it
            // shows disconnected in red.
            if(online) // mounted
            {
                if(LoginManager.LoggedIn) // drive is mounted (online) and logged in
                {
                    text = LocaliseManager.LocaliseUsingKeyValue(Strings.DRIVE_CONNECTED_STATUS, "status", Strings.ONLINE, LocaliseOptions.None);
                    backgroundStyle = SystemSettings.Styles.ButtonGreen;
                    icon = FontAwesomeIcons.Checked;
                }
                else // drive is mounted (online) but no user signed in yet
                {
                    text = LocaliseManager.LocaliseUsingKeyValue(Strings.DRIVE_CONNECTED_STATUS, "status", Strings.OFFLINE_FILES, LocaliseOptions.None);
                    backgroundStyle = SystemSettings.Styles.ButtonAmber;
                    icon = FontAwesomeIcons.Checked;
                }
            }
            else // not mounted
            {
                text = Strings.DRIVE_DISCONNECTED;
                backgroundStyle = SystemSettings.Styles.ButtonRed;
                icon = FontAwesomeIcons.UnChecked;
            }

            TextDriveStatus.Text = text;
            TextDriveStatusIcon.Text = icon;
            ButtonDriveStatus.Style = backgroundStyle;

            // update the cache size button at the same time
            long cacheSize = CacheCleanerManager.ApproximateCacheSize;
            // -1 marks a size that is not yet known, and then the cache text and clear button keep
            // their previous state.
            if(cacheSize != -1)
            {
                UpdateCacheSize(cacheSize);
            }

            // The notification area tooltip mirrors the drive status text.
            NotificationManager.ToolTip = text;
        }

        /// <summary>
        /// Called after either of its two settings changes, because the alert depends on both of
        /// them.
        /// </summary>
        private void CheckOfficeCheckoutsDriveType()
        {
            if(Configuration.AutoCheckoutOfficeFiles && Configuration.IsUseRemovableDrive)
            {
                // need to warn the user that opening office files will not be checked out when using removable drive type. Tested in Office 2019 & 365 (Desktop apps, not Online)
                UIUtils.Alert(this, Strings.OFFICE_AUTO_CHECKOUTS_CONFLICT_MESSAGE);
            }
        }

        // set the specified setting to its current [x] or [ ] toggle state, while also updating the icon or translucency state (based on the isUserCanChangeSetting value)
        private static void UpdateSetting(TextBlock? textBlock, Button button, bool isChecked, bool userCanChangeSetting)
        {
            // A null text block updates only the button, for rows that have no check mark.
            if(textBlock is not null)
            {
                textBlock.Text = isChecked ? FontAwesomeIcons.Checked : FontAwesomeIcons.UnChecked;
            }

            UpdateSetting(button, userCanChangeSetting);
        }

        // the user cannot change the setting, therefore disable the button style and do not allow any hit testing
        private static void UpdateSetting(Button button, bool userCanChangeSetting)
        {
            // A locked setting keeps its IsEnabled value but loses hit testing, so clicks are
            // ignored while the disabled style marks it.
            button.Style = userCanChangeSetting ? SystemSettings.Styles.ButtonDefault : SystemSettings.Styles.ButtonDisabled;
            button.IsHitTestVisible = userCanChangeSetting;
        }

        /// <summary>
        /// Maps StartupManager.CurrentState to the overlay. The sign-out, exit, mounting and
        /// refresh states show a message with no cancel button, and the three sign-in states can be
        /// cancelled. The slow mount state adds a progress bar, and any other state hides the
        /// overlay.
        /// </summary>
        private void UpdateBusyProgress()
        {
            int current = -1;
            int maxTime = -1;
            string? statusMessage = null;
            RoutedEventHandler? onClickHandler = null;

            switch(StartupManager.CurrentState)
            {
                case StartupState.SignOut:
                    statusMessage = Strings.SIGN_OUT_IN_PROGRESS;
                    onClickHandler = null;
                    break;
                case StartupState.Shutdown:
                    statusMessage = Strings.EXIT_IN_PROCESS;
                    onClickHandler = null;
                    break;
                case StartupState.AutoSignIn:
                    statusMessage = Strings.SIGNING_IN;
                    onClickHandler = OnClickCancelAutomatedSignIn;
                    break;
                case StartupState.WaitForConnectionToServer:
                    statusMessage = Strings.CONNECTING_TO_SERVER;
                    onClickHandler = OnClickCancelAutomatedSignIn;
                    break;
                case StartupState.LoadingShares:
                    statusMessage = Strings.LOADING_MY_FILES;
                    onClickHandler = OnClickCancelAutomatedSignIn;
                    break;
                case StartupState.MountingDrive:
                    statusMessage = Strings.CONNECTING_DRIVE;
                    onClickHandler = null;
                    break;
                case StartupState.MountTakingLongerThanExpected:
                    statusMessage = LocaliseManager.StringWithOption(Strings.MESSAGE_TAKING_LONGER_THAN_EXPECTED, LocaliseOptions.AppendPleaseWait);
                    onClickHandler = null;
                    // Progress is the elapsed mount seconds out of the mount timeout, so with 45
                    // seconds elapsed and a 60 second timeout the bar sits at 45 of 60; the int
                    // cast drops the fractions.
                    current = (int)MountManager.MountTimespan.TotalSeconds;
                    maxTime = (int)SystemSettings.Drive.Mount.Timeout.TotalSeconds;
                    break;
                case StartupState.RefreshGalsatecShares:
                    statusMessage = Strings.LOADING_MY_FILES;
                    onClickHandler = null;
                    break;
                default:
                    // A null message hides the overlay, so any state not listed above clears it.
                    statusMessage = null;
                    break;
            }

            ShowStatusInProgress(statusMessage, onClickHandler, current, maxTime);
        }

        /// <summary>
        /// Shows or hides the busy overlay; a currentProgress of -1 means no progress bar, and the
        /// busy dots are shown instead.
        /// </summary>
        private void ShowStatusInProgress(string? statusMessage, RoutedEventHandler? onClickHandler, int currentProgress = -1, int maxProgress = -1)
        {
            // OnClickCancelAutomatedSignIn is the only handler ever passed in, so removing it
            // first stops repeated calls from stacking subscriptions on the cancel button.
            BusyCancelButton.Click -= OnClickCancelAutomatedSignIn;

            if(statusMessage == null)
            {
                // show no status
                BusyOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                // show the processing animation overlay with the status message
                if(BusyText.Text != null && BusyText.Text != statusMessage)
                {
                    // Logs only when the text changes, so repeated refreshes in the same state do
                    // not repeat the entry.
                    Logger.d1("Settings Status: " + statusMessage);
                }

                BusyText.Text = statusMessage;

                // cancel button
                if(onClickHandler != null)
                {
                    BusyCancelButton.Visibility = Visibility.Visible;
                    BusyCancelButton.Click += onClickHandler;
                }
                else
                {
                    BusyCancelButton.Visibility = Visibility.Collapsed;
                }

                // progress bar
                if(currentProgress != -1) // show progress bar
                {
                    BusyProgressBar.Minimum = 0;
                    BusyProgressBar.Maximum = maxProgress;
                    BusyProgressBar.Value = currentProgress;
                    BusyProgressBar.Visibility = Visibility.Visible;
                    BusyDots.Visibility = Visibility.Collapsed;
                }
                else // show the busy indicator
                {
                    BusyDots.Visibility = Visibility.Visible;
                    BusyProgressBar.Visibility = Visibility.Collapsed;
                }

                BusyOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the overlay at once, then asks StartupManager to abort the automated sign-in.
        /// </summary>
        private void OnClickCancelAutomatedSignIn(object cancelButton, RoutedEventArgs args)
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            StartupManager.UpdateState(StartupState.AbortAutomatedSignIn, true);
        }

        /// <summary>
        /// Shows the humanised cache size and sets the clear cache button style: an empty cache
        /// gets the disabled style, a size at or above the warning threshold gets amber, and
        /// anything else gets the default. With a 1 GB threshold, 2 GB turns amber and 500 MB stays
        /// default; -1 leaves everything unchanged.
        /// </summary>
        private void UpdateCacheSize(long cacheSize)
        {
            if(cacheSize != -1)
            {
                CacheSizeUsedTextBlock.Text = "(" + GalsatecUtils.HumaniseBytes(cacheSize) + ")";

                if(cacheSize == 0)
                {
                    ButtonClearCache.Style = SystemSettings.Styles.ButtonDisabled;
                }
                else if(cacheSize >= SystemSettings.CacheCleaner.Size.WarningThreshold)
                {
                    ButtonClearCache.Style = SystemSettings.Styles.ButtonAmber;
                }
                else
                {
                    ButtonClearCache.Style = SystemSettings.Styles.ButtonDefault;
                }
            }
        }

        private void ButtonProxyAddress_Click(object sender, RoutedEventArgs e)
        {
            Logger.i("Settings[Proxy]: Updating proxy address");
            // The validator accepts a blank entry, which clears the proxy, and otherwise requires
            // NetUtils.ValidateServerAddress to succeed; a null result leaves everything
            // unchanged.
            string? proxyAddress = PromptDialog.Prompt(Strings.PROXY_ADDRESS, Strings.PROXY_ADDRESS, Configuration.Proxy ?? String.Empty, (string proxyAddress) =>
            {
                return !string.IsNullOrWhiteSpace(proxyAddress) ? NetUtils.ValidateServerAddress(proxyAddress, out string? validatedAddress) : true;
            });

            if(proxyAddress != null)
            {
                Logger.i("Settings[Proxy]: New address = '" + proxyAddress + "'");
                // After the address is stored, GalsatecProxyManager is invalidated, the client is
                // reset and the updater is given the same string, including a blank one.
                Configuration.Proxy = proxyAddress;
                UpdateAdvancedSettingsTab();
                GalsatecProxyManager.Invalidate();
                GalsatecClient.ResetClient();
                Updater.Manager.Proxy = proxyAddress;
            }
        }

        private void ButtonToggleOfflineFiles_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UseOfflineFiles = !Configuration.UseOfflineFiles;
            // Refreshes only the drive tab, which holds both this toggle and the refresh period
            // that shares its permission.
            UpdateDriveTab();
        }

        private void ButtonCacheLocation_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker, starting at the current cache directory.
            System.Windows.Forms.FolderBrowserDialog fileDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                Description = Strings.CACHE_LOCATION
            };

            fileDialog.SetInitialDirectory(SystemSettings.Cache.Directory);
            if(fileDialog.ShowDialogOnTop() == System.Windows.Forms.DialogResult.OK)
            {
                // An unusable folder produces an error alert naming the path, and the setting is
                // left unchanged.
                if(!CacheLocationManager.CheckPathCanBeUsedForCacheLocation(fileDialog.SelectedPath))
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        string msg = $"{Strings.MESSAGE_BAD_LOCATION}\n\n{fileDialog.SelectedPath}";
                        UIUtils.Alert(this, Strings.CACHE_LOCATION, msg, MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                    return;
                }

                Configuration.CacheLocation = fileDialog.SelectedPath;
                UpdateAdvancedSettingsTab();
            }
        }

        /// <summary>
        /// Uses the same mapping as the cache expiry handler: the chosen text is compared with the
        /// humanised stored period and, if it differs, the first available period with that text is
        /// stored.
        /// </summary>
        private void ComboxOfflineFilesRefreshPeriods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(ComboxOfflineFilesRefreshPeriods.SelectedItem is not string selectedTime ||
               string.IsNullOrWhiteSpace(selectedTime))
            {
                return;
            }

            string actualCacheExpiry = Configuration.OfflineFilesRefreshPeriod.Humanize(maxUnit: TimeUnit.Day);
            if(selectedTime.Equals(actualCacheExpiry))
            {
                return; // nothing changed
            }

            //display value differs from actual setting value, therefore, update setting value
            foreach(TimeSpan expiryTime in SystemSettings.OfflineFiles.Refresh.AvailablePeriods)
            {
                if(expiryTime.Humanize(maxUnit: TimeUnit.Day).Equals(selectedTime))
                {
                    Configuration.OfflineFilesRefreshPeriod = expiryTime;
                    break;
                }
            }

            // update UI
            UpdateDriveTab();
        }

        private void ButtonOfflineFilesRefreshPeriod_Click(object sender, RoutedEventArgs e)
        {
            ComboxOfflineFilesRefreshPeriods.IsDropDownOpen = true;
        }

        private void ButtonOfficeAssistWord_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UseOfficeAssistWord = !Configuration.UseOfficeAssistWord;
            UpdateUIControls();
        }

        private void ButtonOfficeAssistExcel_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UseOfficeAssistExcel = !Configuration.UseOfficeAssistExcel;
            UpdateUIControls();
        }

        private void ButtonOfficeAssistPowerPoint_Click(object sender, RoutedEventArgs e)
        {
            Configuration.UseOfficeAssistPowerPoint = !Configuration.UseOfficeAssistPowerPoint;
            UpdateUIControls();
        }

        /// <summary>
        /// Prompts for a drive label limited to VolumeLabelMaxLength; a whitespace-only entry
        /// becomes an empty label, and the setting and the Windows label are updated only when the
        /// text differs from the stored one.
        /// </summary>
        private void ButtonVolumeLabel_Click(object sender, RoutedEventArgs e)
        {
            string? volumeLabel = PromptDialog.Prompt(Strings.DRIVE_LABEL, SystemSettings.Drive.VolumeLabel, Configuration.VolumeLabel, SystemSettings.Drive.VolumeLabelMaxLength);
            if(volumeLabel != null)
            {
                volumeLabel = string.IsNullOrWhiteSpace(volumeLabel) ? string.Empty : volumeLabel;

                if(!string.Equals(Configuration.VolumeLabel, volumeLabel))
                {
                    Configuration.VolumeLabel = volumeLabel;
                    // Refreshes the label on the stored drive letter after the new label has been
                    // saved.
                    NativeMethods.RefreshVolumeLabelForDriveLetter(Configuration.DriveLetter);
                    UpdateDriveTab();
                }
            }
        }
    }
}
