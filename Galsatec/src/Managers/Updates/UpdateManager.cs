/*
 * Drives the EllaVia updater for the application. Startup configures and starts the shared
 * EllaVia.Updater.Manager unless a GPO installation is detected in HKLM, and the event handlers
 * turn each updater stage into log lines, alerts and progress windows. When an update is found,
 * the user is asked on the UI thread while the event's calling thread waits, and accepting opens a
 * download progress dialog whose cancel flag decides whether the downloaded image installs
 * in-process. With AdminUpdates set, the image is instead moved to a temporary path and handed to
 * the service, and its appcast is kept so VerifyImageForServiceAtPath can check that image later.
 */
using EllaVia;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using WelriNia;
using System.Threading.Tasks;
using Galsatec.Managers.Startup;
using Galsatec.Managers.i18n;
using Galsatec.Properties;
using Galsatec.UI.Update;

namespace Galsatec.Managers.Updates
{
    class UpdateManager
    {
        /// <summary>
        /// Single shared instance; the progress window, the cancel flag and the cached GPO key live
        /// on it, while the appcast sent to the service is static.
        /// </summary>
        internal static UpdateManager Instance = new UpdateManager();

        /// <summary>
        /// Set only after an image path has been sent to the service; VerifyImageForServiceAtPath
        /// reports an error while it is still null.
        /// </summary>
        private static EllaVia.Appcast AppcastForLastUpdateImageSentToService { get; set; } = null;

        public bool IsStarted { get; set; }

        /// <summary>
        /// The "__LOOKUP__" sentinel marks the registry as not yet searched, so a null result (no
        /// GPO install) is cached too and the HKLM scan runs at most once.
        /// </summary>
        private string _GalsatecGPOInstallKey = "__LOOKUP__";
        private string GalsatecGPOInstallKey
        {
            get
            {
                if (string.Equals(_GalsatecGPOInstallKey, "__LOOKUP__"))
                {
                    _GalsatecGPOInstallKey = RegistryKeyForGalsatecGPOInstallation();
                }
                return _GalsatecGPOInstallKey;
            }
        }

        /// <summary>
        /// True when some subkey under the GPO registry key carries the configured value; in that
        /// case Startup leaves the updater unstarted.
        /// </summary>
        public bool IsInstalledByGPO
        {
            get
            {
                return GalsatecGPOInstallKey != null;
            }
        }

        public static bool AutomaticCheckForUpdates
        {
            get { return EllaVia.Updater.Manager.AutomaticCheckForUpdates; }
            set { EllaVia.Updater.Manager.AutomaticCheckForUpdates = value; }
        }

        private static string LastCheckDescription
        {
            get
            {
                // Elapsed time is measured from DateTime.UtcNow, so LastCheckTime is treated as
                // UTC; the result reads like "<ISO time> (<span> ago)".
                var lastCheckAt = EllaVia.Updater.Manager.LastCheckTime;
                var ts = DateTime.UtcNow.Subtract(lastCheckAt);
                return lastCheckAt.ToISO8601String() + " (" + ts.HumanizeRemaining() + " ago)";
            }
        }

        /// <summary>
        /// Created by ShowInstallerDownloadProgress, then closed and cleared by
        /// CloseUpdateProgressWindow from any of the download or install handlers.
        /// </summary>
        private Galsatec.UI.ProgressWindow UpdateProgressWindow { get; set; }
        /// <summary>
        /// Read by EllaVia_DownloadedUpdate to decide whether to let the downloaded image install;
        /// it is reset to false each time a progress dialog opens.
        /// </summary>
        private bool UserCancelledUpdateDownload { get; set; }

