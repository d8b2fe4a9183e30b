/*
 * Shows the authenticator setup data from a Galsatec2FARequired: the secret as text and as a QR
 * code, plus a backup code when allowed, each copied to the clipboard on click. Continue opens
 * TwoFactorChallengeScreen in setup mode as a modal dialog behind a dimmer, and closes this window
 * too unless that dialog reports a cancel.
 */
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Utils;
using System.Windows;
using System.Windows.Input;

namespace Galsatec.UI
{
    /// <summary>
    /// Interaction logic for TwoFactorSetupScreen.xaml
    /// </summary>
    public partial class TwoFactorSetupScreen : Window
    {
        /// <summary>
        /// Kept whole because the same object is passed on to the confirmation dialog.
        /// </summary>
        private Galsatec2FARequired required;
        private TwoFactorChallengeSuccessCallback? successCallback;

        public TwoFactorSetupScreen(Galsatec2FARequired required, TwoFactorChallengeSuccessCallback? successCallback)
        {
            InitializeComponent();

            this.required = required;
            this.successCallback = successCallback;

            // Update UI
            updateUIControls();
        }
        // ------------------------------------------------------------------------------------------------------
        private void ButtonQRCodeText_Click(object sender, RoutedEventArgs e)
        {
            UIUtils.CopyToClipboard(this, required.SecretCode, true, Strings.COPIED_TO_CLIPBOARD);
        }

        /// <summary>
        /// Clicking the QR image copies the same secret text as its button.
        /// </summary>
        private void ImageQRCode_MouseUp(object sender, MouseButtonEventArgs e)
        {
            UIUtils.CopyToClipboard(this, required.SecretCode, true, Strings.COPIED_TO_CLIPBOARD);
        }

        private void ButtonBackupCodeText_Click(object sender, RoutedEventArgs e)
        {
            UIUtils.CopyToClipboard(this, required.GetBackupCode(), true, Strings.COPIED_TO_CLIPBOARD);
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonContinue_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation step reuses the challenge dialog in setup mode, with the same
            // Galsatec2FARequired and callback.
            var controller = new TwoFactorChallengeScreen(required, successCallback);
            showDialog(controller);

            // IsCanceled is false after a success and after any close other than the dialog's
            // Cancel button.
            if (controller.IsCanceled == false)
            {
                this.Close();
            }
        }
        // ------------------------------------------------------------------------------------------------------
        private void updateUIControls()
        {
            // Texts
            ButtonQRCodeText.Content = required.SecretCode;
            ButtonBackupCodeText.Content = required.GetBackupCode();

            // The QR image encodes GetSecretCodeURL, not the plain SecretCode shown on the button.
            UIUtils.UpdateImageWithQRCode(required.GetSecretCodeURL(), ImageQRCode);

            // Emergency Backup Code
            EmergencyBackupSection.Visibility = required.AllowBackupCode ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so the dimmer covers this window for exactly
        /// the dialog's lifetime; the caller reads IsCanceled rather than this result.
        /// </summary>
        private bool? showDialog(Window dialog)
        {
            WindowDimmer.Visibility = Visibility.Visible;
            var result = dialog.ShowDialog();
            WindowDimmer.Visibility = Visibility.Collapsed;
            return result;
        }
    }
}
