/*
 * Runs a modal two-factor dialog in one of two modes fixed by the constructor: confirming a newly
 * set-up authenticator from a Galsatec2FARequired, or answering a login challenge from a
 * Galsatec2FAChallenge, where a backup-code input may also be offered. Input filters and
 * TextChanged handlers enable the submit button only while the typed code passes the NetUtils
 * prepare checks. performAuthentication sets the busy state and picks the backup-code, setup or
 * challenge sender. Each sender sends its answer through GalsatecClient in a background action.
 * The success handler closes the window and invokes the callback on the UI thread, and the error
 * handler shows an alert there and restores the controls.
 */
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galsatec.UI
{
    /// <summary>
    /// Interaction logic for TwoFactorChallengeScreen.xaml
    /// </summary>
    public partial class TwoFactorChallengeScreen : Window
    {
        /// <summary>
        /// Chosen once in the constructor: true when built from a Galsatec2FARequired (setup
        /// confirmation), false when built from a Galsatec2FAChallenge. Exactly one of Required and
        /// Challenge is set to match.
        /// </summary>
        private readonly bool isRequiredChallenge;
        private readonly Galsatec2FARequired? Required;
        private readonly Galsatec2FAChallenge? Challenge;
        /// <summary>
        /// Receives the Galsatec2FARequired from a challenge response, or null after a setup
        /// confirmation, and runs on the UI thread after Close.
        /// </summary>
        private readonly TwoFactorChallengeSuccessCallback? SuccessCallback;

        /// <summary>
        /// Read by the opener after ShowDialog returns; set true only in ButtonCancel_Click when
        /// the backup-code view is hidden, and reset to false on success.
        /// </summary>
        public bool IsCanceled { get; protected set; }

        // Control Events
        // ------------------------------------------------------------------------------------------------------
        private void Control_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Enter is a shortcut for Submit, gated on the same one-time-password check that
            // enables the button.
            if (e.Key == Key.Enter)
            {
                if(NetUtils.PreparedTwofactorOneTimePassword(TextAuthCode.Text) != null) 
                {
                    performAuthentication();
                } 
            }
        }

        // Constructor
        // ------------------------------------------------------------------------------------------------------
        public TwoFactorChallengeScreen(Galsatec2FARequired required, TwoFactorChallengeSuccessCallback successCallback)
        {
            // InitializeComponent must run before updateUI, which reads and changes the named
            // controls.
            InitializeComponent();

            // Setup mode: Challenge stays null, so updateUI and the senders read only Required.
            isRequiredChallenge = true;
            Required = required;
            SuccessCallback = successCallback;

            updateUI();
        }

        public TwoFactorChallengeScreen(Galsatec2FAChallenge challenge, TwoFactorChallengeSuccessCallback successCallback)
        {
            InitializeComponent();

            // Challenge mode: Required stays null.
            isRequiredChallenge = false;
            Challenge = challenge; 
            SuccessCallback = successCallback;

            updateUI();
        }

        // TextInput
        // ------------------------------------------------------------------------------------------------------
        private void TextBackupCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked here because WPF text boxes do not raise PreviewTextInput for it,
            // so the character filters below would not catch it.
            e.Handled = e.Key == Key.Space;
        }

        private void TextAuthCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = e.Key == Key.Space;
        }

        private void TextAuthCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed composition must pass RegexUtils.IsNumeric, or it is dropped.
            e.Handled = !RegexUtils.IsNumeric(e.Text);
        }

        private void TextBackupCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !RegexUtils.IsHex(e.Text);
        }

        private void TextBackupCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each TextChanged handler evaluates only its own box, and the view toggle recomputes
            // the state for the box that becomes visible.
            ButtonSubmit.IsEnabled = NetUtils.PreparedTwoFactorBackupCode(TextBackupCode.Text) != null;
        }

        private void TextAuthCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            ButtonSubmit.IsEnabled = NetUtils.PreparedTwofactorOneTimePassword(TextAuthCode.Text) != null;
        }

        // Button Events
        // ------------------------------------------------------------------------------------------------------
        private void ButtonBackupCode_Click(object sender, RoutedEventArgs e)
        {
            showEmergencyBackupCodeInput(true);
        }

        private void ButtonSubmit_Click(object sender, RoutedEventArgs e)
        {
            performAuthentication();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel first steps back from the backup-code view to the authenticator view, and
            // only from the authenticator view does it mark the dialog canceled and close it.
            if (BackupCodeSection.IsVisible)
            {
                showEmergencyBackupCodeInput(false);
            } else
            {
                IsCanceled = true;
                Close();
            }
        }

        // Functions
        // ------------------------------------------------------------------------------------------------------
        private void updateUI()
        {
            bool allowsTrusting;

            // Backup Code
            if (isRequiredChallenge)
            {
                LostAuthenticatorSection.Visibility = Visibility.Collapsed; // backup codes are never allowed
                
                // Checkbox
                allowsTrusting = Required?.AllowTrustedDevices == true;
                // A null model yields a null IsChecked, which the senders read as false through
                // GetValueOrDefault; the == true comparison above likewise maps null to false.
                CheckBoxTrust.IsChecked = Required?.TrustByDefault;
            } else
            {
                // The backup-code link appears only when the challenge allows backup codes.
                bool allowsBackupCodes = Challenge?.AllowBackupCode == true;
                LostAuthenticatorSection.Visibility = allowsBackupCodes ? Visibility.Visible : Visibility.Collapsed;
                
                // Checkbox
                allowsTrusting = Challenge?.AllowTrustedDevices == true;
                CheckBoxTrust.IsChecked = Challenge?.TrustByDefault;
            }

            // Checkbox
            if (!allowsTrusting)
            {
                CheckBoxTrust.Visibility = Visibility.Collapsed;
            }

            // Focus
            TextAuthCode.Focus();
        }
        
        /// <summary>
        /// Backup-code path: revalidates the code and, on failure, alerts and calls
        /// showProgress(false) to undo the busy state that performAuthentication set.
        /// </summary>
        private void sendBackupCodeResponse()
        {
            // Validate backup code
            if(NetUtils.PreparedTwoFactorBackupCode(TextBackupCode.Text) == null)
            {
                UIUtils.Alert(this, Strings.ERROR_CODE_NOT_ACCEPTED, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                showProgress(false);
                return;
            }

            // Create answer
            var answer = new Galsatec2FAChallengeAnswer(TextBackupCode.Text);

            // The network call runs off the UI thread, so both callbacks reach the UI only through
            // invokeSuccesshandler or showServerError, which post back to the UI thread.
            ThreadUtils.RunActionInBackground(async () => {
                await GalsatecClient.SendTwoFactorAuthenticationChallengeResponse(answer, (Galsatec2FARequired required) => {
                    // A success with no Galsatec2FARequired is treated as an error here. The
                    // authenticator-code path below passes null straight through to the callback.
                    if(required == null)
                    {
                        Logger.e("TwoFactor[RESPONSE] Invalid metadata");
                        var error = new GalsatecError(new Exception("Invalid metadata"), "Invalid metadata");
                        showServerError(Strings.ERROR_CODE_NOT_ACCEPTED, error);
                        return;
                    }
                    invokeSuccesshandler(required);
                }, (GalsatecError? error) => {
                    Logger.e("Send 2FA Backup Code Error: " + error);
                    showServerError(Strings.ERROR_CODE_NOT_ACCEPTED, error);
                });
            });
        }

        /// <summary>
        /// Setup confirmation sends the one-time password, the trust flag and Required.Payload; on
        /// success it passes null to the callback because this response carries no
        /// Galsatec2FARequired.
        /// </summary>
        private void sendSetupRequiredChallengeResponse()
        {
            // Validate one-time password
            if(NetUtils.PreparedTwofactorOneTimePassword(TextAuthCode.Text) == null)
            {
                UIUtils.Alert(this, Strings.ERROR_CODE_NOT_ACCEPTED, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                showProgress(false);
                return;
            }

            // Without a payload, the code is reported as not accepted and the server is not
            // contacted.
            if (Required?.Payload == null)
            {
                Logger.e("TwoFactor[Response] Null payload");
                UIUtils.Alert(this, Strings.ERROR_CODE_NOT_ACCEPTED, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                showProgress(false);
                return;
            }

            // A null or indeterminate checkbox counts as not trusted.
            var trustDevice = CheckBoxTrust.IsChecked.GetValueOrDefault();

            // Create answer
            var answer = new Galsatec2FARequiredAnswer(TextAuthCode.Text, trustDevice, Required.Payload);

            ThreadUtils.RunActionInBackground(async () => {
                await GalsatecClient.SendTwoFactorSetupChallengeResponse(answer, () => {
                    invokeSuccesshandler(null);
                }, (GalsatecError? error) => {
                    Logger.e("Send 2FA Setup Answer Error: " + error);
                    showServerError(Strings.ERROR_CODE_NOT_ACCEPTED, error);
                });
            });
        }

        /// <summary>
        /// Login challenge answer: the same validate, alert and reset steps as the other senders,
        /// followed by a Galsatec2FAChallengeAnswer carrying the code and trust flag.
        /// </summary>
        private void sendAuthenticationChallengeResponse()
        {
            // Validate one-time password
            if(NetUtils.PreparedTwofactorOneTimePassword(TextAuthCode.Text) == null)
            {
                UIUtils.Alert(this, Strings.ERROR_CODE_NOT_ACCEPTED, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                showProgress(false);
                return;
            }

            var trustDevice = CheckBoxTrust.IsChecked.GetValueOrDefault();

            // Create answer
            var answer = new Galsatec2FAChallengeAnswer(TextAuthCode.Text, trustDevice);

            ThreadUtils.RunActionInBackground(async () => {
                await GalsatecClient.SendTwoFactorAuthenticationChallengeResponse(answer, (Galsatec2FARequired required) => {
                    invokeSuccesshandler(required);
                }, (GalsatecError? error) => {
                    Logger.e("Send 2FA Challenge Answer Error: " + error);
                    showServerError(Strings.ERROR_CODE_NOT_ACCEPTED, error);
                });
            });
        }

        /// <summary>
        /// Toggles between the authenticator and backup-code views and recomputes Submit for the
        /// box that becomes visible, since the button would otherwise keep the state left by the
        /// hidden box.
        /// </summary>
        private void showEmergencyBackupCodeInput(bool shouldShow)
        {
            // Visibility
            AuthCodeSection.Visibility = shouldShow == true ? Visibility.Collapsed : Visibility.Visible;
            BackupCodeSection.Visibility = shouldShow == true ? Visibility.Visible : Visibility.Collapsed;
            LostAuthenticatorSection.Visibility = shouldShow == true ? Visibility.Collapsed : Visibility.Visible;

            if (shouldShow == true)
            {
                // Submit button
                ButtonSubmit.IsEnabled = NetUtils.PreparedTwoFactorBackupCode(TextBackupCode.Text) != null;

                // Focus
                TextBackupCode.Focus();
            }
            else
            {
                ButtonSubmit.IsEnabled = NetUtils.PreparedTwofactorOneTimePassword(TextAuthCode.Text) != null;
                TextAuthCode.Focus();
            }
        }

        /// <summary>
        /// Called from background callbacks, so both the alert and the busy-state reset are posted
        /// to the UI thread.
        /// </summary>
        private void showServerError(string message, GalsatecError? error)
        {
            ThreadUtils.RunActionOnUIThread(() => {
                UIUtils.Alert(this, message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                showProgress(false);
            });
        }
        
        /// <summary>
        /// IsCanceled is cleared and the window closed before the callback runs, all within one
        /// UI-thread action.
        /// </summary>
        private void invokeSuccesshandler(Galsatec2FARequired? setupRequired)
        {
            // Invoke callback on UI thread
            ThreadUtils.RunActionOnUIThread(() => {
                this.IsCanceled = false;
                Close();
                SuccessCallback?.Invoke(setupRequired);
            });
        }

        /// <summary>
        /// Disables both buttons while a request is in flight; showProgress(false) re-enables
        /// Submit without checking the current code.
        /// </summary>
        private void showProgress(bool showProgress)
        {
            ButtonSubmit.IsEnabled = !showProgress;
            ButtonCancel.IsEnabled = !showProgress;
            SubmitProgress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// SubmitProgress visibility doubles as the busy flag: Enter and Submit can both land here,
        /// and later calls return early until showProgress(false) hides it.
        /// </summary>
        private void performAuthentication()
        {
            // Prevent two button presses at the same time
            if (SubmitProgress.Visibility == Visibility.Visible) return;

            showProgress(true);

            // The visible section decides first; the backup-code view can only open in challenge
            // mode, because updateUI hides its link in setup mode.
            if (BackupCodeSection.IsVisible)
            {
                sendBackupCodeResponse();
                return;
            }

            if (isRequiredChallenge)
            {
                sendSetupRequiredChallengeResponse();
            } else
            {
                sendAuthenticationChallengeResponse();
            }
        }
    }
}
