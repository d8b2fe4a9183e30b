/*
 * Collects a server address and asks the server which sign-in mechanisms it offers. It then starts
 * Kerberos SSO in the background, or opens WebSignInWindow or LegacyLoginWindow. PerformSignIn
 * validates and normalises the address, saves it with any stored tokens and runs a one-shot
 * reachability check. RetrieveSignOnMechanisms then queries GalsatecClient off the UI thread.
 * ContinueSignInWithMechanisms returns to the UI thread, where ConfirmSignInType may ask about SSO
 * and sets LoginManager.DisableWebSSO. The window is hidden instead of closed, and signInWindow
 * lets activation and closing be forwarded to the open child window.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Galsatec.Interfaces;
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Net.Reachability;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Exceptions;

namespace Galsatec.UI
{
    public partial class ServerAddressWindow : Window
    {
        /// <summary>
        /// Set while a web or legacy sign-in dialog is open. After a legacy sign-in that was not
        /// cancelled it stays set, which makes OnActivated hide this window and activate that
        /// child.
        /// </summary>
        private ISignInInterface signInWindow;
        /// <summary>
        /// Replaced by SaveLoginWithSignInTokens with the validated address.
        /// RetrieveSignOnMechanisms reads it to pick the details for the chosen mechanism.
        /// </summary>
        private GalsatecLogin loginDetails;

        /// <summary>
        /// Decides whether UpdateLoginDetails brings the child sign-in window forward.
        /// </summary>
        private bool IsWebSignIn { get; set; }

        public bool Cancelled { get; protected set; }

        public ServerAddressWindow(GalsatecLogin loginDetails, bool showWelcome)
        {
            InitializeComponent();
            this.loginDetails = loginDetails;

            InitialiseUI();
        }

        /// <summary>
        /// Clears the busy state and reloads the form from the new details.
        /// </summary>
        public void UpdateLoginDetails(GalsatecLogin loginDetails)
        {
            UpdateBusyProgress(false);

            this.loginDetails = loginDetails;
            InitialiseUI();

            if (!IsWebSignIn)
            {
                // Only focus if we might possibly be using SSO - if its side-loaded with legacy,
                // it'll pop a window on running galsatec - we don't need to focus as that'll not help.
                signInWindow?.Activate();
            }
        }

        /// <summary>
        /// Sets the session flag, reloads the details from LoginManager and queries the mechanisms
        /// again. It skips the reachability check that PerformSignIn runs.
        /// </summary>
        public void SignInInsecurely()
        {
            Logger.w("SignIn: Continuing with insecure server...");

            LoginManager.AllowInsecureForSession = true;
            loginDetails = LoginManager.LoginDetails;
            InitialiseUI();
            
            if (!NetUtils.ValidateServerAddress(TextServerAddress.Text, out var validServerAddress))
            {
                UIUtils.Alert(this, Strings.ERROR_LOGIN_FAILED_NOT_FOUND);
                return;
            }

            RetrieveSignOnMechanisms(validServerAddress); 
       }


        #region Events

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Force a refresh because otherwise the service will still have the old values...
            WindowsRegistrySettings.Invalidate();


            InitialiseUI();
            // When a child sign-in window exists, this window hides and passes activation to it.
            if (signInWindow != null)
            {
                Visibility = Visibility.Hidden;
                signInWindow?.Activate();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Deactivate the closing of this window as we maintain state of being open from main application...
            e.Cancel = true;
            
            // Should only be caused from a signin in the system tray menu clicking closed/minimise buttons
            Visibility = Visibility.Hidden;
            signInWindow?.Close();   // Only really to cancel background signin if caused by tray menu!
            // Dropped so that later activations do not forward to the closed child.
            signInWindow = null;
        }

        private void CheckboxOpenDriveAtStartup_Checked(object sender, RoutedEventArgs e)
        {
            if (CheckboxOpenDriveAtStartup.IsChecked != null)
            {
                // An indeterminate (null) checkbox state is stored as false.
                Configuration.IsOpenDriveAtStartup = (bool)CheckboxOpenDriveAtStartup.IsChecked;
            }
            else
            {
                Configuration.IsOpenDriveAtStartup = false;
            }
        }

        private void TextServerAddress_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateContinueButton();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // The window is not closed here. It only records the cancel and resets the startup
            // state.
            Cancelled = true;

            // If for some reason we are stuck in a logging-in state, reset back to a default state...
            StartupManager.UpdateState(StartupState.AbortManualSignIn);
        }

        private void ButtonContinue_Click(object sender, RoutedEventArgs e)
        {
            // Force a refresh because otherwise the service will still have the old values...
            WindowsRegistrySettings.Invalidate();
            
            PerformSignIn();
        }

        private void Control_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (UpdateContinueButton())
                {
                    PerformSignIn();
                }
            }
        }

        /// <summary>
        /// Only requires some text. Full validation happens in PerformSignIn.
        /// </summary>
        private bool UpdateContinueButton()
        {
            bool isValid = TextServerAddress.Text.Length > 0;

            ButtonContinue.IsEnabled = isValid;

            return isValid;
        }

        #endregion

        #region UI code

        /// <summary>
        /// A registry fixed address wins and is made read-only. Otherwise a non-blank stored
        /// address replaces the text. OnActivated calls this too, so returning to the window
        /// restores the stored address over typed text.
        /// </summary>
        private void InitialiseUI()
        {
            string fixedServerAddress = WindowsRegistrySettings.ServerFixedAddress;
            if (fixedServerAddress?.Length > 0)
            {
                TextServerAddress.Text = NetUtils.NiceHostname(fixedServerAddress);

                TextServerAddress.IsReadOnly = true;
                TextServerAddress.Style = SystemSettings.Styles.TextBoxDisabled;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(loginDetails?.ServerAddress))
                {
                    TextServerAddress.Text = NetUtils.NiceHostname(loginDetails.ServerAddress);
                }

                TextServerAddress.IsReadOnly = false;
                TextServerAddress.Style = SystemSettings.Styles.TextBoxEnabled;
                TextServerAddress.SelectAll();
                TextServerAddress.Focus();
            }

            CheckboxOpenDriveAtStartup.IsChecked = Configuration.IsOpenDriveAtStartup;

            // Only display the startup option if user is allowed to change...
            CheckboxOpenDriveAtStartup.Visibility = Configuration.IsUserCanChangeOpenDriveAtStartup ? Visibility.Visible : Visibility.Hidden;

            UpdateContinueButton();
        }

        private void PerformSignIn()
        {
            // Busy is shown before validation, so every early exit must clear it again.
            UpdateBusyProgress(true);

            if (!NetUtils.ValidateServerAddress(TextServerAddress.Text, out var validServerAddress))
            {
                UpdateBusyProgress(false);
                UIUtils.Alert(this, Strings.ERROR_LOGIN_FAILED_NOT_FOUND);
                return;
            }

            // Display the "nice" form of the validated hostname
            TextServerAddress.Text = NetUtils.NiceHostname(validServerAddress);
            // Saved before the reachability check, so the new address is kept even if the server
            // is offline.
            SaveLoginWithSignInTokens(validServerAddress);

            ReachabilityClient.OneShotCheck(validServerAddress, (isOnline) =>
            {
                // The reachability callback may arrive on another thread, so it is marshalled
                // before touching controls.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    if (!isOnline)
                    {
                        UpdateBusyProgress(false);
                        UIUtils.Alert(this, Strings.REACHABILITY_WARNING);
                        return;
                    }

                    RetrieveSignOnMechanisms(validServerAddress);
                });
            });
        }

        /// <summary>
        /// The mechanism query runs in the background. All three outcomes (mechanisms, certificate
        /// error, other error) clear the busy state, and UpdateBusyProgress marshals itself to the
        /// UI thread.
        /// </summary>
        private void RetrieveSignOnMechanisms(string validServerAddress)
        {
            // sign in typically includes sso checks, so start in its own thread...
            ThreadUtils.RunActionInBackground(() =>
            {
                // Copied into a local variable, so the callbacks use the same object even if the
                // field is replaced meanwhile.
                var loginDetails = this.loginDetails;
                if (loginDetails == null)
                {
                    // Null details are reported through LoginResult as an ArgumentNullException
                    // instead of being passed on.
                    UpdateBusyProgress(false);
                    var exception = new System.ArgumentNullException(nameof(loginDetails));
                    LoginManager.LoginResult(false, new(exception, "Null login details"));
                    return;
                }

                GalsatecClient.RetrieveSignInMechanisms(
                    validServerAddress,
                    mechanisms =>
                    {
                        UpdateBusyProgress(false);
                        ContinueSignInWithMechanisms(loginDetails, mechanisms);
                    },
                    invalidCertificateError =>
                    {
                        UpdateBusyProgress(false);
                        // A certificate error is reported like any other failure. SignInInsecurely
                        // offers the path that retries with AllowInsecureForSession.
                        LoginManager.LoginResult(false, invalidCertificateError);
                    },
                    error =>
                    {
                        UpdateBusyProgress(false);
                        LoginManager.LoginResult(false, error);
                    }
                );
            });
        }

        private void ContinueSignInWithMechanisms(GalsatecLogin loginDetails, List<string> mechanisms)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ConfirmSignInType(mechanisms, chosenMechanism =>
                {
                    // This window hides before any sign-in path starts. The legacy path shows it
                    // again on cancel.
                    Visibility = Visibility.Hidden;

                    if (GalsatecSignInMechanism.IsKrb5SignInMechanism(chosenMechanism))
                    {
                        SignInUsingSSO();
                    }
                    else if (GalsatecSignInMechanism.IsWebSignInMechanism(chosenMechanism))
                    {
                        // Cleared so a stale legacy child is not kept. SignInUsingWebSignIn sets
                        // it again for the dialog.
                        signInWindow = null;
                        SignInUsingWebSignIn(loginDetails);
                    }
                    else
                    {
                        SignInUsingLegacySignIn(loginDetails, false);
                    }
                });
            });
        }

        /// <summary>
        /// Reset to false first so an earlier choice does not carry over. It stays false only when
        /// Kerberos is offered, SSO is available and the user answers Yes. Example: Kerberos is
        /// supported but the user answers No, so DisableWebSSO becomes true and web sign-in is used
        /// if supported, else legacy.
        /// </summary>
        private void ConfirmSignInType(List<string> mechanisms, SelectedMechanismCallback callback)
        {
            LoginManager.DisableWebSSO = false;

            // If we have SSO Sign-In capability...
            if (GalsatecSignInMechanism.IsKrb5SignInSupported(mechanisms) && Configuration.IsSSOAvailable)
            {
                // And the user wants to use SSO...
                if (UIUtils.AlertYN(this, Strings.DO_YOU_WANT_TO_USE_SSO) == System.Windows.MessageBoxResult.Yes)
                {
                    Logger.i("ServerAddressWindow: User wants to try to sign-in with SSO");
                    // Use it...
                    callback?.Invoke(GalsatecSignInMechanism.Krb5SignInMechanism);
                    return;
                }
                else
                {
                    // If the user has specified they do not wish to use SSO, set the flag for Web SSO
                    Logger.i("ServerAddressWindow: User has decided not to use SSO");
                }
            }

            LoginManager.DisableWebSSO = true;

            // We have no SSO Sign-In capability or user doesn't want to use it...
            if (GalsatecSignInMechanism.IsWebSignInSupported(mechanisms))
            {
                callback?.Invoke(GalsatecSignInMechanism.WebSignInMechanism);
            }
            else
            {
                callback?.Invoke(GalsatecSignInMechanism.LegacySignInMechanism);
            }
        }

        /// <summary>
        /// Clears the current login and stored authentication before the SSO attempt. SignIn is
        /// given no completion callback here.
        /// </summary>
        private void SignInUsingSSO()
        {
            Logger.i("ServerAddressWindow: Sign-In using SSO");

            IsWebSignIn = false;

            // Clear existing Login...
            LoginManager.Offline();
            LoginConfiguration.ClearAuthenticationDetails();

            // Attempt the sign-in in a background thread...
            ThreadUtils.RunActionInBackground(() => LoginManager.SignIn(true, false, null));
        }

        private void SignInUsingWebSignIn(GalsatecLogin loginDetails)
        {
            Logger.i("ServerAddressWindow: Sign-In using web");

            IsWebSignIn = true;

            // Use WebSignInWindow...
            signInWindow = new Galsatec.UI.WebSignInWindow(loginDetails);
            // ShowDialog blocks until the web window closes. signInWindow stays set meanwhile so
            // OnClosing can close it.
            signInWindow.ShowDialog();
            signInWindow = null;
        }

        /// <summary>
        /// The hint is passed as false from ContinueSignInWithMechanisms, so the legacy window does
        /// not auto sign in.
        /// </summary>
        private void SignInUsingLegacySignIn(GalsatecLogin loginDetails, bool useSSOHint)
        {
            Logger.i("ServerAddressWindow: Sign-In using legacy");

            IsWebSignIn = false;

            // Use legacy LoginWIndow...
            signInWindow = new Galsatec.UI.LegacyLoginWindow(loginDetails, useSSOHint);
            signInWindow.ShowDialog();

            // If user has cancelled from the legacy Login window, update the visibility...
            if (signInWindow != null && signInWindow.Cancelled)
            {
                Visibility = Visibility.Visible;
                signInWindow = null;
            }
        }

        /// <summary>
        /// Example: a login for "old" with tokens, plus the new address "new", gives a login for
        /// "new" with the same username, password and tokens, which is saved. With no earlier
        /// details, only an in-memory login holding the address is kept and nothing is saved.
        /// </summary>
        private void SaveLoginWithSignInTokens(string validServerAddress)
        {
            // Save new logindetails to ensure the login is ready for next sign-in needs...
             var tempLoginDetails = new GalsatecLogin(validServerAddress, loginDetails?.Username, loginDetails?.Password);
            if (loginDetails != null)
            {
                tempLoginDetails.RefreshToken = loginDetails.RefreshToken;
                tempLoginDetails.AuthToken = loginDetails.AuthToken;
                LoginConfiguration.SaveLogin(tempLoginDetails);
            }
            loginDetails = tempLoginDetails;
        }

        /// <summary>
        /// Can be called from background callbacks, because the work is marshalled. Clearing busy
        /// enables Continue whatever the address text is.
        /// </summary>
        private void UpdateBusyProgress(bool isBusy)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                BusyProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Hidden;
                ButtonContinue.IsEnabled = !isBusy;
            });
        }

        #endregion UI code

    }
}
