/*
 * Runs one complete update pass synchronously. It downloads and parses the appcast, requires a
 * signature and compares versions. It then asks the host through events whether to download, and
 * after a verified download whether to install, before it launches the installer and requests
 * shutdown. Bool-returning handlers steer the pass, so a missing handler counts as a refusal. The
 * CheckingForUpdate flag is true while a pass runs, and temporary files are deleted when it ends,
 * except an installer that was started. Updater subscribes to these events and forwards them to
 * the host.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using EllaVia.Utilities;

namespace EllaVia
{
    class UpdateChecker
    {

        public static UpdateChecker Manager = new();

        /// <summary>
        /// Win32 ERROR_CANCELLED, the native code shell execution reports when the user cancels the
        /// launch, for example by declining an elevation prompt.
        /// </summary>
        private static int WIN32_ERROR_CANCELLED = 1223;

        internal delegate bool CheckingForUpdateFoundCallback(Appcast appcast, bool updateRequired, bool byUserRequest);
        internal delegate void CheckingForUpdateErrorCallback(Exception exception);
        internal delegate bool DownloadedUpdateCallback(Appcast appcast, string updatePath);
        internal delegate void DownloadUpdateErrorCallback(Exception exception);
        internal delegate void DownloadUpdateCancelledCallback(Appcast appcast);
        internal delegate void InstallUpdateCancelledCallback(Appcast appcast);
        internal delegate void InstallUpdateErrorCallback(Exception exception);
        internal delegate void InstallerShutdownRequestCallback(Appcast appcast);

        /// <summary>
        /// True from the start of CheckForUpdate until its finally block runs.
        /// </summary>
        public bool CheckingForUpdate { get; private set; }
        public event CheckingForUpdateFoundCallback CheckingForUpdateFound;
        public event CheckingForUpdateErrorCallback CheckingForUpdateError;
        public event DownloadedUpdateCallback DownloadedUpdate;
        public event DownloadUpdateErrorCallback DownloadUpdateError;
        public event DownloadUpdateCancelledCallback DownloadUpdateCancelled;
        public event InstallUpdateCancelledCallback InstallUpdateCancelled;
        public event InstallUpdateErrorCallback InstallUpdateError;
        public event InstallerShutdownRequestCallback InstallerShutdownRequest;

        public void CheckForUpdate(string appcastUrl, string appVersion,
            bool shouldCheckWhetherToSkipUpdate, bool checkAtUsersRequest)
        {
            CheckingForUpdate = true;
            // Recorded before anything can fail, so a failed or declined check still counts. The
            // next automatic check then waits a full interval: a failure at 09:00 UTC with a
            // one-day interval defers the next try to 09:00 the next day.
            Configuration.Manager.LastCheckTime = DateTime.UtcNow;
            
            string appcastFilename = null;
            string downloadFilename = null;
            try
            {
                appcastFilename =
                    FileSystemUtils.TemporaryPathForUrl(appcastUrl);
                Exception error =
                    NetClient.DownloadAppcast(appcastUrl, appcastFilename);
                if (error != null)
                {
                    Logger.Debug("EllaVia: Failed to download appcast. Reason:" +
                                 error.Message);
                    throw error;
                }

                Appcast appcast =
                    Appcast.AppcastFromXML(appcastFilename,
                        OSUtils.SparkleStringForCurrentOS);
                // A missing signature rejects the appcast up front, before versions are compared,
                // since UpdateVerifier needs the signature to accept the download.
                if (string.IsNullOrEmpty(appcast.UpdateItem?.RSASignature))
                {
                    throw new Exception("No signature specified in appcast");
                }

                // The skipped version is honoured only when the caller asks for it; Updater's
                // automatic checks pass true, while manual checks default to false.
                if (shouldCheckWhetherToSkipUpdate &&
                    VersionUtils.IsMatch(appcast.UpdateItem.Version,
                        Configuration.Manager.SkipVersion))
                {
                    Logger.Debug("EllaVia: Update not required - user skipped version '" +
                                 Configuration.Manager.SkipVersion + "'");
                    CheckingForUpdateFound?.Invoke(appcast, false, checkAtUsersRequest);
                    return;
                }

                // When VersionUtils does not rank the appcast version above appVersion, the host
                // is told no update is required and the pass ends.
                if (!VersionUtils.IsFirstLaterThanSecond(
                        appcast.UpdateItem.Version, appVersion))
                {
                    Logger.Debug("EllaVia: Update not required");
                    CheckingForUpdateFound?.Invoke(appcast, false, checkAtUsersRequest);
                    return;
                }

                Logger.Debug("EllaVia: Update available");
                
                
                
                // The handler's answer decides whether to download. With no subscriber the result
                // is null, which is not true, so the update is treated as declined.
                bool shouldDownloadUpdate =
                    CheckingForUpdateFound?.Invoke(appcast, true, checkAtUsersRequest) == true;
                if (!shouldDownloadUpdate)
                {
                    Logger.Debug("EllaVia: User did not wish to download update.");
                    DownloadUpdateCancelled?.Invoke(appcast);
                    return;
                }

                // The temporary path is derived from the download URL. It is assigned before the
                // download so the finally block also removes a partial or rejected file.
                downloadFilename = FileSystemUtils.TemporaryPathForUrl(appcast.UpdateItem.DownloadUrl);
                error = NetClient.DownloadUpdateInAppcast(appcast, downloadFilename);
                if (error != null)
                {
                    Logger.Debug("EllaVia: Failed to download update. Reason:" + error.Message);
                    // Download and verification failures go to DownloadUpdateError, not
                    // CheckingForUpdateError, and end the pass.
                    DownloadUpdateError?.Invoke(error);
                    return;
                }

                
                bool shouldInstallInstaller =
                    DownloadedUpdate?.Invoke(appcast, downloadFilename) == true;
                if (!shouldInstallInstaller)
                {
                    Logger.Debug("EllaVia: User did not wish to install update.");
                    InstallUpdateCancelled?.Invoke(appcast);
                    return;
                }

                
                error = InstallUpdate(appcast, downloadFilename);
                if (error != null)
                {
                    // InstallUpdate reports a launch the user cancelled by returning
                    // OperationCanceledException rather than throwing it.
                    if (error is OperationCanceledException)
                    {
                        Logger.Warn("EllaVia: User cancelled the installation of the update");
                        InstallUpdateCancelled?.Invoke(appcast);
                    }
                    else
                    {
                        Logger.Error("EllaVia: Failed to install update. Reason: " + error.Message);
                        InstallUpdateError?.Invoke(error);
                    }
                    return;
                }

                Logger.Info("EllaVia: Started installer - requesting shutdown.");
                // Cleared so the finally block does not delete the installer while it runs.
                downloadFilename = null;
                InstallerShutdownRequest?.Invoke(appcast);
            }
            catch (Exception ex)
            {
                Logger.Debug("EllaVia: Update not found. Reason:" + ex.Message);
                // Reached by appcast download or parse failures, a missing signature, and
                // exceptions that escape InstallUpdate.
                CheckingForUpdateError?.Invoke(ex);
            }
            finally
            {
                CheckingForUpdate = false;
                // Runs on every exit, including each early return above.
                FileSystemUtils.DeleteFile(appcastFilename);
                FileSystemUtils.DeleteFile(downloadFilename);
            }
        }
        
        private Exception InstallUpdate(Appcast appcast, string installerPath)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = installerPath;
                if (!string.IsNullOrEmpty(appcast.UpdateItem?.InstallerArgs))
                {
                    startInfo.Arguments = appcast.UpdateItem.InstallerArgs;
                }
                startInfo.RedirectStandardOutput = false;
                // Shell execution lets the system open the installer file, including elevation;
                // output redirection stays off because it requires UseShellExecute to be false.
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = true;


                Process process = new Process() { StartInfo = startInfo };
                bool didStart = process.Start();
                if (!didStart)
                {
                    throw new Exception("Failed to start installer");
                }
                return null;
            }
            catch (Win32Exception ex)
            {
                // Check for the specific error code
                if (ex.NativeErrorCode == WIN32_ERROR_CANCELLED)
                {
                    return new OperationCanceledException();
                }
              
                // Other Win32 failures, such as a missing file, propagate to CheckForUpdate's
                // outer catch.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
