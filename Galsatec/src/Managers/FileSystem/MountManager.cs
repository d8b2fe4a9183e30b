/*
 * Mounts a Dokan virtual filesystem on a drive letter, tracks that mount's lifecycle, and reports
 * each outcome through a callback run on the UI thread. MountDrive picks a letter and hands off to
 * MountDriveWithRoot. That method installs a fresh MountState, starts MonitorMountOperation, and
 * then blocks a background task inside Dokan until the filesystem closes. The monitor polls until
 * the drive answers as online, or reports a timeout. UnmountDrive sets IsDisconnecting, asks Dokan
 * to unmount, and waits for DokanyDisconnected to set IsDisconnected once the blocked mount task
 * returns. All of these read and write one shared MountState, but the lock covers only swapping
 * the reference, not its individual flags.
 */
using DokanNet;

using Galsatec.FileSystem;
using Galsatec.Logging;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;

using System;
using System.IO;
using System.Threading.Tasks;

using NativeMethods = Galsatec.Utils.NativeMethods;

namespace Galsatec.Managers.FileSystem
{
    class MountManager
    {
        /// <summary>
        /// Guards reading and replacing the MountContext reference.
        /// </summary>
        private static readonly object _lockObject = new object();
        public static MountFailedCallback MountFailedListener = null;

