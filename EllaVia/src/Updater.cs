/*
 * Public entry point of the updater library, reached through the shared Updater.Manager. Start
 * loads the registry-backed settings via Configuration.Manager and subscribes private handlers
 * that forward each UpdateChecker.Manager event to this class's public events. It then applies the
 * proxy and starts a background loop that checks once a minute whether LastCheckTime plus
 * CheckInterval has passed. CheckForUpdate and RetrieveAppcastFromUrl do their work on the thread
 * pool, so events and callbacks fire off the caller's thread. The settings properties pass
 * straight through to Configuration.Manager.
 */
using System;
using System.Threading.Tasks;
using EllaVia.Utilities;

namespace EllaVia
{
    public class Updater
    {

        /// <summary>
        /// Shared instance; NetClient reads the proxy from it when it builds its HttpClient.
        /// </summary>
        public static Updater Manager = new();

        public delegate void LogDebugCallback(string message);
        public delegate void LogInfoCallback(string message);
        public delegate void LogErrorCallback(string message);
        public delegate void LogWarnCallback(string message);
        
        public delegate void CheckingForUpdateCallback();
        public delegate bool CheckingForUpdateFoundCallback(Appcast appcast, bool updateRequired, bool byUserRequest);
        public delegate void CheckingForUpdateErrorCallback(Exception exception);
        public delegate bool DownloadedUpdateCallback(Appcast appcast, string updatePath);
        public delegate void DownloadUpdateErrorCallback(Exception exception);
        public delegate void DownloadUpdateCancelledCallback(Appcast appcast);
        public delegate void InstallUpdateCancelledCallback(Appcast appcast);
        public delegate void InstallUpdateErrorCallback(Exception exception);
        public delegate void InstallerShutdownRequestCallback(Appcast appcast);
        /// <summary>
        /// Gets success true with the parsed appcast, or false with a null appcast and the
        /// exception.
        /// </summary>
        public delegate void RetrievedAppcastCallback(bool success,
            Appcast appcast, Exception ex);

        /// <summary>
        /// Returns at once. A fresh temp file from GetTempFileName receives the appcast and is
        /// deleted afterwards. Unlike UpdateChecker.CheckForUpdate, no signature or version check
        /// is made, and LastCheckTime is left unchanged.
        /// </summary>
        public static void RetrieveAppcastFromUrl(string url,
            RetrievedAppcastCallback callback)
        {
            Task.Run(() =>
            {
                string filename = null;
                try
                {
                    filename = System.IO.Path.GetTempFileName();
                    Exception error = NetClient.DownloadAppcast(url, filename);
                    if (error != null)
                    {
                        Logger.Debug("EllaVia: Failed to download appcast. Reason:" +
                                     error.Message);
                        throw error;
                    }

                    Appcast appcast =
                        Appcast.AppcastFromXML(filename,
                            OSUtils.SparkleStringForCurrentOS);

                    // An exception thrown by the callback itself is caught below, so the same
                    // callback is then called again with success false.
                    callback?.Invoke(true, appcast, null);
                }
                catch (Exception ex)
                {
                    callback?.Invoke(false, null, ex);
                }
                finally
                {
                    FileSystemUtils.DeleteFile(filename);
                }
            });
        }

        /// <summary>
        /// Raised on a thread-pool thread just before each check, manual or automatic.
        /// </summary>
        public event CheckingForUpdateCallback CheckingForUpdate;
        public event CheckingForUpdateFoundCallback CheckingForUpdateFound;
        public event CheckingForUpdateErrorCallback CheckingForUpdateError;
        public event DownloadedUpdateCallback DownloadedUpdate;
        public event DownloadUpdateErrorCallback DownloadUpdateError;
        public event DownloadUpdateCancelledCallback DownloadUpdateCancelled;
        public event InstallUpdateCancelledCallback InstallUpdateCancelled;
        public event InstallUpdateErrorCallback InstallUpdateError;
        public event InstallerShutdownRequestCallback InstallerShutdownRequest;

