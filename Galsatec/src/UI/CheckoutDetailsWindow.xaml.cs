/*
 * A dialog that shows the checkout state of one file and lets the user check it out or in. The
 * constructor keeps the path and starts resolvePath, which parses the path on a background thread
 * into galsatecFile and then runs updateUI on the UI thread. updateUI picks the labels and the
 * action button from the share's checkout settings and the file's checkout state. A click disables
 * the button and runs a check-in or check-out in the background. When that reports a finished
 * item, resolvePath runs again to refresh the dialog. galsatecFile is written by background work
 * and read by UI-thread handlers.
 */
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.VersionControl;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Utils;
using System;
using System.Windows;
using Path = System.IO.Path;

namespace Galsatec.UI
{
    /// <summary>
    /// Interaction logic for CheckoutDetailsWindow.xaml
    /// </summary>
    public partial class CheckoutDetailsWindow : Window
    {
        /// <summary>
        /// Stays null until the first resolution finishes, and is set to null when parsing fails or
        /// yields something other than a GalsatecFile.
        /// </summary>
        GalsatecFile galsatecFile;
        /// <summary>
        /// The path exactly as given to the constructor; the out argument in resolvePath changes
        /// only that method's parameter, never this field.
        /// </summary>
        readonly string path;
        public CheckoutDetailsWindow(string path)
        {
            InitializeComponent();
            this.path = path;
            resolvePath(path);
        }

        private void resolvePath(string path)
        {
            // Taken before the background work because the out argument below overwrites the
            // captured parameter, so the error message still names what the user opened.
            string fileName = Path.GetFileName(path);
            ThreadUtils.RunActionInBackground(() =>
            {
                galsatecFile = GalsatecUtils.ParseCommandLinePath(path, out path) as GalsatecFile;
                if (galsatecFile is null)
                {
                    NotificationManager.ShowError(LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_CHECKOUT_NOT_FOUND,
                        "file", fileName,
                        LocaliseOptions.None), null);
                }
                // Runs even after an error, so updateUI can hide the action button and leave only
                // the OK column.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    updateUI();
                });
            });
        }

        private void updateUI()
        {
            // Ends the busy state that ButtonCheckoutAction_Click starts, which re-enables the
            // button after each refresh.
            showBusyIndicator(false);
            if (galsatecFile is null)
            {
                ButtonCheckoutAction.Visibility = Visibility.Hidden;
                ButtonGrid.Columns = 1;
                return;
            }
            bool showWhenCheckedOut = false;
            FileNameText.Content = galsatecFile.Name;
            // If no share matches the file's ShareId, nothing below runs and the labels keep
            // whatever they showed before.
            GalsatecShare share = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (share is not null)
            {
                ShareNameText.Content = share.Name;
                // Checked first, so a share with checkout disabled hides the action whatever the
                // file's own checkout state is.
                if (share?.Checkout?.Enabled != true)
                {
                    CheckedOutByText.Content = Strings.DISABLED;
                    ButtonCheckoutAction.Visibility = Visibility.Hidden;
                    ButtonGrid.Columns = 1;
                    showWhenCheckedOut = false;
                }
                else if (galsatecFile?.Checkout?.IsCheckedOutByCurrentUser == true)
                {
                    CheckedOutByText.Content = Strings.YOU;
                    ButtonCheckoutAction.Visibility = Visibility.Visible;
                    ButtonCheckoutAction.Content = Strings.CHECK_IN;
                    ButtonGrid.Columns = 2;
                    showWhenCheckedOut = true;
                }
                else if (galsatecFile?.Checkout?.IsCheckedOutByOtherUser == true)
                {
                    CheckedOutByText.Content = galsatecFile.Checkout.DisplayName;
                    // Only a share manager may check in a file held by someone else; other users
                    // see no action button.
                    if (share.Checkout.CurrentUserIsManager)
                    {
                        ButtonCheckoutAction.Visibility = Visibility.Visible;
                        ButtonCheckoutAction.Content = Strings.CHECK_IN;
                        ButtonGrid.Columns = 2;
                    }
                    else
                    {
                        ButtonCheckoutAction.Visibility = Visibility.Hidden;
                        ButtonGrid.Columns = 1;
                    }
                    showWhenCheckedOut = true;
                }
                else
                {
                    // No one holds the file, so the action offered is check-out and no date is
                    // shown.
                    CheckedOutByText.Content = Strings.NOBODY;
                    ButtonCheckoutAction.Visibility = Visibility.Visible;
                    ButtonGrid.Columns = 2;
                    ButtonCheckoutAction.Content = Strings.CHECK_OUT;
                    showWhenCheckedOut = false;
                }
                if(showWhenCheckedOut)
                {
                    CheckedOutWhenText.Content = galsatecFile?.Checkout?.Date.ToString() ?? string.Empty;
                    CheckedOutWhenText.Visibility = Visibility.Visible;
                    CheckedOutWhenLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    CheckedOutWhenText.Visibility = Visibility.Hidden;
                    CheckedOutWhenLabel.Visibility = Visibility.Hidden;
                }
            }
        }
        private void showBusyIndicator(bool showBusy)
        {
            // Disabling the button while busy stops a second click from starting another operation
            // before the refresh.
            if (showBusy)
            {
                BusyDots.Visibility = Visibility.Visible;
                ButtonCheckoutAction.IsEnabled = false;
            }
            else
            {
                BusyDots.Visibility = Visibility.Hidden;
                ButtonCheckoutAction.IsEnabled = true;
            }
        }
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonCheckoutAction_Click(object sender, RoutedEventArgs e)
        {
            showBusyIndicator(true);
            // Any checkout, including one held by another user, leads to check-in; only a file
            // nobody holds is checked out, which matches the button text set in updateUI.
            ThreadUtils.RunActionInBackground(async () =>
                {
                    if(galsatecFile?.Checkout?.IsCheckedOut == true)
                    {
                        Logger.d1("Check-in the file: " + path);
                        await VersionControlManager.CheckInFile(path, true, (CheckoutProgressItem item) =>
                        {
                            // The callback can report progress more than once; only a finished
                            // item triggers the refresh, which re-reads the file and re-enables
                            // the button.
                            if (item != null && item.IsFinished)
                            {
                                resolvePath(path);
                            }
                        });
                    }
                    else
                    {
                        Logger.d1("Check-out the file: " + path);
                        await VersionControlManager.CheckoutFile(path, true, (CheckoutProgressItem item) =>
                        {
                            if (item != null && item.IsFinished)
                            {
                                resolvePath(path);
                            }
                        });
                    }
                });
        }
    }
}
