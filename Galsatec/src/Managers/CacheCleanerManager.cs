/*
 * Tracks and trims the on-disk file cache, and reports its size to listeners. Start subscribes to
 * download statistics and runs RunLoop on a background thread after a delay. Each pass walks every
 * cached file, deletes it by age, size and free-disk rules, and stores the total of the files it
 * kept. ClearCache deletes each mounted share's cache directory while CleaningTrash is set. That
 * flag makes the loop and any walk already running stand aside, and CleanCacheDirectory refuses to
 * run without it. The size shown to users is the last measured size plus bytes downloaded since
 * then plus downloads still in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Galsatec.Cache;
using Galsatec.Messages;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

using Strings = Galsatec.Properties.Strings;


namespace Galsatec.Managers
{
    /// <summary>
    /// Subscribers receive ApproximateCacheSize, which is -1 while no size has been measured yet.
    /// </summary>
    public delegate void CacheCleanerListener(long cacheSize);

    /// <summary>
    /// CalculateDiskSpaceUsed passes success, the bytes counted so far, and the exception on
    /// failure. It passes null when the count succeeds.
    /// </summary>
    public delegate void DiskSpaceUsedCallback(bool success, long cacheSize, Exception ex);
    
    class CacheCleanerManager
    {
        // MARK: - Properties

        public static event CacheCleanerListener CacheCleanerListener = null;

        /// <summary>
        /// Guards only _isRunning and _cleaningTrash; the other statics are read and written
        /// without it.
        /// </summary>
        static object LockObject { get; set; } = new object();

        static bool _isRunning = false;
        static bool _cleaningTrash = false;

        static bool CalculatingDiskSpace { get; set; } = false;
        static DateTime TimeLastWarned { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Holds -1 until a cleanup pass, a full count or ClearCache stores a real size.
        /// </summary>
        static long _LastKnownCacheSize { get; set; } = INVALID_CACHE_MAX_VALUE;
        /// <summary>
        /// Counts bytes reported by DownloadStatsManager since the last measurement. It is reset to
        /// 0 whenever a measurement starts, because the new walk will count those files itself.
        /// </summary>
        static long _BytesDownloadedSinceLastClean = 0;
        /// <summary>
        /// The amount of cache that can be kept before low-disk cleanup begins. It is -1 until
        /// computed lazily by the LowDiskSpaceCacheSize getter.
        /// </summary>
        static long _LowDiskSpaceCacheSize = INVALID_CACHE_MAX_VALUE;

        /// <summary>
        /// Sentinel meaning "not known yet", shared by both size fields.
        /// </summary>
        const long INVALID_CACHE_MAX_VALUE = -1;

        static bool CleaningTrash
        {
            get
            {
                lock (LockObject)
                {
                    return _cleaningTrash;
                }
            }
            set
            {
                lock (LockObject)
                {
                    _cleaningTrash = value;
                }
            }
        }

        static long LastKnownCacheSize
        {
            get
            {
                return _LastKnownCacheSize;
            }
            // Each new measurement pushes the recomputed approximate size to every listener.
            set
            {
                _LastKnownCacheSize = value;

                if (CacheCleanerListener != null)
                {
                    CacheCleanerListener.Invoke(ApproximateCacheSize);
                }
            }
        }

        static long BytesDownloadedSinceLastClean
        {
            get
            {
                return _BytesDownloadedSinceLastClean;
            }
            // Setting it back to 0 and updates made before any size is known do not notify
            // listeners. Only real download progress on a known size does.
            set
            {
                _BytesDownloadedSinceLastClean = value;

                if (value != 0 && LastKnownCacheSize != INVALID_CACHE_MAX_VALUE)
                {
                    if (CacheCleanerListener != null)
                    {
                        CacheCleanerListener.Invoke(ApproximateCacheSize);
                    }
                }
            }
        }

        static long LowDiskSpaceCacheSize
        {
            get
            {
                // Computed once per pass: RunLoop and the support bundle reset it to -1 first, so
                // it reflects current free space.
                if (_LowDiskSpaceCacheSize == INVALID_CACHE_MAX_VALUE)
                {
                    long total;
                    long outFreeBytes;
                    long free;

                    bool success = MountManager.GetDiskSpace(out total, out free, out outFreeBytes);

                    if (success)
                    {
                        // Example: free 10 GB and FreeSpaceRemainingRequired 2 GB give 8 GB of
                        // cache allowed. If free space is already below the requirement, the value
                        // clamps to 0.
                        _LowDiskSpaceCacheSize = Math.Max(0, free - SystemSettings.CacheCleaner.Size.FreeSpaceRemainingRequired);
                    }
                    else
                    {
                        // When disk space cannot be read, low-disk cleanup can never trigger,
                        // because no cache size reaches long.MaxValue.
                        _LowDiskSpaceCacheSize = long.MaxValue;
                    }
                }

                return _LowDiskSpaceCacheSize;
            }
            set
            {
                _LowDiskSpaceCacheSize = value;
            }
        }

        public static long ApproximateCacheSize
        {
            get
            {
                if (LastKnownCacheSize == INVALID_CACHE_MAX_VALUE)
                {
                    return INVALID_CACHE_MAX_VALUE;
                }

                // Example: last measured 500 MB, 20 MB downloaded since, one 30 MB download in
                // progress: 550 MB.
                long cacheSize = LastKnownCacheSize;

                cacheSize += BytesDownloadedSinceLastClean;

                foreach (DownloadItem item in DownloadManager.DownloadsInProgress.Values)
                {
                    cacheSize += item.LengthInBytes;
                }

                return cacheSize;
            }
        }

        public static bool IsRunning
        {
            get
            {
                lock(LockObject)
                {
                    return _isRunning;
                }
            }
            protected set
            {
                lock(LockObject)
                {
                    _isRunning = value;
                }
            }
        }

        // MARK: - Public

        public static void ClearCache(bool silentWhenSuccessful = false)
        {
            // If the cache directory does not exist, nothing is deleted and no notification is
            // shown. The directory and share folders are still created and the databases are still
            // cleared.
            try
            {
                if (Directory.Exists(SystemSettings.Cache.Directory))
                {
                    var success = true;

                    // Set before deleting so RunLoop and PerformCleanup stop touching files. It
                    // also satisfies the precondition in CleanCacheDirectory.
                    CleaningTrash = true;
                    BytesDownloadedSinceLastClean = 0;

                    // A failure on one share does not stop the others; it only turns the final
                    // notification into a warning.
                    foreach (var share in FileSystemManager.MountedShares)
                    {
                        var shareCachePath = FileSystemCache.GetCachePathForShare(share);

                        if (shareCachePath != null)
                        {
                            if (!CleanCacheDirectory(shareCachePath))
                            {
                                success = false;
                            }                            
                        }
                    }

                    CleaningTrash = false;

                    if (success)
                    {
                        if (!silentWhenSuccessful)
                        {
                            NotificationManager.ShowInfo(Strings.CACHE_CLEAN_SUCCEEDED);
                        }
                    }
                    else
                    {
                        NotificationManager.ShowWarning(Strings.CACHE_CLEAN_FAILED);
                    }
                }

                // Recreates the cache root and share folders that the deletes removed, before the
                // cache databases are emptied.
                DriveUtils.CreateDirectoryWithAttributes(SystemSettings.Cache.Directory, SystemSettings.Cache.DirectoryAttributes);
                FileSystemManager.CreateShareDirectories();

                Database.GalsatecDatabase.ClearAll();
                FileSystemCache.ClearAll();
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"Failed to clear the cache: {ex.Message}");
                UIUtils.Alert(null, Strings.CACHE_FAILED_TO_CLEAR_MESSAGE, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation, System.Windows.HorizontalAlignment.Center);
            }
            finally
            {
                // Runs even after an exception, so the reported size drops to 0 and the loop is
                // unblocked whatever happened.
                LastKnownCacheSize = 0;
                CleaningTrash = false;
            }
        }

        public static void Start()
        {
            // A second call while running returns before subscribing again.
            if (IsRunning)
            {
                return;
            }

            // Every download-stat update raises the running byte count, which in turn notifies
            // size listeners.
            DownloadStatsManager.UpdateListeners += delegate (DownloadStatsItem item, long bytes)
            {
                BytesDownloadedSinceLastClean += bytes;
            };

            IsRunning = true;

            // Ensures the trash directory exists with its attributes before the first cleanup
            // pass.
            DriveUtils.CreateDirectoryWithAttributes(SystemSettings.CacheCleaner.Directory.TrashDirectory, SystemSettings.CacheCleaner.Directory.TrashDirectoryAttributes);

            ThreadUtils.RunActionInBackgroundAfterTimespan(SystemSettings.CacheCleaner.StartTimeDelay, () =>
            {
                RunLoop();

                IsRunning = false;
            });
        }

        public static void CalculateDiskSpaceUsed(DiskSpaceUsedCallback callback)
        {
            // Overlapping requests are rejected rather than queued; the caller gets a failure with
            // size 0.
            if (CalculatingDiskSpace)
            {
                if (callback != null)
                {
                    callback.Invoke(false, 0, new Exception("Already calculating disk space"));
                }

                return;
            }

            CalculatingDiskSpace = true;

            long cacheSize = 0;

            try
            {
                // Reset before the walk because the full count below already includes every
                // downloaded file.
                BytesDownloadedSinceLastClean = 0;

                DirectoryInfo dirInfo = new DirectoryInfo(SystemSettings.Cache.Directory);

                var files = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories);

                foreach (FileInfo file in files)
                {
                    // A file that vanishes or cannot be read is skipped, so the total may be
                    // slightly low but the count still succeeds.
                    try
                    {
                        cacheSize += file.Length;
                    }
                    catch (Exception)
                    {
                    }
                }

                LastKnownCacheSize = cacheSize;

                if (callback != null)
                {
                    callback.Invoke(true, cacheSize, null);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"CacheCleaner: Failed to calculate the cache size. Reason: {ex.Message}");

                if (callback != null)
                {
                    // On failure the callback gets the bytes counted before the error, and
                    // LastKnownCacheSize is left unchanged.
                    callback.Invoke(false, cacheSize, ex);
                }
            }
            finally
            {
                CalculatingDiskSpace = false;
            }
        }

        static void InvalidateMaxCacheSize()
        {
            LowDiskSpaceCacheSize = INVALID_CACHE_MAX_VALUE;
        }

        // MARK: - Private

        static void RunLoop()
        {
            while(true)
            {
                // While ClearCache is deleting share directories, the pass is skipped and retried
                // after the usual delay.
                if (CleaningTrash)
                {
                    Logging.Logger.i($"CacheCleaner:: Skipping clean-up as cache is being trashed");

                    Thread.Sleep(SystemSettings.CacheCleaner.DelayBetweenCleaning);

                    continue;
                }

                // Forces the low-disk threshold to be recomputed from the current free space for
                // this pass.
                InvalidateMaxCacheSize();

                string maxCacheSizeString = MountManager.IsMounted ? $"(Max cache size={GalsatecUtils.HumaniseBytes(LowDiskSpaceCacheSize)})" : "";

                Logging.Logger.i($"CacheCleaner:: Starting a clean-up {maxCacheSizeString}");

                // One timestamp is used for all expiry checks in the pass and for the warning
                // throttle.
                DateTime now = DateTime.Now;

                try
                {
                    if (Directory.Exists(SystemSettings.Cache.Directory))
                    {
                        long cacheSize = 0;

                        BytesDownloadedSinceLastClean = 0;

                        // PerformCleanup returns the bytes of the files kept. It returns 0 if the
                        // walk was aborted for a trash clean, and that 0 is then stored.
                        cacheSize = PerformCleanup(new DirectoryInfo(SystemSettings.Cache.Directory), now);

                        if (cacheSize >= SystemSettings.CacheCleaner.Size.WarningThreshold)
                        {
                            // TimeLastWarned starts at DateTime.MinValue, so the first oversize
                            // pass always warns. Later warnings wait at least TimeBetweenWarning.
                            if (now.Subtract(TimeLastWarned) > SystemSettings.CacheCleaner.Size.TimeBetweenWarning)
                            {
                                var cacheSizeString = GalsatecUtils.HumaniseBytes(cacheSize);

                                // Clicking the notification opens the settings window on the drive
                                // info tab.
                                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.CACHE_SIZE_WARNING, "size", cacheSizeString), new OnNotifyIcon_NotificationClicked(() =>
                                {
                                   MainWindow.ShowSettings(SettingsWindowItem.DriveInfoTab);
                                }));

                                TimeLastWarned = now;
                            }
                        }

                        LastKnownCacheSize = cacheSize;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Logger.e("CacheCleaner: Failed to clean cache. Error=" + ex.Message);
                    // The error is reported and the loop keeps running; the next pass follows
                    // after the normal delay.
                    NotificationManager.ShowError(Strings.CACHE_CLEAN_FAILED, null);
                }
                finally
                {
                    var cleanupDuration = DateTime.Now.Subtract(now);

                    Logging.Logger.i($"CacheCleaner: Finished in: {cleanupDuration}");
                }

                Thread.Sleep(SystemSettings.CacheCleaner.DelayBetweenCleaning);
            }
        }

        static long PerformCleanup(DirectoryInfo directoryInfo, DateTime now)
        {
            long cacheSize = 0;
            long filesProcessed = 0;
            long bytesProcessed = 0;

            // The log file is rotated on every pass, before the cache walk.
            CleanLogfile(SystemSettings.Diagnostics.LoggingFilename, SystemSettings.Diagnostics.LoggingFilenameBackup);

            var files = directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories);

            foreach (FileInfo file in files)
            {
                // Checked per file so that a ClearCache started mid-walk stops the walk at the
                // next file.
                if (CleaningTrash)
                {
                    Logging.Logger.i($"CacheCleaner: Aborting cleanup when trash is being cleaned");
                    return 0;
                }

                try
                {
                    // Throttles disk I/O by pausing before each file.
                    Thread.Sleep(SystemSettings.CacheCleaner.DelayBetweenProcessingEachFile);

                    filesProcessed++;

                    bytesProcessed += file.Length;

                    // Low-disk deletion starts only while a drive is mounted and once the bytes
                    // kept so far reach the threshold. Files seen earlier in the walk are kept
                    // under normal rules.
                    bool lowDiskSpace = !MountManager.IsMounted ? false : (cacheSize >= LowDiskSpaceCacheSize);

                    cacheSize += ConsiderFileForCleanup(file, now, lowDiskSpace);
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and skipped; that file's size is not added
                    // to the total.
                    Logging.Logger.e($"CacheCleaner: Failed to process '{file.Name}. Error={ex.Message}");
                }
            }

            Logging.Logger.i($"CacheCleaner: Processed {filesProcessed} files ({GalsatecUtils.HumaniseBytes(bytesProcessed)})");
            Logging.Logger.i($"CacheCleaner: Cache Size (after cleanup)={GalsatecUtils.HumaniseBytes(cacheSize)}");

            return cacheSize;
        }

        static long ConsiderFileForCleanup(FileInfo file, DateTime time, bool lowDiskSPace)
        {
            // Files still waiting to upload are never deleted and count toward the cache size.
            if (Database.GalsatecDatabase.ContainsUploadCachePath(file.FullName))
            {
                Logging.Logger.d1($"CacheCleaner: Skipping upload file: {file.Name}");

                return file.Length;
            }

            TimeSpan timespanSinceFileAccessed = time.Subtract(file.LastAccessTime);

            // The rules run in order and a failed delete falls through to the next one. A file
            // that survives all of them is counted as kept.
            if (file.Length > SystemSettings.CacheCleaner.Size.LargeFileSize && timespanSinceFileAccessed >= SystemSettings.CacheCleaner.Size.LargeFileSizeExpiry)
            {
                if (DeleteFile(file))
                {
                    return 0;
                }
            }

            if (lowDiskSPace && timespanSinceFileAccessed >= SystemSettings.CacheCleaner.Size.LowDiskSpaceExpiry)
            {
                if (DeleteFile(file))
                {
                    Logging.Logger.w($"CacheCleaner: Low disk space - cleaning {file}");

                    // Deleting a file frees its bytes on disk, so the allowance grows by that
                    // size. Example: threshold 8 GB plus a deleted 1 GB file gives 9 GB.
                    LowDiskSpaceCacheSize += file.Length;

                    return 0;
                }
            }

            // The general expiry comes from Configuration, unlike the other limits, which come
            // from SystemSettings.CacheCleaner.
            if (timespanSinceFileAccessed >= Configuration.CacheFileExpiry)
            {
                if (DeleteFile(file))
                {
                    return 0;
                }
            }

            return file.Length;
        }

        static void CleanLogfile(string logfile, string backupLogfile)
        {
            try
            {
                if (!File.Exists(logfile))
                {
                    return;
                }

                FileInfo fi = new FileInfo(logfile);

                // Logs below the size limit are left alone; larger ones are moved to the backup
                // name.
                if (fi.Length < SystemSettings.Diagnostics.CacheCleanerLogFileSizeBytes)
                {
                    Logging.Logger.d1($"CacheCleaner:: Logfile ({logfile}) doesn't need cleaning");
                    return;
                }

                Logging.Logger.i($"CacheCleaner:: Cleaning logfile ({logfile}) because of its size");

                BackupLogFile(logfile, backupLogfile);
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"CacheCleaner:: Failed to get logfile ({logfile}) information. Error: {ex.Message}");

                // If the size cannot be read, the log is rotated anyway as a precaution.
                BackupLogFile(logfile, backupLogfile);
            }
        }

        static void BackupLogFile(string logfile, string backupLogfile)
        {
            try
            {
                // The old backup is removed first because File.Move fails when the destination
                // already exists.
                if (File.Exists(backupLogfile))
                {
                    File.Delete(backupLogfile);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"CacheCleaner:: Failed to delete old log ({backupLogfile}) file. Error: {ex.Message}");
            }

            try
            {
                if (File.Exists(logfile))
                {
                    File.Move(logfile, backupLogfile);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"CacheCleaner:: Failed to move logfile ({logfile}) to 'old'. Error: {ex.Message}");

                // If the log cannot be moved, it is deleted so it cannot keep growing.
                DeleteLogFile(logfile);
            }
        }

        static void DeleteLogFile(string logfile)
        {
            try
            {
                if (File.Exists(logfile))
                {
                    File.Delete(logfile);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.e($"CacheCleaner:: Failed to delete logfile ({logfile}). Error: {ex.Message}");
            }
        }

        // There's various reasons this can fail e.g. reading a file not deleteable - we want to eat these exceptions as it shouldn't abort the CacheCleaner
        static bool DeleteFile(FileInfo fileToDelete)
        {
            // Returns false instead of throwing, so ConsiderFileForCleanup can try its next rule
            // and the walk keeps going.
            try
            {
                fileToDelete.Delete();

                return true;
            }
            catch (Exception ex)
            {
                Logging.Logger.w($"CacheCleaner: Failed to delete: {fileToDelete.FullName}, error={ex.Message}");

                return false;
            }
        }

        static bool CleanCacheDirectory(string directory)
        {
			// Only ClearCache sets the flag; any other caller is refused and gets false.
			if (CleaningTrash == false)
			{
				Logging.Logger.e($"CacheCleaner: refusing to trash a directory because BeginCleaningTrash() has not been called.");
				return false;
			}
			
            bool success = false;

            // Performance of cache cleanups is very slow, so we delete top-level directories to make it significantly harder
            // to end up in a corrupt state (Galsatec having partial data - which is doomed to break)
            try
            {
                Logging.Logger.d1($"CacheCleaner: Clearing: {directory}");

                // A plain string-prefix check keeps the recursive delete confined to paths that
                // start with the cache root.
                if (!directory.StartsWith(SystemSettings.Cache.Directory))
                {
                    throw new Exception($"Directory is not in the cache '{directory}'");
                }

                // A directory that is already gone counts as success.
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }

                success = true;

            }
            catch(Exception ex)
            {
                Logging.Logger.e($"CacheCleaner: Failed to clear the cache. Error={ex.Message}");
            }

            return success;
        }

        public static void WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            // Recomputes the threshold so the bundle reports current free space.
            InvalidateMaxCacheSize();

            string timeLastWarned = TimeLastWarned == DateTime.MinValue ? "Never" : TimeLastWarned.ToLogTimestamp();
            string totalSpaceString = "Unknown (not mounted)";
            string freeSpaceString = "Unknown (not mounted)";
            string usedSpaceString = "Unknown (not mounted)";
            string maxCacheSizeString = "Unknown (not mounted)";
            string currentCacheSizeString = "Unknown (not mounted)";
            long total;
            long outFreeBytes;
            long free;

            // The disk and threshold lines stay "Unknown (not mounted)" unless a drive is mounted
            // and GetDiskSpace succeeds. The cache lines below are written either way.
            if (MountManager.IsMounted && MountManager.GetDiskSpace(out total, out free, out outFreeBytes))
            {
                 totalSpaceString = GalsatecUtils.HumaniseBytes(total);
                 freeSpaceString = GalsatecUtils.HumaniseBytes(free);
                 // The Used line is filled from the third value returned by GetDiskSpace.
                 usedSpaceString = GalsatecUtils.HumaniseBytes(outFreeBytes);
                 maxCacheSizeString = GalsatecUtils.HumaniseBytes(LowDiskSpaceCacheSize);
                 currentCacheSizeString = GalsatecUtils.HumaniseBytes(LastKnownCacheSize);
            }

            writer.WriteLine("Disk Space:");
            writer.WriteLine($"  - Total: {totalSpaceString}");
            writer.WriteLine($"  - Used: {usedSpaceString}");
            writer.WriteLine($"  - Free: {freeSpaceString}");
            writer.WriteLine($"  - Low disk space threshold: {maxCacheSizeString}");
            writer.WriteLine();

            writer.WriteLine("Cache:");
            writer.WriteLine($"  - Last known size: {currentCacheSizeString}");
            writer.WriteLine($"  - Cached downloads since last clean: {GalsatecUtils.HumaniseBytes(BytesDownloadedSinceLastClean)}");
            writer.WriteLine($"  - Current size (approx): {GalsatecUtils.HumaniseBytes(ApproximateCacheSize)}");
            writer.WriteLine($"  - Last time user warned: {timeLastWarned}");
            writer.WriteLine($"  - Time between cleaning: {SystemSettings.CacheCleaner.DelayBetweenCleaning.HumanizePeriod()}");
            writer.WriteLine();

            writer.WriteLine("Expiry Times:");
            writer.WriteLine($"  - File expiry: {Configuration.CacheFileExpiry.HumanizePeriod()}");
            writer.WriteLine($"  - Large file expiry: {SystemSettings.CacheCleaner.Size.LargeFileSizeExpiry.HumanizePeriod()}");
            writer.WriteLine($"  - Large file size: {GalsatecUtils.HumaniseBytes(SystemSettings.CacheCleaner.Size.LargeFileSize)}");
            writer.WriteLine($"  - Low disk space expiry: {SystemSettings.CacheCleaner.Size.LowDiskSpaceExpiry.HumanizePeriod()}");
        }
    }
}