        internal void Startup()
        {
            // If any step here throws, the catch logs it and IsStarted stays false, just as it
            // does after the GPO early return.
            try
            {
                // IsInstalledByGPO -> don't check for updates!
                if (IsInstalledByGPO)
                {
                    Logger.i("UpdateManager:: Updates are disabled because Galsatec has been installed via GPO.");
                    return;
                }

                Logger.i("UpdateManager:: Starting Up.");
                var updateManager = EllaVia.Updater.Manager;

                updateManager.CheckingForUpdate += EllaVia_CheckingForUpdate;
                updateManager.CheckingForUpdateFound += EllaVia_CheckingForUpdateFound;
                updateManager.CheckingForUpdateError += EllaVia_CheckingForUpdateError;
                updateManager.DownloadUpdateCancelled += EllaVia_DownloadUpdateCancelled;
                updateManager.InstallUpdateCancelled += EllaVia_InstallUpdateCancelled;
                updateManager.DownloadedUpdate += EllaVia_DownloadedUpdate;
                updateManager.DownloadUpdateError += EllaVia_DownloadUpdateError;
                updateManager.InstallUpdateError += EllaVia_InstallUpdateError;
                updateManager.InstallerShutdownRequest += EllaVia_InstallerShutdownRequest;

                updateManager.CheckInterval = SystemSettings.Updates.UpdateCheckInterval;
                updateManager.CompanyName = SystemSettings.Updates.CompanyName;
                updateManager.AppName = SystemSettings.Updates.AppName;
                // The feed choice is logged by FeedForUpdates and set once per Startup, so a
                // touchfile added later takes effect only on the next Startup.
                updateManager.AppCastUrl = FeedForUpdates();
                updateManager.AppVersion = Configuration.GetAppVersion();


                // The updater receives the RSA public key from resources, the configured proxy,
                // and the same registry root that IsFirstTimeUpdateManagerHasRun reads.
                updateManager.Start(SystemSettings.Updates.RegistryRoot, Galsatec.Properties.Resources.update_public_rsa_key, Configuration.Proxy);
                IsStarted = true;
            }
            catch (Exception e)
            {
                Logger.e("UpdateManager: Cannot initialise EllaVia. Reason: " + e.Message);
            }
        }

        internal static void CheckForUpdate()
        {
            var updateManager = EllaVia.Updater.Manager;
            updateManager.CheckForUpdate(false, true);
        }

        internal void Shutdown()
        {
            Logger.i("UpdateManager: Shutting Down updater");
            // IsStarted is cleared first, so it reads false even if Stop throws.
            IsStarted = false;
            EllaVia.Updater.Manager.Stop();
        }

        /// <summary>
        /// Verifies the setup executable at the given path against the last update image sent to the service.
        /// </summary>
        public static Exception VerifyImageForServiceAtPath(string path)
        {
            // Returns, rather than throws, an exception when no image has been sent to the service
            // in this process, since the appcast is kept only in memory.
            if (AppcastForLastUpdateImageSentToService == null)
            {
                return new Exception("Null appcast");
            }
            return EllaVia.Updater.Manager.VerifyImageAtPath(path, AppcastForLastUpdateImageSentToService);
        }

        public async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            // Appended to the IsStarted and AutomaticCheckForUpdates lines so that a false value
            // there can be read as an updater disabled by GPO.
            string gpoMessage = IsInstalledByGPO ? "(Disabled because Galsatec is installed via GPO)" : "";

            await writer.WriteLineAsync("Status:");
            await writer.WriteLineAsync($"  - IsStarted: {IsStarted} {gpoMessage}");
            await writer.WriteLineAsync($"  - First Run: {IsFirstTimeUpdateManagerHasRun()}");
            await writer.WriteLineAsync($"  - IsInstalledByGPO: {IsInstalledByGPO}");

            var updater = EllaVia.Updater.Manager;
            if (updater != null)
            {
                var skipVersion = updater.SkipVersion;
                if (skipVersion == null)
                {
                    skipVersion = "None";
                }


                await writer.WriteLineAsync();
                await writer.WriteLineAsync("Properties:");
                await writer.WriteLineAsync($"  - AutomaticCheckForUpdates: {updater.AutomaticCheckForUpdates} {gpoMessage}");
                await writer.WriteLineAsync($"  - UpdateCheckInterval: {updater.CheckInterval.HumanizePeriod("Never")}");
                await writer.WriteLineAsync($"  - LastCheckTime: {LastCheckDescription}");
                await writer.WriteLineAsync($"  - Skip Version: {skipVersion}");
            }


            await writer.WriteLineAsync();
            await writer.WriteLineAsync("Update Feeds:");
            await writer.WriteLineAsync($"  - Official Feed: {SystemSettings.Updates.FeedUrl}");
            await writer.WriteLineAsync($"  - Debug Feed: {SystemSettings.Updates.DebugFeedUrl}");
            // CustomFeedUrl yields null when there is no touchfile or no valid url line, and that
            // is printed as "None"; on a read failure it reports the debug feed instead.
            await writer.WriteLineAsync($"  - Custom Feed: {CustomFeedUrl() ?? "None"}");

            if (IsInstalledByGPO)
            {
                await writer.WriteLineAsync();
                await writer.WriteLineAsync($"GPO Registry: (HKLM:{GalsatecGPOInstallKey})");
                // The registry values under the GPO key are converted to strings and listed one
                // per line.
                if (GalsatecGPOInstallKey != null)
                {
                    var vals = RegistryUtils.HKLM.ValuesUnderKey(GalsatecGPOInstallKey);
                    foreach (KeyValuePair<string, string> kvp in Galsatec.Utils.DictUtils.ToStringDictionary(vals))
                    {
                        await writer.WriteLineAsync($"  - {kvp.Key}: {kvp.Value}");
                    }
                }
            }
        }

