/*
 * Enumerates the startup and sign-in states that OnStateChange listeners receive: mounting the
 * drive, signing in, loading and refreshing shares, updates, sign-out, shutdown, and many distinct
 * sign-in failure outcomes.
 */
namespace Galsatec.Managers.Startup
{
    /// <summary>
    /// Members take default integer values from zero in declaration order, so inserting or
    /// reordering members changes the number of every later state.
    /// </summary>
    public enum StartupState
    {
        None,
        StartingUp,
        MountingDrive,
        WaitForConnectionToServer,
        AutoSignIn,
        LoadingShares,
        SignInInsecurely,
        AutoInsecureSignIn,
        AbortAutomatedSignIn,
        AbortManualSignIn,
        Congratulations,
        GalsatecDriveOffline,
        MountFailed,
        MountTakingLongerThanExpected,
        MountDiedUnexpectedly,
        NoAccountSetup,
        ShowSignIn,
        SignInFailed,
        SignInFailedNoAntivirus,
        SignInFailedNoBitlocker,
        SignedIn,
        SignOut,
        SignedOut,
        Shutdown,
        RefreshGalsatecShares,
        RefreshGalsatecSharesComplete,
        InstallingUpdate,
        PlatformDenied,
        PasswordChangeRequired,
        ProcessingTwoFactorEvent,
        VerifyAccount,
        InvalidCredentials,
        RejectedBadCertificate,
        DeviceNotApproved,
        TwoFactorProviderNotSupported,
        NoResponseFromService,
    }
}
