/*
 * Runs the client's lifecycle as a static state machine. Startup starts the supporting managers
 * and hooks the network-change and Windows session-ending events, then enters StartingUp on a
 * background task. UpdateState records the previous and new state, raises OnStateChange and runs
 * the handler for the new state. Many handlers advance the machine again, directly or from
 * asynchronous callbacks, so one call can run a chain such as StartingUp, MountingDrive,
 * WaitForConnectionToServer, AutoSignIn. IsStartingUpAutomatically marks the unattended path, and
 * clearing it stops later callbacks from continuing that path. Shutdown and InstallingUpdate are
 * terminal: once either is current, every further state is ignored.
 */
using System;
using System.Net.NetworkInformation;

namespace Galsatec.Managers.Startup
{
    using Galsatec.UI;

    using Logging;

    using Notifications;

    using UI;

    using Utils;

    using Service = WelriNia;

    /// <summary>
    /// Every member is static, so there is one machine per process. Its state is shared by the
    /// UI-thread callbacks and the background callbacks that call UpdateState below.
    /// </summary>
    internal class StartupManager
    {
        /// <summary>
        /// Raised from UpdateState with the new state after CurrentState and LastState are set but
        /// before that state's case runs. Listeners therefore see every step of a chained
        /// transition, including intermediate steps such as SignInFailed on its way to ShowSignIn.
        /// </summary>
        public static event OnStateChange OnStateChange;

        /// <summary>
        /// The single sign-in window, reused while it exists; each path that closes it also sets it
        /// to null, so ShowLogin builds a fresh one next time. It is only touched inside
        /// RunActionOnUIThread callbacks.
        /// </summary>
        public static ServerAddressWindow SignInAddressWindow { get; private set; }

        /// <summary>
        /// True from the start of a share refresh until its completion callback runs, and it blocks
        /// overlapping refreshes.
        /// </summary>
        public static bool IsRefreshingMyFiles { get; private set; }
        /// <summary>
        /// Set for five seconds after an accepted network address change, so a burst of
        /// notifications is logged only once.
        /// </summary>
        public static bool NetworkAddressChanging { get; private set; }
        /// <summary>
        /// True while the unattended start-up chain runs; mount and reachability callbacks check it
        /// to decide whether to keep advancing toward automatic sign-in.
        /// </summary>
        public static bool IsStartingUpAutomatically { get; private set; }

        public static StartupState CurrentState { get; private set; } = StartupState.None;
        private static bool Started { get; set; }
        /// <summary>
        /// The state that was current before the last accepted UpdateState. Cases compare it to
        /// tell where the machine came from, for example an automatic sign-in rather than a manual
        /// one.
        /// </summary>
        private static StartupState LastState { get; set; } = StartupState.None;
        /// <summary>
        /// When set, SignedIn moves on to Congratulations and ShowLogin opens the window in its
        /// first-install form; the Congratulations case clears it.
        /// </summary>
        private static bool FirstInstall;
        /// <summary>
        /// Where a share refresh returns to if nothing else changed the state while it ran.
        /// </summary>
        private static StartupState StatePriorToRefreshShares { get; set; }

        /// <summary>
        /// Started turns every call after the first into a no-op, and nothing here clears it, so
        /// the managers and event hooks are set up once per process.
        /// </summary>
        public static void Startup()
        {
            if (!Started)
            {
                Started = true;

                CurrentState = StartupState.None;
                IsStartingUpAutomatically = true;

                // Shows the starting text in the tray before any manager below is started.
                NotificationManager.InitialiseTaskBarIcon(Properties.Strings.STARTING_GALSATEC, () => UIManager.Start());

                Logger.i("Startup[INIT] Starting managers");

                OfficeAddIns.Server.Manager.Start();
                IconHandlerPipe.GalsatecIconPipe.Start();
                Service.WelriNiaComms.Start();
                Trash.TrashManager.Start();
                Cache.CacheCleanerManager.Start();
                Power.SystemPowerMonitor.Start();
                Process.ProcessFilterManager.Start();
                FileSystem.OpenFileManager.Start();
                Uploads.UploadManager.Kick();
                WebServer.KestrelServer.Manager.Start();
                Office.OfficeAssistManager.Start();

                // Address changes feed the five-second debounce in OnNetworkAddressChange; session
                // ending lets pending uploads veto a Windows log-off or shutdown.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChange;

                System.Windows.Application.Current.SessionEnding += Application_SessionEnding;

                // StartingUp runs on a background task, so Startup returns without waiting for the
                // mount and sign-in chain that this state sets off.
                ThreadUtils.RunActionInBackground(() =>
                {
                    UpdateState(StartupState.StartingUp);
                });
            }
        }

