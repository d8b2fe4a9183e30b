/*
 * Validates and prepares the on-disk cache directory at startup, restores cache folders saved
 * during an upgrade, and removes old cache folders. CreateLocationOrDie creates the directory,
 * checks it with CheckPathCanBeUsedForCacheLocation (not on the Galsatec drive, and a test file
 * can be written and removed), and requests a fatal shutdown if either step fails. Only after both
 * checks pass does it run the upgrade restore. The restore moves each backed-up subdirectory into
 * Configuration.CacheLocation, not into the location argument, and then always deletes the whole
 * backup directory. Failures in the network-drive warning and the cleanup helpers are logged and
 * never thrown to the caller.
 */
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Galsatec.Managers.Cache
{
    class CacheLocationManager
    {
        /// <summary>
        /// Returns false only after StartupManager.ShutdownWithFatalError has been called, so a
        /// caller seeing false should stop its own startup work. A null argument falls back to the
        /// configured cache directory.
        /// </summary>
        public static bool CreateLocationOrDie (string location = null)
        {
            if (location == null)
                location = SystemSettings.Cache.Directory;

            // The directory has to exist before the write probe, because the probe creates its
            // test file inside it.
            if (!DriveUtils.CreateDirectoryWithAttributes(location, SystemSettings.Cache.DirectoryAttributes, false)) {
                StartupManager.ShutdownWithFatalError("Cache location is not usable (" + location + ")");
                return false;
            }

            if (!CheckPathCanBeUsedForCacheLocation(location)) {
                StartupManager.ShutdownWithFatalError("Cache location is not usable (" + location + ")");
                return false;
            }

            //If a cache restore operation was scheduled, go ahead and do that now
            if (Directory.Exists(SystemSettings.Restore.CacheBackup))
                RestoreCacheFromUpgrade();

            // This point is reached only when both checks passed. A failed restore is logged
            // inside RestoreCacheFromUpgrade and does not change the true result.
            Logger.i("CacheLocationManager: Successfully created/checked location '" + location + "'");

            return true;
        }

        /// <summary>
        /// Returns at once and never reports a result. The drive lookup runs in the background, and
        /// only the alert is sent to the UI thread.
        /// </summary>
        public static void WarnUserWhenCacheLocationIsOnNetworkDrive()
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                try
                {
                    // DriveInfo throws for paths it cannot map to a drive letter, such as UNC
                    // paths. That exception lands in the catch below, so no warning is shown for
                    // them.
                    var driveInfo = new DriveInfo(Configuration.CacheLocation);
                    if (driveInfo.DriveType == DriveType.Network)
                    {
                        ThreadUtils.RunActionOnUIThread(() =>
                        {
                            UIUtils.Alert(null, Strings.CACHE_LOCATION, Strings.MESSAGE_NETWORK_LOCATION, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.e("CacheLocationManager: Could not get DriveInfo for cache location. Reason: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns true only when the path is not on the Galsatec drive and a test file can be
        /// created, written and removed.
        /// </summary>
        public static bool CheckPathCanBeUsedForCacheLocation (string path)
        {
            // Every rejection, including the drive check, is raised as an exception so that the
            // single catch below can log the reason and return false.
            try
            {
                //Must not be the same as the Galsatec drive
                if (path.StartsWith(Configuration.DriveLetter))
                    throw new ArgumentException("The Galsatec drive cannot be used");

                //Test we have writable access to the cache drive
                var testPath = Path.Combine(path, "galsatec.test.file");
                // Any create or write error is replaced by a generic "Cannot write to path"
                // message, so the log does not show the underlying cause.
                try
                {
                    using (FileStream fs = File.Create(testPath))
                    {
                        Byte[] data = Encoding.ASCII.GetBytes("text");
                        fs.Write(data, 0, data.Length);
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Cannot write to path");
                }
                finally
                {
                    // Runs whether or not the write succeeded. If the delete itself throws, that
                    // exception goes to the outer catch and the path is reported unusable even
                    // though writing worked.
                    File.Delete(testPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.w("CacheLocationManager: Cannot use '" + path + "' for the cache location. Reason: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each DeleteOldLocation call catches its own errors, so a failure on the default
        /// directory does not stop the user-defined one from being removed. The outer catch covers
        /// reading the setting and Path.Combine.
        /// </summary>
        public static void DeleteOldUserDefinedLocations()
        {
            try
            {
                DeleteOldLocation(SystemSettings.Cache.DefaultDirectory);

                // Also delete user specified one
                var location = Properties.Settings.Default.CacheLocation;
                if (!String.IsNullOrWhiteSpace(location))
                {
                    // Only the cache-named subfolder under the user's chosen folder is removed,
                    // never the chosen folder itself.
                    location = Path.Combine(location, SystemSettings.Cache.Name);
                    DeleteOldLocation(location);
                }
            }
            catch (Exception ex)
            {
                Logger.w("CacheLocationManager: Failed to delete old user defined cache locations. Reason: " + ex.Message);
            }
        }

        private static void DeleteOldLocation(string location)
        {
            try
            {
                if (Directory.Exists(location))
                {
                    // Recursive delete, so everything under the old location is removed.
                    Directory.Delete(location, true);
                    Logger.i("CacheLocationManager: Removed old cache location '" + location + "'");
                }
            }
            catch (Exception ex)
            {
                Logger.w("CacheLocationManager: Failed to delete old cache loaction '" + location + "'. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Only top-level subdirectories of the backup are moved back. Files that sit directly in
        /// the backup folder are not moved, and they are lost when the backup directory is deleted
        /// in the finally block.
        /// </summary>
        private static void RestoreCacheFromUpgrade()
        {
            try {
                if (Directory.Exists(SystemSettings.Restore.CacheBackup)) {
                    var currentCache = Configuration.CacheLocation;
                    Logger.restore("Cache[Restore] Restoring cache after upgrade");

                    foreach (var subdirectory in Directory.GetDirectories(SystemSettings.Restore.CacheBackup))
                        RestoreSubdirectoryFromUpgrade(currentCache, subdirectory);
                }
            }
            catch (Exception ex) {
                Logger.LogImmediately(LogLevel.Error, $"Cache[Restore] Failed to restore cache. Reason:\n{ex}");
            }
            finally {
                try {
                    // No matter what happens, delete the main backup directory, otherwise we'll try restoring again next time
                    if (Directory.Exists(SystemSettings.Restore.BackupDir)) {
                        Logger.restore("Cache[Restore] Complete. Removing " + SystemSettings.Restore.BackupDir);
                        Directory.Delete(SystemSettings.Restore.BackupDir, true);
                    }
                }
                catch (Exception ex) {
                    Logger.LogImmediately(LogLevel.Warn, $"Cache[Restore] Failed to delete {SystemSettings.Restore.CacheBackup}. Reason:\n{ex}");
                }
            }
        }

        /// <summary>
        /// Directory.Move throws if the destination already exists. That error is logged here, and
        /// the subdirectory stays in the backup, which is then deleted with the rest. The
        /// empty-name check catches paths ending in a separator, where GetFileName returns an empty
        /// string.
        /// </summary>
        private static void RestoreSubdirectoryFromUpgrade(string cacheLocation, string subdirectory)
        {
            try {
                var dirName = Path.GetFileName(subdirectory);
                if (String.IsNullOrWhiteSpace(dirName))
                    throw new Exception("Failed to get name of subdirectory");

                var destination = Path.Combine(cacheLocation, dirName);
                if (String.IsNullOrWhiteSpace(destination))
                    throw new Exception("Failed to get destination for subdirectory");

                Logger.restore("Cache[Restore] Restoring " + subdirectory);
                Directory.Move(subdirectory, destination);
            }
            catch (Exception ex) {
                Logger.LogImmediately(LogLevel.Error, "Cache[Restore] Failed to restore " + subdirectory + ". Reason:\n" + ex.Message);
            }
        }
    }
}
