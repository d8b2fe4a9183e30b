/*
 * Runs the client's life cycle as a static state machine. Startup starts the background managers,
 * subscribes to network-change and session-ending events, then raises StartingUp on a background
 * thread. UpdateState records the previous and new state, raises OnStateChange, then acts on the
 * new state. Many of its cases call helpers that call UpdateState again from callbacks, so a chain
 * such as StartingUp → MountingDrive → WaitForConnectionToServer → AutoSignIn moves forward as
 * each step completes. Static flags such as IsStartingUpAutomatically, FirstInstall, LastState and
 * SignInAddressWindow carry context between transitions. Once Shutdown or InstallingUpdate is
 * reached, later state requests are dropped, and ShutdownGalsatec unmounts the drive and ends the
 * WPF application on the UI thread.
 */
using Galsatec.Database;
using Galsatec.FileSystem;
using Galsatec.IconHandlerPipe;
using Galsatec.Managers.Cache;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.SSE;
using WelriNia;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.UI.Services.LinkService;
using Galsatec.UI.Update;
using Galsatec.UI.WebCustomFields;
using Galsatec.UI.WebSearch;
using Galsatec.Utils;
using System;
using System.Threading;
using System.Windows;

namespace Galsatec.Managers
{
    /// <summary>
    /// Every member is static, so there is one state machine per process. UpdateState calls itself
    /// from many of its cases, so a chain of transitions runs on whichever thread made the first
    /// call, unless a step hands off to a callback or the UI thread.
    /// </summary>
    class StartupManager
    {
        /// <summary>
        /// Raised with every accepted state before that state's case runs, including passing states
        /// that at once chain to another. It is not raised for requests dropped after shutdown has
        /// begun.
        /// </summary>
        public static event OnStateChange OnStateChange;
        /// <summary>
        /// The single sign-in window. ShowLogin and LoginInsecurely create it, and CloseLoginWindow
        /// and the SignedOut case clear it, all on the UI thread. Null means no window is open,
        /// which decides whether ShowLogin creates a new window or brings the existing one forward.
        /// </summary>
        public static ServerAddressWindow SignInAddressWindow { get; private set; } = null;
        /// <summary>
        /// True from the moment a share refresh is accepted until its completion callback finishes,
        /// so only one refresh runs at a time.
        /// </summary>
        public static bool IsRefreshingMyFiles { get; private set; }  = false;
        /// <summary>
        /// Debounces network-change notifications: it is set when a change is accepted and cleared
        /// five seconds later on a background thread, so changes arriving in between are dropped.
        /// </summary>
        public static bool NetworkAddressChanging { get; private set; } = false;
		/// <summary>
		/// True from Startup until a state needs the user or ends the automatic path. It decides
		/// whether a successful mount goes on to wait for the server, whether server availability
		/// leads to AutoSignIn, and how NoAccountSetup and InvalidCredentials behave.
		/// </summary>
		public static bool IsStartingUpAutomatically { get; private set; } = false;
        /// <summary>
        /// Keeps a single antivirus wait pending. It is set before the wait starts and cleared when
        /// the callback runs, whether or not the wait was canceled.
        /// </summary>
        static bool ReconnectingDrive = false;

		public static StartupState CurrentState { get; private set; } = StartupState.None;
        static bool Started { get; set; } = false;
        /// <summary>
        /// The state before the most recent accepted UpdateState. The SignInInsecurely and
        /// MountDiedUnexpectedly cases and the share refresh read it to choose their behaviour
        /// based on where the transition came from.
        /// </summary>
        static StartupState LastState { get; set; } = StartupState.None;
        /// <summary>
        /// Set in WaitForConnectionToServer when no server address is stored. It opens the sign-in
        /// window in first-install mode and makes SignedIn move on to Congratulations, which clears
        /// it.
        /// </summary>
        static bool FirstInstall { get; set; } = false;
		/// <summary>
		/// Holds the state to restore once a share refresh completes, captured on the refresh's
		/// background thread.
		/// </summary>
		static StartupState StatePriorToRefreshShares { get; set; } = StartupState.None;