        /// <summary>
        /// Becomes true only once the monitor has seen the drive answer as online, not when Dokan
        /// starts.
        /// </summary>
        public static bool IsMounted => MountContext.IsMounted;
        /// <summary>
        /// Recomputed at the start of every mount from the volume that holds the cache directory.
        /// </summary>
        public static bool FilesystemSupportsSparseFiles { get; private set; }
        public static bool IsDisconnecting => MountContext.IsDisconnecting;
        /// <summary>
        /// Non-null only while a mount is running; GetDiskSpace relies on this to tell whether the
        /// filesystem is mounted.
        /// </summary>
        private static GalsatecFileSystem FileSystem { get; set; } = null;
        /// <summary>
        /// Set in UTC by MonitorMountOperation when it starts, so it matches DateTime.UtcNow in
        /// MountTimespan.
        /// </summary>
        private static DateTime MountStartTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Time since the monitor started, but only while Dokan is blocking; for example, 12 s
        /// after the monitor began it gives 12 s, and after Dokan returns it gives zero.
        /// </summary>
        public static TimeSpan MountTimespan
        {
            get
            {
                if (MountContext.IsBlockedByDokany)
                {
                    return DateTime.UtcNow.Subtract(MountStartTime);
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Compares only the first character with the mounted letter, so "G:\" and "G" both match
        /// drive G. A null argument, or no current mount, gives false.
        /// </summary>
        public static bool IsMountedWithLetter(string fullMountLetter)
        {
            bool isMounted = false;
            if (MountContext.IsMounted)
            {
                if (fullMountLetter != null)
                {
                    char letter = fullMountLetter[0];
                    isMounted = (MountContext.DriveLetter == letter);
                }
            }
            return isMounted;
        }

        /// <summary>
        /// The registry flag selects the legacy removable-drive or network options, chosen by
        /// configuration; otherwise the default options are used.
        /// </summary>
        public static DokanOptions MountOptions
        {
            get
            {
                if (WindowsRegistrySettings.OldStyleMounts)
                {
                    Logger.w("MountManager: Using old-style-mount options");
                    return Configuration.IsUseRemovableDrive ? SystemSettings.Drive.Mount.RemovableDriveOptions : SystemSettings.Drive.Mount.NetworkOptions;
                }

                return SystemSettings.Drive.Mount.DefaultMountOptions;
            }
        }

        // In this class instance because success of mount depends upon its operation
        private static Dokan Dokan { get; set; }
        /// <summary>
        /// Holds the running instance only while WaitForFileSystemClosed blocks; it is cleared when
        /// the instance is disposed or on unmount.
        /// </summary>
        private static DokanInstance DokanInstance { get; set; }

        #region [ Mount State ]

        /// <summary>
        /// Flags for a single mount attempt. A new instance replaces the old one on each mount, so
        /// no flag carries over from an earlier mount.
        /// </summary>
        private class MountState
        {
            public bool IsWaitingForDriveInfoResponse { get; set; } = false;
            public bool TimedOut { get; set; } = false;
            public bool IsMounted { get; set; } = false;
            public bool IsDisconnecting { get; set; } = false;
            public bool IsDisconnected { get; set; } = false;
            public bool IsBlockedByDokany { get; set; } = false;
            public bool IsFailedMount { get; set; } = false;

            public char DriveLetter { get; private set; }
            public string DriveRoot { get; private set; }

            public MountState(char driveLetter, string driveRoot)
            {
                DriveLetter = driveLetter;
                DriveRoot = driveRoot;
            }
        }

        private static MountState MountContext
        {
            get
            {
                lock (_lockObject)
                {
                    return _MountContext;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    _MountContext = value;
                }
            }
        }

        /// <summary>
        /// Placeholder state used before any mount, with every flag false, so MountDrive passes its
        /// blocked check and IsMounted reads false.
        /// </summary>
        private static MountState _MountContext = new MountState('@', "_DUMMY_");
        #endregion

        /// <summary>
        /// Returns early, passing a null exception to the callback, when Dokan is already blocking
        /// on a mount; it reports an error when no letter can be chosen. Otherwise the mount runs
        /// in the background and the callback fires later.
        /// </summary>
        public static void MountDrive(MountOperationCallback callback)
        {
            if (MountContext.IsBlockedByDokany)
            {
                Logger.w("MountManager: Cannot mount shares - the drive is already mounted on: " + MountContext.DriveLetter);
                InvokeCallbackWithResult(callback, null);
                return;
            }

            var driveLetter = SelectDriveLetterForMountOperation();
            if (driveLetter == null)
            {
                InvokeCallbackWithResult(callback, new Exception("Failed to select drive letter for mount operation"));
                return;
            }

            MountDriveWithRoot(driveLetter, callback);
        }

        /// <summary>
        /// When nothing is mounted and no disconnect is under way, the callback gets null straight
        /// away.
        /// </summary>
        public static void UnmountDrive(MountOperationCallback callback)
        {
            if (!MountContext.IsMounted && !IsDisconnecting)
            {
                InvokeCallbackWithResult(callback,null);
                return;
            }

            // Set before unmounting so that DokanyDisconnected sees a requested disconnect and
            // takes its success branch rather than the unexpected-disconnect branch.
            MountContext.IsDisconnecting = true;
            ProcessUtils.RunEventScript("Unmount", LoginManager.UserProfile?.UnmountScript);

            ThreadUtils.RunActionInBackground(async () =>
            {
                try
                {
                    // When Dokan is null, the ?? true counts the unmount as done; a false result
                    // from Unmount raises an error.
                    if (!(Dokan?.Unmount(MountContext.DriveLetter) ?? true))
                    {
                        throw new IOException("Failed to unmount drive");
                    }

                    // IsDisconnected is set by DokanyDisconnected once the blocked mount task
                    // returns, which happens after Unmount closes the filesystem.
                    if (!await WaitForDriveToDisconnect(TimeSpan.FromSeconds(10)))
                    {
                        throw new Exception("Timed out waiting for disconnect");
                    }

                    Logger.i("MountManager: Successfully unmounted Drive: " + MountContext.DriveLetter);
                    MountContext.IsDisconnected = true;
                    MountContext.IsMounted = false;
                    // Clearing this lets a MountDriveWithRoot that is waiting for the disconnect
                    // go ahead.
                    MountContext.IsDisconnecting = false;
                    InvokeCallbackWithResult(callback, null);
                }
                catch (Exception ex)
                {
                    Logger.e("MountManager: An error occured when unmounting shares: " + ex.Message);
                    InvokeCallbackWithResult(callback, ex);
                }
                finally
                {
                    // Runs on both success and failure, so neither reference outlives an unmount
                    // attempt.
                    Dokan = null;
                    DokanInstance = null;
                }
            });
        }

        /// <summary>
        /// Returns false with all three outputs set to -1 when nothing is mounted or the filesystem
        /// returns a non-success status.
        /// </summary>
        public static bool GetDiskSpace(out long total, out long free, out long used)
        {
            try
            {
                if (FileSystem == null)
                {
                    throw new Exception("Filesystem is not mounted");
                }

                // The filesystem takes the free value first and the total second, which is the
                // reverse of this method's parameter order.
                var result = FileSystem.GetDiskFreeSpace(out free, out total, out used, null);
                if (result != NtStatus.Success)
                {
                    throw new Exception($"The filesystem returned an error: NTStatus={result}");
                }

                return true;
            }
            catch(Exception e)
            {
                Logger.e("MountManager: Failed to retrieve disk space. Reason: " + e.Message);
                total = -1;
                free = -1;
                used = -1;
                return false;
            }
        }

        /// <summary>
        /// Polls every 100 ms, so a 10 s timeout allows about 100 checks. It returns the flag
        /// itself, so a disconnect that lands on the final tick still counts as true.
        /// </summary>
        private static async Task<bool> WaitForDriveToDisconnect(TimeSpan timeout)
        {
            var startTime = DateTime.Now;
            while(!MountContext.IsDisconnected)
            {
                await Task.Delay(TimeSpan.FromSeconds(0.1));
                if (DateTime.Now.Subtract(startTime) > timeout)
                {
                    Logger.w("Timed-Out waiting for drive to disconnect!");
                    break;
                }
            }

            return MountContext.IsDisconnected;
        }

        #region [ Mounting Drive ]

        /// <summary>
        /// The whole body runs on a background task that stays blocked inside Dokan for the life of
        /// the mount.
        /// </summary>
        private static void MountDriveWithRoot(string driveRoot, MountOperationCallback callback)
        {
            Logger.i("MountManager: Mounting Drive: " + driveRoot);

            ThreadUtils.RunActionInBackground(async () =>
            {
                try
                {
                    FilesystemSupportsSparseFiles = SparseStreamUtils.IsSupportedOnVolumeForFileName(SystemSettings.Cache.Directory);
                    
                    // Waits in 250 ms steps for an earlier unmount to finish. After
                    // DisconnectTimeout it carries on and mounts anyway.
                    DateTime start = DateTime.Now;
                    while (MountContext.IsDisconnecting)
                    {
                        await Task.Delay(250);
                        if (DateTime.Now.Subtract(start) > SystemSettings.Drive.DisconnectTimeout)
                        {
                            Logger.w("MountManager:: Timed out waiting for drive to disconnect");
                            break;
                        }
                    }

                    // The new state is installed only after any unmount has finished, so the wait
                    // above sees the old state and the monitor and disconnect handling see this letter.
                    MountContext = new MountState(driveRoot[0], driveRoot);

                    // Creates the cache directory so that the filesystem does not get confused by the file availability check (the NTStatus is ERR_INVALID_PARAMETER !!!)
                    Cache.CacheLocationManager.CreateLocationOrDie();

                    // Do this here as it occasionally locks up the dokan operations when run on the
                    // thread pool. As this is not essential to the lifetime of the mount, simply
                    // do a fire and forget.
                    _ = Task.Run(async () => await DesktopIni.DesktopIniManager.CreateDesktopIniForVirtualDirectories());

                    // The using block disposes Dokan after the filesystem closes. While it runs,
                    // the Dokan property is what UnmountDrive and the monitor call Unmount on.
                    using (Dokan = new Dokan(DokanNetLogger.Instance))
                    {
                        // The monitor starts before the instance is built, but MountTimespan stays
                        // zero until IsBlockedByDokany is set just before Build.
                        MonitorMountOperation(callback);
                        FileSystem = new GalsatecFileSystem();

                        var builder = new DokanInstanceBuilder(Dokan)
                            .ConfigureLogger(() => DokanNetLogger.Instance)
                            .ConfigureOptions(options =>
                            {
                                options.MountPoint = driveRoot;
                                options.TimeOut = SystemSettings.Drive.Dokany.OperationsTimeout;
                                // DebugMode is always added to whichever option set MountOptions
                                // chose.
                                options.Options = MountOptions | DokanOptions.DebugMode;
                            });

                        // Set before Build so that the monitor begins probing the drive and
                        // MountTimespan starts counting.
                        MountContext.IsBlockedByDokany = true;
                        using (DokanInstance = builder.Build(FileSystem))
                        {
                            Logger.i("MountManager: In instance");
                            // Blocks this task until the filesystem is closed, for example by an
                            // Unmount call from UnmountDrive or the monitor.
                            DokanInstance.WaitForFileSystemClosed(uint.MaxValue);
                        }
                        DokanInstance = null;
                        Logger.i("MountManager: Disposed");
                    }

                    // Dokan has returned at this point, so the state is cleared before
                    // DokanyDisconnected decides what the closure meant.
                    MountContext.IsBlockedByDokany = false;
                    FileSystem = null;
                    DokanyDisconnected(callback);
                }
                catch (Exception e)
                {
                    MountContext.IsFailedMount = true;
                    MountContext.IsBlockedByDokany = false;
                    // If the exception came before the new MountState was installed, this logs the
                    // previous state's root.
                    Logger.e("MountManager: Failed to mount shares on: '" + MountContext.DriveRoot + "'. Reason: " + e.Message);
                    InvokeCallbackWithResult(callback, e);
                }
            });
        }

        /// <summary>
        /// Polls every CheckFrequency until IsMounted is set. Past LongerThanExpectedTime it
        /// reports a slow mount on each pass. Past Timeout, while still blocked, it unmounts, shows
        /// an error, reports failure, and sets TimedOut so that DokanyDisconnected does not report
        /// a second time.
        /// </summary>
        private static void MonitorMountOperation(MountOperationCallback callback)
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                MountStartTime = DateTime.UtcNow;

                while (!MountContext.IsMounted)
                {
                    if (MountTimespan >= SystemSettings.Drive.Mount.LongerThanExpectedTime)
                    {
                        StartupManager.UpdateState(StartupState.MountTakingLongerThanExpected);
                    }

                    // Once the timeout passes, the loop ends whether or not Dokan is still
                    // blocking; the unmount and error happen only in the blocked case.
                    if (MountTimespan >= SystemSettings.Drive.Mount.Timeout)
                    {
                        if (MountContext.IsBlockedByDokany)
                        {
                            Logger.e("MountManager: Mounting the drive timed-out!");
                            Dokan?.Unmount(MountContext.DriveLetter);
                            Notifications.NotificationManager.ShowError(Strings.DRIVE_MOUNT_FAILED);
                            InvokeCallbackWithResult(callback, new Exception("Mounting drive timed-out"));
                            MountContext.TimedOut = true;
                        }
                        break;
                    }

                    await Task.Delay(SystemSettings.Drive.Mount.CheckFrequency);
                    // IsWaitingForDriveInfoResponse keeps to one online probe at a time, even
                    // though the probe is also awaited here.
                    if (MountContext.IsBlockedByDokany && !MountContext.IsWaitingForDriveInfoResponse)
                    {
                        MountContext.IsWaitingForDriveInfoResponse = true;

                        await ThreadUtils.RunActionInBackground(() =>
                        {
                            // The waiting flag is cleared whatever the result, so a later check
                            // can start a new probe for this mount.
                            bool isOnline = DriveUtils.IsDriveOnline($"{MountContext.DriveLetter}:");
                            MountContext.IsWaitingForDriveInfoResponse = false;
                            if (isOnline)
                            {
                                // Rechecked after the probe because the mount may have completed
                                // or ended while the probe was running.
                                if (!MountContext.IsMounted && MountContext.IsBlockedByDokany)
                                {
                                    Logger.d1("MountManager: Mounted Drive successfully");
                                    MountContext.IsMounted = true;

                                    // These follow-up steps run without being awaited, so the
                                    // success callback below does not wait for them.
                                    ThreadUtils.RunActionInBackground(() =>
                                    {
                                        WelriNiaComms.SendMountedDriveMessage(MountContext.DriveLetter);
                                        Office.OfficeCloudDocumentManager.Invalidate();
                                        DriveUtils.SetVolumeLabel(Configuration.VolumeLabel);
                                        NativeMethods.BroadcastDriveMounted(MountContext.DriveLetter);
                                    });

                                    InvokeCallbackWithResult(callback,null);
                                }
                            }
                        });
                    }
                }
            });
        }