        /// <summary>
        /// Logs at once, then shows the alert and enters Shutdown inside one UI-thread callback.
        /// The Shutdown transition therefore follows the alert call instead of running on the
        /// caller's thread. The NoResponseFromService state reaches this method.
        /// </summary>
        public static void ShutdownWithFatalError(string message)
        {
            Logger.e("Galsatec: Fatal Error - " + message);

            ThreadUtils.RunActionOnUIThread(() =>
            {
                string description = Properties.Strings.FATAL_ERROR + "\n\n" + message;

                UIUtils.Alert(null, description,
                              System.Windows.MessageBoxButton.OK,
                              System.Windows.MessageBoxImage.Error,
                              System.Windows.HorizontalAlignment.Left);

                UpdateState(StartupState.Shutdown);
            });
        }

        /// <summary>
        /// ReconnectingDrive keeps a single wait pending, so a second SignInFailedNoAntivirus
        /// during the wait starts no second watcher. The flag is cleared in the callback whether or
        /// not the wait was canceled, so a later failure can start a new wait.
        /// </summary>
        public static void ReconnectWhenAntivirusOnline()
        {
            if (!ReconnectingDrive)
            {
                ReconnectingDrive = true;

                ThreadUtils.RunActionInBackground(() =>
                {
                    Logger.i("Drive[RECONNECT] Waiting for Antivirus before remounting drive");

                    Security.SecurityManager.NotifyWhenAntivirusComesBackOnline(canceled =>
                    {
                        // On cancel nothing is reconnected and the state is left as it is.
                        if (!canceled)
                        {
                            NotificationManager.ShowInfo(
                                i18n.LocaliseManager.StringWithOption(
                                    Properties.Strings.ANTIVIRUS_BACK_ONLINE,
                                    i18n.LocaliseOptions.AppendReconnectingDrive), true);

                            // Reports the reconnection and invalidates the file system before
                            // entering SignedIn, whose case runs the full signed-in setup.
                            LoginManager.Reconnected();
                            FileSystem.FileSystemManager.Invalidate(true);

                            UpdateState(StartupState.SignedIn);
                        }

                        ReconnectingDrive = false;
                    });
                });
            }
        }