		/// <summary>
		/// Only the first call does anything, because Started is set at once. Later calls return
		/// without starting managers or subscribing to events again.
		/// </summary>
		public static void Startup()
        {
            if (!Started)
            {
                Started = true;
                CurrentState = StartupState.None;
                IsStartingUpAutomatically = true;

                // At Startup: Kick off starting the app
                NotificationManager.InitialiseTaskBarIcon(Properties.Strings.STARTING_GALSATEC, () =>
                {
                    UIManager.Start();
                });

                // Start Managers, etc
                Logging.Logger.i("Startup[INIT] Starting managers");
                GalsatecIconPipe.Start();          // For communication between all of Galsatec's exe's
                WelriNiaComms.Start();      // For communication between the service exe and Galsatec exe
                TrashManager.Start();           // For determining when files/folders are deleted and cleaning up data
                CacheCleanerManager.Start();    // For determining when to cleanup cache on disk
                SystemPowerMonitor.Start();     // For determining when system is being prepared for offline vs power down
                ProcessFilterManager.Start();   // For determining Windows Explorer instances to only talk to the drive
                OpenFileManager.Start();        // For determining whether associated files are being edited
                UploadManager.Kick();           // Start the upload manager (to begin watching for any local changes)

                // Listen for Network Address Changes
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChange;

                // Wait for Shutdown Event
                Application.Current.SessionEnding += Application_SessionEnding;

                // Kick off starting the app in a background thread
                ThreadUtils.RunActionInBackground(() =>
                {
                    // The first transition runs off the calling thread, so the drive mount and the
                    // server wait chained from StartingUp do not block Startup's caller.
                    UpdateState(StartupState.StartingUp, true);
                });
            }
        }

        /// <summary>
        /// Logs the message, then on the UI thread builds an alert from the localised fatal-error
        /// text plus the message. The Shutdown state is requested only after the Alert call
        /// returns.
        /// </summary>
        public static void ShutdownWithFatalError(string message)
        {
            Logging.Logger.e("Galsatec: Fatal Error - " + message);
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string body = Properties.Strings.FATAL_ERROR + "\n\n" + message;
                UIUtils.Alert(null, body, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                UpdateState(StartupState.Shutdown, true);
            });
        }

        public static void ReconnectWhenAntivirusOnline()
        {
            // Only one wait for the antivirus may be pending. A second call made while one is
            // waiting returns at once.
            if (ReconnectingDrive)
            {
                return;
            }
            ReconnectingDrive = true;
            ThreadUtils.RunActionInBackground(() =>
            {
                Logging.Logger.i("Drive[RECONNECT] Waiting for Antivirus before remounting drive");
                // On cancel nothing is reconnected, but the flag is still cleared below so a later
                // call can start a new wait.
                SecurityManager.NotifyWhenAntivirusComesBackOnline((bool canceled) =>
                {
                    if (!canceled)
                    {
                        NotificationManager.ShowInfo(LocaliseManager.StringWithOption(Properties.Strings.ANTIVIRUS_BACK_ONLINE, LocaliseOptions.AppendReconnectingDrive), true);
                        LoginManager.Reconnected();
                        FileSystemManager.Invalidate();
                        // Going straight to SignedIn reuses its full sign-in path: the cache is
                        // cleared, pointers and bookmarks are verified, and server-sent events
                        // restart.
                        UpdateState(StartupState.SignedIn, true);
                    }
                    ReconnectingDrive = false;
                });
            });
        }

