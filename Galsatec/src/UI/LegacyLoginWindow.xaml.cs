/*
 * Presents a username and password sign-in form with a single sign-on checkbox, and hands the
 * entered details to LoginManager.SignIn. Every text change, checkbox click and Enter key runs
 * updateUIControls. It switches the fields between the two modes, starts a Windows UPN lookup when
 * SSO is ticked, and returns whether a sign-in may start. performLogin uses the loggingIn flag so
 * that only one attempt runs at a time. Its callback clears that flag, reports the result unless
 * Cancel was pressed, and refreshes the controls on the UI thread. ISignInInterface lets
 * ServerAddressWindow show, activate and close this window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Galsatec.Exceptions;
using Galsatec.Interfaces;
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
    public partial class LegacyLoginWindow : Window, ISignInInterface
    {
        /// <summary>
        /// Guards isWarningUserSSOUnavailable so that only one SSO-unavailable alert is raised at a
        /// time.
        /// </summary>
        private readonly object lockWarningObject = new();
        /// <summary>
        /// Stays false while initUIControls runs, so the first pass of updateUIControls never
        /// alerts. updateUIControls copies the value before its asynchronous UPN lookup, so the
        /// value at call time decides.
        /// </summary>
        private bool shouldWarnUserSSOUnavailable;
        private bool isWarningUserSSOUnavailable;
        /// <summary>
        /// Backing field for loggingIn. The sign-in callback writes it, so it is only accessed
        /// under lock(this).
        /// </summary>
        private bool _loggingIn;
        /// <summary>
        /// When true and Configuration.IsSSOAutoSignIn is set, the first SSO pass of
        /// updateUIControls starts the sign-in by itself and then clears this flag.
        /// </summary>
        private bool useSSOHint;

        /// <summary>
        /// Set by the Cancel button. The sign-in callback reads and resets it to skip reporting,
        /// and ServerAddressWindow reads it after ShowDialog returns.
        /// </summary>
        public bool Cancelled { get; set; }

        #region ISignInInterface

        /// <summary>
        /// The explicit ISignInInterface members only forward to the matching Window methods.
        /// </summary>
        System.Boolean? ISignInInterface.ShowDialog()
        {
            return ShowDialog();
        }

        bool ISignInInterface.Activate()
        {
            return Activate();
        }

        void ISignInInterface.Close()
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Locked wrapper over _loggingIn, which both the UI thread and the sign-in callback use.
        /// </summary>
        bool loggingIn
        {
            get
            {
                lock (this)
                {
                    return this._loggingIn;
                }
            }
            set
            {
                lock (this)
                {
                    this._loggingIn = value;
                }
            }
        }

        #region Constructor

        /// <summary>
        /// InitializeComponent must run before initUIControls touches the controls. useSSOHint must
        /// be stored first, because the updateUIControls call inside initUIControls may use it to
        /// auto sign in.
        /// </summary>
        public LegacyLoginWindow(GalsatecLogin loginDetails, bool useSSOHint)
        {
            InitializeComponent();

            Cancelled = false;

            this.useSSOHint = useSSOHint;

            initUIControls(loginDetails);
        }

        #endregion

        #region UI

        private void TextUsername_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            updateUIControls();
        }

        private void TextPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            updateUIControls();
        }

        private void CheckboxSingleSignOn_Click(object sender, RoutedEventArgs e)
        {
            if (CheckboxSingleSignOn.IsChecked != true)
            {
                // In SSO mode the password box holds the Strings.PASSWORD placeholder, so it is
                // emptied for the user to type a real password.
                this.TextPassword.Password = "";
                this.TextPassword.Focus();
            }

            updateUIControls();
        }

        private void Control_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter only signs in when updateUIControls reports that the fields are complete
                // or SSO is ready.
                if (updateUIControls())
                {
                    performLogin();
                }
            }
        }

        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            performLogin();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting Cancelled before Close means ServerAddressWindow sees the cancel once
            // ShowDialog returns, and a pending sign-in callback skips LoginResult.
            StartupManager.UpdateState(StartupState.AbortManualSignIn);
            LoginManager.Offline();

            Cancelled = true;

            Close();
        }

        private void initUIControls(GalsatecLogin loginDetails)
        {
            shouldWarnUserSSOUnavailable = false;

            // The default setting forces both the checkbox and the stored choice on. Otherwise the
            // checkbox shows the stored choice.
            if (Configuration.IsUseSingleSignOnByDefault)
            {
                CheckboxSingleSignOn.IsChecked = true;
                Configuration.IsUseSingleSignOn = true;
            }
            else
            {
                CheckboxSingleSignOn.IsChecked = Configuration.IsUseSingleSignOn;
            }

            if (loginDetails != null)
            {
                if (!string.IsNullOrWhiteSpace(loginDetails?.ServerAddress))
                {
                    TextServerAddress.Text = NetUtils.NiceHostname(loginDetails.ServerAddress);
                }

                if (!string.IsNullOrWhiteSpace(loginDetails?.Username))
                {
                    TextUsername.Text = loginDetails.Username;
                }
            }

            // The Windows username is only a fallback, used when loginDetails gave no username.
            if (string.IsNullOrEmpty(TextUsername.Text))
            {
                TextUsername.Text = Configuration.WindowsUsername();
            }

            updateUIControls();
            updateFocus();


            // Enabled only after the first updateUIControls. A UPN lookup started during setup
            // captured false, so its failure stays silent.
            shouldWarnUserSSOUnavailable = true;
        }

        /// <summary>
        /// Returns true when a sign-in may start. The SSO branch returns true once the placeholder
        /// password is present, and the other branch needs all three fields filled.
        /// </summary>
        bool updateUIControls()
        {
            // Captured now, because the UPN callback runs later, after initUIControls may have
            // changed the field.
            var showWarning = shouldWarnUserSSOUnavailable;

            if (CheckboxSingleSignOn.IsChecked == true)
            {
                // USING SSO FOR LOGIN...

                toggleSingleSignOn(true);

                if (string.IsNullOrEmpty(TextPassword.Password))
                {
                    // Setting the placeholder raises PasswordChanged. That re-enters this method
                    // with a non-empty password, so the UPN lookup still runs in the nested call
                    // while this outer call returns false.
                    TextPassword.Password = Strings.PASSWORD;
                    return false;
                }


                // On failure, the alert is shown and SSO is unticked. Clearing the password raises
                // PasswordChanged, which reruns this method in username and password mode. On
                // success, the UPN fills the username only if SSO is still ticked.
                Configuration.WindowsUserUPN(true, (success, upnName) =>
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        if (!success)
                        {
                            warnUserSSOUnavailable(showWarning);
                            CheckboxSingleSignOn.IsChecked = false;
                            TextPassword.Password = "";
                            return;
                        }

                        if (CheckboxSingleSignOn.IsChecked == true)
                        {
                            // If user has toggled back to http[s] auth, no point in updating their input now...

                            TextUsername.Text = upnName;
                        }
                    });
                });

                // In SSO mode the button is enabled whatever the server text is, because
                // performLogin validates the address itself.
                ButtonLogin.IsEnabled = true;

                if (useSSOHint)
                {
                    if (Configuration.IsSSOAutoSignIn)
                    {
                        useSSOHint = false; // Don't do this automatically more than once
                        performLogin();
                    }
                }

                return true;
            }

            // USING USERNAME AND PASSWORD FOR LOGIN...

            bool isValid = TextServerAddress.Text.Length > 0;
            // Example: server "host", username "" and password "x" give false, so the button stays
            // disabled.
            isValid &= TextUsername.Text.Length > 0;
            isValid &= TextPassword.Password.Length > 0;

            ButtonLogin.IsEnabled = isValid;

            // This also stores IsUseSingleSignOn as false, so the saved choice follows the
            // unticked checkbox.
            toggleSingleSignOn(false);

            return isValid;
        }

        /**
         * If we are unable to sign in using SSO, warn the user...
         */
        private void warnUserSSOUnavailable(bool showWarning)
        {
            // showWarning is the value captured when the UPN lookup began.
            if (showWarning)
            {
                lock (lockWarningObject)
                {
                    if (!isWarningUserSSOUnavailable)
                    {
                        // The flag is set before the alert and cleared after it, so a second call
                        // made while the first alert is open does nothing.
                        isWarningUserSSOUnavailable = true;
                        UIUtils.Alert(this, Strings.SSO_UNAVAILABLE, MessageBoxButton.OK, MessageBoxImage.Warning);
                        isWarningUserSSOUnavailable = false;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the SSO choice in Configuration. In SSO mode it locks both text boxes, because
        /// the username comes from the UPN and the password is a placeholder.
        /// </summary>
        private void toggleSingleSignOn(bool useSingleSignOn)
        {
            if (useSingleSignOn)
            {
                Configuration.IsUseSingleSignOn = true;
                UIUtils.TextBoxEnable(TextUsername, false);
                UIUtils.TextBoxEnable(TextPassword, false);
            }
            else
            {
                Configuration.IsUseSingleSignOn = false;
                UIUtils.TextBoxEnable(TextUsername, true);
                UIUtils.TextBoxEnable(TextPassword, true);
            }
        }

        #endregion

        #region Login

        /// <summary>
        /// Validates and normalises the address, shows progress, saves the login and calls
        /// LoginManager.SignIn with SSO or regular mode according to the checkbox.
        /// </summary>
        void performLogin()
        {
            if (!loggingIn)
            {
                this.loggingIn = true;

                if (!NetUtils.ValidateServerAddress(TextServerAddress.Text, out var validServerAddress))
                {
                    UIUtils.Alert(this, Strings.ERROR_LOGIN_FAILED_NOT_FOUND);
                    // The flag is cleared on this early return so the user can correct the address
                    // and try again.
                    this.loggingIn = false;

                    return;
                }
                else
                {
                    TextServerAddress.Text = NetUtils.NiceHostname(validServerAddress);
                }

                Logger.d1($"LoginWindow: Logging into galsatec");

                ButtonLogin.IsEnabled = false;
                LoginButtonProgress.Visibility = Visibility.Visible;

                GalsatecClient.ResetClient();

                LoginConfiguration.SaveLogin(new GalsatecLogin(TextServerAddress.Text, TextUsername.Text, TextPassword.Password));

                bool isUsingSSO = CheckboxSingleSignOn.IsChecked.GetValueOrDefault();
                // Exactly one mode is requested, either SSO or regular.
                bool attemptRegularLogin = !isUsingSSO;

                LoginManager.SignIn(isUsingSSO, attemptRegularLogin, (success, error) =>
                {
                    // Cleared first, so a new attempt can start even while this result is still
                    // being reported.
                    loggingIn = false;

                    // Read and reset together, so a Cancel only suppresses the result of the
                    // attempt in flight.
                    bool wasCancelled = Cancelled;
                    Cancelled = false;

                    ThreadUtils.RunActionOnUIThread(() => { LoginButtonProgress.Visibility = Visibility.Collapsed; });
                    if (!wasCancelled)
                    {
                        LoginManager.LoginResult(success, error);

                        if (!success)
                        {
                            if (Configuration.IsUseSingleSignOn) // Only set these options if NOT from web_sso
                            {
                                // A failed SSO attempt turns SSO off and unticks it, unless the
                                // error is a GalsatecKRBCredentialsException. In that case SSO
                                // stays selected.
                                if (error?.Exception is not GalsatecKRBCredentialsException)
                                {
                                    Configuration.IsUseSingleSignOn = false;
                                    ThreadUtils.RunActionOnUIThread(() => CheckboxSingleSignOn.IsChecked = false);
                                }
                            }
                        }
                    }

                    // When the checkbox has just been unticked, this pass switches the form to
                    // username and password mode.
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        updateUIControls();
                        updateFocus();
                    });
                });
            }
        }

        /// <summary>
        /// Focuses the first empty field among server, username and password. Example: server
        /// "host", username "bob" and an empty password focus the password box. When all are
        /// filled, focus returns to the server address.
        /// </summary>
        private void updateFocus()
        {
            if (string.IsNullOrEmpty(TextServerAddress.Text))
            {
                TextServerAddress.Focus();
            }
            else if (string.IsNullOrEmpty(TextUsername.Text))
            {
                TextUsername.Focus();
            }
            else if (string.IsNullOrEmpty(TextPassword.Password))
            {
                TextPassword.Focus();
            }
            else
            {
                TextServerAddress.Focus();
            }
        }

        #endregion

    }
}
