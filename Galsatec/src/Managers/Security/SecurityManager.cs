/*
 * Enforces the device's antivirus and BitLocker requirements and flags ransomware-like file
 * activity. CheckSecurityProtection runs the antivirus check, then the BitLocker check, and only
 * when both pass does it queue the next background check, so the timed re-checks continue only
 * while checks keep succeeding. The antivirus check tracks two grace windows, one for a disabled
 * product and one for an out-of-date product, in static state that UpdateGraceRemaining and the
 * support bundle writer also read. IsRenameDenied and IsFilenameDenied count suspicious renames
 * and extensions in timed batches and deny once a batch goes over its limit. Threats reach the
 * rest of the program through ThreatDetectedListener, and only when the caller asked for alerts.
 */
using Galsatec.Exceptions;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.Managers.Security
{
    internal class SecurityManager
    {
        /// <summary>
        /// Set while a timed check is pending, so ScheduleNextProtectionCheck queues at most one;
        /// the timer callback clears it before rerunning the check.
        /// </summary>
        private static bool _isCheckScheduled = false;
        /// <summary>
        /// True while the background poll in NotifyWhenAntivirusComesBackOnline runs; it also keeps
        /// CheckOutOfDateAVProtectionStatus from restarting the update grace clock.
        /// </summary>
        private static bool _isWaitingForAvToComeOnline = false;

        /// <summary>
        /// One lock shared by every lock-wrapped property below; each get and each set takes it
        /// separately.
        /// </summary>
        private static readonly object lockObject = new object();

        private static bool IsCheckScheduled
        {
            get
            {
                lock (lockObject)
                {
                    return _isCheckScheduled;
                }
            }
            set
            {
                lock (lockObject)
                {
                    _isCheckScheduled = value;
                }
            }
        }

        public static bool IsWaitingForAvToComeOnline
        {
            get
            {
                lock (lockObject)
                {
                    return _isWaitingForAvToComeOnline;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _isWaitingForAvToComeOnline = value;
                }
            }
        }

        /// <summary>
        /// True after a check that found no product, a query error, or a disabled or out-of-date
        /// product, even while a grace period still lets that check pass.
        /// ScheduleNextProtectionCheck uses it to choose the shorter ThreatCheckFrequency.
        /// </summary>
        public static bool IsAntivirusProductThreat { get; private set; }

        /// <summary>
        /// Update grace is the time-boxed allowance for an out-of-date product, opened by
        /// CheckOutOfDateAVProtectionStatus.
        /// </summary>
        public static bool IsWithinUpdateGracePeriod { get; private set; }
        public static DateTime TimeUpdateGraceStarted { get; private set; }

        /// <summary>
        /// Stamped when a disabled product is first seen while the file system is online; the
        /// disabled grace lasts AVGracePeriod from this time.
        /// </summary>
        public static DateTime TimeDisabledGraceStarted { get; private set; }
        public static bool IsWithinDisabledGracePeriod { get; private set; }

        /// <summary>
        /// Recorded only by alerting threats and written into the support bundle.
        /// </summary>
        private static SecurityThreat LastThreatDetected { get; set; } = SecurityThreat.None;

        /// <summary>
        /// Limits the update-grace UI notification to one per grace window; cleared when antivirus
        /// is up to date again or when grace runs out.
        /// </summary>
        private static bool hasWarnedWithinUpdateGracePeriod = false;

        /// <summary>
        /// Returns the nearer of two deadlines: the overall grace counted from the last up-to-date
        /// sighting, and the update grace counted from TimeUpdateGraceStarted. Example:
        /// AVGracePeriod 24h, last up to date 23h ago gives 1h; AVUpdateGracePeriod 4h, started 1h
        /// ago gives 3h; the result is 1h. A zero AVGracePeriod leaves the first deadline at
        /// TimeSpan.MaxValue, so only the update grace counts. Outside update grace the result is
        /// zero.
        /// </summary>
        public static TimeSpan UpdateGraceRemaining
        {
            get
            {
                if (IsWithinUpdateGracePeriod)
                {
                    TimeSpan durationSinceLastUpToDate;

                    TimeSpan graceRemaining = TimeSpan.MaxValue;

                    if (SecurityConfiguration.AVGracePeriod != TimeSpan.Zero)
                    {
                        durationSinceLastUpToDate = DateTime.Now.Subtract(Configuration.AVLastCheckedUpToDate);
                        graceRemaining = SecurityConfiguration.AVGracePeriod - durationSinceLastUpToDate;
                    }

                    TimeSpan durationSinceUpdateGraceStart = DateTime.Now.Subtract(TimeUpdateGraceStarted);
                    TimeSpan graceUpdateRemaining = SecurityConfiguration.AVUpdateGracePeriod - durationSinceUpdateGraceStart;

                    if (graceRemaining < graceUpdateRemaining)
                    {
                        return graceRemaining;
                    }

                    return graceUpdateRemaining;
                }

                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Set when the class is first initialised; WarnAntivirusGracePeriodIsActive holds back the
        /// grace notification during the first hour after this time.
        /// </summary>
        public static DateTime StartTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// Starts at MinValue, so the first rename always opens a new batch because the elapsed
        /// time exceeds any BatchPeriod.
        /// </summary>
        public static DateTime _renameThreatsBatchStartTime = DateTime.MinValue;
        public static DateTime RenameThreatsBatchStartTime
        {
            get
            {
                lock (lockObject)
                {
                    return _renameThreatsBatchStartTime;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _renameThreatsBatchStartTime = value;
                }
            }
        }

        /// <summary>
        /// Renames counted in the current batch; it is reset only when a new batch opens.
        /// </summary>
        private static int _renameThreatsInBatchCount = 0;
        public static int RenameThreatsInBatchCount
        {
            get
            {
                lock (lockObject)
                {
                    return _renameThreatsInBatchCount;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _renameThreatsInBatchCount = value;
                }
            }
        }

        /// <summary>
        /// Same MinValue start as the rename batch, so the first matching filename opens a batch.
        /// </summary>
        public static DateTime _filenameThreatsBatchStartTime = DateTime.MinValue;
        public static DateTime FilenameThreatsBatchStartTime
        {
            get
            {
                lock (lockObject)
                {
                    return _filenameThreatsBatchStartTime;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _filenameThreatsBatchStartTime = value;
                }
            }
        }

        /// <summary>
        /// Counts only filenames whose extension matched the ransom pattern in the current batch.
        /// </summary>
        private static int _filenameThreatsInBatchCount = 0;
        public static int FilenameThreatsInBatchCount
        {
            get
            {
                lock (lockObject)
                {
                    return _filenameThreatsInBatchCount;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _filenameThreatsInBatchCount = value;
                }
            }
        }

        /// <summary>
        /// Receives each threat raised with alerts on, including every rename or filename denial.
        /// </summary>
        public static ThreatDetectedListener ThreatDetectedListener { get; set; }

        public static CheckCompletedListener CheckCompletedListener { get; set; }

        /// <summary>
        /// Checks antivirus first, then BitLocker, and stops at the first unmet requirement. It
        /// returns, and does not throw, a matching exception, and it shows an alert on the UI
        /// thread when displayError is set. A null result means both requirements are met; only in
        /// that case is the next check scheduled and CheckCompletedListener invoked.
        /// </summary>
        public static Exception CheckSecurityProtection(bool displayError = true)
        {
            if (!IsProtectedByAntivirus())
            {
                Logging.Logger.w("SecurityManager: Antivirus is required");
                if (displayError)
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, Strings.SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE);
                    });
                }

                return new GalsatecAntivirusException("Antivirus is required");
            }

            if (!IsProtectedByBitlocker())
            {
                Logging.Logger.w("SecurityManager: Bitlocker is required");
                if (displayError)
                {
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        UIUtils.Alert(null, Strings.SECURITY_BITLOCKER_NOT_PROTECTED);
                    });
                }

                return new GalsatecBitlockerException("BitLocker is required");
            }

            // The scheduled callback calls this method again with displayError false, so
            // background re-checks never show alerts.
            ScheduleNextProtectionCheck();

            CheckCompletedListener?.Invoke();

            return null;
        }

        /// <summary>
        /// Counts every rename in a fixed window that opens at the first rename after the previous
        /// window ends. Example: with MaxPerBatchPeriod 50, the 51st rename in one period raises
        /// MaxRenamesExceeded and is denied, and later renames in that period are denied too,
        /// because the count keeps rising until the period ends. Renames under the limit still go
        /// through the ransom-extension check on the new name.
        /// </summary>
        public static bool IsRenameDenied(string fileName)
        {
            if (SecurityConfiguration.IsRequireDetectRenameThreat)
            {
                DateTime now = DateTime.Now;

                // Once BatchPeriod has passed since the batch opened, counting starts again from
                // zero at the current time.
                if (now.Subtract(RenameThreatsBatchStartTime) > SystemSettings.Security.RansomRenames.BatchPeriod)
                {
                    RenameThreatsBatchStartTime = now;
                    RenameThreatsInBatchCount = 0;
                }

                RenameThreatsInBatchCount++;
                if (RenameThreatsInBatchCount > SystemSettings.Security.RansomRenames.MaxPerBatchPeriod)
                {
                    // This path always alerts, so ThreatDetectedListener fires for every denied
                    // rename, not just the first.
                    RaiseSecurityThreat(true, SecurityThreat.MaxRenamesExceeded, "SecurityManager:: Threat Detected (Max Renames)");
                    return true;
                }
            }

            return IsFilenameDenied(fileName);
        }

        /// <summary>
        /// Names with no extension are always allowed, as are all names when extension detection is
        /// off. Only names matching RansomExtension count towards the batch, and denial starts when
        /// more than MaxPerBatchPeriod of them fall in one BatchPeriod.
        /// </summary>
        public static bool IsFilenameDenied(string fileName)
        {
            if (SecurityConfiguration.IsRequireDetectExtensionsThreat)
            {
                string extension = Path.GetExtension(fileName);
                if (!string.IsNullOrEmpty(extension))
                {
                    if (SystemSettings.Security.RansomFileNames.RansomExtension.IsMatch(extension))
                    {
                        DateTime now = DateTime.Now;

                        if (now.Subtract(FilenameThreatsBatchStartTime) > SystemSettings.Security.RansomFileNames.BatchPeriod)
                        {
                            FilenameThreatsBatchStartTime = now;
                            FilenameThreatsInBatchCount = 0;
                        }

                        FilenameThreatsInBatchCount++;
                        if (FilenameThreatsInBatchCount > SystemSettings.Security.RansomFileNames.MaxPerBatchPeriod)
                        {
                            RaiseSecurityThreat(true, SecurityThreat.RansomExtension, "SecurityManager:: Threat Detected (Ransom Extension)");
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only for threats that come from the antivirus check; BitLocker and ransom-activity
        /// threats give false.
        /// </summary>
        public static bool IsAntivirusThreat(SecurityThreat threat)
        {
            return threat == SecurityThreat.AntivirusQueryError ||
                   threat == SecurityThreat.NoAntivirusProtection ||
                   threat == SecurityThreat.AntivirusProtectionOutOfDate;
        }

        /// <summary>
        /// Polls in the background every ThreatCheckFrequency until antivirus passes, then calls
        /// the listener with false. If a sign-in is under way or complete, it stops early and calls
        /// the listener with true. Both exits clear the waiting flag and resume scheduled checks.
        /// The poll forces a real antivirus query even when configuration does not require one, and
        /// it raises no alerts.
        /// </summary>
        public static void NotifyWhenAntivirusComesBackOnline(AntivirusBackOnlineListener listener)
        {
            if (IsWaitingForAvToComeOnline)
            {
                return;
            }

            Logging.Logger.w("SecurityManager: Waiting for A/V to come online");

            ThreadUtils.RunActionInBackground(async () =>
            {
                IsWaitingForAvToComeOnline = true;

                while (true)
                {
                    // The delay comes before the first check, so the listener is never called from
                    // within this method.
                    await Task.Delay(SystemSettings.Security.AntiVirus.ThreatCheckFrequency);

                    if (LoginManager.IsLoggingIn || LoginManager.LoggedIn)
                    {
                        Logging.Logger.i("SecurityManager: User is signing in (or has signed in) - no longer checking for A/V to come back online");

                        listener?.Invoke(true);
                        ScheduleNextProtectionCheck();

                        IsWaitingForAvToComeOnline = false;
                        return;
                    }

                    // A true result also covers still being inside a grace period, not only full
                    // protection.
                    if (CheckAntivirusProtection(false, true))
                    {
                        break;
                    }
                }

                Logging.Logger.i("SecurityManager: A/V is back online");

                listener?.Invoke(false);

                IsWaitingForAvToComeOnline = false;
                ScheduleNextProtectionCheck();
            });
        }

        /// <summary>
        /// On Windows Server with the antivirus bypass, the device counts as protected and every
        /// antivirus threat and grace flag is cleared; otherwise the full check runs with alerts.
        /// </summary>
        private static bool IsProtectedByAntivirus()
        {
            if (Configuration.IsWindowsServerOS)
            {
                if (SystemSettings.Security.WindowsServer.BypassAVRequirement)
                {
                    IsAntivirusProductThreat = false;

                    IsWithinUpdateGracePeriod = false;
                    IsWithinDisabledGracePeriod = false;

                    return true;
                }
            }

            return CheckAntivirusProtection(true, false);
        }

        private static bool IsProtectedByBitlocker()
        {
            if (Configuration.IsWindowsServerOS)
            {
                if (SystemSettings.Security.WindowsServer.BypassBitlockerRequirement)
                {
                    // These are antivirus flags, so the BitLocker bypass clears them only when the
                    // antivirus bypass also applies. Otherwise the antivirus check's results stand.
                    if (SystemSettings.Security.WindowsServer.BypassAVRequirement)
                    {
                        IsAntivirusProductThreat = false;

                        IsWithinUpdateGracePeriod = false;
                        IsWithinDisabledGracePeriod = false;
                    }

                    return true;
                }
            }

            // BitLocker is queried only when configuration requires it; otherwise this check
            // passes.
            if (!SecurityConfiguration.IsRequireBitlocker)
            {
                return true;
            }

            return SecurityUtils.IsBitlockerEnabled();
        }

        /// <summary>
        /// The interval is ThreatCheckFrequency while IsAntivirusProductThreat is set, otherwise
        /// CheckFrequency, and the choice is made when the timer is queued.
        /// </summary>
        private static void ScheduleNextProtectionCheck()
        {
            if (IsCheckScheduled)
            {
                return;
            }

            IsCheckScheduled = true;

            TimeSpan checkFrequency = IsAntivirusProductThreat
                                      ? SystemSettings.Security.AntiVirus.ThreatCheckFrequency
                                      : SystemSettings.Security.AntiVirus.CheckFrequency;

            ThreadUtils.RunActionInBackgroundAfterTimespan("security", checkFrequency, () =>
            {
                IsCheckScheduled = false;
                CheckSecurityProtection(false);
            });
        }

        /// <summary>
        /// shouldRaiseAlert decides whether threats are logged and passed to
        /// ThreatDetectedListener. reconnectRequiresAntivirus forces a real query even when
        /// configuration does not require antivirus. Returns true when protected or still inside a
        /// grace period. No products, or a failing query, return false without any grace.
        /// </summary>
        private static bool CheckAntivirusProtection(bool shouldRaiseAlert, bool reconnectRequiresAntivirus)
        {
            if (!reconnectRequiresAntivirus && !SecurityConfiguration.IsRequireAntivirus)
            {
                IsWithinDisabledGracePeriod = false;
                IsWithinUpdateGracePeriod = false;

                IsAntivirusProductThreat = false;
                return true;
            }

            try
            {
                List<AntiVirusProduct> products = SecurityUtils.GetAntivirusInfo();
                if (products == null || products.Count == 0)
                {
                    RaiseSecurityThreat(shouldRaiseAlert,
                                        SecurityThreat.NoAntivirusProtection,
                                        "SecurityManager:: AntiVirus - no products installed");

                    IsAntivirusProductThreat = true;
                    IsWithinUpdateGracePeriod = false;
                    IsWithinDisabledGracePeriod = false;

                    return false;
                }

                bool isEnabled = true;
                bool isUpToDate = true;

                // With OnlyOneProductRequired, the loop stops at the first fully protected
                // product; if there is none, the flags come from the last product. Example:
                // [disabled, enabled but out of date] gives isEnabled true and isUpToDate false.
                // Without that setting, every product must be fully protected for isEnabled to
                // stay true and up to date for isUpToDate to stay true.
                foreach (AntiVirusProduct avProduct in products)
                {
                    if (SystemSettings.Security.AntiVirus.OnlyOneProductRequired)
                    {
                        isEnabled = avProduct.IsEnabled;
                        isUpToDate = avProduct.IsUpToDate;

                        if (avProduct.IsFullyProtected)
                        {
                            break;
                        }
                    }
                    else
                    {
                        isEnabled = isEnabled && avProduct.IsFullyProtected;
                        isUpToDate = isUpToDate && avProduct.IsUpToDate;
                    }
                }

                // This is set before grace handling, so the scheduler uses the short interval even
                // while a grace period lets the check pass.
                IsAntivirusProductThreat = !isEnabled || !isUpToDate;

                if (!isEnabled)
                {
                    // A disabled product is handled before staleness, so an out-of-date and
                    // disabled product gets only the disabled grace.
                    return CheckDisabledAVProtectionStatus(shouldRaiseAlert);
                }
                
                // Getting here means the product is enabled, so a running disabled grace ends and
                // the user is told antivirus is back.
                if (IsWithinDisabledGracePeriod)
                {
                    IsWithinDisabledGracePeriod = false;
                    NotificationManager.ShowSilentInfo(Strings.ANTIVIRUS_ONLINE);
                }

                if (!isUpToDate)
                {
                    return CheckOutOfDateAVProtectionStatus(shouldRaiseAlert);
                }

                // This is the time that UpdateGraceRemaining and CheckOutOfDateAVProtectionStatus
                // measure the overall grace from.
                Configuration.AVLastCheckedUpToDate = DateTime.Now;

                hasWarnedWithinUpdateGracePeriod = false;
                IsWithinUpdateGracePeriod = false;
                IsWithinDisabledGracePeriod = false;

                return true;
            }
            catch (Exception ex)
            {
                // An exception from the query counts as unprotected and is reported as
                // AntivirusQueryError.
                RaiseSecurityThreat(shouldRaiseAlert,
                                    SecurityThreat.AntivirusQueryError,
                                    "SecurityManager:: AntiVirus - check failed with an error: " + ex.Message);

                IsAntivirusProductThreat = true;

                IsWithinUpdateGracePeriod = false;
                return false;
            }
        }

        /// <summary>
        /// A disabled product gets AVGracePeriod of grace, timed from the first disabled sighting,
        /// but only while FileSystemManager.IsOnline is true. Offline, or once that grace runs out,
        /// it raises NoAntivirusProtection and clears both grace windows. Example: AVGracePeriod 2h
        /// with the product first seen disabled at 10:00 means checks until 12:00 return true and
        /// later ones return false.
        /// </summary>
        private static bool CheckDisabledAVProtectionStatus(bool shouldRaiseAlert)
        {
            if (FileSystemManager.IsOnline)
            {
                if (!IsWithinDisabledGracePeriod)
                {
                    TimeDisabledGraceStarted = DateTime.Now;
                    NotificationManager.ShowSilentWarning(Strings.ANTIVIRUS_MAY_BE_UPDATING);
                }

                // This is set even when the grace has already expired; the expiry path below
                // clears it again.
                IsWithinDisabledGracePeriod = true;

                TimeSpan remaining = SecurityConfiguration.AVGracePeriod - DateTime.Now.Subtract(TimeDisabledGraceStarted);
                if (remaining.TotalSeconds > 0)
                {
                    LogInfrequently(remaining, "No antivirus - disabled grace remaining: " + remaining.HumanizePeriod("0 seconds"));
                    return true;
                }

                Logging.Logger.w("SecurityManager:: No antivirus - and disabled grace period expired");
            }

            RaiseSecurityThreat(shouldRaiseAlert,
                                SecurityThreat.NoAntivirusProtection,
                                "SecurityManager::  Not Protected by AntiVirus - raising alert");

            // TimeSpan.MaxValue as remaining makes LogInfrequently hold this message to once a
            // minute, unless an alert just reset the throttle.
            LogInfrequently(TimeSpan.MaxValue, "Antivirus is disabled and no grace remaining");

            IsWithinDisabledGracePeriod = false;
            IsWithinUpdateGracePeriod = false;

            hasWarnedWithinUpdateGracePeriod = false;

            return false;
        }

        /// <summary>
        /// Two limits apply. Unless AVGracePeriod is zero, the product must have been seen up to
        /// date within AVGracePeriod. Then AVUpdateGracePeriod runs from the first out-of-date
        /// sighting of the current window. Passing both returns true and marks update grace active.
        /// </summary>
        private static bool CheckOutOfDateAVProtectionStatus(bool shouldRaiseAlert)
        {
            if (SecurityConfiguration.AVGracePeriod != TimeSpan.Zero)
            {
                // Example: AVGracePeriod 24h with the last up-to-date sighting 25h ago raises the
                // threat at once, whatever update grace is left.
                if (DateTime.Now.Subtract(Configuration.AVLastCheckedUpToDate) > SecurityConfiguration.AVGracePeriod)
                {
                    RaiseSecurityThreat(shouldRaiseAlert,
                                        SecurityThreat.AntivirusProtectionOutOfDate,
                                        "SecurityManager:: Antivirus is out-of-date and outside of grace period - raising threat.");

                    IsWithinUpdateGracePeriod = false;
                    IsWithinDisabledGracePeriod = false;

                    return false;
                }
            }

            // Within an active window, or while the back-online poll runs, the earlier start is
            // kept; otherwise a new window starts now.
            if (!IsWaitingForAvToComeOnline && !IsWithinUpdateGracePeriod)
            {
                TimeUpdateGraceStarted = DateTime.Now;
            }

            // Example: AVUpdateGracePeriod 4h started at 09:00 leaves 30 minutes at 12:30, so the
            // check passes; at 13:00 nothing remains and the threat is raised.
            TimeSpan remaining = SecurityConfiguration.AVUpdateGracePeriod - DateTime.Now.Subtract(TimeUpdateGraceStarted);
            if (remaining.TotalSeconds > 0)
            {
                LogInfrequently(remaining, "Antivirus is out of date - update grace remaining: " + remaining.HumanizePeriod("0 seconds"));

                IsWithinUpdateGracePeriod = true;
                IsWithinDisabledGracePeriod = false;

                WarnAntivirusGracePeriodIsActive();
                return true;
            }

            RaiseSecurityThreat(shouldRaiseAlert,
                                SecurityThreat.AntivirusProtectionOutOfDate,
                                "SecurityManager:: Antivirus is out-of-date and no update grace remains - raising threat.");

            Logging.Logger.w("SecurityManager:: Antivirus is out-of-date and no grace remaining");

            IsWithinDisabledGracePeriod = false;
            IsWithinUpdateGracePeriod = false;

            hasWarnedWithinUpdateGracePeriod = false;

            return false;
        }

        /// <summary>
        /// With shouldRaiseAlert false, nothing is logged, recorded or reported, and the caller's
        /// false return is the only effect. With it true, the threat is recorded, passed to the
        /// listener, and the log throttle is reset so the next grace message logs at once.
        /// </summary>
        private static void RaiseSecurityThreat(bool shouldRaiseAlert, SecurityThreat threat, string logMessage)
        {
            if (shouldRaiseAlert)
            {
                Logging.Logger.e(logMessage);

                LastThreatDetected = threat;

                ThreatDetectedListener?.Invoke(threat);

                LogInfrequentlyInvalidate();
            }
        }

        /// <summary>
        /// Logs the remaining update grace on every check until the notification has been shown;
        /// after that it logs only when five or fewer whole minutes remain, or when the whole
        /// minutes are a multiple of ten. The notification appears once per window, but not within
        /// an hour of StartTime unless AVUpdateGracePeriod is under an hour. Example: a 4h grace
        /// hit 20 minutes after start logs but shows nothing, and the next check tries again.
        /// </summary>
        private static void WarnAntivirusGracePeriodIsActive()
        {
            int minutes = (int)UpdateGraceRemaining.TotalMinutes;
            if (!hasWarnedWithinUpdateGracePeriod || minutes <= 5 || minutes % 10 == 0)
            {
                Logging.Logger.w("SecurityManager: Not protected by A/V. Update grace time remaining: " + UpdateGraceRemaining.HumanizeRemaining());
            }

            if (!hasWarnedWithinUpdateGracePeriod)
            {
                if (SecurityConfiguration.AVUpdateGracePeriod < TimeSpan.FromHours(1) || DateTime.Now.Subtract(StartTime) >= TimeSpan.FromHours(1))
                {
                    hasWarnedWithinUpdateGracePeriod = true;

                    UI.UIManager.ShowAntivirusUpdateGraceNotification();
                }
            }
        }

        /// <summary>
        /// Writes a plain-text security summary from current flags and from values SecurityUtils
        /// already cached, without a new antivirus or BitLocker query; BitLocker reads Unknown when
        /// nothing is cached. An exception writes one error line in place of the remaining
        /// sections, and the lines already written stay.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync($"Last Threat Detected: {LastThreatDetected}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Antivirus:");
                await writer.WriteLineAsync($"  - Antivirus required = {SecurityConfiguration.IsRequireAntivirus}");
                await writer.WriteLineAsync($"  - Waiting for A/V to come online = {IsWaitingForAvToComeOnline}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Antivirus grace:");
                await writer.WriteLineAsync($"  - Grace period = {SecurityConfiguration.AVGracePeriod}");
                await writer.WriteLineAsync($"  - Time started = {TimeDisabledGraceStarted}");
                await writer.WriteLineAsync($"  - Within grace period = {IsWithinDisabledGracePeriod}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Antivirus update grace:");
                await writer.WriteLineAsync($"  - Antivirus update grace period = {SecurityConfiguration.AVUpdateGracePeriod}");
                await writer.WriteLineAsync($"  - Time update grace started = {TimeUpdateGraceStarted}");
                await writer.WriteLineAsync($"  - Update grace remaining = {UpdateGraceRemaining}");
                await writer.WriteLineAsync($"  - Within update grace period = {IsWithinUpdateGracePeriod}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Bitlocker:");
                await writer.WriteLineAsync($"  - Bitlocker Required = {SecurityConfiguration.IsRequireBitlocker}");

                bool? isBitlockerEnabled = SecurityUtils.CachedIsBitlockerRequired;
                if (isBitlockerEnabled == null)
                {
                    await writer.WriteLineAsync($"  - Bitlocker Enabled = Unknown");
                }
                else
                {
                    await writer.WriteLineAsync($"  - Bitlocker Enabled = {isBitlockerEnabled}");
                }
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Rename Threat Detection:");
                await writer.WriteLineAsync($"  - Detect Threats = {SecurityConfiguration.IsRequireDetectRenameThreat}");
                await writer.WriteLineAsync($"  - User can change setting = {SecurityConfiguration.IsUserCanChangeRequireDetectRenameThreats}");
                await writer.WriteLineAsync();

                await writer.WriteLineAsync($"Extension Threat Detection:");
                await writer.WriteLineAsync($"  - Detect Threats = {SecurityConfiguration.IsRequireDetectExtensionsThreat}");
                await writer.WriteLineAsync($"  - User can change setting = {SecurityConfiguration.IsUserCanChangeRequireDetectExtensionThreats}");
                await writer.WriteLineAsync();

                List<AntiVirusProduct> avProducts = SecurityUtils.CachedAntivirusProducts;
                if (avProducts == null || avProducts.Count == 0)
                {
                    await writer.WriteLineAsync("No A/V product is installed");
                }
                else
                {
                    await writer.WriteLineAsync($"Number of A/V Products Installed = {avProducts.Count}");
                    foreach (AntiVirusProduct product in avProducts)
                    {
                        await writer.WriteLineAsync();
                        writer.WriteLine(product);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Logger.e("SecurityManager:: Failed to retrieve A/V Info. Error= " + e.Message);
                await writer.WriteLineAsync("Failed to retrieve A/V Info. Error=" + e.Message);
            }
        }

        /// <summary>
        /// Shared by every message sent through LogInfrequently, so any logged message delays the
        /// others.
        /// </summary>
        private static DateTime LastInfrequentLogTime = DateTime.MinValue;

        /// <summary>
        /// When more than 30 seconds remain, a message within 60 seconds of the last logged one is
        /// dropped; at 30 seconds or less every message is logged. Example: 5 minutes left with the
        /// last log 40 seconds ago is dropped; 20 seconds left is logged.
        /// </summary>
        private static void LogInfrequently(TimeSpan remaining, string message)
        {
            DateTime now = DateTime.Now;
            if (remaining.TotalSeconds > 30)
            {
                // Log no more than once a minute if more than 30 seconds remain
                if (now.Subtract(LastInfrequentLogTime).TotalSeconds < 60)
                {
                    return;
                }
            }

            // Otherwise, always log
            LastInfrequentLogTime = now;

            Logging.Logger.w("SecurityManager:: " + message);
        }

        /// <summary>
        /// Going back to MinValue makes the next LogInfrequently call log whatever time remains.
        /// </summary>
        private static void LogInfrequentlyInvalidate()
        {
            LastInfrequentLogTime = DateTime.MinValue;
        }
    }
}