        /// <summary>
        /// Central dispatcher. A nested call overwrites both fields. For example, VerifyAccount
        /// calls UpdateState(ShowSignIn), which leaves CurrentState = ShowSignIn and LastState =
        /// VerifyAccount after both calls return. Cases that chain this way therefore end in the
        /// last state of the chain.
        /// </summary>
        public static void UpdateState(StartupState state, bool logState = true)
        {
            // Shutdown and InstallingUpdate are terminal. Once either one is current, every later
            // request is logged and dropped, including another Shutdown, so the shutdown cases are
            // not run again through this method.
            if (CurrentState == StartupState.Shutdown || CurrentState == StartupState.InstallingUpdate)
            {
                Logging.Logger.shutdown($"Ignoring state '{state}' when shutting down");
                return;
            }

            // LastState is set before the switch so that cases which branch on it see the state
            // the transition came from.
            LastState = CurrentState;
            CurrentState = state;
            if (logState)
            {
                Logging.Logger.i($"State[CHANGE] {LastState} -> {CurrentState}");
            }
            // Raised before the case runs, so listeners see even a state that is replaced at once
            // by a chained call.
            OnStateChange?.Invoke(state);

            switch (state)
            {
                case StartupState.NoResponseFromService:
                    // Losing contact with the service is treated as fatal: an alert is shown, and
                    // then the state becomes Shutdown.
                    ShutdownWithFatalError("Cannot communicate with service");
                    break;

                case StartupState.RefreshGalsatecShares:
                    // A request made while a refresh is running still updates CurrentState and
                    // raises the event, but starts nothing.
                    if (!IsRefreshingMyFiles)
                    {
                        IsRefreshingMyFiles = true;
                        NotificationManager.ShowSilentInfo(Properties.Strings.REFRESH_MY_FILES, true);
                        ThreadUtils.RunActionInBackground(() =>
                        {
                            // Read on the background thread. It is normally the state before
                            // RefreshGalsatecShares, unless another transition happened before
                            // this line ran.
                            StatePriorToRefreshShares = LastState;
                            RefreshGalsatecShares(() =>
                            {
                                var stateBeforeComplete = CurrentState;
                                UpdateState(StartupState.RefreshGalsatecSharesComplete, true);
                                // Assigned directly rather than through UpdateState, so the
                                // restored state is neither logged, raised to OnStateChange nor
                                // acted on again; the Complete state is raised first so listeners
                                // still see the refresh end. A state reached while the refresh
                                // ran (shutdown, sign-out) is kept instead.
                                if (CurrentState == StartupState.RefreshGalsatecSharesComplete)
                                {
                                    // Example: SignedIn → RefreshGalsatecShares. When the refresh
                                    // ends, the snapshot is RefreshGalsatecShares, so
                                    // UpdateState(Complete) runs and then CurrentState becomes
                                    // SignedIn again, while LastState stays RefreshGalsatecShares.
                                    CurrentState = stateBeforeComplete == StartupState.RefreshGalsatecShares
                                        ? StatePriorToRefreshShares
                                        : stateBeforeComplete;
                                }
                                // Cleared last; until then any further RefreshGalsatecShares
                                // request is ignored, which keeps only one refresh running at a
                                // time.
                                IsRefreshingMyFiles = false;
                            });
                        });
                    }
                    break;

                // This state has no action of its own. It exists so that OnStateChange listeners
                // can see the refresh end.
                case StartupState.RefreshGalsatecSharesComplete:
                    break;

                case StartupState.Shutdown:
                    // Normal exit: unmounts the drive and stops the application without stopping
                    // the service.
                    ShutdownGalsatec(false);
                    break;

                case StartupState.InstallingUpdate:
                    // Same path as Shutdown, but it first tells the service to stop, ahead of an
                    // upgrade.
                    ShutdownGalsatec(true);
                    break;

                case StartupState.StartingUp:
					// The update manager starts before the offline-files manager and the drive
					// mount, and only when automatic updates are enabled.
					if (Configuration.IsAutomaticUpdatesEnabled)
					{
						UpdateManager.Instance.Startup();
					}
					OfflineFilesManager.Start();
					MountDrive();
                    break;

                case StartupState.WaitForConnectionToServer:
                    WaitForConnectionToServer();
                    break;

                case StartupState.SignInInsecurely:
                    // When this state follows AutoSignIn, no window is shown and the automatic
                    // insecure state signs in directly. Otherwise any open sign-in window is
                    // closed, and LoginInsecurely drives the insecure sign-in through a window.
                    if (LastState == StartupState.AutoSignIn)
                    {
                        // We never sign-in insecurely automatically
                        UpdateState(StartupState.AutoInsecureSignIn, true);
                    }
                    else
                    {
                        CloseLoginWindow();
                        LoginInsecurely();
                    }
                    break;

                case StartupState.AutoSignIn:
                    AttemptAutoSignIn();
                    break;

                case StartupState.ProcessingTwoFactorEvent:
                    NotificationManager.ShowInfo(Properties.Strings.TWO_FACTOR_REQUIRED);
                    CloseLoginWindow();
                    break;

                case StartupState.AutoInsecureSignIn:
                    // The insecure flag is set before SignIn so that it applies to this attempt.
                    // SSO is used only when it is both configured for auto sign-in and available.
                    LoginManager.AllowInsecureForSession = true;
                    LoginManager.SignIn(
                        Configuration.IsSSOAutoSignIn && Configuration.IsSSOAvailable,
                        false, null);
                    break;

                case StartupState.LoadingShares:
                    NotificationManager.ShowSilentInfo(Properties.Strings.LOADING_MY_FILES, true);
                    break;

                case StartupState.SignedIn:
                    // Clears the automatic flag here and again inside SignedIn, closes the login
                    // window, then runs the sign-in steps.
                    IsStartingUpAutomatically = false;
                    CloseLoginWindow();
                    SignedIn();
                    break;

                case StartupState.Congratulations:
                    FirstInstall = false;
                    ShowSetupComplete();
                    break;

                case StartupState.SignInFailedNoAntivirus:
                    IsStartingUpAutomatically = false;
                    // The tooltip keeps the antivirus message while the background wait for the
                    // antivirus runs.
                    NotificationManager.ToolTip = Properties.Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    ReconnectWhenAntivirusOnline();
                    break;

                case StartupState.MountFailed:
                    IsStartingUpAutomatically = false;
                    MountFailed();
                    break;

                case StartupState.MountDiedUnexpectedly:
                    IsStartingUpAutomatically = false;
                    // Remounts unless the drive died right after a manual sign-in was aborted.
                    // Because the flag was just cleared, a successful remount ends in None rather
                    // than waiting for the server.
                    if (LastState != StartupState.AbortManualSignIn)
                    {
                        NotificationManager.ShowInfo(Properties.Strings.REMOUNTING_DRIVE);
                        MountDrive();
                    }
                    break;

                case StartupState.SignInFailedNoBitlocker:
                    IsStartingUpAutomatically = false;
                    // A BitLocker failure is handled as a sign-out, which chains through SignedOut
                    // to ShowSignIn.
                    NotificationManager.ToolTip = Properties.Strings.SECURITY_BITLOCKER_NOT_PROTECTED;
                    UpdateState(StartupState.SignOut, true);
                    break;

                case StartupState.GalsatecDriveOffline:
                    // Only ends the automatic path. Nothing here remounts or retries.
                    IsStartingUpAutomatically = false;
                    break;

                case StartupState.SignOut:
                    SignOut();
                    break;

                case StartupState.SignedOut:
                    // Closes the sign-in window and marks the tray offline before showing sign-in
                    // again, so ShowLogin creates a new window.
                    LoginManager.SignedOut();
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        SignInAddressWindow?.Close();
                        SignInAddressWindow = null;
                    });
                    NotificationManager.ToolTip = Properties.Strings.SIGNED_OUT;
                    NotificationManager.Online = false;
                    UpdateState(StartupState.ShowSignIn, true);
                    break;

