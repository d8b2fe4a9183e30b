/*
 * Mounts the Galsatec filesystem as a Dokan drive, unmounts it, and tracks each attempt in one
 * shared MountState. MountDrive picks a drive letter and starts a background thread. That thread
 * builds a Dokan instance and stays blocked inside it until the filesystem closes. A second
 * background monitor polls whether the drive is online, then either marks it mounted and reports
 * success or unmounts it on timeout. UnmountDrive asks Dokan to unmount and waits for the blocked
 * thread to return, because DokanyDisconnected sets IsDisconnected on that thread. Results reach
 * callers on the UI thread through InvokeCallbackWithResult, with null meaning success.
 */
using DokanNet;
using Galsatec.FileSystem;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;
using System.Threading;
using Strings = Galsatec.Properties.Strings;

namespace Galsatec.Managers
{
    internal class MountManager
    {
        /// <summary>
        /// Guards only the reading and replacement of the MountContext reference; the flags on the
        /// state object are read and written without this lock.
        /// </summary>
        private static object _lockObject = new object();

        public static MountFailedCallback MountFailedListener = null;

        /// <summary>
        /// Set by the monitor thread when it starts. MountTimespan counts from this moment while
        /// the mount thread is blocked in Dokan.
        /// </summary>
        private static DateTime MountStartTime { get; set; } = DateTime.MinValue;

        private static GalsatecFileSystem FileSystem { get; set; } = null;
        private static Dokan Dokan { get; set; }

        private static DokanInstance DokanInstance { get; set; }        

        /// <summary>
        /// Flags for one mount attempt. Every mount replaces the instance, so flags such as
        /// TimedOut or IsDisconnected from an earlier attempt never carry over into the next one.
        /// </summary>
        class MountState
        {
            public bool IsWaitingForDriveInfoResponse { get; set; } = false;
            public bool TimedOut { get; set; } = false;
            public bool IsMounted { get; set; } = false;
            public bool IsDisconnecting { get; set; } = false;
            public bool IsDisconnected { get; set; } = false;
            /// <summary>
            /// True while the mount thread is inside Build and WaitForFileSystemClosed. MountDrive
            /// refuses a new mount while it is set, and the monitor only probes the drive while it
            /// is set.
            /// </summary>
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