        #endregion

        #region [ Unmounting Drive ]

        /// <summary>
        /// Always broadcasts the unmount, then sorts out why Dokan returned. If TimedOut is set,
        /// the monitor has already reported. Mounted without a requested disconnect means the drive
        /// died. Never mounted means the mount failed, and the callback gets an error. Mounted with
        /// IsDisconnecting set is a requested unmount, and UnmountDrive reports that itself.
        /// </summary>
        private static void DokanyDisconnected(MountOperationCallback callback)
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                NativeMethods.BroadcastDriveUnMounted(MountContext.DriveLetter);
            });

            if (MountContext.TimedOut)
            {
                Logger.w("MountManager: Blocked dokany thread resumed.");
                return;
            }

            if (MountContext.IsMounted && !MountContext.IsDisconnecting)
            {
                MountContext.IsFailedMount = true;
                MountContext.IsDisconnected = true;
                MountContext.IsMounted = false;
                Logger.w("The drive disconnected unexpectedly");
                StartupManager.UpdateState(StartupState.MountDiedUnexpectedly, true);
            }
            else if (!MountContext.IsMounted)
            {
                MountContext.IsFailedMount = true;
                MountContext.TimedOut = true;
                MountContext.IsDisconnected = true;
                MountContext.IsMounted = false;
                Logger.e("MountManager: Mounting the drive timed-out!");
                StartupManager.UpdateState(StartupState.MountFailed, true);
                InvokeCallbackWithResult(callback, new Exception("Mounting drive timed-out"));
            }
            else
            {
                Logger.i("MountManager: Disconnected '" + MountContext.DriveRoot + "' successfully");
                MountContext.IsDisconnected = true;
                MountContext.IsMounted = false;
            }
        }

        #endregion

        /// <summary>
        /// Marshals the callback onto the UI thread and skips a null callback; a null exception
        /// means success.
        /// </summary>
        private static void InvokeCallbackWithResult(MountOperationCallback callback, Exception exception)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                callback?.Invoke(exception);
            });
        }

        #region [ Select Drive Letter ]

        /// <summary>
        /// Uses the configured letter if it is free. If not, and the configuration lets the user
        /// select a drive letter, it fails over to the first free letter, warning unless this is
        /// the first run. Returns null after showing an error when no letter can be used.
        /// </summary>
        private static string SelectDriveLetterForMountOperation()
        {
            var preferredDrive = Configuration.DriveLetter;

            if (DriveUtils.IsDriveLetterAvailable(preferredDrive))
            {
                return preferredDrive;
            }

            if (!Configuration.IsUserCanSelectDriveLetter)
            {
                Logger.e("MountManager: The drive letter '" + preferredDrive + "' is not available and Galsatec is unable to use an alternative. Reason: admin does not allow drive letter to be changed.");
                UIUtils.ErrorMessage(LocaliseManager.StringWithOption(Strings.ADMIN_DRIVE_UNAVAILABLE, LocaliseOptions.AppendPleaseContactYourSystemAdministrator));
                return null;
            }

            // Select first available drive letter...
            preferredDrive = DriveUtils.GetFirstAvailableDriveLetter();
            if (preferredDrive == null)
            {
                Logger.e("MountManager: No drive letter is available!");
                UIUtils.ErrorMessage(LocaliseManager.StringWithOption(Strings.DRIVE_NONE_AVAILABLE, LocaliseOptions.AppendPleaseContactYourSystemAdministrator));
                return null;
            }

            if (!Configuration.IsFirstRun)
            {
                Logger.w("MountManager: Failing over to '" + preferredDrive + "'");
                UIUtils.WarningMessage(LocaliseManager.LocaliseUsingKeyValue(Strings.DRIVE_FAIL_OVER_WARNING, "letter", preferredDrive));
            }
            // Saves the fail-over letter so later mounts prefer it.
            Configuration.UpdateDriveLetter(preferredDrive,"MountManager");
            return preferredDrive;
        }

        #endregion
    }
}