        /// <summary>
        /// Re-entrant: many cases call UpdateState again, so one call can walk several states.
        /// Example: RejectedBadCertificate records the old state in LastState, then calls
        /// UpdateState(SignInFailed). That case clears automatic start-up, closes the window, signs
        /// out and calls UpdateState(ShowSignIn). Afterwards CurrentState is ShowSignIn, LastState
        /// is SignInFailed, and OnStateChange has fired three times. logState only controls the
        /// transition log line.
        /// </summary>
        public static void UpdateState(StartupState state, bool logState = true)
        {
            // Once Shutdown or InstallingUpdate is current, every later request is logged and
            // dropped, including late callbacks from mounts, reachability waits or refreshes. The
            // move into either state is itself accepted, because the check reads the current state
            // and not the requested one.
            var isShuttingDown = CurrentState == StartupState.Shutdown || CurrentState == StartupState.InstallingUpdate;

            if (isShuttingDown)
            {
                Logger.shutdown($"Ignoring state '{state}' when shutting down");

                return;
            }

            // LastState has to be taken before CurrentState is overwritten, because several cases
            // below read it.
            LastState = CurrentState;
            CurrentState = state;

            if (logState)
            {
                Logger.i($"State[CHANGE] {LastState} -> {CurrentState}");
            }

            // Listeners hear about this state before its case runs, so any nested transition the
            // case triggers is announced after it.
            OnStateChange?.Invoke(state);

            switch (state)
            {
                case StartupState.NoResponseFromService:
                    ShutdownWithFatalError("Cannot communicate with service");
                    break;

                case StartupState.RefreshGalsatecShares:
                {
                    // A second RefreshGalsatecShares request while one is running still changes
                    // CurrentState and fires OnStateChange, but starts no second refresh; the flag
                    // is only cleared in the completion callback.
                    if (!IsRefreshingMyFiles)
                    {
                        IsRefreshingMyFiles = true;

                        NotificationManager.ShowSilentInfo(Properties.Strings.REFRESH_MY_FILES);

                        ThreadUtils.RunActionInBackground(() =>
                        {
                            // Captured on the background thread after UpdateState has already
                            // moved LastState to the pre-refresh state; reading it here rather
                            // than later keeps it from being overwritten by the nested
                            // RefreshGalsatecSharesComplete update.
                            StatePriorToRefreshShares = LastState;

                            RefreshGalsatecShares(() =>
                            {
                                // The state just before the nested update. It is
                                // RefreshGalsatecShares itself unless another transition happened
                                // while the refresh ran.
                                var stateBeforeComplete = CurrentState;

                                UpdateState(StartupState.RefreshGalsatecSharesComplete);

                                // Runs after the nested RefreshGalsatecSharesComplete update, so that
                                // transition is announced to listeners while the current state is
                                // put back to whatever preceded the refresh, or to any state
                                // reached while it ran, without raising another change. The
                                // refresh thus acts as a detour: if the user was SignedIn before,
                                // CurrentState reads SignedIn again afterwards.
                                if (CurrentState == StartupState.RefreshGalsatecSharesComplete)
                                {
                                    // Example: the state is SignedIn, then RefreshGalsatecShares
                                    // is entered. At completion stateBeforeComplete is
                                    // RefreshGalsatecShares, so CurrentState goes back to
                                    // StatePriorToRefreshShares, which is SignedIn. If
                                    // LoadingShares had been entered in the meantime,
                                    // LoadingShares is kept. If the Complete update was dropped
                                    // during shutdown, this branch does not run.
                                    CurrentState = stateBeforeComplete == StartupState.RefreshGalsatecShares
                                        ? StatePriorToRefreshShares
                                        : stateBeforeComplete;
                                }
                                // Cleared last, after the state has been restored, so no new
                                // refresh can start until this one has settled.
                                IsRefreshingMyFiles = false;
                            });
                        });
                    }
                }
                break;

                // Shutdown and InstallingUpdate both stop the application; only the upgrade path
                // also sends the stop-service message.
                case StartupState.Shutdown:
                {
                    ShutdownGalsatec(false);
                }
                break;

                case StartupState.InstallingUpdate:
                {
                    ShutdownGalsatec(true);
                }
                break;

                // Starts automatic updates when they are enabled, and offline files, before the
                // mount; MountDrive's callback then drives the rest of the start-up chain.
                case StartupState.StartingUp:
                {
                    if (Settings.Configuration.IsAutomaticUpdatesEnabled)
                        Managers.Updates.UpdateManager.Instance.Startup();

                    OfflineFiles.OfflineFilesManager.Start();

                    MountDrive();
                }
                break;

                case StartupState.WaitForConnectionToServer:
                {
                    WaitForConnectionToServer();
                }
                break;

                // An insecure sign-in reached straight from AutoSignIn stays unattended and is
                // redirected to AutoInsecureSignIn. From anywhere else it goes through the sign-in
                // window: the old window is closed, and the insecure attempt is queued after the
                // close.
                case StartupState.SignInInsecurely:
                {
                    if (LastState == StartupState.AutoSignIn)
                    {
                        UpdateState(StartupState.AutoInsecureSignIn);
                    }
                    else
                    {
                        CloseLoginWindow();

                        LoginInsecurely();
                    }
                }
                break;

                case StartupState.AutoSignIn:
                {
                    AttemptAutoSignIn();
                }
                break;

                // Only notifies the user and closes the sign-in window; no further state is
                // entered from here.
                case StartupState.ProcessingTwoFactorEvent:
                {
                    NotificationManager.ShowInfo(Properties.Strings.TWO_FACTOR_REQUIRED, false);

                    CloseLoginWindow();
                }
                break;

                case StartupState.AutoInsecureSignIn:
                {
                    // Allows insecure connections for this session before signing in, and uses SSO
                    // only when it is both set for auto sign-in and available.
                    LoginManager.AllowInsecureForSession = true;

                    LoginManager.SignIn(Settings.Configuration.IsSSOAutoSignIn && Settings.Configuration.IsSSOAvailable);
                }
                break;

                case StartupState.LoadingShares:
                {
                    NotificationManager.ShowSilentInfo(Properties.Strings.LOADING_MY_FILES);
                }
                break;

                case StartupState.SignedIn:
                {
                    IsStartingUpAutomatically = false;

                    CloseLoginWindow();
                    SignedIn();
                }
                break;

                case StartupState.Congratulations:
                {
                    FirstInstall = false;

                    ShowSetupComplete();
                }
                break;

                // Automatic start-up stops here. The tooltip gives the reason, and
                // ReconnectWhenAntivirusOnline later returns to SignedIn without user input.
                case StartupState.SignInFailedNoAntivirus:
                {
                    IsStartingUpAutomatically = false;

                    NotificationManager.ToolTip = Properties.Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE;
                    ReconnectWhenAntivirusOnline();
                }
                break;

                case StartupState.MountFailed:
                {
                    IsStartingUpAutomatically = false;

                    MountFailed();
                }
                break;

                // A remount is tried unless the previous state was AbortManualSignIn, in which
                // case the drive stays down. Because IsStartingUpAutomatically was just cleared, a
                // successful remount settles at None and does not restart the sign-in chain.
                case StartupState.MountDiedUnexpectedly:
                {
                    IsStartingUpAutomatically = false;

                    if (LastState != StartupState.AbortManualSignIn)
                    {
                        NotificationManager.ShowInfo(Properties.Strings.REMOUNTING_DRIVE, false);

                        MountDrive();
                    }
                }
                break;

                // The BitLocker failure signs the user out: SignOut leads through SignedOut to
                // ShowSignIn, and each state is announced in turn.
                case StartupState.SignInFailedNoBitlocker:
                {
                    IsStartingUpAutomatically = false;

                    NotificationManager.ToolTip = Properties.Strings.SECURITY_BITLOCKER_NOT_PROTECTED;
                    UpdateState(StartupState.SignOut);
                }
                break;

                case StartupState.GalsatecDriveOffline:
                {
                    IsStartingUpAutomatically = false;
                }
                break;

                case StartupState.SignOut:
                {
                    SignOut();
                }
                break;

                case StartupState.SignedOut:
                {
                    // Marks the user signed out, closes the sign-in window, resets the tray to
                    // offline and ends at ShowSignIn.
                    LoginManager.SignedOut();

                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        SignInAddressWindow?.Close();

                        SignInAddressWindow = null;
                    });

                    NotificationManager.ToolTip = Properties.Strings.SIGNED_OUT;
                    NotificationManager.Online = false;

                    UpdateState(StartupState.ShowSignIn, true);
                }
                break;