        #region Private methods

        #region EllaVia callbacks

        private void EllaVia_CheckingForUpdate()
        {
            Logger.i("UpdateManager: Checking for an update");
        }

        private void EllaVia_CheckingForUpdateError(Exception exception)
        {
            // A missing enclosure for this OS is treated as being up to date; the alert is shown
            // with a null appcast, so its version placeholder is empty.
            if (exception is global::EllaVia.Appcast.AbsentEnclosureException)
            {
                // Current OS has no update, finish
                Logger.e("UpdateManager: Failed to find update for this platform.");
                ShowUserAppIsUpToDate(null);
                return;
            }

            Logger.e("UpdateManager: Failed to find update. Reason:" + exception.Message);
            // Any other check failure shows a generic error alert on the UI thread.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string message = Strings.UPDATES_CHECK_FOR_UPDATE + "\n\n" + Strings.ERROR_GENERIC;
                UIUtils.Alert(null, message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.HorizontalAlignment.Center);
            });
        }

        private bool EllaVia_CheckingForUpdateFound(EllaVia.Appcast appcast, bool updateRequired, bool byUserRequest)
        {
            // When no update is required, the up-to-date alert appears only for checks the user
            // asked for, and false is returned.
            if (!updateRequired)
            {
                Logger.i("UpdateManager: No update is required: " + appcast.UpdateItem?.Version);
                if (byUserRequest)
                {
                    ShowUserAppIsUpToDate(appcast);
                }
                return false;
            }
            Logger.i("UpdateManager: Found an update: " + appcast.UpdateItem?.Version);

            // The user's install choice becomes this handler's return value.
            return AskUserWhetherToInstallUpdate(appcast);
        }

        private void EllaVia_DownloadUpdateError(Exception exception)
        {
            Logger.w("UpdateManager: Failed to download update. Reason:" + exception.Message);
            CloseUpdateProgressWindow();
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string message = Strings.INSTALL_UPDATE + "\n\n" + Strings.ERROR_GENERIC;
                UIUtils.Alert(null, message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.HorizontalAlignment.Center);
            });
        }

        private bool EllaVia_DownloadedUpdate(EllaVia.Appcast appcast, string updateImagePath)
        {
            Logger.i("UpdateManager: Downloaded update. Version:" + appcast.UpdateItem?.Version);
            CloseUpdateProgressWindow();

            // Install the update ourselves, or within the Galsatec Service,
            // depending on whether the user has elected to run as an admin.
            if (Configuration.AdminUpdates)
            {
                RequestServiceToInstallUpdateForAppcast(appcast, updateImagePath);
                return false;
            }
            else
            {
                // For in-process installs the result is true unless the user cancelled the
                // download progress dialog.
                return !UserCancelledUpdateDownload;
            }
        }

        private void EllaVia_InstallUpdateCancelled(EllaVia.Appcast appcast)
        {
            CloseUpdateProgressWindow();
            // Cancelled installs are logged only when updates are not routed to the service; the
            // progress window is closed either way.
            if (!Configuration.AdminUpdates)
            {
                Logger.w("UpdateManager: Install update cancelled. Version:" + appcast.UpdateItem?.Version);
            }
        }

        private void EllaVia_DownloadUpdateCancelled(EllaVia.Appcast appcast)
        {
            Logger.w("UpdateManager: Update cancelled. Version:" + appcast.UpdateItem?.Version);
            CloseUpdateProgressWindow();
        }

        private void EllaVia_InstallUpdateError(Exception exception)
        {
            Logger.w("UpdateManager: Failed to install update. Reason:" + exception.Message);
            CloseUpdateProgressWindow();
            ThreadUtils.RunActionOnUIThread(() =>
            {
                string message = Strings.INSTALL_UPDATE + "\n\n" + Strings.ERROR_GENERIC;
                UIUtils.Alert(null, message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.HorizontalAlignment.Center);
            });
        }

        private void EllaVia_InstallerShutdownRequest(EllaVia.Appcast appcast)
        {
            Logger.i("UpdateManager: Shutting down to install " + appcast.UpdateItem?.Version);
            // Only records the InstallingUpdate startup state; nothing in this handler closes the
            // app itself.
            StartupManager.UpdateState(StartupState.InstallingUpdate, true);
        }

        #endregion


        private bool AskUserWhetherToInstallUpdate(EllaVia.Appcast appcast)
        {
            // These locals are written by the window's close callback on the UI thread and read by
            // the polling loop below.
            bool installUpdate = false;
            bool skipUpdate = false;
            bool windowClosed = false;

            ThreadUtils.RunActionOnUIThread(() =>
            {
                var window = new UpdateWindow(appcast);
                window.ShowWindow(() =>
                {
                    installUpdate = window.InstallUpdate;
                    skipUpdate = window.SkipUpdate;
                    windowClosed = true;
                });
            });

            // Blocks the calling thread, checking once a second, until the close callback sets
            // windowClosed; a choice made just after a check is seen up to a second later.
            while (!windowClosed)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            // Skip is checked first, so the download progress dialog opens only when install was
            // chosen without skipping; every branch returns installUpdate.
            if (skipUpdate)
            {
                Logger.w("UpdateManager: User has elected to skip version '" + appcast.UpdateItem?.Version + "'");
                EllaVia.Updater.Manager.SkipVersion = appcast.UpdateItem?.Version;
            }
            else if (installUpdate)
            {
                Logger.w("UpdateManager: User has elected to install version '" + appcast.UpdateItem?.Version + "'");
                ShowInstallerDownloadProgress(appcast);
            }
            else
            {
                Logger.w("UpdateManager: Will remind user later for version '" + appcast.UpdateItem?.Version + "'");
            }
            return installUpdate;
        }

        private void ShowInstallerDownloadProgress(EllaVia.Appcast appcast)
        {
            // ShowDialog blocks its UI action until the dialog closes, either because the user
            // cancels or because CloseUpdateProgressWindow runs from a download or install
            // handler.
            ThreadUtils.RunActionInBackground(() =>
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UserCancelledUpdateDownload = false;
                    string message = string.Format("{0}: {1} {2}", Strings.DOWNLOADING, Strings.UPDATE, appcast.UpdateItem?.Version);
                    UpdateProgressWindow = new Galsatec.UI.ProgressWindow("Galsatec", message, true);
                    UpdateProgressWindow.ShowDialog();
                    // The null-conditional covers the case where CloseUpdateProgressWindow has
                    // already cleared the property before ShowDialog returns; no cancel is
                    // recorded then.
                    if (UpdateProgressWindow?.IsCancelled == true)
                    {
                        UserCancelledUpdateDownload = true;
                        Logger.w("GalsatecUpdated: User cancelled the update download");
                    }
                });
            });
        }

        private static void RequestServiceToInstallUpdateForAppcast(EllaVia.Appcast appcast, string updateImagePath)
        {
            string newUpdateImagePath = null;
            try
            {
                // The temporary path is derived from the download URL, or from an empty string
                // when the appcast has no update item.
                newUpdateImagePath = FileSystemUtils.TemporaryPathForUrl(appcast.UpdateItem?.DownloadUrl ?? string.Empty);
                File.Move(updateImagePath, newUpdateImagePath);

                Logger.i("UpdateManager: Requesting an update via the service for: " + appcast.UpdateItem?.Version);
                WelriNiaComms.SendToServer(SystemSettings.Service.ServerMessageId.PathForUpdateImage, newUpdateImagePath);
                // Stored only after the send succeeds, so a failed request leaves the previous
                // appcast in place.
                AppcastForLastUpdateImageSentToService = appcast;
            }
            catch (Exception e)
            {
                Logger.e("UpdateManager: Failed to request install by the Galsatec Service. Reason:" + e.Message);
                // On failure the moved image is deleted, and errors from that delete are ignored
                // so the original failure stays the only one reported.
                if (newUpdateImagePath != null)
                {
                    try
                    {
                        File.Delete(newUpdateImagePath);
                    }
                    catch
                    { }
                }
            }
        }

        private void CloseUpdateProgressWindow()
        {
            // The outer null check avoids a UI-thread round trip when no dialog exists; the inner
            // null-conditional covers a second close that was queued before the first one ran.
            if (UpdateProgressWindow != null)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UpdateProgressWindow?.Close();
                    UpdateProgressWindow = null;
                });
            }
        }

        private static bool IsFirstTimeUpdateManagerHasRun()
        {
            // It counts as a first run only when the CheckForUpdates value is null under the
            // update registry root in both HKCU and HKLM; HKLM is read only if HKCU has none.
            var firstRun = RegistryUtils.HKCU.IsKeyNull(SystemSettings.Updates.RegistryRoot, "CheckForUpdates");
            if (firstRun)
            {
                firstRun = RegistryUtils.HKLM.IsKeyNull(SystemSettings.Updates.RegistryRoot, "CheckForUpdates");
            }

            return firstRun;
        }

        private static string FeedForUpdates()
        {
            // Without the debug touchfile the official feed is used and the file is never read;
            // with it, a valid url line wins, and otherwise the default debug feed is used.
            if (!File.Exists(SystemSettings.Updates.DebugTouchfile))
            {
                Logger.i("UpdateManager: Using official feed: '" + SystemSettings.Updates.FeedUrl + "'");
                return SystemSettings.Updates.FeedUrl;
            }

            var customFeed = CustomFeedUrl();
            if (customFeed != null)
            {
                Logger.i("UpdateManager: Using overridden feed: '" + customFeed + "'");
                return customFeed;
            }

            Logger.i("UpdateManager: Using default debug feed: '" + SystemSettings.Updates.DebugFeedUrl + "'");
            return SystemSettings.Updates.DebugFeedUrl;
        }

        private static string CustomFeedUrl()
        {
            string result = null;
            try
            {
                if (File.Exists(SystemSettings.Updates.DebugTouchfile))
                {
                    // Blank lines and lines starting with # are skipped. For example, "  URL =
                    // <absolute uri>  " gives lhs "url" after trimming and lowering and is
                    // accepted, while "url=relative/path" fails Uri.TryCreate and is logged and
                    // skipped; the first accepted line ends the search.
                    foreach (string l in File.ReadAllLines(SystemSettings.Updates.DebugTouchfile))
                    {
                        string line = l.Trim();
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                        {
                            continue;
                        }

                        int idx = line.IndexOf('=');
                        if (idx == -1)
                        {
                            continue;
                        }

                        var lhs = line.Substring(0, idx).Trim().ToLower();
                        if (!string.Equals(lhs, "url"))
                        {
                            continue;
                        }

                        var rhs = line[(idx+1)..].Trim();
                        if (!Uri.TryCreate(rhs, UriKind.Absolute, out Uri _))
                        {
                            Logger.w("UpdateManager: CustomFeed - failed to parse url: '" + line + "'");
                            continue;
                        }
                        result = rhs;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read failure, such as ReadAllLines throwing after the Exists check, falls
                // back to the default debug feed rather than null.
                Logger.w("UpdateManager: DebugFeed - failed to parse " + SystemSettings.Updates.DebugTouchfile + "'. Reason=" + ex.Message);
                Logger.w("UpdateManager: DebugFeed - using the default debug feed '" + SystemSettings.Updates.DebugFeedUrl + "'");
                result = SystemSettings.Updates.DebugFeedUrl;
            }
            return result;
        }

        private static string RegistryKeyForGalsatecGPOInstallation()
        {
            // Each subkey under the GPO registry key is scanned, and the first one holding the
            // configured value name with an equal value gives the full key path that
            // GalsatecGPOInstallKey caches.
            var allSubkeys = RegistryUtils.HKLM.SubkeysUnderKey(SystemSettings.Updates.GPO.RegistryKey, true);
            foreach (string key in allSubkeys)
            {
                var vals = RegistryUtils.HKLM.ValuesUnderKey(SystemSettings.Updates.GPO.RegistryKey + @"\" + key);
                foreach (var kvp in vals)
                {
                    // Both the value name and the value must match, and the name comparison is
                    // case-sensitive.
                    if ((string.Equals(SystemSettings.Updates.GPO.RegistryValueName, kvp.Key)) &
                      (Equals(SystemSettings.Updates.GPO.RegistryValue, kvp.Value)))
                    {
                        Logger.i("UpdateManager: Galsatec has been installed via GPO");
                        return SystemSettings.Updates.GPO.RegistryKey + @"\" + key;
                    }
                }
            }

            Logger.i("UpdateManager: Galsatec has not been installed via GPO");
            return null;
        }

        private static void ShowUserAppIsUpToDate(EllaVia.Appcast appcast)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // The placeholders product and version are filled into the localised up-to-date
                // message; version is empty when no appcast is given.
                var dict = new Dictionary<string, string>
                {
                    ["product"] = "Galsatec for Windows (" + EllaVia.Utilities.OSUtils.SparkleStringForCurrentOS + ")",
                    ["version"] = appcast?.UpdateItem?.Version ?? string.Empty,
                };

                var msg = LocaliseManager.LocaliseUsingDictionary(Strings.MESSAGE_UPDATE_UP_TO_DATE, dict);
                UIUtils.Alert(null, msg, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, System.Windows.HorizontalAlignment.Center);
            });
        }
        #endregion

    }
}
