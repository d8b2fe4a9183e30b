/*
 * Runs the client's sign-in, reconnect and sign-out state as static shared state, reporting each
 * outcome to StartupManager as a StartupState. SignIn either refreshes a stored auth token or
 * performs a fresh login, then hands off to GetUserProfile, which checks pending uploads, stores
 * the profile and volume label, and calls GetShares for the security check, SSO password prompt
 * and share loading. Each stage ends by invoking a callback that defaults to LoginResult, which
 * maps the error type to a state change and, for most failures, an alert. Offline sets the
 * Cancelled flag, and several background stages check it so they stop an in-flight sign-in.
 * SignedOut calls Offline and then clears the profile, tokens, caches and related managers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Process;
using Galsatec.Managers.Security;
using Galsatec.Managers.Trash;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers.Startup;

internal class LoginManager
{
    /// <summary>
    /// Guards only _isLoggingIn; the other static flags are read and written without locking.
    /// </summary>
    private static readonly object LockObject = new();
    /// <summary>
    /// Session-only override for certificate checks; Offline resets it to false.
    /// </summary>
    private static bool _allowInsecureForSession = false;
    /// <summary>
    /// Public backing field: assigning it directly skips the UserProfile setter, so
    /// Configuration.SignedInUsername is not updated.
    /// </summary>
    public static GalsatecUserProfile _userProfile = null;
    private static bool _isLoggingIn = false;


    /// <summary>
    /// Set by Offline and cleared when a sign-in starts; the background stages poll it and report a
    /// cancelled error instead of continuing.
    /// </summary>
    private static bool Cancelled { get; set; } = false;
    public static event LoginManagerSignedOut SignedOutEvent;

    /// <summary>
    /// True if either the session flag or the configuration disables certificate prompts; setting
    /// false clears only the session flag, so a configuration-level allowance stays in force.
    /// </summary>
    public static bool AllowInsecureForSession
    {
        get
        {
            if (_allowInsecureForSession)
                return true;

            return Configuration.IsDisableCertificatePrompts;
        }
        set
        {
            Logger.i("LoginManager: Set AllowInsecure=" + value);

            _allowInsecureForSession = value;
        }
    }

    public static bool LoggedIn { get; protected set; } = false;


    public static GalsatecUserProfile UserProfile
    {
        get => _userProfile;
        // Assigning null does not clear Configuration.SignedInUsername; SignedOut clears it
        // separately.
        protected set
        {
            _userProfile = value;
            if (value != null)
            {
                Configuration.SignedInUsername = value.Username;
            }
        }
    }

    /// <summary>
    /// Reloads the stored login on every read, so changes made to a returned object persist only if
    /// passed to SaveLogin; a blank stored username falls back to the current profile's username.
    /// </summary>
    public static GalsatecLogin LoginDetails
    {
        get
        {
            GalsatecLogin login = LoginConfiguration.LoadLogin();

            if (string.IsNullOrWhiteSpace(login.Username))
            {
                login.Username = UserProfile?.Username;
            }

            return login;
        }
    }

    public static string ServerAddress => LoginDetails.ServerAddress;

    public static bool HasServerAddress => !string.IsNullOrWhiteSpace(ServerAddress);

    /// <summary>
    /// Tests the stored RefreshToken, which is a different field from the AuthToken that SignIn
    /// uses to pick its path.
    /// </summary>
    public static bool HasSignInToken => !string.IsNullOrWhiteSpace(LoginDetails?.RefreshToken);

    public static bool DisableWebSSO { get; set; } = false;

    public static bool IsUsingSSOForApplianceSignIn { get; private set; } = false;

    public static bool IsLoggingIn
    {
        get
        {
            lock(LockObject)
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

    /// <summary>
    /// Puts startup into DeviceNotApproved and shows the approval window, including the approval
    /// code when the exception carries one; Cancel returns to SignedOut, and any other result
    /// retries through AutoSignIn.
    /// </summary>
    public static void DeviceNotApproved(GalsatecDeviceNotApprovedException exception)
    {
        Logger.w("SignInManager: Device Not Approved. ApprovalCode=" + exception.ApprovalCode);

        StartupManager.UpdateState(StartupState.DeviceNotApproved);

        string messageForUser = exception.ApprovalCode == null ? Strings.DEVICE_NOT_APPROVED : LocaliseManager.LocaliseUsingKeyValue(Strings.DEVICE_NOT_APPROVED_WITH_ID_MARKDOWN, "code", exception.ApprovalCode, LocaliseOptions.None);

        UIUtils.ShowDeviceApprovalWindow(messageForUser, result =>
        {
            if (result == MessageBoxResult.Cancel)
            {
                Logger.i("SignInManager: Device Approval - Cancelled");

                StartupManager.UpdateState(StartupState.SignedOut);
                return;
            }

            Logger.i("SignInManager: Device Approval - Try again");
            StartupManager.UpdateState(StartupState.AutoSignIn);
        });
    }

    /// <summary>
    /// Offline runs first so in-flight stages see Cancelled and uploads are stalled before the
    /// client, caches, trash, stored credentials and offline files are reset; SignedOutEvent fires
    /// last, after all of that has been cleared.
    /// </summary>
    public static void SignedOut()
    {
        Offline();
        UserProfile = null;
        IsUsingSSOForApplianceSignIn = false;
        Configuration.SignedInUsername = null;

        GalsatecClient.Logout();

        ProcessFilterManager.Invalidate();
        GalsatecRequestSigner.Invalidate();

        CacheCleanerManager.ClearCache("LoginManager.SignedOut", true);

        TrashManager.SignOut();

        Settings.LoginConfiguration.ClearAuthenticationDetails();

        OfflineFilesManager.SignedOut();

        SignedOutEvent?.Invoke();
    }

    /// <summary>
    /// Unlike SignedOut, keeps the profile and stored credentials, so Reconnected can restore
    /// LoggedIn without another sign-in.
    /// </summary>
    public static void Offline()
    {
        UploadManager.StallUploadsInProgress();

        DisableWebSSO = false;
        AllowInsecureForSession = false;

        IsLoggingIn = false;
        LoggedIn = false;
        Cancelled = true;

        Managers.FileSystem.FileSystemManager.Invalidate(true);
    }

    public static void Reconnected()
    {
        LoggedIn = true;
    }

    /// <summary>
    /// The flags are set synchronously so IsLoggingIn is visible before the background work starts.
    /// A stored AuthToken selects the refresh-token path; otherwise a full login runs, with SSO
    /// chosen by DecideWhetherToUseSSO. Both paths continue to GetUserProfile, and both report
    /// failure to callback, which defaults to LoginResult.
    /// </summary>
    public static void SignIn(bool useSSOHint, bool forbidSSO = false, LoginToGalsatecCallback callback = null)
    {
        if (callback == null)
        {
            callback = LoginResult;
        }

        IsLoggingIn = true;
        Cancelled = false;
        LoggedIn = false;

        ThreadUtils.RunActionInBackground(async () =>
        {
            // Catches an Offline call made between scheduling and the start of the background
            // action.
            if (Cancelled)
            {
                callback?.Invoke(false, GalsatecError.CancelledError("Sign-in cancelled"));
                return;
            }

            // Each LoginDetails access reloads the configuration, so the check and SetLoginDetails
            // below read separate objects.
            if (!string.IsNullOrEmpty(LoginDetails.AuthToken))
            {
                IsUsingSSOForApplianceSignIn = false;

                GalsatecClient.SetLoginDetails(LoginDetails);

                await GalsatecClient.SendRefreshTokenRequest(true, () =>
                {
                    ThreadUtils.FireAsync(async () => { await GetUserProfile(callback); }, "Login.RefreshToken");
                }, error =>
                {
                    Logger.e("LoginManager: Refresh Token FAILED. Error=" + error);
                    callback?.Invoke(false, error);
                });
            }
            else
            {
                IsUsingSSOForApplianceSignIn = DecideWhetherToUseSSO(useSSOHint, forbidSSO);

                GalsatecClient.SetLoginDetails(LoginDetails);

                await GalsatecClient.Login(IsUsingSSOForApplianceSignIn, true, updatedLogin =>
                {
                    if (updatedLogin == null)
                    {
                        GalsatecError error = new(new NullReferenceException("Null updatedLogin"), "Null updatedLogin");
                        callback?.Invoke(false, error);
                        return;
                    }

                    // Saved before the profile request so later LoginDetails reads return the
                    // updated tokens.
                    Settings.LoginConfiguration.SaveLogin(updatedLogin);
                    ThreadUtils.FireAsync(async () => { await GetUserProfile(callback); }, "Login.Login");

                }, error =>
                {
                    Logger.e("LoginManager: Login FAIL. Error=" + error);
                    callback?.Invoke(false, error);
                });
            }
        });
    }

    /// <summary>
    /// Resumes at the profile stage only while a sign-in is still marked in progress; the null
    /// callback makes LoginResult handle the result.
    /// </summary>
    public static void LoginToGalsatecPhaseII()
    {
        if (IsLoggingIn)
        {
            ThreadUtils.RunActionInBackground(async () => { await GetUserProfile(null); });
        }
    }

    /// <summary>
    /// Resets the same flags as SignIn without any network call, ahead of a browser-based sign-in
    /// that finishes in SignedInUsingWeb.
    /// </summary>
    public static void SigningInUsingWeb()
    {
        IsLoggingIn = true;
        Cancelled = false;
        LoggedIn = false;
    }

    /// <summary>
    /// allowInsecure can only turn the session override on. The client gets the stored LoginDetails
    /// together with signInTokens, and the profile fetch then reports to LoginResult.
    /// </summary>
    public static async Task SignedInUsingWeb(GalsatecLogin loginDetails, GalsatecTokens signInTokens, bool allowInsecure)
    {
        Logger.i("LoginManager: WebSignIn signed-in");

        if (allowInsecure)
        {
            AllowInsecureForSession = true;
        }

        GalsatecClient.SetLoginDetails(LoginDetails, signInTokens);
        await GetUserProfile(null);
    }

    public static void LoginResult(bool isSuccess, GalsatecError error)
    {
        // A success moves to SignedIn only while IsLoggingIn is still true, so a result arriving
        // after Offline or after the password-change branch does not change state.
        if (isSuccess)
        {
            Logger.i("LoginManager: User has signed-in");

            if (IsLoggingIn)
            {
                IsLoggingIn = false;
                LoggedIn = true;
                StartupManager.UpdateState(StartupState.SignedIn);
            }
            return;
        }

        // Device-approval and 2FA errors return here with no alert and no state change.
        if (ShouldSignInErrorbeIgnored(error))
        {
            return;
        }

        // Branches are tested in order and the first match wins; cancellation is checked before
        // the re-authentication test, and that test comes before all the exception-type branches.
        if (error?.Exception is GalsatecCancelException)
        {
            Logger.w("LoginManager: Login Cancelled. Message=" + error.Reason);
            StartupManager.UpdateState(StartupState.SignInFailed);
        }
        else if (GalsatecBaseClient.DoesUserNeedsToSignInAgainForError(error, IsUsingSSOForApplianceSignIn))
        {
            ShowError(error);

            if (IsLoggingIn)
            {
                Logger.w("LoginManager: User needs to verify account");
                StartupManager.UpdateState(StartupState.VerifyAccount);
            }
        }
        else if (error?.Exception is GalsatecWebSignInException)
        {
            Logger.e($"LoginManager: Web Sign-in error. Reason: {error}");

            if (IsLoggingIn)
            {
                ShowError(null, Strings.ERROR_LOGIN_FAILED);
                StartupManager.UpdateState(StartupState.SignInFailed);
            }
        }
        else if (error?.Exception is GalsatecInvalidCertificateException) 
        {
            Logger.w("LoginManager: Invalid certificate");
            ShowCertificateError();
        }
        else if (error?.Exception is GalsatecPlatformDeniedException)
        {
            Logger.w("LoginManager: Platform denied");

            if (IsLoggingIn)
            {
                StartupManager.UpdateState(StartupState.PlatformDenied);
            }
        }
        else if (error?.Exception is GalsatecPasswordChangeException)
        {
            Logger.w("LoginManager: User needs to change password");

            // Clearing IsLoggingIn here means later success or failure results are treated as not
            // signing in.
            IsLoggingIn = false;
            StartupManager.UpdateState(StartupState.PasswordChangeRequired);
        }
        else if (error?.Exception is GalsatecPasswordIncorrectException || error?.Exception is GalsatecInvalidCredentialsException)
        {
            Logger.w("LoginManager: invalid credentials");
            ShowError(error);

            StartupManager.UpdateState(StartupState.InvalidCredentials);
        }
        else if (error?.Exception is GalsatecAccountLockedException)
        {
            Logger.w("LoginManager: Account Locked!");
            ShowError(error);

            StartupManager.UpdateState(StartupState.NoAccountSetup);
        }
        else if (error?.Exception is GalsatecPasswordChangeDisabledException)
        {
            Logger.w("LoginManager: Password change disabled!");
            ShowError(error, Strings.PASSWORD_CHANGE_DISABLED);

            StartupManager.UpdateState(StartupState.SignInFailed);
        }
        else if (error?.Exception is GalsatecInvalidRequestSignatureException)
        {
            Logger.w("LoginManager: Invalid signing request signature!");

            // The stored signing key is removed before the failure is shown and the state is set.
            GalsatecRequestSigner.DeleteSigningKey();

            ShowError(null, Strings.MESSAGE_MISSING_REQUEST_SIGNATURE);

            StartupManager.UpdateState(StartupState.SignInFailed);

        }
        else if (error?.Exception is GalsatecNotFoundException)
        {
            Logger.w("LoginManager: Sign-in endpoint not found - not a Galsatec Appliance?");

            ShowError(null, Strings.SERVER_NOT_SUPPORTED);

            StartupManager.UpdateState(StartupState.SignInFailed);

        }
        else if (IsLoggingIn)
        {
            Logger.w($"LoginManager: Login Failed. Reason: {error}");

            ShowError(null, Strings.ERROR_LOGIN_FAILED);

            StartupManager.UpdateState(StartupState.SignInFailed);
        }
        else
        {
            Logger.w($"LoginManager: Error={error}");
            ShowError(error);
        }
    }

    /// <summary>
    /// Writes status flags and the profile's text form; for tokens it writes only whether a refresh
    /// token exists. ServerAddress and HasSignInToken each reload the stored login.
    /// </summary>
    public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
    {
        await writer.WriteLineAsync("Settings:");

        await writer.WriteLineAsync($"  - Signed-in: {LoggedIn}");
        await writer.WriteLineAsync($"  - Signing-in: {IsLoggingIn}");
        await writer.WriteLineAsync($"  - Cancelled: {Cancelled}");
        await writer.WriteLineAsync($"  - AllowInsecureForSession: {AllowInsecureForSession}");
        await writer.WriteLineAsync($"  - ServerAddress: " + ServerAddress);
        await writer.WriteLineAsync($"  - HasRefreshToken: {HasSignInToken}");
        await writer.WriteLineAsync($"  - UserElectedToDisableWebSSO: {DisableWebSSO}");
        await writer.WriteLineAsync($"  - IsUsingSSOForApplianceSignIn: {IsUsingSSOForApplianceSignIn}");
        await writer.WriteLineAsync("");

        if (UserProfile != null)
        {
            await writer.WriteLineAsync(UserProfile.ToString());
        }
    }

    #region Private methods

    /// <summary>
    /// Fetches the profile, checks pending uploads against the previously signed-in user, stores
    /// the profile and label, then runs GetShares in the background with the same callback.
    /// </summary>
    private static async Task GetUserProfile(LoginToGalsatecCallback callback)
    {
        if (callback == null)
        {
            callback = LoginResult;
        }

        if (Cancelled)
        {
            callback?.Invoke(false, GalsatecError.CancelledError("Cancelled (user profile)"));
            return;
        }

        await GalsatecClient.GetUserData(false, userProfile =>
        {
            // Runs before UserProfile is assigned, because that setter overwrites
            // Configuration.SignedInUsername, which CheckPendingUploads reads as the previous
            // user.
            CheckPendingUploads(userProfile.Username, shouldContinue =>
            {
                if (!shouldContinue)
                {
                    callback?.Invoke(false, GalsatecError.CancelledError("cancelled (pending uploads)"));
                    return;
                }

                // Captured before the update so UpdateVolumeLabel compares the old value with the
                // new one.
                string currentVolumeLabel = Configuration.VolumeLabel;
                UserProfile = userProfile;

                UpdateVolumeLabel(userProfile, currentVolumeLabel);

                ThreadUtils.RunActionInBackground(() => { GetShares(callback); });
            });
        }, error =>
        {
            Logger.e("LoginManager: Get User Profile FAILED. Error=" + error);
            callback?.Invoke(false, error);
        });
    }

    /// <summary>
    /// Updates only the profile and volume label; it skips the Cancelled check, pending-upload
    /// check and share loading that sign-in performs.
    /// </summary>
    public static async Task RefreshUserProfile(RefreshUserProfileCallback callback)
    {
        await GalsatecClient.GetUserData(false, userProfile =>
        {
            string currentVolumeLabel = Configuration.VolumeLabel;

            UserProfile = userProfile;
            UpdateVolumeLabel(userProfile, currentVolumeLabel);

            callback?.Invoke(true, null);

        }, error =>
        {
            Logger.w("LoginManager: Failed to refresh user profile. Reason: " + error.Reason);
            callback?.Invoke(false, error);
        });
    }

    /// <summary>
    /// A null label leaves the current one in place. The comparison is ordinal and case-sensitive:
    /// old "Work" and new "work" differ, so Configuration is updated and the drive's label is
    /// refreshed, while equal labels do nothing.
    /// </summary>
    private static void UpdateVolumeLabel(GalsatecUserProfile userProfile, string currentVolumeLabel)
    {
        string newVolumeLabel = userProfile.VolumeLabel;

        if (newVolumeLabel != null)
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
    /// forbidSSO always wins. Otherwise SSO is used if auto sign-in is configured or the hint asks
    /// for it, and the result is true whatever the UPN lookup reports.
    /// </summary>
    private static bool DecideWhetherToUseSSO(bool useSSOHint, bool forbidSSO)
    {
        if (forbidSSO)
        {
            return false;
        }

        bool useSSO = false;

        if (Configuration.IsSSOAutoSignIn || useSSOHint)
        {
            Configuration.WindowsUserUPN(true, (success, upnName) =>
            {
                // Writes to the object returned by this LoginDetails read; that object is never
                // passed to SaveLogin.
                LoginDetails.Username = upnName;
            });

            useSSO = true;
        }

        return useSSO;
    }

    /// <summary>
    /// Continues at once when there are no uploads or the last user matches. For example, with 3
    /// pending uploads, a last user of userA and a new user of userB, a Yes/No warning is shown.
    /// With no recorded user, Strings.UNKNOWN stands in, which normally does not match, so the
    /// warning appears.
    /// </summary>
    private static void CheckPendingUploads(string currentUsername, PendingUploadsHandler callback)
    {
        if (UploadManager.UploadCount == 0)
        {
            Logger.i("LoginManager: Continuing sign-in - no pending uploads");
            callback?.Invoke(true);
            return;
        }

        string lastUsername = Configuration.SignedInUsername ?? Strings.UNKNOWN;

        if (string.Equals(currentUsername, lastUsername))
        {
            Logger.i("LoginManager: Continuing sign-in - pending uploads for current user");
            callback?.Invoke(true);
            return;
        }

        string message = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOADS_PENDING_WARNING,
            "user", lastUsername,
            LocaliseOptions.AppendAreYouSure);

        // The dialog needs the UI thread, and the decision is then handed back to a background
        // thread before the callback runs.
        ThreadUtils.RunActionOnUIThread(() =>
        {
            MessageBoxResult result = UIUtils.AlertYN(null, message, MessageBoxImage.Warning, Strings.YES, Strings.NO,
                SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault);

            bool shouldContinue = result == MessageBoxResult.Yes;

            ThreadUtils.RunActionInBackground(() =>
            {
                if (!shouldContinue)
                {
                    Logger.w("LoginManager: User decided to cancel sign-in due to pending uploads");
                    callback?.Invoke(false);
                    return;
                }

                Logger.w("LoginManager: *** User decided to clear pending uploads for " + lastUsername + " ***");

                // Accepting discards the cached data, including the previous user's pending
                // uploads, before sign-in continues.
                CacheCleanerManager.ClearCache("LoginManager.PendingUploads", true);
                callback?.Invoke(true);
            });
        });
    }

    /// <summary>
    /// Registry settings are invalidated before the security check. A BitLocker or antivirus
    /// failure sets its own state and returns without invoking callback; any other security
    /// exception is reported through callback.
    /// </summary>
    private static async Task GetShares(LoginToGalsatecCallback callback)
    {
        if (callback == null)
        {
            callback = LoginResult;
        }

        WindowsRegistrySettings.Invalidate();

        Logger.i("LoginManager[ListShares]: Checking Security Protection");
        Exception exception = SecurityManager.CheckSecurityProtection(true);

        if (exception != null)
        {
            if (exception is GalsatecBitlockerException)
            {
                StartupManager.UpdateState(StartupState.SignInFailedNoBitlocker);
                return;
            }

            if (exception is GalsatecAntivirusException)
            {
                StartupManager.UpdateState(StartupState.SignInFailedNoAntivirus);
                return;
            }

            GalsatecError galsatecError = new(exception, Strings.SECURITY_THREAT_DETECTED);
            callback.Invoke(false, galsatecError);
            return;
        }

        // Cancelled is checked again after the optional SSO password prompt, because the prompt
        // can take time and the user may go offline meanwhile.
        await SSOPasswordWindow.AskUserForSSOPasswordIfRequired(UserProfile, () =>
        {
            if (Cancelled)
            {
                callback?.Invoke(false, GalsatecError.CancelledError("cancelled (loading shares)"));
            }
            else
            {
                StartupManager.UpdateState(StartupState.LoadingShares);

                ThreadUtils.FireAsync(() => GalsatecClient.GetShares(false, shares =>
                {
                    if (Cancelled)
                    {
                        callback?.Invoke(false, GalsatecError.CancelledError("Cancelled (loaded shares)"));
                        return;
                    }

                    // Shares are mounted before success is reported, so LoginResult sees them
                    // already in place.
                    FileSystemManager.MountedShares = shares;
                    callback?.Invoke(true, null);
                }, error =>
                {
                    Logger.e($"LoginManager[ListShares]: Failed. Reason: {error}");
                    callback?.Invoke(false, error);
                }), "Login.LoadShares");
            }
        });
    }

    /// <summary>
    /// An explicit message replaces the mapped one; the alert is always shown on the UI thread.
    /// </summary>
    private static void ShowError(GalsatecError error, string message = null)
    {
        ThreadUtils.RunActionOnUIThread(() =>
        {
            message ??= UIUtils.MapErrorToMessage(error);
            UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
        });
    }

    /// <summary>
    /// When the configuration disables certificate prompts, it goes straight to SignInInsecurely;
    /// otherwise Yes selects SignInInsecurely and any other answer selects RejectedBadCertificate.
    /// </summary>
    private static void ShowCertificateError()
    {
        if (Configuration.IsDisableCertificatePrompts)
        {
            StartupManager.UpdateState(StartupState.SignInInsecurely);
            return;
        }

        ThreadUtils.RunActionOnUIThread(() =>
        {
            string address = NetUtils.NiceHostname(LoginDetails.ServerAddress);

            string message = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_CERT_FAILURE_SERVER,
                "server", address, LocaliseOptions.AppendAreYouSure);

            MessageBoxResult result = UIUtils.Alert(null, message, MessageBoxButton.YesNo, MessageBoxImage.Question, HorizontalAlignment.Center);

            if (result == MessageBoxResult.Yes)
            {
                StartupManager.UpdateState(StartupState.SignInInsecurely);
            }
            else
            {
                StartupManager.UpdateState(StartupState.RejectedBadCertificate);
            }
        });
    }

    /// <summary>
    /// Device approval and both 2FA exceptions are ignored by LoginResult; all other errors,
    /// including null, are not.
    /// </summary>
    private static bool ShouldSignInErrorbeIgnored(GalsatecError error)
    {
        if (error?.Exception is GalsatecDeviceNotApprovedException)
        {
            return true;
        }

        if (error?.Exception is Galsatec2FASetupException || error?.Exception is Galsatec2FAChallengeException)
        {
            return true;
        }

        return false;
    }

    #endregion
}