                case StartupState.PasswordChangeRequired:
                    CloseLoginWindow();
                    // A password change needs the stored username to build the new login. Without
                    // one, the user is sent back to sign-in with an edit-account message.
                    if (string.IsNullOrEmpty(LoginManager.LoginDetails?.Username))
                    {
                        NotificationManager.ShowInfo(Properties.Strings.MESSAGE_EDIT_ACCOUNT, true);
                        UpdateState(StartupState.ShowSignIn, true);
                    }
                    else
                    {
                        ChangePasswordRequired();
                    }
                    break;

                case StartupState.InvalidCredentials:
                    // Acts only during automatic startup. During a manual sign-in the open window
                    // handles the error, so nothing is done here.
                    if (IsStartingUpAutomatically)
                    {
                        // Login window will already be showing
                        IsStartingUpAutomatically = false;
                        UpdateState(StartupState.VerifyAccount, true);
                    }
                    break;

                case StartupState.AbortAutomatedSignIn:
                    // Unlike AbortManualSignIn, this leaves any window open and reports a sign-out
                    // rather than going offline.
                    IsStartingUpAutomatically = false;
                    ReachabilityClient.CancelWaitingForServerToBecomeAvailable();
                    LoginManager.SignedOut();
                    break;

                case StartupState.AbortManualSignIn:
                    CloseLoginWindow();
                    ReachabilityClient.CancelWaitingForServerToBecomeAvailable();
                    LoginManager.Offline();
                    break;

                case StartupState.NoAccountSetup:
                    // Called before the flag is cleared, because NoAccountSetup reads the flag to
                    // decide whether to skip the prompt. It also clears the flag itself, so the
                    // next line only matters when the flag was already false.
                    NoAccountSetup();
                    IsStartingUpAutomatically = false;
                    break;

                case StartupState.RejectedBadCertificate:
                    // A rejected certificate is handled the same way as any other failed sign-in.
                    UpdateState(StartupState.SignInFailed, true);
                    break;

                case StartupState.ShowSignIn:
                    IsStartingUpAutomatically = false;
                    ShowLogin();
                    break;

                case StartupState.VerifyAccount:
                    IsStartingUpAutomatically = false;
                    CloseLoginWindow();
                    UpdateState(StartupState.ShowSignIn, true);
                    break;

