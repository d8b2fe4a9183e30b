/*
 * Keeps a popup's status area current. Any change to its IsVisible property either runs a refresh
 * and queues another one second later, or stops the spinner animation. Each refresh reads startup,
 * transfer, mount and login state from shared managers. From that it picks one status icon, brush,
 * text and button set, then applies them to the controls through the UI-thread dispatcher. One
 * guard flag skips a tick while an update is pending, and a second flag keeps the spinner
 * storyboard from being begun or stopped twice. Button handlers hand off to other managers; the
 * website and settings buttons close the popup first.
 */
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Uploads;
using Galsatec.Managers.UI;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace Galsatec.UI
{
    public partial class NotificationPopup : UserControl
    {
        /// <summary>
        /// Set once in the constructor. The as-cast leaves it null if the resource is not a
        /// Storyboard, and start and stop then animate nothing because both use the
        /// null-conditional call.
        /// </summary>
        private readonly Storyboard? refreshSpinnerStoryboard;
        /// <summary>
        /// Records that Begin was called without a matching Stop; only startRefreshSpinner and
        /// stopRefreshSpinner change it.
        /// </summary>
        private bool isRefreshSpinnerActive = false;

        /// <summary>
        /// Backing field, read and written only through the locked isUpdatingUI property.
        /// </summary>
        private bool _isUpdatingUI = false;
        /// <summary>
        /// Locked because the flag is set on the calling thread and cleared on the UI thread.
        /// </summary>
        private bool isUpdatingUI
        {
            get { lock (this) return _isUpdatingUI; }
            set { lock (this) _isUpdatingUI = value; }
        }


        public NotificationPopup()
        {
            InitializeComponent();
            // FindResource throws if no resource has this key, so the XAML must define
            // SpinnerStoryboard.
            refreshSpinnerStoryboard = FindResource("SpinnerStoryboard") as Storyboard;

            // Both buttons start hidden, and the first refresh after the popup is shown gives them
            // their real visibility.
            ButtonOpenWebsite.Visibility = Visibility.Collapsed;
            ButtonOpenDrive.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Starts the refresh loop whenever visibility changes; hiding stops the spinner instead.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // OnPropertyChanged fires for every dependency property, so the name check drops all
            // others. Becoming visible and becoming hidden both pass, and updateUI tells them
            // apart.
            if (e.Property.Name == "IsVisible")
            {
                updateUI();
            }
        }

        private void ButtonOpenDrive_Click(object sender, RoutedEventArgs e)
        {
            // The drive button is also visible during transfers whatever the mount state, so this
            // check is what stops a click when nothing is mounted.
            if (MountManager.IsMounted)
            {
                ProcessUtils.StartExplorerWithGalsatecDrive();
            }
        }

        private void ButtonOpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            NotificationManager.ClosePopup();
            UIManager.StartWebApp();
        }

        private void ButtonOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            NotificationManager.ClosePopup();
            UIManager.ShowSettings(SettingsWindowItem.AccountTab);
        }

        private void ButtonUploads_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the website and settings buttons, this leaves the popup open.
            UIManager.ShowUploadsWindow();
        }

        private void updateUI()
        {
            if (IsVisible)
            {
                updateUIControls();

                // Reschedules itself every second while visible, with the key "updateUI"; the loop
                // ends on the first tick that finds the popup hidden.
                ThreadUtils.RunActionInBackgroundAfterTimespan("updateUI", TimeSpan.FromSeconds(1),
                    new Action(() =>
                    {
                        ThreadUtils.RunActionOnUIThread(() =>
                        {
                            updateUI();
                        });
                    }));
            }
            else
            {
                // No new tick is queued on this path, so this is where the refresh loop ends.
                stopRefreshSpinner();
            }
        }

        private void updateUIControls()
        {
            // Skips the tick if the previous UI update has not yet been applied on the UI thread.
            if (isUpdatingUI == false)
            {
                isUpdatingUI = true;

                // Declared without values. Every branch below assigns all seven, and the
                // compiler's definite-assignment check enforces that before the lambda captures
                // them.
                Visibility openWebAppVisibility;
                Visibility openDriveVisibility;

                string statusIcon;
                string statusText;

                Brush statusIconBrush;
                Visibility statusIconVisibility;
                Visibility spinnerIconVisibility;

                // Branch order sets priority: startup beats transfers, transfers beat mount state,
                // and an unmounted drive shows disconnected.
                if (StartupManager.IsStartingUpAutomatically || StartupManager.CurrentState == StartupState.MountingDrive)
                {
                    openDriveVisibility = Visibility.Collapsed;

                    statusIcon = FontAwesomeIcons.Refresh;
                    statusIconBrush = SystemSettings.Brushes.GalsatecBlueBrush;
                    statusText = Properties.Strings.STARTING_GALSATEC;
                    spinnerIconVisibility = Visibility.Visible;
                    statusIconVisibility = Visibility.Collapsed;

                    openWebAppVisibility = Visibility.Collapsed;
                }
                else if (DownloadManager.IsDownloading || UploadManager.IsUploading)
                {
                    // A transfer shows the drive button even if the drive is not mounted. For
                    // example, IsDownloading true with IsMounted false lands here, not in the
                    // disconnected branch.
                    openDriveVisibility = Visibility.Visible;

                    statusIcon = FontAwesomeIcons.Refresh;
                    statusIconBrush = SystemSettings.Brushes.GalsatecBlueBrush;
                    statusText = Properties.Strings.GALSATEC_IS_UPDATING;
                    spinnerIconVisibility = Visibility.Visible;
                    statusIconVisibility = Visibility.Collapsed;

                    openWebAppVisibility = Visibility.Visible;
                }
                else if (MountManager.IsMounted)
                {
                    // Mounted but logged out means only offline files are available, so drive and
                    // website buttons are hidden.
                    if (LoginManager.LoggedIn)
                    {
                        openDriveVisibility = Visibility.Visible;

                        statusIcon = FontAwesomeIcons.Checked;
                        statusIconBrush = SystemSettings.Brushes.GalsatecGreenBrush;
                        // Passes the ONLINE string as the "status" value of
                        // DRIVE_CONNECTED_STATUS. The logged-out branch uses the same string with
                        // OFFLINE_FILES, so the two messages differ only in that value.
                        statusText = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.DRIVE_CONNECTED_STATUS,
                            "status", Properties.Strings.ONLINE, LocaliseOptions.None);
                        spinnerIconVisibility = Visibility.Collapsed;
                        statusIconVisibility = Visibility.Visible;

                        openWebAppVisibility = Visibility.Visible;
                    }
                    else
                    {
                        openDriveVisibility = Visibility.Collapsed;

                        statusIcon = FontAwesomeIcons.Barred;
                        statusIconBrush = SystemSettings.Brushes.GalsatecAmberBrush;
                        statusText = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.DRIVE_CONNECTED_STATUS,
                            "status", Properties.Strings.OFFLINE_FILES, LocaliseOptions.None);
                        spinnerIconVisibility = Visibility.Collapsed;
                        statusIconVisibility = Visibility.Visible;
                        
                        openWebAppVisibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // Reached only when not starting up, not transferring and not mounted; login
                    // state is not checked here.
                    openDriveVisibility = Visibility.Collapsed;

                    statusIcon = FontAwesomeIcons.Exclamation;
                    statusIconBrush = SystemSettings.Brushes.GalsatecRedBrush;
                    statusText = Properties.Strings.DRIVE_DISCONNECTED;
                    spinnerIconVisibility = Visibility.Collapsed;
                    statusIconVisibility = Visibility.Visible;

                    openWebAppVisibility = Visibility.Collapsed;
                }

                // Status is worked out on the calling thread; only the control updates run on the
                // UI thread.
                ThreadUtils.RunActionOnUIThread(() =>     
                {
                    ButtonOpenWebsite.Visibility = openWebAppVisibility;
                    ButtonOpenDrive.Visibility = openDriveVisibility;
                    TextBoxStatusIcon.Text = statusIcon;
                    TextBoxStatusIcon.Foreground = statusIconBrush;
                    TextBoxStatusIcon.Visibility = statusIconVisibility;
                    // The spinner text is constant but is written on every update. In every branch
                    // exactly one of the two icon boxes is visible.
                    TextBoxStatusSpinnerIcon.Text = FontAwesomeIcons.Refresh;
                    TextBoxStatusSpinnerIcon.Visibility = spinnerIconVisibility;
                    TextBoxStatusText.Text = statusText;

                    // Cleared only after the controls are set, so the next tick cannot start a
                    // second update mid-way.
                    isUpdatingUI = false;

                    // Runs inside the dispatched action, after the visibilities are set, so
                    // storyboard calls happen on the UI thread and match what is shown.
                    if (spinnerIconVisibility == Visibility.Visible)
                    {
                        startRefreshSpinner();
                    }
                    else
                    {
                        stopRefreshSpinner();
                    }
                });
            }
        }

        private void startRefreshSpinner()
        {
            // The flag keeps Begin from restarting the animation on every one-second tick.
            if (!isRefreshSpinnerActive)
            {
                isRefreshSpinnerActive = true;
                refreshSpinnerStoryboard?.Begin();
            }
        }

        private void stopRefreshSpinner()
        {
            if (isRefreshSpinnerActive)
            {
                isRefreshSpinnerActive = false;
                // Called on every non-spinning refresh and again on hide; the flag makes repeat
                // calls do nothing.
                refreshSpinnerStoryboard?.Stop();
            }
        }
    }
}
