/*
 * Collects the old password and a new one entered twice, and enables the change button only while
 * all three fields are filled. On submit it first checks that the new password and its
 * confirmation match. It then calls GalsatecClient.ChangePassword with a success and an error
 * callback. On success the window closes on the UI thread and the new password is passed to the
 * caller's callback. On error a mapped message is shown and the controls are enabled again.
 * showProgress sets the changingPassword flag, which stops a second request from starting while
 * one is running.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Net.Client;
using Galsatec.Utils;
using System.Threading.Tasks;
using Galsatec.Properties;
using Galsatec.Managers.i18n;
using System.Windows.Controls;

namespace Galsatec.UI
{
    public partial class ChangePasswordWindow : Window
    {
        private bool _changingPassword = false;
        /// <summary>
        /// Every read and write takes a lock on this window, so the flag is read and written under
        /// the same lock.
        /// </summary>
        private bool changingPassword
        {
            get { lock (this) { return _changingPassword; } }
            set { lock (this) { _changingPassword = value; } }
        }
        private readonly ChangePasswordCallback? changePasswordCallback;

        /// <summary>
        /// Set only by the Cancel button, so a window closed after a successful change, or by the
        /// title bar, reports false.
        /// </summary>
        public bool Canceled { get; protected set; }

        public ChangePasswordWindow(ChangePasswordCallback? changePasswordCallback)
        {
            InitializeComponent();
            Canceled = false;

            this.changePasswordCallback = changePasswordCallback;
            this.Loaded += Window_Loaded;

            // The localized "change item" text with PASSWORD substituted for its item placeholder;
            // it is used for both the title and the button.
            String title = LocaliseManager.LocaliseUsingKeyValue(Strings.CHANGE_ITEM, "item", Strings.PASSWORD, LocaliseOptions.None);
            this.Title = title;
            this.ButtonChangePasswordText.Text = title;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.TextOldPassword.Focus();
        }

        private void Control_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter submits only when all three fields are non-empty, and the same call also
                // refreshes the button's enabled state.
                if (updateUIControls())
                {
                    performPasswordChange();
                }
            }
        }

        private void TextOldPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            updateUIControls();
        }

        private void TextNewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            updateUIControls();
        }

        private void TextConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            updateUIControls();
        }

        private void ButtonChangePassword_Click(object sender, RoutedEventArgs e)
        {
            performPasswordChange();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Canceled = true;
            this.Close();
        }

        /// <summary>
        /// Checks only that the fields are non-empty; whether the new and confirm entries match is
        /// checked later, in performPasswordChange.
        /// </summary>
        private bool updateUIControls()
        {
            bool isValid = TextOldPassword.Password.Length > 0;
            isValid &= TextNewPassword.Password.Length > 0;
            isValid &= TextConfirmPassword.Password.Length > 0;
            ButtonChangePassword.IsEnabled = isValid;

            return isValid;
        }

        private async Task performPasswordChange()
        {
            // A request is already running, for example after a quick Enter followed by a button
            // click, so this one is ignored.
            if (changingPassword)
            {
                return;
            }

            // The flag is set before the mismatch check, so every early return must reset it, as
            // the mismatch path does.
            showProgress(true);

            if (TextNewPassword.Password != TextConfirmPassword.Password)
            {
                UIUtils.Alert(this, Strings.PASSWORD_MISMATCH, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                showProgress(false);
                return;
            }

            await GalsatecClient.ChangePassword(TextOldPassword.Password, TextNewPassword.Password, () =>
            {
                Logger.i($"ChangePassword: Changing password SUCCESS");
                // The password is read from the box when the success callback runs and is handed
                // on to invokeCallback.
                this.invokeCallback(TextNewPassword.Password);
                this.showProgress(false);
            }, error =>
            {
                Logger.e($"ChangePassword: Changing password ERROR: {error}");
                var message = UIUtils.MapErrorToMessage(error);

                UIUtils.Alert(this, message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                // Re-enables the buttons and clears the flag, so the user can correct the input
                // and try again.
                this.showProgress(false);
            });
        }

        private void showProgress(bool isChangingPassword)
        {
            changingPassword = isChangingPassword;
            ButtonChangePassword.IsEnabled = !isChangingPassword;
            ButtonCancel.IsEnabled = !isChangingPassword;
            // The progress indicator is shown exactly while the flag is set.
            ChangePasswordProgress.Visibility = isChangingPassword ? Visibility.Visible : Visibility.Collapsed;
        }

        void invokeCallback(String password)
        {
            // Close runs before the caller's callback, and both run on the UI thread whatever
            // thread the success callback came from.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                this.Close();
                changePasswordCallback?.Invoke(password);
            });
        }
    }
}
