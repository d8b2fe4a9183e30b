/*
 * Keeps the app's sign-in state in static members and drives each sign-in from start to mounted
 * shares. SignIn either refreshes with a saved auth token or runs a full login, with or without
 * SSO. Both paths, like the web path (SigningInUsingWeb, then SignedInUsingWeb), continue through
 * GetUserProfile, CheckPendingUploads and GetShares, which ends by calling the callback. The
 * callback defaults to LoginResult, which turns the outcome into a StartupManager state and, for
 * many errors, a dialog. The Cancelled flag is checked between these steps, so Offline or
 * SignedOut ends a sign-in in flight with a cancelled error.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers
{
    /// <summary>
    /// Raised with no arguments through SignedOutEvent, as the last step of SignedOut.
    /// </summary>
    delegate void LoginManagerSignedOut();

    /// <summary>
    /// Static holder of sign-in state and the token, password and web sign-in flows; every flow
    /// reports through a LoginToGalsatecCallback that defaults to LoginResult.
    /// </summary>
    class LoginManager
    {
        // Private
        private static readonly object LockObject = new object();
        private static bool _allowInsecureForSession = false;
        /// <summary>
        /// Backing field of UserProfile; writing it directly skips the SignedInUsername update that
        /// the setter does.
        /// </summary>
        public static GalsatecUserProfile _userProfile = null;
        private static bool _isLoggingIn = false;
        /// <summary>
        /// Set by Offline and cleared when a sign-in starts; each stage of the sign-in chain checks
        /// it and stops with a cancelled error when it is set.
        /// </summary>
        private static bool Cancelled
        {
            get;
            set;
        }

        // Events

        public static event LoginManagerSignedOut SignedOutEvent;

        // Accessors

        ///Flag set when we're allowing insecure sign-in
        public static bool AllowInsecureForSession
        {
            // True when insecure sign-in was allowed for this session or when configuration
            // disables certificate prompts; in the second case, setting false still reads back
            // true.
            get
            {
                if (_allowInsecureForSession)
                {
                    return true;
                }
                else
                {
                    return Configuration.IsDisableCertificatePrompts;
                }
            }
            set
            {
                Logger.i("LoginManager: Set AllowInsecure=" + AllowInsecureForSession);
                _allowInsecureForSession = value;
            }
        }

        ///Flag set when we're logged into TheCloud
        public static bool LoggedIn
        {
            // Set true only by LoginResult on success while a sign-in is running, or by
            // Reconnected; SignIn, SigningInUsingWeb and Offline set it false.
            get;
            protected set;
        }

        public static GalsatecUserProfile UserProfile
        {
            get
            {
                return _userProfile;
            }

            protected set
            {
                _userProfile = value;

                // A null profile leaves SignedInUsername as it was here; SignedOut clears it
                // separately.
                if (value is not null)
                {
                    Configuration.SignedInUsername = value.Username;
                }
            }
        }

        ///Login details
        public static GalsatecLogin LoginDetails
        {
            get
            {
                // Read from LoginConfiguration on every access. When the stored username is blank,
                // the signed-in profile's username is filled in: a stored blank username with a
                // profile user "u1" gives "u1".
                GalsatecLogin value = LoginConfiguration.LoadLogin();

                if (string.IsNullOrWhiteSpace(value.Username) == true)
                {
                    value.Username = UserProfile?.Username;
                }

                return value;
            }
        }

        ///Appliance server address
        public static string ServerAddress
        {
            get
            {
                return LoginDetails.ServerAddress;
            }
        }

        ///Flag set when we have a valid server address
        public static bool HasServerAddress
        {
            get
            {
                return string.IsNullOrWhiteSpace(ServerAddress) == false;
            }
        }

        ///Flag set when we have a valid refresh token
        public static bool HasSignInToken
        {
            get
            {
                // The null-conditional covers a null login, and a whitespace-only refresh token
                // counts as missing.
                return string.IsNullOrWhiteSpace(LoginDetails?.RefreshToken) == false;
            }
        }

        ///Flag set if the user choses to use us the native sign-in stack instead of the WebView to sign in
        public static bool DisableWebSSO
        {
            get; set;
        } = false;

        /// <summary>
        /// Set from DecideWhetherToUseSSO for a full login and to false for a token refresh;
        /// LoginResult passes it on when deciding whether an error means the user must sign in
        /// again.
        /// </summary>
        public static bool IsUsingSSOForApplianceSignIn
        {
            get; private set;
        }

        ///Flag set when we're attempting login
        public static bool IsLoggingIn
        {
            get
            {
                lock (LockObject)
                {
                    return _isLoggingIn;
                }
            }
            set
            {
                lock (LockObject)
                {
                    _isLoggingIn = value;
                }
            }
        }

        // Device Approval

        public static void DeviceNotApproved(GalsatecDeviceNotApprovedException exception)
        {
            Logger.w("SignInManager: Device Not Approved. ApprovalCode=" + exception.ApprovalCode);
            StartupManager.UpdateState(StartupState.DeviceNotApproved);

            string message;
            // Without an approval code a fixed message is shown; with one, the code is put into
            // the localised markdown text under the key "code".
            if (exception.ApprovalCode is null)
            {
                message = Strings.DEVICE_NOT_APPROVED;
            }
            else
            {
                message = LocaliseManager.LocaliseUsingKeyValue(Strings.DEVICE_NOT_APPROVED_WITH_ID_MARKDOWN, "code", exception.ApprovalCode);
            }

            // Cancel returns startup to SignedOut; any other answer moves to AutoSignIn, so
            // sign-in is tried again.
            UIUtils.ShowDeviceApprovalWindow(message, result =>
            {
                if (result == MessageBoxResult.Cancel)
                {
                    Logger.i("SignInManager: Device Approval - Cancelled");
                    StartupManager.UpdateState(StartupState.SignedOut);
                }
                else
                {
                    Logger.i("SignInManager: Device Approval - Try again");
                    StartupManager.UpdateState(StartupState.AutoSignIn);
                }
            });
        }

        // Public

        public static void SignedOut()
        {
            // Offline runs first: it stalls uploads and sets Cancelled, so a sign-in still running
            // stops at its next check instead of reporting against cleared state.
            Offline();

            UserProfile = null;
            IsUsingSSOForApplianceSignIn = false;

            Configuration.SignedInUsername = null;

            GalsatecClient.Logout();
            ProcessFilterManager.Invalidate();
            GalsatecRequestSigner.Invalidate();

            // Cached data belongs to the signed-out user, so it is dropped before the stored
            // authentication details are cleared.
            CacheCleanerManager.ClearCache("LoginManager.SignedOut");

            TrashManager.SignOut();
            LoginConfiguration.ClearAuthenticationDetails();

            Managers.OfflineFiles.OfflineFilesManager.SignedOut();

            // Raised last, so handlers see profile, caches and credentials already cleared.
            SignedOutEvent?.Invoke();
        }

        public static void Offline()
        {
            // Once we are logged out we must stop uploading - its just going to cause errors and slow the
            // process of reconnecting. We resume the uploads using ResumeUploadsInProgress() after a reconnect.
            UploadManager.StallUploadsInProgress();

            // Resets the per-session choices (web SSO opt-out, insecure sign-in), so the next
            // sign-in starts again from configuration.
            DisableWebSSO = false;
            AllowInsecureForSession = false;
            IsLoggingIn = false;
            LoggedIn = false;
            // Set true here so that any sign-in already in flight ends with a cancelled error at
            // its next check.
            Cancelled = true;

            FileSystemManager.Invalidate(true);
        }

        public static void Reconnected()
        {
            // Only LoggedIn is restored; IsLoggingIn and Cancelled keep their values.
            LoggedIn = true;
        }

        /// <summary>
        /// Returns at once. The work runs in the background and its outcome arrives only through
        /// the callback, which is LoginResult when none is given.
        /// </summary>
        public static void SignIn(bool useSSOHint, bool forbidSSO = false, LoginToGalsatecCallback callback = null)
        {
            if (callback is null)
            {
                callback = LoginResult;
            }

            // Must be true before the chain reports back, because LoginResult moves to SignedIn
            // and sets LoggedIn only while IsLoggingIn is set.
            IsLoggingIn = true;
            Cancelled = false;
            LoggedIn = false;

            ThreadUtils.RunActionInBackground(async () =>
            {
                // Catches an Offline or SignedOut that ran between this call and the start of the
                // background action.
                if (Cancelled)
                {
                    callback?.Invoke(false, GalsatecError.CancelledError("Sign-in cancelled"));
                    return;
                }
                else if (string.IsNullOrEmpty(LoginDetails.AuthToken) == false)
                {
                    // A saved auth token takes the refresh path, which never uses SSO.
                    IsUsingSSOForApplianceSignIn = false;

                    // Once we've logged into the Applicance the first time we can sign-in using a pre-existing auth token
                    GalsatecClient.SetLoginDetails(LoginDetails);

                    // On success the chain continues into GetUserProfile with the same callback;
                    // on failure the callback receives the error directly.
                    await GalsatecClient.SendRefreshTokenRequest(true, async () =>
                    {
                        await GetUserProfile(callback);
                    },
                    (error) =>
                    {
                        Logger.e("LoginManager: Refresh Token FAILED. Error=" + error);
                        callback?.Invoke(false, error);
                    });
                }
                else
                {
                    IsUsingSSOForApplianceSignIn = DecideWhetherToUseSSO(useSSOHint, forbidSSO);
                    GalsatecClient.SetLoginDetails(LoginDetails);

                    await GalsatecClient.Login(IsUsingSSOForApplianceSignIn, true,
                        async (updatedLogin) =>
                        {
                            // A reported success with a null login is turned into an error, so the
                            // callback still hears an outcome.
                            if (updatedLogin is null)
                            {
                                GalsatecError error = new GalsatecError(new System.NullReferenceException("Null updatedLogin"), "Null updatedLogin");
                                callback?.Invoke(false, error);
                                return;
                            }

                            // Saved before the profile is fetched, so later LoginDetails reads see
                            // the new tokens.
                            LoginConfiguration.SaveLogin(updatedLogin);
                            await GetUserProfile(callback);
                        },
                        (error) =>
                        {
                            Logger.e("LoginManager: Login FAIL. Error=" + error);
                            callback?.Invoke(false, error);
                        });
                }  // else
            });
        }

        /// <summary>
        /// Resumes the chain at the profile step only while a sign-in is marked running; the
        /// outcome goes to LoginResult.
        /// </summary>
        public static void LoginToGalsatecPhaseII()
        {
            if (IsLoggingIn)
            {
                ThreadUtils.RunActionInBackground(async () =>
                {
                    await GetUserProfile(null);
                });
            }
        }

        /// <summary>
        /// Marks a web sign-in as started, so LoginResult will accept its success; SignedInUsingWeb
        /// finishes it.
        /// </summary>
        public static void SigningInUsingWeb()
        {
            IsLoggingIn = true;
            Cancelled = false;
            LoggedIn = false;
        }

        public static async Task SignedInUsingWeb(GalsatecLogin loginDetails, GalsatecTokens signInTokens, bool allowInsecure)
        {
            Logger.i("LoginManager: WebSignIn signed-in");

            // This flag can only switch insecure mode on here; Offline switches it off again.
            if (allowInsecure)
            {
                AllowInsecureForSession = true;
            }

            // The stored login is paired with the tokens from the web sign-in, then the chain
            // continues at the profile step, reporting to LoginResult.
            GalsatecClient.SetLoginDetails(LoginDetails, signInTokens);

            await GetUserProfile(null);
        }

        /// <summary>
        /// Branches are tried in order and the first match wins. Several failure branches change
        /// startup state only while IsLoggingIn is true, so an error arriving outside a sign-in
        /// mostly just shows a message.
        /// </summary>
        public static void LoginResult(bool isSuccess, GalsatecError error)
        {
            if (isSuccess)
            {
                Logger.i("LoginManager: User has signed-in");

                // A success that arrives after Offline has reset IsLoggingIn is logged but changes
                // no state.
                if (IsLoggingIn)
                {
                    IsLoggingIn = false;
                    LoggedIn = true;

                    StartupManager.UpdateState(StartupState.SignedIn);
                }
            }
            // Handled elsewhere (device approval, 2FA)
            else if (ShouldSignInErrorbeIgnored(error))
            {
                return;
            }
            // Cancelled
            else if ((error?.Exception is GalsatecCancelException _exception))
            {
                Logger.w("LoginManager: Login Cancelled. Message=" + error.Reason);
                StartupManager.UpdateState(StartupState.SignInFailed);
            }
            else if (GalsatecBaseClient.DoesUserNeedsToSignInAgainForError(error, IsUsingSSOForApplianceSignIn))
            {
                // The message is shown whether or not a sign-in is running; only the move to
                // VerifyAccount needs IsLoggingIn.
                ShowError(error, null);

                if (IsLoggingIn)
                {
                    Logger.w("LoginManager: User needs to verify account");
                    StartupManager.UpdateState(StartupState.VerifyAccount);
                }
            }
            else if ((error?.Exception is GalsatecWebSignInException _webAuthException))
            {
                Logger.e($"LoginManager: Web Sign-in error. Reason: {error}");

                if (IsLoggingIn)
                {
                    ShowError(null, Strings.ERROR_LOGIN_FAILED);
                    StartupManager.UpdateState(StartupState.SignInFailed);
                }
            }
            // Invalid Cert - security
            else if ((error?.Exception is GalsatecInvalidCertificateException _cexception))
            {
                Logger.w("LoginManager: Invalid certificate");
                // Shows the certificate prompt, or goes straight to insecure sign-in when prompts
                // are disabled.
                ShowCertificateError();
            }
            // Can't login from this device
            else if ((error?.Exception is GalsatecPlatformDeniedException _pexception))
            {
                Logger.w("LoginManager: Platform denied");

                if (IsLoggingIn)
                {
                    StartupManager.UpdateState(StartupState.PlatformDenied);
                }
            }
            //change password
            else if ((error?.Exception is GalsatecPasswordChangeException _cpexception))
            {
                Logger.w("LoginManager: User needs to change password");

                // Cleared here, so a later success report will not move to SignedIn until a new
                // sign-in starts.
                IsLoggingIn = false;
                StartupManager.UpdateState(StartupState.PasswordChangeRequired);
            }
            // Invalid password
            else if ((error?.Exception is GalsatecPasswordIncorrectException _eexception))
            {
                Logger.w("LoginManager: invalid credentials");
                ShowError(error, null);
                StartupManager.UpdateState(StartupState.InvalidCredentials);
            }
            // Invalid username
            else if ((error?.Exception is GalsatecInvalidCredentialsException _jexception))
            {
                Logger.w("LoginManager: invalid credentials");
                ShowError(error, null);
                StartupManager.UpdateState(StartupState.InvalidCredentials);
            }
            // Account locked
            else if ((error?.Exception is GalsatecAccountLockedException _lexception))
            {
                Logger.w("LoginManager: Account Locked!");
                ShowError(error, null);
                StartupManager.UpdateState(StartupState.NoAccountSetup);
            }
            // Password change not allowed
            else if ((error?.Exception is GalsatecPasswordChangeDisabledException _pcdexception))
            {
                Logger.w("LoginManager: Password change disabled!");
                ShowError(error, Strings.PASSWORD_CHANGE_DISABLED);
                StartupManager.UpdateState(StartupState.SignInFailed);
            }
            //  Invalid signing request signature
            else if ((error?.Exception is GalsatecInvalidRequestSignatureException _isrexception))
            {
                Logger.w("LoginManager: Invalid signing request signature!");
                // Besides failing the sign-in, this removes the stored request-signing key.
                GalsatecRequestSigner.DeleteSigningKey();
                ShowError(null, Strings.MESSAGE_MISSING_REQUEST_SIGNATURE);
                StartupManager.UpdateState(StartupState.SignInFailed);
            }
            else if ((error?.Exception is GalsatecNotFoundException nfException))
            {
                Logger.w("LoginManager: Sign-in endpoint not found - not a Galsatec Appliance?");
                ShowError(null, Strings.SERVER_NOT_SUPPORTED);
                StartupManager.UpdateState(StartupState.SignInFailed);
            }
            // Generic error
            else
            {
                // During a sign-in a generic failure text is shown and startup moves to
                // SignInFailed; otherwise only the text mapped from the error is shown.
                if (IsLoggingIn)
                {
                    Logger.w($"LoginManager: Login Failed. Reason: ${error}");
                    ShowError(null, Strings.ERROR_LOGIN_FAILED);
                    StartupManager.UpdateState(StartupState.SignInFailed);
                }
                else
                {
                    Logger.w($"LoginManager: Error={error}");
                    ShowError(error, null);
                }
            }
        }

        /// <summary>
        /// Writes the flags and server address. Tokens appear only as the HasRefreshToken yes/no,
        /// and each ServerAddress and HasSignInToken read reloads the stored login.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            await writer.WriteLineAsync("Settings:");
            await writer.WriteLineAsync($"  - Signed-in: {LoggedIn}");
            await writer.WriteLineAsync($"  - Signing-in: {IsLoggingIn}");
            await writer.WriteLineAsync($"  - Cancelled: {Cancelled}");
            await writer.WriteLineAsync($"  - AllowInsecureForSession: {AllowInsecureForSession}");
            await writer.WriteLineAsync($"  - ServerAddress: {ServerAddress}");
            await writer.WriteLineAsync($"  - HasRefreshToken: {HasSignInToken}");
            await writer.WriteLineAsync($"  - UserElectedToDisableWebSSO: {DisableWebSSO}");
            await writer.WriteLineAsync($"  - IsUsingSSOForApplianceSignIn: {IsUsingSSOForApplianceSignIn}");
            await writer.WriteLineAsync("");

            if (UserProfile is not null)
            {
                await writer.WriteLineAsync(UserProfile.ToString());
            }
        }

        /// <summary>
        /// Updates the profile and volume label outside the sign-in chain, without touching
        /// LoggedIn, shares or the pending-upload check.
        /// </summary>
        public static async Task RefreshUserProfile(RefreshUserProfileCallback callback)
        {
            await GalsatecClient.GetUserData(false,
            userProfile =>
            {
                // The current label is read before UserProfile changes, so UpdateVolumeLabel
                // compares the old label against the new one.
                string volumeLabel = Configuration.VolumeLabel;
                UserProfile = userProfile;
                UpdateVolumeLabel(userProfile, volumeLabel);

                callback?.Invoke(true, null);
            },
            error =>
            {
                Logger.w($"LoginManager: Failed to refresh user profile. Reason: {error.Reason}");
                callback?.Invoke(false, error);
            });
        }

        /// Private

        private static async Task GetUserProfile(LoginToGalsatecCallback callback)
        {
            if (callback is null)
            {
                callback = LoginResult;
            }

            // Checked before any network call, so a sign-in cancelled during login or refresh
            // stops here.
            if (Cancelled)
            {
                callback?.Invoke(false, GalsatecError.CancelledError("Cancelled (user profile)"));
                return;
            }

            // The profile is stored only after CheckPendingUploads agrees, so a cancelled check
            // leaves UserProfile and SignedInUsername unchanged.
            await GalsatecClient.GetUserData(false, (userProfile) =>
            {
                CheckPendingUploads(userProfile.Username, (bool shouldContinue) =>
                {
                    if (!shouldContinue)
                    {
                        callback?.Invoke(false, GalsatecError.CancelledError("cancelled (pending uploads)"));
                        return;
                    }

                    string volumeLabel = Configuration.VolumeLabel;
                    // Setting UserProfile also overwrites SignedInUsername, which is why the
                    // pending-upload comparison against the last user has to run first.
                    UserProfile = userProfile;
                    UpdateVolumeLabel(userProfile, volumeLabel);

                    // Shares are loaded in a separate background action, with the same callback.
                    ThreadUtils.RunActionInBackground(async () =>
                    {
                        await GetShares(callback);
                    });
                });
            },
            error =>
            {
                Logger.e("LoginManager: Get User Profile FAILED. Error=" + error);
                callback?.Invoke(false, error);
            });
        }

        /// <summary>
        /// A null label from the profile leaves configuration alone. Otherwise, in the background,
        /// a differing label is saved and the drive's label refreshed: current "A" with profile "B"
        /// saves "B", while "B" and "B" does nothing.
        /// </summary>
        private static void UpdateVolumeLabel(GalsatecUserProfile userProfile, string currentVolumeLabel)
        {
            string newVolumeLabel = userProfile.VolumeLabel;

            if (newVolumeLabel is not null)
            {
                ThreadUtils.RunActionInBackground(() =>
                {
                    if (!string.Equals(currentVolumeLabel, newVolumeLabel))
                    {
                        Configuration.VolumeLabel = newVolumeLabel;
                        NativeMethods.RefreshVolumeLabelForDriveLetter(Configuration.DriveLetter);
                    }
                });
            }
        }

        /// <summary>
        /// forbidSSO overrides both the hint and the IsSSOAutoSignIn setting.
        /// </summary>
        private static bool DecideWhetherToUseSSO(bool useSSOHint, bool forbidSSO)
        {
            // If explicitly forbidden just return false
            if (forbidSSO)
            {
                return false;
            }

            bool useSSO = false;

            // Notes:
            // - If "last signed-out user" isn't the currentUser the user profile won't be loaded
            //   until sign-in is complete. So we cannot use knowledge of the user's mailbox platform
            //   - instead we must rely on the existence of a refresh token or not and that the config
            //   sign-in user is wanting to use SSO
            // - IsSSOAutoSignIn denotes the user is heading down the SSO path (SsoLandingWindow sets
            //   it back to false once they move back to user/pass)

            if (Configuration.IsSSOAutoSignIn == true || useSSOHint)
            {
                // User has IsSSOAutoSignIn set or the signing in user profile says to use SSO => go
                // The appliance can doesn't always support SSO
                Configuration.WindowsUserUPN(true, (success, upnName) =>
                {
                    LoginDetails.Username = upnName;
                });
                useSSO = true;
            }

            return useSSO;
        }

        /// <summary>
        /// Continues without asking when no uploads are queued, or when the signing-in user matches
        /// the last signed-in user. Otherwise it asks the user and, on Yes, clears the cache before
        /// continuing.
        /// </summary>
        private static void CheckPendingUploads(string currentUsername, PendingUploadsHandler callback)
        {
            if (UploadManager.UploadCount == 0)
            {
                Logger.i("LoginManager: Continuing sign-in - no pending uploads");
                callback?.Invoke(true);
                return;
            }

            // With no last user recorded, the placeholder text is compared instead, so queued
            // uploads from an unknown owner always lead to the prompt.
            string lastUsername = Configuration.SignedInUsername ?? Strings.UNKNOWN;

            // Ordinal, case-sensitive compare: queued uploads with last user "u1" and current user
            // "u2", or even "U1", bring up the prompt.
            if (string.Equals(currentUsername, lastUsername))
            {
                Logger.i("LoginManager: Continuing sign-in - pending uploads for current user");
                callback?.Invoke(true);
                return;
            }

            string message = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOADS_PENDING_WARNING, "user", lastUsername, LocaliseOptions.AppendAreYouSure);

            // The dialog runs on the UI thread, and its answer is handed to a background action,
            // so the callback that follows the dialog does not run on the UI thread.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                MessageBoxResult result = UIUtils.AlertYN(null, message, MessageBoxImage.Warning, Strings.YES, Strings.NO, SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault);
                bool shouldContinue = (result == MessageBoxResult.Yes);

                ThreadUtils.RunActionInBackground(() =>
                {
                    if (!shouldContinue)
                    {
                        Logger.w("LoginManager: User decided to cancel sign-in due to pending uploads");
                        callback?.Invoke(false);
                        return;
                    }
                    Logger.w("LoginManager: *** User decided to clear pending uploads for " + lastUsername + " ***");
                    CacheCleanerManager.ClearCache("LoginManager.PendingUploads");
                    callback?.Invoke(true);
                });
            });
        }

        /// <summary>
        /// Last step of the chain: it reloads registry settings, checks device security, asks for
        /// an SSO password when needed, then loads shares and reports success.
        /// </summary>
        private static async Task GetShares(LoginToGalsatecCallback callback)
        {
            if (callback is null)
            {
                callback = LoginResult;
            }

            // Make sure the latest settings are reloaded
            WindowsRegistrySettings.Invalidate();

            Logger.i("LoginManager[ListShares]: Checking Security Protection");

            System.Exception securityError = SecurityManager.CheckSecurityProtection(true);

            // Missing BitLocker or antivirus go straight to their own startup state without
            // calling the callback, so IsLoggingIn stays set; any other security error fails
            // through the callback.
            if (securityError is not null)
            {
                if (securityError is GalsatecBitlockerException _)
                {
                    StartupManager.UpdateState(StartupState.SignInFailedNoBitlocker);
                }
                else if (securityError is GalsatecAntivirusException _)
                {
                    StartupManager.UpdateState(StartupState.SignInFailedNoAntivirus);
                }
                else
                {
                    GalsatecError error = new GalsatecError(securityError, Strings.SECURITY_THREAT_DETECTED);
                    callback(false, error);
                }
                return;
            }

            // When present this ends the sign-in flow
            await SSOPasswordWindow.AskUserForSSOPasswordIfRequired(UserProfile, async () =>
            {
                // A sign-out while the password window was open stops the chain here.
                if (Cancelled)
                {
                    callback?.Invoke(false, GalsatecError.CancelledError("cancelled (loading shares)"));
                    return;
                }

                // Get the shares
                StartupManager.UpdateState(StartupState.LoadingShares);

                // Shares are listed without refreshing tokens first.
                bool refreshTokenIfNeeded = false;
                await GalsatecClient.GetShares(refreshTokenIfNeeded,
                shares =>
                {
                    if (Cancelled)
                    {
                        // This happens if we sign-out in the process of logging in
                        callback?.Invoke(false, GalsatecError.CancelledError("Cancelled (loaded shares)"));
                        return;
                    }

                    // The shares are stored before success is reported.
                    FileSystemManager.MountedShares = shares;

                    callback?.Invoke(true, null);
                },
                error =>
                {
                    Logger.e($"LoginManager[ListShares]: Failed. Reason: {error}");
                    callback?.Invoke(false, error);
                });
            });
        }

        /// <summary>
        /// With no message, the text is built from the error on the UI thread; the method returns
        /// before the alert is shown.
        /// </summary>
        private static void ShowError(GalsatecError error, string message)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (message is null)
                {
                    message = UIUtils.MapErrorToMessage(error);
                }

                UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
            });
        }

        /// <summary>
        /// With prompts disabled, startup goes straight to SignInInsecurely. Otherwise the user is
        /// asked: Yes goes to SignInInsecurely and No goes to RejectedBadCertificate.
        /// </summary>
        private static void ShowCertificateError()
        {
            if (Configuration.IsDisableCertificatePrompts)
            {
                // Force insecure sign-in does not matter about the server address hint
                StartupManager.UpdateState(StartupState.SignInInsecurely);
                return;
            }

            ThreadUtils.RunActionOnUIThread(() =>
            {
                // The server name shown in the prompt comes from the stored login, shortened by
                // NiceHostname.
                string serverAddress = NetUtils.NiceHostname(LoginDetails.ServerAddress);

                string message = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_CERT_FAILURE_SERVER, "server", serverAddress, LocaliseOptions.AppendAreYouSure);
                MessageBoxResult result = UIUtils.Alert(null, message, MessageBoxButton.YesNo, MessageBoxImage.Question, HorizontalAlignment.Center);

                if (result == MessageBoxResult.Yes)
                {
                    StartupManager.UpdateState(StartupState.SignInInsecurely);
                    return;
                }

                StartupManager.UpdateState(StartupState.RejectedBadCertificate);
            });
        }

        /// <summary>
        /// A null error or a null exception returns false, so LoginResult goes on to its other
        /// branches.
        /// </summary>
        private static bool ShouldSignInErrorbeIgnored(GalsatecError error)
        {
            // Device not approved
            if ((error?.Exception is GalsatecDeviceNotApprovedException _dnaException))
            {
                return true;
            }

            // 2FA setup or challenge
            if ((error?.Exception is Galsatec2FASetupException _setupException))
            {
                return true;
            }

            if ((error?.Exception is Galsatec2FAChallengeException _challengeException))
            {
                return true;
            }

            return false;
        }
    }
}