        /// <summary>
        /// Before the first mount every flag here is false, so IsMounted and IsDisconnecting report
        /// false and UnmountDrive returns at once.
        /// </summary>
        private static MountState _MountContext = new MountState('@', "_DUMMY_");
        private static MountState MountContext
        {
            get
            {
                lock(_lockObject)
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

        public static bool IsMounted => MountContext.IsMounted;
        public static bool FilesystemSupportsSparseFiles { get; private set; }
        public static bool IsDisconnecting => MountContext.IsDisconnecting;
        /// <summary>
        /// Non-zero only while Dokan blocks the mount thread. For example, if Dokan has blocked for
        /// 7 seconds this returns 7 seconds; before that and after Dokan returns it is zero.
        /// </summary>
        public static TimeSpan MountTimespan => MountContext.IsBlockedByDokany ?
            DateTime.UtcNow.Subtract(MountStartTime) :
            TimeSpan.Zero;

        /// <summary>
        /// Only the first character is compared, so "E:" and "E:\" both match a drive mounted on E.
        /// Returns false when nothing is mounted or the argument is null.
        /// </summary>
        public static bool IsMountedWithLetter(string fullMountLetter)
        {
            var result = false;

            if (MountContext.IsMounted && fullMountLetter != null)
            {
                var drive = fullMountLetter[0];
                result = (MountContext.DriveLetter == drive);
            }

            return result;
        }

        /// <summary>
        /// With the registry's old-style flag set, configuration chooses between removable-drive
        /// and network options; otherwise the default options apply. MountDriveWithRoot always adds
        /// DebugMode on top of whichever set is returned.
        /// </summary>
        public static DokanOptions MountOptions
        {
            get
            {
                if(WindowsRegistrySettings.OldStyleMounts)
                {
                    Logger.w("MountManager: Using old-style-mount options");
                    return Configuration.IsUseRemovableDrive ?
                        SystemSettings.Drive.Mount.RemovableDriveOptions :  
                        SystemSettings.Drive.Mount.NetworkOptions;
                }
                return SystemSettings.Drive.Mount.DefaultMountOptions;
            }
        }

        /// <summary>
        /// A request made while an earlier mount thread is still blocked in Dokan is reported as
        /// success (null), not as an error. Otherwise the mount runs in the background and the
        /// callback fires later, from the monitor or from the failure path.
        /// </summary>
        public static void MountDrive(MountOperationCallback callback)
        {
            if (MountContext.IsBlockedByDokany)
            {
                Logger.w($"MountManager: Cannot mount shares - the drive is already mounted on: {MountContext.DriveLetter}");
                InvokeCallbackWithResult(callback, null);
                return;
            }

            // The returned string is used both as the Dokan mount point and, through its first
            // character, as the drive letter.
            string letter = SelectDriveLetterForMountOperation();

            if(letter == null)
            {
                InvokeCallbackWithResult(callback, new Exception("Failed to select drive letter for mount operation"));
                return;
            }

            MountDriveWithRoot(letter, callback);
        }

        /// <summary>
        /// If the drive is neither mounted nor disconnecting, success is reported at once.
        /// Otherwise IsDisconnecting is set before Dokan is touched, so DokanyDisconnected treats
        /// the coming return from Dokan as a requested unmount rather than an unexpected one.
        /// </summary>
        public static void UnmountDrive(MountOperationCallback callback)
        {
            if(!MountContext.IsMounted && !IsDisconnecting) 
            {
                InvokeCallbackWithResult(callback, null);
                return;
            }

            MountContext.IsDisconnecting = true;
            
            ProcessUtils.RunEventScript("Unmount", LoginManager.UserProfile?.UnmountScript);

            ThreadUtils.RunActionInBackground(() =>
            {
                try
                {
                    // A null Dokan counts as a successful unmount (the ?? true), so the code goes
                    // straight to waiting for the disconnect flag.
                    if (!(Dokan?.Unmount(MountContext.DriveLetter) ?? true))
                    {
                        throw new IOException("Failed to unmount drive");
                    }

                    // Dokan returning from Unmount does not mean the mount thread has left
                    // WaitForFileSystemClosed. IsDisconnected is set only by DokanyDisconnected on
                    // that thread, so this waits up to 10 seconds for it.
                    if (!WaitForDriveToDisconnect(TimeSpan.FromSeconds(10)))
                    {
                        throw new Exception("Timed out waiting for disconnect");
                    }

                    Logger.i($"MountManager: Successfully unmounted Drive: {MountContext.DriveLetter}");

                    // These flags are reset only on success. After a failure IsDisconnecting stays
                    // true, and a later mount waits on it for up to the disconnect timeout.
                    MountContext.IsDisconnected = true;
                    MountContext.IsMounted = false;
                    MountContext.IsDisconnecting = false;

                    InvokeCallbackWithResult(callback, null);
                }
                catch (Exception e)
                {
                    Logger.e($"MountManager: An error occured when unmounting shares: {e.Message}");
                    InvokeCallbackWithResult(callback, e);
                }
                finally 
                {
                    // Cleared on every outcome, so a later unmount finds a null Dokan and takes
                    // the success path.
                    Dokan = null;
                    DokanInstance = null;
                }
            });
        }

        /// <summary>
        /// Returns false and sets all three outputs to -1 when no filesystem exists or it reports a
        /// non-success status; otherwise the byte counts are copied out. The filesystem call takes
        /// free space first, then total, then used, while this method's outputs are ordered total,
        /// free, used.
        /// </summary>
        public static bool GetDiskSpace(out long total, out long free, out long used)
        {
            try
            {
                if(FileSystem == null)
                {
                    throw new Exception("Filesystem is not mounted");
                }

                var status = FileSystem.GetDiskFreeSpace(out var freeBytes, out var totalBytes, out var usedBytes, null);

                if (status != NtStatus.Success)
                {
                    throw new Exception($"The filesystem returned an error: NTStatus={status}");
                }

                total = totalBytes;
                free = freeBytes;
                used = usedBytes;

                return true;
            }
            catch (Exception e)
            {
                Logger.e($"MountManager: Failed to retrieve disk space. Reason: {e.Message}");
                total = -1;
                free = -1;
                used = -1;
                return false;
            }
        }

        /// <summary>
        /// Polls every 100 ms using local time. The flag is read once more after the loop, so a
        /// disconnect that lands just as the timeout passes still counts as success.
        /// </summary>
        private static bool WaitForDriveToDisconnect(TimeSpan timeout)
        {
            var startTime = DateTime.Now;
            while (!MountContext.IsDisconnected)
            {
                Thread.Sleep(TimeSpan.FromSeconds(0.1));
                if (DateTime.Now.Subtract(startTime) > timeout)
                {
                    Logger.w("Timed-Out waiting for drive to disconnect!");
                    break;
                }
            }

            return MountContext.IsDisconnected;
        }

        private static void MountDriveWithRoot(string driveRoot, MountOperationCallback callback)
        {
            Logger.i("MountManager: Mounting Drive: " + driveRoot);

            ThreadUtils.RunActionInBackground(() => 
            {
                try
                {
                    // Sparse-file support is checked once per mount, for the volume that holds the
                    // cache directory.
                    FilesystemSupportsSparseFiles = SparseStreamUtils.IsSupportedOnVolumeForFileName(SystemSettings.Cache.Directory);

                    // Waits up to DisconnectTimeout, polling every 250 ms, for an earlier unmount
                    // to finish. After the timeout it logs a warning and mounts anyway.
                    var startTime = DateTime.Now;
                    while (MountContext.IsDisconnecting)
                    {
                        Thread.Sleep(250);
                        if (DateTime.Now.Subtract(startTime) > SystemSettings.Drive.DisconnectTimeout)
                        {
                            Logger.w($"MountManager:: Timed out waiting for drive to disconnect");
                            break;
                        }
                    }

                    // The fresh state must exist before the monitor starts, because the monitor
                    // reads DriveLetter and the flags from whatever MountContext holds.
                    MountContext = new MountState(driveRoot[0], driveRoot);

                    // Any exception thrown while preparing the cache location ends in the catch
                    // below and is reported as a failed mount.
                    CacheLocationManager.CreateLocationOrDie(null);

                    Dokan = new Dokan(DokanNetLogger.Instance);

                    // The Dokan object is disposed when this block ends, which is only after the
                    // instance has closed.
                    using (Dokan)
                    {
                        // The monitor starts before the instance is built because Build and
                        // WaitForFileSystemClosed block this thread. The monitor is what notices
                        // the drive coming online and reports success.
                        MonitorMountOperation(callback);

                        FileSystem = new GalsatecFileSystem();

                        var dokanBuilder = new DokanInstanceBuilder(Dokan)
                            .ConfigureLogger(() => DokanNetLogger.Instance)
                            .ConfigureOptions(options =>
                            {
                                options.MountPoint = driveRoot;
                                options.TimeOut = SystemSettings.Drive.Dokany.OperationsTimeout;
                                options.Options = MountOptions | DokanOptions.DebugMode;
                            });

                        // Setting this flag lets the monitor start probing and makes MountTimespan
                        // non-zero, so the timeout begins to count.
                        MountContext.IsBlockedByDokany = true;
                        using (DokanInstance = dokanBuilder.Build(FileSystem))
                        {
                            Logger.i("MountManager: In instance");
                            // Blocks with the largest possible wait until the filesystem closes,
                            // whether through UnmountDrive, the monitor's timeout unmount, or an
                            // unexpected disconnect.
                            DokanInstance.WaitForFileSystemClosed(uint.MaxValue);
                        }
                        DokanInstance = null;
                        Logger.i("MountManager: Disposed");
                    }

                    // Reached only after Dokan has returned normally. DokanyDisconnected then
                    // works out which kind of disconnect it was.
                    MountContext.IsBlockedByDokany = false;
                    FileSystem = null;
                    DokanyDisconnected(callback);
                }
                catch (Exception mountFailedException)
                {
                    // Any exception, from building the instance or from the steps before it, marks
                    // the attempt failed and clears the blocked flag. This stops the monitor from
                    // probing or timing out, and the exception goes to the callback.
                    MountContext.IsFailedMount = true;
                    MountContext.IsBlockedByDokany = false;
                    Logger.e($"MountManager: Failed to mount shares on: '{MountContext.DriveRoot}'. Reason: {mountFailedException.Message}");
                    InvokeCallbackWithResult(callback, mountFailedException);
                    return;
                }
            });
        }

        /// <summary>
        /// The loop runs until IsMounted becomes true or the timeout is reached. Each pass checks
        /// the two thresholds against MountTimespan, sleeps for CheckFrequency, and then starts one
        /// online probe if none is already running.
        /// </summary>
        private static void MonitorMountOperation(MountOperationCallback callback)
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                MountStartTime = DateTime.UtcNow;
                while (!MountContext.IsMounted)
                {
                    // Once the threshold is passed, the startup state is updated on every pass,
                    // not only the first time.
                    if (MountTimespan >= SystemSettings.Drive.Mount.LongerThanExpectedTime)
                    {
                        StartupManager.UpdateState(StartupState.MountTakingLongerThanExpected, false);
                    }

                    // On timeout, unmounting releases the blocked mount thread. TimedOut makes
                    // DokanyDisconnected only log when that thread resumes, because the failure
                    // has already been reported here.
                    if (MountTimespan >= SystemSettings.Drive.Mount.Timeout)
                    {
                        // TimeOut
                        if (MountContext.IsBlockedByDokany)
                        {
                            Logger.e("MountManager: Mounting the drive timed-out!");

                            Dokan?.Unmount(MountContext.DriveLetter);
                            NotificationManager.ShowError(Strings.DRIVE_MOUNT_FAILED);
                            InvokeCallbackWithResult(callback, new Exception("Mounting drive timed-out"));
                            MountContext.TimedOut = true;
                        }

                        break;
                    }

                    Thread.Sleep(SystemSettings.Drive.Mount.CheckFrequency);

                    // Check Drive mounted status
                    if(MountContext.IsBlockedByDokany && !MountContext.IsWaitingForDriveInfoResponse)
                    {   
                        // Set before the probe starts, so later passes do not launch a second
                        // probe while this one is still running.
                        MountContext.IsWaitingForDriveInfoResponse = true;
                        ThreadUtils.RunActionInBackground(() =>
                        {
                            // The waiting flag is cleared after each probe, so the next check can
                            // start another one.
                            var isOnline = DriveUtils.IsDriveOnline($"{MountContext.DriveLetter}:");
                            MountContext.IsWaitingForDriveInfoResponse = false;
                            if (isOnline)
                            {
                                // An earlier probe may already have marked the drive mounted;
                                // returning here keeps the success callback from firing twice.
                                if (MountContext.IsMounted)
                                {
                                    return;
                                }

                                if (!MountContext.IsBlockedByDokany)
                                {
                                    // Not a persistent-mount & Dokany disconnected without mounting
                                    return;
                                }

                                Logger.d1("MountManager: Mounted Drive successfully");
                                // Once IsMounted is set, the monitor loop exits on its next check
                                // and IsMountedWithLetter starts matching.
                                MountContext.IsMounted = true;

                                // These follow-up steps run in their own background task so the
                                // success callback is not held back by them.
                                ThreadUtils.RunActionInBackground(() =>
                                {
                                    WelriNiaComms.SendMountedDriveMessage(MountContext.DriveLetter);

                                    OfficeCloudDocumentManager.Invalidate();

                                    DriveUtils.SetVolumeLabel(SystemSettings.Drive.VolumeLabel);

                                    NativeMethods.BroadcastDriveMounted(MountContext.DriveLetter);
                                });

                                InvokeCallbackWithResult(callback, null);
                            }
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Runs on the mount thread after Dokan returns. TimedOut means the monitor already
        /// reported the failure. Mounted without a requested disconnect means the drive dropped
        /// unexpectedly, and only the startup state is updated. Never mounted means the mount
        /// failed, and the callback receives an exception. Otherwise the unmount was requested, and
        /// UnmountDrive delivers its own callback. Setting IsDisconnected is what releases
        /// WaitForDriveToDisconnect.
        /// </summary>
        private static void DokanyDisconnected(MountOperationCallback callback)
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                // The unmount broadcast goes out in the background whichever branch below is
                // taken.
                NativeMethods.BroadcastDriveUnMounted(MountContext.DriveLetter);
            });

            if (MountContext.TimedOut)
            {
                Logger.w("MountManager: Blocked dokany thread resumed.");
            }
            else if (MountContext.IsMounted && !MountContext.IsDisconnecting)
            {
                // Disconnected unexpectedly
                MountContext.IsFailedMount = true;
                MountContext.IsDisconnected = true;
                MountContext.IsMounted = false;
                Logger.w("The drive disconnected unexpectedly");

                StartupManager.UpdateState(StartupState.MountDiedUnexpectedly, true);
            }
            else if (!MountContext.IsMounted)
            {
                // This should never happen - Outer condition handles TimedOut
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
                Logger.i($"MountManager: Disconnected '{MountContext.DriveRoot}' successfully");
                MountContext.IsDisconnected = true;
                MountContext.IsMounted = false;
            }
        }

        /// <summary>
        /// Marshals the callback onto the UI thread; a null callback is ignored.
        /// </summary>
        private static void InvokeCallbackWithResult(MountOperationCallback callback, Exception exception)
        {
            ThreadUtils.RunActionOnUIThread(() => callback?.Invoke(exception));
        }

        /// <summary>
        /// Uses the configured letter if it is free. If it is not free and the user may not change
        /// letters, an error is shown and null is returned. Otherwise the first free letter is
        /// taken, and null is returned if none exists.
        /// </summary>
        private static string SelectDriveLetterForMountOperation()
        {
            var driveLetter = Configuration.DriveLetter;

            if (DriveUtils.IsDriveLetterAvailable(driveLetter))
            {
                return driveLetter;
            }

            if (!Configuration.IsUserCanSelectDriveLetter)
            {
                Logger.e($"MountManager: The drive letter '{driveLetter}' is not available and Galsatec is unable to use an alternative. Reason: admin does not allow drive letter to be changed.");
                UIUtils.ErrorMessage(LocaliseManager.StringWithOption(Strings.ADMIN_DRIVE_UNAVAILABLE, LocaliseOptions.AppendPleaseContactYourSystemAdministrator));
                return null;
            }

            driveLetter = DriveUtils.GetFirstAvailableDriveLetter();

            if(driveLetter == null)
            {
                Logger.e("MountManager: No drive letter is available!");
                UIUtils.ErrorMessage(LocaliseManager.StringWithOption(Strings.DRIVE_NONE_AVAILABLE, LocaliseOptions.AppendPleaseContactYourSystemAdministrator));
                return null;
            }

            // On first run the fallback letter is used without a warning; later runs tell the user
            // the drive moved.
            if (!Configuration.IsFirstRun)
            {
                Logger.w($"MountManager: Failing over to '{driveLetter}'");
                UIUtils.WarningMessage(LocaliseManager.LocaliseUsingKeyValue(Strings.DRIVE_FAIL_OVER_WARNING, "letter", driveLetter, LocaliseOptions.None));
            }

            // Update this immediately as its used in tray icon
            Configuration.UpdateDriveLetter(driveLetter, nameof(MountManager));

            return driveLetter;
        }
    }
}