        public string AppCastUrl
        {
            get { return Configuration.Manager.AppCastUrl; }
            set { Configuration.Manager.AppCastUrl = value; }
        }

        public bool AutomaticCheckForUpdates
        {
            get { return Configuration.Manager.AutomaticCheckForUpdates; }
            set { Configuration.Manager.AutomaticCheckForUpdates = value; }
        }

        public TimeSpan CheckInterval
        {
            get { return Configuration.Manager.CheckInterval; }
            set { Configuration.Manager.CheckInterval = value; }
        }

        public string CompanyName
        {
            get { return Configuration.Manager.CompanyName; }
            set { Configuration.Manager.CompanyName = value; }
        }

        public string AppName
        {
            get { return Configuration.Manager.AppName; }
            set { Configuration.Manager.AppName = value; }
        }

        public string AppVersion
        {
            get { return Configuration.Manager.AppVersion; }
            set { Configuration.Manager.AppVersion = value; }
        }

        /// <summary>
        /// Read-only here; only Configuration.Start, called from Start, changes it.
        /// </summary>
        public string RegistryPath
        {
            get { return Configuration.Manager.RegistryPath; }
        }

        public string PublicRSAKey
        {
            get { return Configuration.Manager.PublicRSAKey; }
        }

        public bool DidRunOnce
        {
            get { return Configuration.Manager.DidRunOnce; }
        }

        public DateTime LastCheckTime
        {
            get { return Configuration.Manager.LastCheckTime; }
        }

        public string SkipVersion
        {
            get { return Configuration.Manager.SkipVersion; }
            set { Configuration.Manager.SkipVersion = value; }
        }

        // Private
        
        
        private string _Proxy { get; set; }
        /// <summary>
        /// Every set, even to the same value, makes NetClient rebuild its HttpClient on the next
        /// download.
        /// </summary>
        public string Proxy
        {
            get { return _Proxy; }
            set
            {
                // Empty and null are both stored as null, which NetClient turns into no explicit
                // proxy.
                if (string.IsNullOrEmpty(value))
                {
                    Logger.Debug("EllaVia: Updated Proxy - Using system proxy");
                    _Proxy = null;
                }
                else
                {
                    Logger.Debug($"EllaVia: Updated Proxy - Using {value}");
                    _Proxy = value;
                }
                NetClient.InvalidateProxy();
            }
        }
        
        
        /// <summary>
        /// Stops StartAutoChecker from starting a second loop while one is running.
        /// </summary>
        private bool RunningAutoChecker { get; set; }
        /// <summary>
        /// Polled by the loop after each one-minute wait; the loop resets it to false when it
        /// exits.
        /// </summary>
        private bool StopAutoChecker { get; set; }

        /// <summary>
        /// For example, LastCheckTime 08:00 UTC with the default one-day interval gives 08:00 UTC
        /// the next day; with the MinValue default the time is already past.
        /// </summary>
        private DateTime NextUpdateTime 
        {
            get
            {
                return Configuration.Manager.LastCheckTime +
                       Configuration.Manager.CheckInterval;
            }
        }

        public void Start(string registryPath, string publicRSAKey,
            string proxy)
        {
            Logger.Debug("EllaVia: Starting");
            
            // Must come first, so the registry path and key are set and first-run defaults exist
            // before the auto-checker reads them.
            Configuration.Manager.Start(registryPath, publicRSAKey);

            UpdateChecker.Manager.CheckingForUpdateFound +=
                UpdateChecker_CheckingForUpdateFound;
            UpdateChecker.Manager.CheckingForUpdateError +=
                UpdateChecker_CheckingForUpdateError;
            UpdateChecker.Manager.DownloadedUpdate +=
                UpdateChecker_DownloadedUpdate;
            UpdateChecker.Manager.DownloadUpdateError +=
                UpdateChecker_DownloadUpdateError;
            UpdateChecker.Manager.DownloadUpdateCancelled +=
                UpdateChecker_DownloadUpdateCancelled;
            UpdateChecker.Manager.InstallUpdateCancelled +=
                UpdateChecker_InstallUpdateCancelled;
            UpdateChecker.Manager.InstallUpdateError +=
                UpdateChecker_InstallUpdateError;
            UpdateChecker.Manager.InstallerShutdownRequest +=
                UpdateChecker_InstallerShutdownRequest;

            // Set after subscribing; the setter also clears NetClient's cached client.
            Proxy = proxy;

            StartAutoChecker();
        }