                case StartupState.PlatformDenied:
                    CloseLoginWindow();
                    // The alert is queued on the UI thread, and SignInFailed is requested from
                    // this thread straight after.
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, Properties.Strings.PLATFORM_DENIED, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                    });
                    UpdateState(StartupState.SignInFailed, true);
                    break;

                case StartupState.DeviceNotApproved:
                    CloseLoginWindow();
                    break;

                case StartupState.MountingDrive:
                // Progress-only states. Listeners see them through OnStateChange, and nothing else
                // happens.
                case StartupState.MountTakingLongerThanExpected:
                    break;

                case StartupState.TwoFactorProviderNotSupported:
                    CloseLoginWindow();
                    TwoFactorProviderNotSupported();
                    break;

                case StartupState.SignInFailed:
                    // Ends the automatic path, closes the window, reports a sign-out and then
                    // shows sign-in again, leaving CurrentState = ShowSignIn.
                    IsStartingUpAutomatically = false;
                    CloseLoginWindow();
                    LoginManager.SignedOut();
                    UpdateState(StartupState.ShowSignIn, true);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Raises MountingDrive, then lets MountManager report the result through a callback. A
        /// failure here leads to GalsatecDriveOffline, not MountFailed.
        /// </summary>
        public static void MountDrive()
        {
            UpdateState(StartupState.MountingDrive, true);
            MountManager.MountDrive((Exception ex) =>
            {
                if (ex != null)
                {
                    // Didn't mount for one reason or other
                    Logging.Logger.e($"Drive[MOUNT] Failed. Reason: {ex.Message}");
                    UpdateState(StartupState.GalsatecDriveOffline, true);
                }
                else
                {
                    // Success
                    Logging.Logger.i("Drive[MOUNT] Success");
                    // During automatic startup a successful mount moves on to waiting for the
                    // server. Otherwise, as after a remount, the state returns to None and no
                    // sign-in is started.
                    if (IsStartingUpAutomatically)
                    {
                        UpdateState(StartupState.WaitForConnectionToServer, true);
                    }
                    else
                    {
                        UpdateState(StartupState.None, true);
                    }
                }
            });
        }

        /// <summary>
        /// Reports the failure, goes offline and raises GalsatecDriveOffline, which nests inside
        /// the MountFailed case, leaving LastState = MountFailed. The registry check is only
        /// logged, and the help dialog comes last on the UI thread.
        /// </summary>
        static void MountFailed()
        {
            NotificationManager.ShowError(Properties.Strings.DRIVE_MOUNT_FAILED);
            LoginManager.Offline();
            UpdateState(StartupState.GalsatecDriveOffline, true);

            if (!DokanyManager.RegistrySettingsMatchExpectedValues())
            {
                Logging.Logger.e("Startup[DOKANY] *** Registry Settings do not match their expected values ***");
            }
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // let the user know how to get out of Sophos's ML protection
                if (AlertWindow.ShowYN(null, Properties.Strings.DRIVE_MOUNT_FAILED, MessageBoxImage.Error, Properties.Strings.OK, Properties.Strings.HELP, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonDefault) == MessageBoxResult.No)
                {
                    ProcessUtils.StartBrowserWithUrl(SystemSettings.Drive.Mount.SophosBlockingLink);
                }
            });
        }

        static void TwoFactorProviderNotSupported()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string body = LocaliseManager.StringWithOption(Properties.Strings.CANCELLED_2FA_BAD_PROVIDER, LocaliseOptions.AppendPleaseContactYourSystemAdministrator);
                UIUtils.Alert(null, Properties.Strings.WHOOPS, body, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                // SignInFailed is requested from the UI thread after the alert returns, so the
                // sign-in window is shown again only once the alert has been handled.
                UpdateState(StartupState.SignInFailed, true);
            });
        }

        static void WaitForConnectionToServer()
        {
            // This is where FirstInstall is decided. With no stored server address there is
            // nothing to connect to, so the flow goes to account setup instead.
            FirstInstall = LoginManager.HasServerAddress == false;
            if (FirstInstall)
            {
                UpdateState(StartupState.NoAccountSetup, true);
                return;
            }

            // With clear-cache-on-exit enabled, the cache is also cleared at startup, but the
            // authentication details are kept.
            if (Configuration.IsClearCacheOnExit)
            {
                // Clear cache just upon basic exit
                PerformClearCacheOnExit("WaitForConnectionToServer", false);
            }

            NotificationManager.ShowSilentInfo(Properties.Strings.CONNECTING_TO_SERVER, true);
            ReachabilityClient.WaitForServerToBecomeAvailable(LoginManager.ServerAddress, false, () =>
            {
                // Continues only if startup is still automatic. If the user aborted or another
                // state cleared the flag while waiting, the server becoming available does
                // nothing.
                if (IsStartingUpAutomatically)
                {
                    UpdateState(StartupState.AutoSignIn, true);
                }
            });
        }

        /// <summary>
        /// Picks one of three paths: SSO sign-in; no sign-in, which goes to setup, when
        /// sign-out-on-exit is set or no token is stored; or sign-in with the stored token.
        /// </summary>
        static void AttemptAutoSignIn()
        {
            if (Configuration.IsSSOAutoSignIn && Configuration.IsSSOAvailable)
            {
                // SSO Auto Sign-In
                NotificationManager.ShowSilentInfo(Properties.Strings.SIGNING_IN, true);
                LoginManager.SignIn(true, false, null);
            }
            else
            {
                if (Configuration.IsSignOutOnExit)
                {
                    // Sign out when exiting the app
                    PerformClearCacheOnExit("AttemptAutoSignIn", true);
                    UpdateState(StartupState.NoAccountSetup, true);
                }
                else if (LoginManager.HasSignInToken == false)
                {
                    // We don't have any saved credentials or sign in tokens when autostarting
                    UpdateState(StartupState.NoAccountSetup, true);
                }
                else
                {
                    // We have a sign in token to use
                    NotificationManager.ShowSilentInfo(Properties.Strings.SIGNING_IN, true);
                    LoginManager.SignIn(false, false, null);
                }
            }
        }

        /// <summary>
        /// Clears the cache before pointers and bookmarks are checked, so they are checked against
        /// fresh data. On a first install the drive is not opened; Congratulations shows the
        /// setup-complete window instead.
        /// </summary>
        static void SignedIn()
        {
			IsStartingUpAutomatically = false;
			FileSystemCache.ClearAll();                     // New login (maybe a different user), invalidate EVERYTHING
            PointerManager.StartUp();                       // Verify all pointers to the server ID are okay (based on last connected)
            BookmarkManager.StartUp();                      // Verify all bookmarks to the server ID are okay (based on last connected)
            FileAssociationsManager.Startup();              // Verify all file associations
            NotificationManager.ToolTip = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.DRIVE_CONNECTED_STATUS, "status", Properties.Strings.ONLINE, LocaliseOptions.None);
            NotificationManager.Online = true;
            OfflineFilesManager.SignedIn();
            FileSystemManager.Invalidate();
            ServerSentEvents.SignedIn();

            if (FirstInstall)
            {
                UpdateState(StartupState.Congratulations, true);
            }
            else if (Configuration.IsOpenDriveAtStartup)
            {
                ProcessUtils.StartExplorerWithGalsatecDrive();
            }
        }

        /// <summary>
        /// Stops server events and uploads before reporting the sign-out. The nested chain ends
        /// with CurrentState = ShowSignIn and LastState = SignedOut.
        /// </summary>
        static void SignOut()
        {
            ServerSentEvents.SignedOut();
            FileSystemManager.Invalidate();
            UploadManager.StallUploadsInProgress();
            UpdateState(StartupState.SignedOut, true);
        }

        /// <summary>
        /// During automatic startup with the startup prompt disabled, no window is shown, and only
        /// the first run shows a ready-to-sign-in notice. In every other case, including manual
        /// setup, the sign-in window is shown.
        /// </summary>
        static void NoAccountSetup()
        {
            if (IsStartingUpAutomatically)
            {
                IsStartingUpAutomatically = false;
                if (WindowsRegistrySettings.IsPromptAtStartup == false)
                {
                    // Sign in prompt is disabled
                    if (Configuration.IsFirstRun)
                    {
                        NotificationManager.ShowInfo(Properties.Strings.GALSATEC_READY_TO_SIGN_IN, true);
                    }
                    Logging.Logger.i("Startup[NoAccount] Configured not to prompt at start-up");
                    return;
                }
            }
            UpdateState(StartupState.ShowSignIn, true);
        }

        /// <summary>
        /// Resets both clients, waits for the server, then fetches the share list. The callback
        /// runs on both GetShares outcomes, but only after the wait completes, so
        /// IsRefreshingMyFiles stays set until the server becomes available.
        /// </summary>
        static void RefreshGalsatecShares(Action callback)
        {
            Logging.Logger.i("Shares[REFRESH] Refreshing shares");
            ReachabilityClient.ResetClient();
            GalsatecClient.ResetClient();

            Logging.Logger.i("Shares[REFRESH] Checking connection to server");
            ReachabilityClient.WaitForServerToBecomeAvailable(LoginManager.ServerAddress, true, () =>
            {
                GalsatecClient.GetShares(true, (list) =>
                {
                    Logging.Logger.i($"Shares[REFRESH] Refreshed ({list.Count} shares)");
                    // The mounted shares are replaced before the cache, pointers and bookmarks are
                    // cleared, so later lookups rebuild their data against the new list.
                    FileSystemManager.MountedShares = list;

                    // Invalidate Cache and Pointers
                    FileSystemCache.ClearAll();
                    PointerManager.InvalidatePointers(Configuration.DriveLetter);
                    BookmarkManager.InvalidateBookmarks();

                    NotificationManager.ShowInfo(Properties.Strings.REFRESH_SUCCESS, true);
                    callback.Invoke();
                },
                (error) =>
                {
                    Logging.Logger.i($"Shares[REFRESH] Failed with reason: {error}");
                    NotificationManager.ShowError(Properties.Strings.REFRESH_FAILED);
                    callback.Invoke();
                });
            });
        }

        /// <summary>
        /// Skipped when MountManager is already disconnecting. After the unmount callback, whether
        /// or not the unmount failed, the web-view data is deleted and the application is shut down
        /// on the UI thread.
        /// </summary>
        static void ShutdownGalsatec(bool performingUpgrade)
        {
            FileAssociationsManager.Shutdown();

            if (MountManager.IsDisconnecting == false)
            {
                // We need to set IsDisconnecting, as the connection will die after the service has killed itself
                if (performingUpgrade)
                {
                    Logging.Logger.shutdown($"Shutting down Galsatec to perform an upgrade");
                    WelriNiaComms.SendStopServiceMessage();
                }

                if (Configuration.IsSignOutOnExit || Configuration.IsClearCacheOnExit)
                {
                    // Sign-out-on-exit also clears the authentication details; clear-cache-on-exit
                    // alone clears only the cache.
                    PerformClearCacheOnExit("ShutdownGalsatec", Configuration.IsSignOutOnExit);
                }

                MountManager.UnmountDrive((Exception errorException) =>
                {
                    if (errorException == null)
                    {
                        Logging.Logger.shutdown($"Unmounted Drive");
                    }
                    else
                    {
                        Logging.Logger.shutdown($"Failed to unmount Drive. Reason: {errorException.Message}");
                    }

                    // Delete stale web view user data
                    LinkServiceWindow.DeleteStaleUserData();
                    WebSignInWindow.DeleteStaleUserData();
                    CustomFieldsWindow.DeleteStaleUserData();
                    WebSearchWindow.DeleteStaleUserData();
                    UpdateWindow.DeleteStaleUserData();

                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        // The service link and the database are closed before
                        // Application.Shutdown, on the UI thread where the WPF application runs.
                        WelriNiaComms.Stop();
                        GalsatecDatabase.CloseDatabase();
                        Application.Current.Shutdown();
                    });
                });
            }
        }

        /// <summary>
        /// Both branches clear the cache with the same arguments. Only clearUserDetails adds the
        /// authentication clear. The source tag labels the log lines and is passed to the cache
        /// cleaner.
        /// </summary>
        static void PerformClearCacheOnExit(string source, bool clearUserDetails)
        {
            if (clearUserDetails)
            {
                Logging.Logger.i($"ClearCache[{source}] Clear cache (sign-out-on-exit)");
                CacheCleanerManager.ClearCache(source, true);

                Logging.Logger.i($"ClearCache[{source}] Clear user auth (sign-out-on-exit)");
                LoginConfiguration.ClearAuthenticationDetails();
            }
            else
            {
                Logging.Logger.i($"ClearCache[{source}] Clear cache on exit");
                CacheCleanerManager.ClearCache(source, true);
            }
        }

        /// <summary>
        /// Reuses an existing sign-in window when there is one. A new window is created with the
        /// second argument false, which is the value ShowLogin passes only when FirstInstall is
        /// false.
        /// </summary>
        static void LoginInsecurely()
        {
            LoginManager.AllowInsecureForSession = true;
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (SignInAddressWindow == null)
                {
                    SignInAddressWindow = new ServerAddressWindow(LoginManager.LoginDetails, false);
                }
                SignInAddressWindow.SignInInsecurely();
            });
        }

        /// <summary>
        /// A new window is shown with ShowDialog, which is modal in WPF, so this UI-thread action
        /// does not return until that window closes. An existing window is brought forward and
        /// given the current login details instead.
        /// </summary>
        static void ShowLogin()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (SignInAddressWindow == null)
                {
                    SignInAddressWindow = new ServerAddressWindow(LoginManager.LoginDetails, FirstInstall);
                    SignInAddressWindow.ShowDialog();
                }
                else
                {
                    // Not first run
                    SignInAddressWindow.BringIntoView();
                    SignInAddressWindow.Focus();
                    SignInAddressWindow.Activate();
                    SignInAddressWindow.Visibility = Visibility.Visible;
                    SignInAddressWindow.UpdateLoginDetails(LoginManager.LoginDetails);
                }
            });
        }

        static void CloseLoginWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                SignInAddressWindow?.Close();
                SignInAddressWindow = null;
            });
        }

        /// <summary>
        /// The password callback runs the sign-in on a background thread with the new password and
        /// the stored server and username. Because ShowDialog is modal, Canceled is checked only
        /// after the window closes, and a cancel goes back to sign-in.
        /// </summary>
        static void ChangePasswordRequired()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                NotificationManager.ShowError(Properties.Strings.MESSAGE_MUST_CHANGE_PASSWORD);
                ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow((string password) =>
                {
                    ThreadUtils.RunActionInBackground(() =>
                    {
                        // Create the new credentials
                        Logging.Logger.d1("Password Change completed.");
                        GalsatecClient.ResetClient();
                        GalsatecLogin login = LoginManager.LoginDetails;
                        login = new GalsatecLogin(login.ServerAddress, login.Username, password);
                        LoginConfiguration.SaveLogin(login);
                        LoginManager.SignIn(Configuration.IsSSOAutoSignIn && Configuration.IsSSOAvailable, false, null);
                    });
                });
                changePasswordWindow.ShowDialog();
                if (changePasswordWindow.Canceled)
                {
                    UpdateState(StartupState.ShowSignIn, true);
                }
            });
        }

        /// <summary>
        /// Shown without ShowDialog, so the UI-thread action returns at once.
        /// </summary>
        static void ShowSetupComplete()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                SetupCompleteWindow window = new SetupCompleteWindow();
                window.Show();
            });
        }

        /// <summary>
        /// Allows the Windows shutdown only when no uploads are outstanding. Otherwise it queues a
        /// warning on the UI thread and returns false right away, without waiting for the user. The
        /// wording differs when cache or sign-in data would be cleared on exit.
        /// </summary>
        static bool ShouldAllowWindowsShutdown()
        {
            if (UploadManager.UploadCount == 0)
            {
                Logging.Logger.shutdown("Shutdown: Okay to allow Windows shutdown - no outstanding uploads");
                return true;
            }
            Logging.Logger.shutdown("Shutdown: Preventing Windows shutdown - outstanding uploads");

            string body;
            if (Configuration.IsSignOutOnExit || Configuration.IsClearCacheOnExit)
            {
                body = LocaliseManager.StringWithOption(Properties.Strings.SYSTEM_SHUTDOWN_WARNING, LocaliseOptions.AppendAreYouSure);
            }
            else
            {
                body = Properties.Strings.SYSTEM_SHUTDOWN_CONFIRMATION;
            }
            ThreadUtils.RunActionOnUIThread(() =>
            {
                UIUtils.Alert(null, Properties.Strings.SYSTEM_SHUTDOWN_TITLE, body, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
            });

            NotificationManager.ShowSilentWarning(Properties.Strings.SYSTEM_SHUTDOWN_CONFIRMATION);

            return false;
        }

        /// <summary>
        /// Cancels the session end while uploads are pending. Otherwise it raises Shutdown and
        /// blocks, polling every 0.1 seconds until MountManager reports the drive is no longer
        /// mounted.
        /// </summary>
        static void Application_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            Logging.Logger.shutdown("Received Windows Shutdown Event");
            // Ask the user if they want to allow the session to end
            if (!ShouldAllowWindowsShutdown())
            {
                // End session, by cancel shutdown [This may or may not work, depending on Windows (10 appears to work)]
                Logging.Logger.shutdown("Cancelling Windows Shutdown Event");
                e.Cancel = true;
            }
            else
            {
                NotificationManager.ShowInfo(Properties.Strings.EXIT_BY_SHUTDOWN, true);
                UpdateState(StartupState.Shutdown, true);
                Logging.Logger.shutdown("Waiting for shutdown complete");
                while (MountManager.IsMounted)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(0.1));
                }
                Logging.Logger.shutdown("Shutdown complete");
            }
        }

        /// <summary>
        /// A change is dropped while the system is asleep or while an earlier change is still
        /// inside its five-second window. The work done here is logging resolved addresses and
        /// holding the flag.
        /// </summary>
        static void OnNetworkAddressChange(object sender, EventArgs e)
        {
            if (!NetworkAddressChanging)
            {
                if (SystemPowerMonitor.SystemSleeping)
                {
                    // Wait until later
                    Logging.Logger.i("Network[CHANGE] Ignored when sleeping");
                }
                else
                {
                    // Allow a little time for the network to actually change before checking
                    NetworkAddressChanging = true;

                    ThreadUtils.RunActionInBackground(() =>
                    {
                        Logging.Logger.i("Network[CHANGE] Address change notification");
                        NetUtils.LogResolvedAddresses();
                        // Keeps NetworkAddressChanging set for five seconds, so the changes a
                        // single network switch fires in a burst are handled once.
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        NetworkAddressChanging = false;
                    });
                }
            }
        }
    }
}
