/*
 * Decides whether the appliance needs the user's SSO password, optionally collects it in a modal
 * dialog, posts it, and then runs the caller's callback through ThreadUtils.RunActionInBackground.
 * AskUserForSSOPasswordIfRequired first checks the profile, then queries the appliance, and only a
 * GalsatecKRBCredentialsException error leads to a Yes/No prompt and then
 * ShowUpdatePasswordDialog. That method dims the owner window and blocks in ShowDialog while the
 * instance sends the password. On success the instance marks passwordSent, closes the window and
 * queues the callback. Otherwise the static method treats the closed window as canceled and queues
 * the callback itself.
 */
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.UI
{
    /// <summary>
    /// A dialog for the user to enter their SSO password, which is sent to the appliance.
    /// </summary>
    public partial class SSOPasswordWindow : Window
    {
        /// <summary>
        /// Passed by ref to UIUtils.DimWindow and UIUtils.UnDimWindow, so the values stored while
        /// dimming are the ones used to restore the owner.
        /// </summary>
        private UIElement OwnerOriginalContent;
        private Grid DimGrid;
        private bool _sendingPassword;
        /// <summary>
        /// Reads and writes take a lock on the instance, because the flag is written inside actions
        /// passed to ThreadUtils.RunActionOnUIThread and read by performSendPassword.
        /// </summary>
        private bool sendingPassword
        {
            get
            {
                lock (this)
                {
                    return _sendingPassword;
                }
            }
            set
            {
                lock (this)
                {
                    _sendingPassword = value;
                }
            }
        }

        private readonly SSOPasswordConfirmationCallback callback;
        /// <summary>
        /// Set only by the instance invokeCallback after a successful send;
        /// ShowUpdatePasswordDialog reads it once ShowDialog returns to choose between the success
        /// and cancel outcomes.
        /// </summary>
        private bool passwordSent;
        public bool Canceled { get; protected set; }

        #region C'tor

        private SSOPasswordWindow(SSOPasswordConfirmationCallback callback)
        {
            InitializeComponent();

            this.callback = callback;
            Canceled = false;
            // Focus is set in Loaded so the password box is asked for keyboard focus once the
            // window is loaded, not during construction.
            Loaded += Window_Loaded;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TextPassword.Focus();
        }

        #endregion
        #region GUI trigger handling

        private void TextPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            updateUIControls();
        }

        private void TextPassword_KeyUp(object sender, KeyEventArgs e)
        {
            // updateUIControls both refreshes the send button and gates the send, so Return with
            // an empty password does nothing.
            if (e.Key == Key.Return && updateUIControls())
            {
                performSendPassword();
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Canceled = true;
            Close();
        }

        private void ButtonSendPassword_Click(object sender, RoutedEventArgs e)
        {
            performSendPassword();
        }

        #endregion
        #region Operations

        /// <summary>
        /// Returns true when the password has at least one character, e.g. "a" enables sending and
        /// "" disables it.
        /// </summary>
        private bool updateUIControls()
        {
            bool canSend = TextPassword.Password.Length > 0;
            ButtonSendPassword.IsEnabled = canSend;
            return canSend;
        }

        private async Task performSendPassword()
        {
            // While a send is marked as in progress, further clicks or Return presses are ignored.
            if (!sendingPassword)
            {
                showProgress(true);

                // On success the window is closed through invokeCallback before the progress
                // indicator is turned off.
                await GalsatecClient.SendSSOCredentials(TextPassword.Password, (headers, result) =>
                {
                    Logger.d1("SSOPassword: posted user's password successfully");
                    invokeCallback();
                    showProgress(false);
                },
                error =>
                {
                    // On failure the window stays open after the alert, and showProgress(false)
                    // re-enables both buttons so the user can retry or cancel.
                    Logger.d1(string.Format("SSOPassword: posted user's password failed. Error={0}", error));
                    string errorMsg = UIUtils.MapErrorToMessage(error);
                    UIUtils.Alert(this, errorMsg, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    showProgress(false);
                });
            }
        }

        private void showProgress(bool isSendingPassword)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                sendingPassword = isSendingPassword;
                ButtonSendPassword.IsEnabled = !isSendingPassword;
                ButtonCancel.IsEnabled = !isSendingPassword;

                SendingProgress.Visibility = (isSendingPassword ? Visibility.Visible : Visibility.Collapsed);
            });
        }

        private void invokeCallback()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // If Cancel was pressed before the reply arrived, ShowUpdatePasswordDialog reports
                // the cancellation, so returning here keeps the callback from being queued a
                // second time.
                if (Canceled)
                {
                    return;
                }
                passwordSent = true;
                // passwordSent is set before Close, so when ShowDialog returns in
                // ShowUpdatePasswordDialog the cancel branch is skipped.
                Close();
                invokeCallback(callback);
            });
        }

        #endregion
        #region Public Static Helpers

        /// <summary>
        /// Ask the user if in need of entering an SSO password when required by the appliance.
        /// Skipped unless the user profile uses credentials.
        /// </summary>
        public static async Task AskUserForSSOPasswordIfRequired(GalsatecUserProfile userProfile, SSOPasswordConfirmationCallback callback)
        {
            // Only needed when the profile uses credentials
            if (userProfile == null || !userProfile.UseCredentials)
            {
                // With no profile, or a profile without credentials, the appliance is never
                // contacted and the callback is queued at once.
                invokeCallback(callback);
                return;
            }

            await GalsatecClient.GetSSOUseCredentials(
                (headers, result) =>
                {
                    // A successful reply means the appliance does not need the password.
                    Logger.d1("SSOPassword: password not required according to appliance");
                    invokeCallback(callback);
                },
                error =>
                {
                    // If password required, ask user for it.
                    if (error.Exception is GalsatecKRBCredentialsException)
                    {
                        Logger.d1("SSOPassword: appliance needs the user's password");
                        CheckUserWantsToEnterSSOPassword(callback);
                    }
                    // Do not ask user for password, as appliance doesn't request it.
                    else
                    {
                        // Any other error is logged as a warning, and startup continues without
                        // asking for the password.
                        Logger.w("SSOPassword: continuing after failed check for SSO password required. Error="+error);
                        invokeCallback(callback);
                    }
                });
        }

        #endregion
        #region Static helpers

        /// <summary>
        /// Ask the user (via dialog) whether to enter the SSO password.
        /// </summary>
        public static void CheckUserWantsToEnterSSOPassword(SSOPasswordConfirmationCallback callback)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // The question is owned by the sign-in address window, which is also the window
                // dimmed if the password dialog is opened.
                var owner = StartupManager.SignInAddressWindow;
                var messageBoxResult = UIUtils.AlertYN
                    (owner,
                     Strings.MESSAGE_SSO_ENTER_PASSWORD,
                     MessageBoxImage.Question,
                     Strings.YES,
                     Strings.NO,
                     SystemSettings.Styles.CButtonDefault,
                     SystemSettings.Styles.CButtonAmber
                    );
                // Only an explicit No skips the dialog; any other result opens it.
                if (messageBoxResult == MessageBoxResult.No)
                {
                    Logger.w("SSOPassword: User did not wish to confirm password");
                    invokeCallback(callback);
                }
                else
                {
                    ShowUpdatePasswordDialog(owner, callback);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread, called from CheckUserWantsToEnterSSOPassword's UI action, and
        /// blocks in ShowDialog until the window closes; the owner is undimmed afterwards whatever
        /// the outcome.
        /// </summary>
        public static void ShowUpdatePasswordDialog(Window owner, SSOPasswordConfirmationCallback callback)
        {
            var ssoPasswordWindow = new SSOPasswordWindow(callback);
            UIUtils.DimWindow(owner, ref ssoPasswordWindow.DimGrid, ref ssoPasswordWindow.OwnerOriginalContent);
            ssoPasswordWindow.ShowDialog();
            UIUtils.UnDimWindow(owner, ref ssoPasswordWindow.DimGrid, ref ssoPasswordWindow.OwnerOriginalContent);

            // Canceled is set by the Cancel button, or here when the window closed without a
            // successful send. On success the callback was already queued from the instance
            // invokeCallback, so the callback runs once.
            if (!ssoPasswordWindow.passwordSent)
            {
                ssoPasswordWindow.Canceled = true;
                Logger.w("SSOPassword: User cancelled password entry");
                invokeCallback(callback);
            }
        }

        private static void invokeCallback(SSOPasswordConfirmationCallback callback)
        {
            if (callback != null)
            {
                // The callback is queued on a background thread rather than called inline. A null
                // callback is skipped.
                ThreadUtils.RunActionInBackground(() => callback?.Invoke());
            }
        }

        #endregion
    }
}