        public Exception VerifyImageAtPath(string path,
            Appcast appcast)
        {
            // Returns null when the file passes the size and signature checks, otherwise the
            // failure.
            return UpdateVerifier.Manager.Verify(path, appcast,
                PublicRSAKey);
        }

        public void Stop()
        {
            Logger.Debug("EllaVia: Stopping");
            // The loop notices only after its current one-minute delay; clearing
            // RunningAutoChecker lets a later StartAutoChecker begin a new loop.
            StopAutoChecker = true;
            RunningAutoChecker = false;
        }

        public void CheckForUpdate(bool shouldCheckWhetherToSkipUpdate = false,
            bool checkAtUsersRequest = true)
        {
            // Returns at once; the event and the whole check run on the thread pool.
            Task.Run(() =>
            {
                CheckingForUpdate?.Invoke();
                UpdateChecker.Manager.CheckForUpdate(AppCastUrl, AppVersion,
                    shouldCheckWhetherToSkipUpdate, checkAtUsersRequest);
            });
        }

        private void StartAutoChecker()
        {
            if (RunningAutoChecker) return;
            RunningAutoChecker = true;

            Task.Run(async () =>
            {
                while (!StopAutoChecker)
                {
                    // Because the wait comes first, the first automatic check starts at least a
                    // minute after Start.
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    if (AutomaticCheckForUpdates)
                    {
                        DateTime now = DateTime.UtcNow;
                        Logger.Debug($"EllaVia: NextCheck={NextUpdateTime.Subtract(now)}");
                        // The call passes true to honour the skipped version and false to mark the
                        // check as not user-requested. UpdateChecker stamps LastCheckTime as soon
                        // as the check begins, which pushes NextUpdateTime a full interval ahead.
                        if (now >= NextUpdateTime)
                        {
                            Logger.Debug("EllaVia: Automatically Checking For Update");
                            CheckForUpdate(true, false);
                        }
                    }
                }

                StopAutoChecker = false;
            });
        }

        /// <summary>
        /// The bool-returning forwarders give false when the host has not subscribed, and
        /// UpdateChecker treats that as declining.
        /// </summary>
        private bool UpdateChecker_CheckingForUpdateFound(Appcast appcast,
            bool updateRequired, bool byUserRequest)
        {
            return CheckingForUpdateFound?.Invoke(appcast, updateRequired, byUserRequest) == true;
        }

        private void UpdateChecker_DownloadUpdateError(Exception exception)
        {
            DownloadUpdateError?.Invoke(exception);
        }

        private void UpdateChecker_CheckingForUpdateError(Exception exception)
        {
            CheckingForUpdateError?.Invoke(exception);
        }

        private bool UpdateChecker_DownloadedUpdate(Appcast appcast, string updatePath)
        {
            return DownloadedUpdate?.Invoke(appcast, updatePath) == true;
        }

        private void UpdateChecker_InstallUpdateCancelled(Appcast appcast)
        {
            InstallUpdateCancelled?.Invoke(appcast);
        }

        private void UpdateChecker_DownloadUpdateCancelled(Appcast appcast)
        {
            DownloadUpdateCancelled?.Invoke(appcast);
        }

        private void UpdateChecker_InstallUpdateError(Exception exception)
        {
            InstallUpdateError?.Invoke(exception);
        }

        private void UpdateChecker_InstallerShutdownRequest(Appcast appcast)
        {
            InstallerShutdownRequest?.Invoke(appcast);
        }
    }
}