                case StartupState.PasswordChangeRequired:
                {
                    CloseLoginWindow();

                    // Without a stored username there is no account whose password can be changed,
                    // so the user is sent back to sign-in with a message; otherwise the
                    // change-password dialog is shown.
                    if (string.IsNullOrEmpty(LoginManager.LoginDetails?.Username))
                    {
                        NotificationManager.ShowInfo(Properties.Strings.MESSAGE_EDIT_ACCOUNT, true);

                        UpdateState(StartupState.ShowSignIn, true);
                    }
                    else
                    {
                        ChangePasswordRequired();
                    }
                }
                break;

                case StartupState.InvalidCredentials:
                {
                    // Only the unattended path reacts: it stops automatic start-up and routes
                    // VerifyAccount to ShowSignIn. During a manual sign-in this state does nothing
                    // more here.
                    if (IsStartingUpAutomatically)
                    {
                        IsStartingUpAutomatically = false;

                        UpdateState(StartupState.VerifyAccount);
                    }
                }
                break;

                case StartupState.AbortAutomatedSignIn:
                {
                    // An automated abort cancels the reachability wait and marks the user signed
                    // out, leaving any window alone; the manual abort below closes the window and
                    // marks LoginManager offline instead.
                    IsStartingUpAutomatically = false;

                    Net.Reachability.ReachabilityClient.CancelWaitingForServerToBecomeAvailable();

                    LoginManager.SignedOut();
                }
                break;

                case StartupState.AbortManualSignIn:
                {
                    CloseLoginWindow();

                    Net.Reachability.ReachabilityClient.CancelWaitingForServerToBecomeAvailable();

                    LoginManager.Offline();
                }
                break;

                case StartupState.NoAccountSetup:
                {
                    // NoAccountSetup() runs before the flag is cleared here, so it can still see
                    // that start-up was automatic; it clears the flag itself on that path.
                    NoAccountSetup();

                    IsStartingUpAutomatically = false;
                }
                break;

                case StartupState.RejectedBadCertificate:
                {
                    UpdateState(StartupState.SignInFailed);
                }
                break;

                case StartupState.ShowSignIn:
                {
                    IsStartingUpAutomatically = false;

                    ShowLogin();
                }
                break;

                case StartupState.VerifyAccount:
                {
                    // Ends automatic start-up and reopens sign-in: the window is closed and
                    // ShowSignIn then builds a new one.
                    IsStartingUpAutomatically = false;

                    CloseLoginWindow();

                    UpdateState(StartupState.ShowSignIn);
                }
                break;

                case StartupState.PlatformDenied:
                {
                    CloseLoginWindow();

                    // The alert is queued on the UI thread and not waited for; SignInFailed
                    // follows at once and ends at ShowSignIn.
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, Properties.Strings.PLATFORM_DENIED,
                                      System.Windows.MessageBoxButton.OK,
                                      System.Windows.MessageBoxImage.Error,
                                      System.Windows.HorizontalAlignment.Left);
                    });

                    UpdateState(StartupState.SignInFailed);
                }
                break;

                case StartupState.DeviceNotApproved:
                {
                    // Only closes the window; the machine stays in DeviceNotApproved.
                    CloseLoginWindow();
                }
                break;

                case StartupState.TwoFactorProviderNotSupported:
                {
                    CloseLoginWindow();

                    TwoFactorProviderNotSupported();
                }
                break;

                // These states are only recorded and announced; their work happens in the code
                // that raised them.
                case StartupState.MountingDrive:
                case StartupState.MountTakingLongerThanExpected:
                case StartupState.RefreshGalsatecSharesComplete:
                default:
                    break;

                case StartupState.SignInFailed:
                {
                    // Common failure sink: it stops automatic start-up, closes the window, marks
                    // the user signed out and shows sign-in.
                    IsStartingUpAutomatically = false;

                    CloseLoginWindow();

                    LoginManager.SignedOut();

                    UpdateState(StartupState.ShowSignIn);
                }
                break;
            }
        }

        /// <summary>
        /// Announces MountingDrive, then asks MountManager to mount, and the callback picks the
        /// next state. A success during automatic start-up continues to WaitForConnectionToServer.
        /// A success otherwise, such as a remount after MountDiedUnexpectedly, settles at None.
        /// </summary>
        public static void MountDrive()
        {
            UpdateState(StartupState.MountingDrive);

            FileSystem.MountManager.MountDrive((ex) =>
            {
                if (ex == null)
                {
                    Logger.i("Drive[MOUNT] Success");

                    if (IsStartingUpAutomatically)
                    {
                        UpdateState(StartupState.WaitForConnectionToServer);
                    }
                    else
                    {
                        UpdateState(StartupState.None);
                    }
                }
                else
                {
                    Logger.e("Drive[MOUNT] Failed. Reason: " + ex.Message);

                    // Every mount error is reported as GalsatecDriveOffline; this path does not raise
                    // MountFailed.
                    UpdateState(StartupState.GalsatecDriveOffline);
                }
            });
        }

        private static void MountFailed()
        {
            // Reports the error, marks LoginManager offline and enters GalsatecDriveOffline before
            // the dialog, so the state is already offline while the dialog is open. The registry
            // check only logs a mismatch.
            NotificationManager.ShowError(Properties.Strings.DRIVE_MOUNT_FAILED);

            LoginManager.Offline();

            UpdateState(StartupState.GalsatecDriveOffline);

            if (!Dokany.DokanyManager.RegistrySettingsMatchExpectedValues())
            {
                Logger.e("Startup[DOKANY] *** Registry Settings do not match their expected values ***");
            }

            ThreadUtils.RunActionOnUIThread(() =>
            {
                // OK and HELP are passed as the two button texts; a No result opens the configured
                // link in the browser.
                if (Galsatec.UI.AlertWindow.ShowYN(null, Properties.Strings.DRIVE_MOUNT_FAILED, System.Windows.MessageBoxImage.Error, Properties.Strings.OK, Properties.Strings.HELP, Settings.SystemSettings.Styles.CButtonDefault, Settings.SystemSettings.Styles.CButtonDefault) == System.Windows.MessageBoxResult.No)
                {
                    Utils.ProcessUtils.StartBrowserWithUrl(Settings.SystemSettings.Drive.Mount.SophosBlockingLink);
                }
            });
        }

        private static void TwoFactorProviderNotSupported()
        {
            // The alert and the move to SignInFailed run in one UI-thread callback, so
            // SignInFailed follows the alert call and not the caller.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string description =
                    i18n.LocaliseManager.StringWithOption(
                        Properties.Strings.CANCELLED_2FA_BAD_PROVIDER,
                        i18n.LocaliseOptions.AppendPleaseContactYourSystemAdministrator);

                UIUtils.Alert(null, Properties.Strings.WHOOPS, description,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error,
                        System.Windows.HorizontalAlignment.Left);

                UpdateState(StartupState.SignInFailed);
            });
        }

        private static void WaitForConnectionToServer()
        {
            // Without a stored server address there is nothing to connect to, so the state goes to
            // NoAccountSetup. Otherwise the cache is cleared first if that is configured, then the
            // server is awaited. The callback continues to AutoSignIn only while automatic
            // start-up is still under way, so an abort or failure during the wait turns it into a
            // no-op.
            string server = LoginManager.ServerAddress;

            if (server == null)
            {
                UpdateState(StartupState.NoAccountSetup);
            }
            else
            {
                if (Settings.Configuration.IsClearCacheOnExit)
                {
                    PerformClearCacheOnExit("WaitForConnectionToServer", false);
                }

                NotificationManager.ShowSilentInfo(Properties.Strings.CONNECTING_TO_SERVER);

                Net.Reachability.ReachabilityClient.WaitForServerToBecomeAvailable(server, false, () =>
                {
                    if (IsStartingUpAutomatically)
                    {
                        UpdateState(StartupState.AutoSignIn);
                    }
                });
            }
        }

        /// <summary>
        /// Picks the sign-in route. SSO is used when it is set for auto sign-in and available.
        /// Otherwise sign-out-on-exit wipes the cache and credentials and treats the account as not
        /// set up. Otherwise a saved sign-in token is used, and without one the account is treated
        /// as not set up.
        /// </summary>
        private static void AttemptAutoSignIn()
        {
            if (Settings.Configuration.IsSSOAutoSignIn && Settings.Configuration.IsSSOAvailable)
            {
                NotificationManager.ShowSilentInfo(Properties.Strings.SIGNING_IN);

                LoginManager.SignIn(true);
            }
            else
            {
                if (Settings.Configuration.IsSignOutOnExit)
                {
                    PerformClearCacheOnExit("AttemptAutoSignIn", true);

                    UpdateState(StartupState.NoAccountSetup);
                }
                else
                {
                    if (!LoginManager.HasSignInToken)
                    {
                        UpdateState(StartupState.NoAccountSetup);
                    }
                    else
                    {
                        NotificationManager.ShowSilentInfo(Properties.Strings.SIGNING_IN);

                        LoginManager.SignIn(false);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the file-system cache, then starts pointers, bookmarks, offline files and
        /// server-sent events, with the drive invalidated in between. It ends either with the
        /// setup-complete window on first install or by opening the drive in Explorer when
        /// configured, never both.
        /// </summary>
        private static void SignedIn()
        {
            IsStartingUpAutomatically = false;

            Cache.FileSystemCache.ClearAll();

            FileSystem.PointerManager.StartUp();

            Bookmarks.BookmarkManager.StartUp();

            NotificationManager.ToolTip = i18n.LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.DRIVE_CONNECTED_STATUS, "status", Properties.Strings.ONLINE);
            NotificationManager.Online = true;

            Galsatec.Managers.OfflineFiles.OfflineFilesManager.SignedIn();

            FileSystem.FileSystemManager.Invalidate(true);

            Net.SSE.ServerSentEvents.SignedIn();

            if (FirstInstall)
            {
                UpdateState(StartupState.Congratulations);
            }
            else if (Settings.Configuration.IsOpenDriveAtStartup)
            {
                Utils.ProcessUtils.StartExplorerWithGalsatecDrive();
            }
        }

        private static void SignOut()
        {
            // Stops server-sent events and invalidates the drive before stalling uploads, then
            // hands over to SignedOut, which marks the user offline and shows sign-in.
            Net.SSE.ServerSentEvents.SignedOut();

            FileSystem.FileSystemManager.Invalidate(true);

            Uploads.UploadManager.StallUploadsInProgress();

            UpdateState(StartupState.SignedOut);
        }

        private static void NoAccountSetup()
        {
            // During automatic start-up with the registry set not to prompt at startup, nothing is
            // shown: first run only gets a notification, then it returns. Every other case opens
            // the sign-in window.
            if (IsStartingUpAutomatically)
            {
                IsStartingUpAutomatically = false;

                if (!Settings.WindowsRegistrySettings.IsPromptAtStartup)
                {
                    if (Settings.Configuration.IsFirstRun)
                    {
                        NotificationManager.ShowInfo(Properties.Strings.GALSATEC_READY_TO_SIGN_IN, true);
                    }

                    Logger.i("Startup[NoAccount] Configured not to prompt at start-up");

                    return;
                }
            }

            UpdateState(StartupState.ShowSignIn);
        }

        private static void RefreshGalsatecShares(Action callback)
        {
            // Both network clients are reset before the refresh so that the new share list comes
            // from fresh clients. Without a server address, callback runs at once; otherwise it
            // runs after GetShares succeeds or fails, and it is what clears IsRefreshingMyFiles.
            Logger.i("Shares[REFRESH] Refreshing shares");

            Net.Reachability.ReachabilityClient.ResetClient();
            Net.Client.GalsatecClient.ResetClient();

            string server = LoginManager.ServerAddress;

            if (server == null)
            {
                callback();
            }
            else
            {
                Logger.i("Shares[REFRESH] Checking connection to server");

                Net.Reachability.ReachabilityClient.WaitForServerToBecomeAvailable(server, true, () =>
                {
                    ThreadUtils.FireAsync(() =>
                    {
                        return Net.Client.GalsatecClient.GetShares(true,
                            (shares) =>
                            {
                                Logger.i($"Shares[REFRESH] Refreshed ({shares.Count} shares)");

                                // The new list replaces the mounted shares, then everything that
                                // could refer to old shares is dropped: the file-system cache, the
                                // pointers on the configured drive letter and the bookmarks.
                                FileSystem.FileSystemManager.MountedShares = shares;

                                Cache.FileSystemCache.ClearAll();

                                Galsatec.Managers.FileSystem.PointerManager.InvalidatePointers(Galsatec.Settings.Configuration.DriveLetter);

                                Bookmarks.BookmarkManager.InvalidateBookmarks();

                                NotificationManager.ShowInfo(Properties.Strings.REFRESH_SUCCESS, true);

                                callback();
                            },
                            (error) =>
                            {
                                Logger.i($"Shares[REFRESH] Failed with reason: {error}");

                                NotificationManager.ShowError(Properties.Strings.REFRESH_FAILED);

                                callback();
                            });
                    }, "Startup.WaitForServer");
                });
            }
        }

        private static void ShutdownGalsatec(bool performingUpgrade)
        {
            // Skipped while MountManager is already disconnecting, so repeated shutdown requests
            // do not start a second unmount. Cache clearing happens before the unmount is
            // requested. The rest of the teardown runs in the unmount callback whether or not the
            // unmount succeeded, and the application is shut down last on the UI thread after the
            // service link and the database are closed.
            if (!FileSystem.MountManager.IsDisconnecting)
            {
                if (performingUpgrade)
                {
                    Logger.shutdown("Shutting down Galsatec to perform an upgrade");

                    Service.WelriNiaComms.SendStopServiceMessage();
                }

                // Sign-out-on-exit also implies a cache clear, but user details are cleared only
                // when sign-out-on-exit is set.
                if (Settings.Configuration.IsSignOutOnExit || Settings.Configuration.IsClearCacheOnExit)
                {
                    PerformClearCacheOnExit("ShutdownGalsatec", Settings.Configuration.IsSignOutOnExit);
                }

                FileSystem.MountManager.UnmountDrive(new FileSystem.MountOperationCallback((errorException) =>
                {
                    if (errorException == null)
                    {
                        Logger.shutdown("Unmounted Drive");
                    }
                    else
                    {
                        Logger.shutdown("Failed to unmount Drive. Reason: " + errorException.Message);
                    }

                    Galsatec.UI.Services.LinkService.LinkServiceWindow.DeleteStaleUserData();
                    Galsatec.UI.WebSignInWindow.DeleteStaleUserData();
                    Galsatec.UI.WebCustomFields.CustomFieldsWindow.DeleteStaleUserData();
                    Galsatec.UI.WebSearch.WebSearchWindow.DeleteStaleUserData();
                    Galsatec.UI.Update.UpdateWindow.DeleteStaleUserData();

                    // The add-in server's async stop is fired without being awaited, while the
                    // Kestrel server is stopped inline.
                    ThreadUtils.FireAsync(() => Managers.OfficeAddIns.Server.Manager.StopAsync(), "Server.Stop");

                    Managers.WebServer.KestrelServer.Manager.Stop();

                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        Service.WelriNiaComms.Stop();

                        Database.GalsatecDatabase.CloseDatabase();

                        System.Windows.Application.Current.Shutdown();
                    });
                }));
            }
        }

        private static void PerformClearCacheOnExit(string source, bool clearUserDetails)
        {
            // Both branches clear the cache the same way; clearUserDetails only adds the removal
            // of saved authentication details and changes the log text. source tags the log lines
            // and is passed on to ClearCache.
            if (clearUserDetails)
            {
                Logger.shutdown("ClearCache[" + source + "] Clear cache (sign-out-on-exit)");

                Cache.CacheCleanerManager.ClearCache(source, true, null);

                Logger.shutdown("ClearCache[" + source + "] Clear user auth (sign-out-on-exit)");

                Settings.LoginConfiguration.ClearAuthenticationDetails();
            }
            else
            {
                Logger.shutdown("ClearCache[" + source + "] Clear cache on exit");

                Cache.CacheCleanerManager.ClearCache(source, true, null);
            }
        }

        private static void LoginInsecurely()
        {
            // Allows insecure connections for the session first, then reuses the open sign-in
            // window or creates one in its non-first-install form, and starts the insecure attempt
            // in it.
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

        private static void ShowLogin()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // A new window is shown with ShowDialog, so this UI callback does not return until
                // that window closes. An existing window is instead brought forward, made visible
                // and refreshed with the current login details.
                if (SignInAddressWindow == null)
                {
                    SignInAddressWindow = new ServerAddressWindow(LoginManager.LoginDetails, FirstInstall);

                    SignInAddressWindow.ShowDialog();
                }
                else
                {
                    SignInAddressWindow.BringIntoView();
                    SignInAddressWindow.Focus();
                    SignInAddressWindow.Activate();
                    SignInAddressWindow.Visibility = System.Windows.Visibility.Visible;

                    SignInAddressWindow.UpdateLoginDetails(LoginManager.LoginDetails);
                }
            });
        }

        private static void CloseLoginWindow()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                SignInAddressWindow?.Close();

                SignInAddressWindow = null;
            });
        }

        private static void ChangePasswordRequired()
        {
            // The dialog is modal; its callback reruns sign-in with the new password on a
            // background task. If the dialog reports Canceled after it closes, the user is sent
            // back to ShowSignIn.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                NotificationManager.ShowError(Properties.Strings.MESSAGE_MUST_CHANGE_PASSWORD);

                var changePasswordWindow = new ChangePasswordWindow(new ChangePasswordCallback((password) =>
                {
                    ThreadUtils.RunActionInBackground(() =>
                    {
                        Logger.d1("Password Change completed.");

                        //
                        // Reset the client now the state has changed.
                        //
                        Net.Client.GalsatecClient.ResetClient();

                        var login = LoginManager.LoginDetails;

                        // Keeps the server address and username and replaces only the password,
                        // and saves the result before SignIn is called.
                        login = new Models.GalsatecLogin(login.ServerAddress, login.Username, password);

                        Settings.LoginConfiguration.SaveLogin(login);

                        LoginManager.SignIn(Settings.Configuration.IsSSOAutoSignIn &&
                                            Settings.Configuration.IsSSOAvailable);
                    });
                }));

                changePasswordWindow.ShowDialog();

                if (changePasswordWindow.Canceled)
                {
                    UpdateState(StartupState.ShowSignIn);
                }
            });
        }

        private static void ShowSetupComplete()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // Shown without blocking, so the Congratulations case returns at once.
                var window = new SetupCompleteWindow();

                window.Show();
            });
        }

        private static bool ShouldAllowWindowsShutdown()
        {
            // Windows may end the session only when no uploads are pending. Otherwise this warns,
            // with an are-you-sure message when sign-out or cache clearing on exit is configured,
            // and returns false. The alert is queued and not awaited, so the veto is decided
            // before the user sees it.
            if (Uploads.UploadManager.UploadCount == 0)
            {
                Logger.shutdown("Shutdown: Okay to allow Windows shutdown - no outstanding uploads");

                return true;
            }

            Logger.shutdown("Shutdown: Preventing Windows shutdown - outstanding uploads");

            string message;

            if (Settings.Configuration.IsSignOutOnExit || Settings.Configuration.IsClearCacheOnExit)
            {
                message = i18n.LocaliseManager.StringWithOption(Properties.Strings.SYSTEM_SHUTDOWN_WARNING,
                                  i18n.LocaliseOptions.AppendAreYouSure);
            }
            else
            {
                message = Properties.Strings.SYSTEM_SHUTDOWN_CONFIRMATION;
            }

            ThreadUtils.RunActionOnUIThread(() =>
            {
                UIUtils.Alert(null, Properties.Strings.SYSTEM_SHUTDOWN_TITLE, message,
                              System.Windows.MessageBoxButton.OK,
                              System.Windows.MessageBoxImage.Warning,
                              System.Windows.HorizontalAlignment.Left);
            });

            NotificationManager.ShowSilentWarning(Properties.Strings.SYSTEM_SHUTDOWN_CONFIRMATION);

            return false;
        }

        /// <summary>
        /// Declared async void so it can wait for the unmount, but e.Cancel is set before the first
        /// await, while the handler is still running synchronously. After the first await control
        /// is back with the caller, so the loop does not delay the session end. It only logs once
        /// IsMounted turns false, checking every 100 ms.
        /// </summary>
        static async void Application_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            Logger.shutdown("Received Windows Shutdown Event");

            if (!ShouldAllowWindowsShutdown())
            {
                Logger.shutdown("Cancelling Windows Shutdown Event");

                e.Cancel = true;
            }
            else
            {
                NotificationManager.ShowInfo(Properties.Strings.EXIT_BY_SHUTDOWN, true);

                UpdateState(StartupState.Shutdown);

                Logger.shutdown("Waiting for shutdown complete");

                while (Galsatec.Managers.FileSystem.MountManager.IsMounted)
                {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(0.1));
                }

                Logger.shutdown("Shutdown complete");
            }
        }

        private static void OnNetworkAddressChange(object sender, EventArgs e)
        {
            // Debounces address changes. The first notification while the system is awake logs the
            // resolved addresses and sets NetworkAddressChanging for five seconds. Notifications
            // within those five seconds, or while the system sleeps, are dropped. No state change
            // is made here.
            if (!NetworkAddressChanging)
            {
                if (Power.SystemPowerMonitor.SystemSleeping)
                {
                    Logger.i("Network[CHANGE] Ignored when sleeping");
                }
                else
                {
                    NetworkAddressChanging = true;

                    ThreadUtils.RunActionInBackground(async () =>
                    {
                        Logger.i("Network[CHANGE] Address change notification");

                        NetUtils.LogResolvedAddresses();

                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));

                        NetworkAddressChanging = false;
                    });
                }
            }
        }

        /// <summary>
        /// Set while ReconnectWhenAntivirusOnline is waiting for the antivirus, so only one wait is
        /// active at a time.
        /// </summary>
        private static bool ReconnectingDrive;
    }
}
