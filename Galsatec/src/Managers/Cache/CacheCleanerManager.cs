/*
 * Keeps the on-disk cache within limits and tracks an estimate of its size. Start launches a
 * background loop that, on each pass, rotates oversized log files and then walks the cached files
 * in path order. It deletes a file when it is large and stale, past the configured expiry, or
 * stale while disk space is low; it keeps files in the upload database, desktop.ini and custom
 * icon files. ClearCache wipes each mounted share's cache folder and sets CleaningTrash while it
 * works, so the loop and any running cleanup back off. Size estimates combine the last full
 * measurement with download bytes counted since, and listeners hear about each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Trash;
using Galsatec.Managers.UI;
using Galsatec.Managers.DesktopIni;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using static Galsatec.Utils.ThreadUtils;

namespace Galsatec.Managers.Cache
{
  class CacheCleanerManager
  {
    #region Constants
    /// <summary>
    /// Sentinel meaning "not measured yet" for the cache size, or "recompute from the disk" for the
    /// low-space limit. Getters check for it before using a stored value.
    /// </summary>
    private const Int64 INVALID_CACHE_MAX_VALUE = -1;
    #endregion Constants

    #region Fields
    /// <summary>
    /// Guards only IsRunning and CleaningTrash. The size fields are read and written without it.
    /// </summary>
    private static object LockObject { get; set; } = new Object();
    /// <summary>
    /// Accumulates bytes reported by downloads. It is reset to 0 when a clean starts and when a
    /// full measurement starts.
    /// </summary>
    private static Int64 _BytesDownloadedSinceLastClean = 0;
    /// <summary>
    /// Reset to the sentinel at the start of each loop pass, so the limit is recomputed from
    /// current free space once per pass.
    /// </summary>
    private static Int64 _LowDiskSpaceCacheSize = INVALID_CACHE_MAX_VALUE;

    /// <summary>
    /// True while ClearCache deletes share folders. RunLoop and PerformCleanup test it to pause or
    /// abort, and DeleteDirectoryInCache refuses to work unless it is set.
    /// </summary>
    private static Boolean _cleaningTrash = false;
    /// <summary>
    /// Re-entry guard for CalculateDiskSpaceUsed. A call made while it is set gets a failure
    /// callback instead of starting a second scan.
    /// </summary>
    private static Boolean CalculatingDiskSpace { get; set; } = false;
    #endregion Fields
    #region Events
    /// <summary>
    /// Raised with ApproximateCacheSize whenever the measured size is set, and when download bytes
    /// are added after a measurement exists.
    /// </summary>
    public static event CacheCleanerListener CacheCleanerListener = null;
    /// <summary>
    /// Raised with the full path just before a trash file is permanently deleted by the cleaner.
    /// </summary>
    public static event CacheCleanerDeletedTrashFileListener DeletedTrashFileListener = null;
    #endregion Events

    /// <summary>
    /// Runs once before the class is first used. On a cache location change it clears the share
    /// folders at the old location, passing that location as the override directory.
    /// </summary>
    static CacheCleanerManager()
    {
      Configuration.OnCacheLocationChanged += (string oldLocation) => {
        ClearCache("CacheLocationChange", false, oldLocation);
      };
    }

    #region Properties

    /// <summary>
    /// Whether the cache cleaner is running in a background thread.
    /// </summary>
    private static Boolean _isRunning = false;
    /// <summary>
    /// Set true by Start before the background loop begins, which makes later Start calls return
    /// early.
    /// </summary>
    public static Boolean IsRunning
    {
      get {
        lock (LockObject)
        {
          return _isRunning;
        }
      }
      protected set {
        lock (LockObject)
        {
          _isRunning = value;
        }
      }
    }

    private static Boolean CleaningTrash
    {
      get {
        lock (LockObject)
        {
          return _cleaningTrash;
        }
      }
      set {
        lock (LockObject)
        {
          _cleaningTrash = value;
        }
      }
    }

    /// <summary>
    /// Last calculated cache size.
    /// </summary>
    private static Int64 _LastKnownCacheSize { get; set; } = INVALID_CACHE_MAX_VALUE;
    /// <summary>
    /// Every assignment notifies listeners, including the reset to 0 in ClearCache's finally block.
    /// </summary>
    private static Int64 LastKnownCacheSize
    {
      get {
        return _LastKnownCacheSize;
      }
      set {
        _LastKnownCacheSize = value;
        CacheCleanerListener?.Invoke(ApproximateCacheSize);
      }
    }

    
    /// <summary>
    /// Setting the value to zero does not notify listeners. Neither does any change before a first
    /// measurement exists, since the estimate would still be the sentinel.
    /// </summary>
    private static Int64 BytesDownloadedSinceLastClean
    {
    get {
        return _BytesDownloadedSinceLastClean;
    }
    set {
        _BytesDownloadedSinceLastClean = value;
        if (value != 0 && LastKnownCacheSize != INVALID_CACHE_MAX_VALUE)
        {
          CacheCleanerListener?.Invoke(ApproximateCacheSize);
        }
    }
    }

    /// <summary>
    /// The Maximum allowed cache size until we'll run our of free space.
    /// </summary>
    private static Int64 LowDiskSpaceCacheSize 
    {
      // Computed lazily as free bytes minus the required reserve, clamped at 0. For example, 10 GB
      // free with a 2 GB reserve gives 8 GB; 1 GB free gives 0, so every file is low-space when
      // mounted. If the disk query fails, Int64.MaxValue means the low-space rule never triggers.
      get {
        if (_LowDiskSpaceCacheSize == INVALID_CACHE_MAX_VALUE)
        {
          Int64 totalBytes;
          Int64 freeBytes;
          Int64 usedBytes;

          if (MountManager.GetDiskSpace(out totalBytes, out freeBytes, out usedBytes))
          {
            _LowDiskSpaceCacheSize = Math.Max(0, freeBytes - SystemSettings.CacheCleaner.Size.FreeSpaceRemainingRequired);
          }
          else
          {
            _LowDiskSpaceCacheSize = Int64.MaxValue;
          }
        }
        return _LowDiskSpaceCacheSize;
      }
      set {
        _LowDiskSpaceCacheSize = value;
      }
    }

    /// <summary>
    /// Our best guess at the size of the cache.
    /// </summary>
    public static Int64 ApproximateCacheSize
    {
      // Returns the sentinel -1 until a first measurement exists. For example, 500 MB measured, 40
      // MB downloaded since, and in-progress downloads of 10 MB and 5 MB give 555 MB.
      get {
        if (LastKnownCacheSize == INVALID_CACHE_MAX_VALUE)
        {
          return INVALID_CACHE_MAX_VALUE;
        }

        Int64 approximateCacheSize = LastKnownCacheSize + BytesDownloadedSinceLastClean;

        foreach(DownloadItem downloadInProgress in DownloadManager.DownloadsInProgress.Values)
        {
          approximateCacheSize += downloadInProgress.LengthInBytes;
        }

        return approximateCacheSize;
      }
    }

    /// <summary>
    /// MinValue means never warned. The gap from it to any pass start is so large that the first
    /// pass over the threshold warns.
    /// </summary>
    private static DateTime TimeLastWarned { get; set; } = DateTime.MinValue;
    #endregion Properties

    #region Public methods
    /// <summary>
    /// Clears the cache.
    /// </summary>
    public static void ClearCache(string source, Boolean signingOut = false, string overriddenOldCacheLocation = null)
    {
      try
      {
        // The override is passed when the location changes; otherwise the current cache directory
        // is used.
        var cacheDirectory = overriddenOldCacheLocation ?? SystemSettings.Cache.Directory;
        Logger.i("CacheCleaner: Clearing Cache initiated by " + source);
        if (Directory.Exists(cacheDirectory))
        {
          Boolean success = true;
          // Must be set before any deletion: DeleteDirectoryInCache rejects work without it, and
          // the background loop skips passes while it is set.
          CleaningTrash = true;

          BytesDownloadedSinceLastClean = 0;

          foreach (GalsatecShare share in FileSystemManager.MountedShares)
          {
            var pathInCache = FileSystemCache.GetCachePathForShare(share, cacheDirectory);
            if (pathInCache is null)
            {
              continue; // Already handled in 'GetCachePathForSHare'
            }
            // A failed share folder does not stop the others. It only marks the overall result so
            // a warning replaces the success notice.
            if (!DeleteDirectoryInCache(pathInCache, cacheDirectory))
            {
              success = false;
            }
            
          }

          CleaningTrash = false;

          if (success)
          {
            if (!signingOut)
            {
              NotificationManager.ShowInfo(Strings.CACHE_CLEAN_SUCCEEDED);
            }
          }
          else
          {
            NotificationManager.ShowWarning(Strings.CACHE_CLEAN_FAILED);
          }
        }

        if (signingOut)
        {
          // Probably not needed as we dispose in 'FileSystemManager.UnmountIfRequired', but that's unhelpful if the cache has been moved
          FileSystemManager.MountedShares.Clear();
        }

        // These steps run even when the cache directory did not exist. They recreate the cache
        // location and share folders, then clear upload and sparse-file records and the in-memory
        // file cache state.
        CacheLocationManager.CreateLocationOrDie();

        FileSystemManager.CreateShareDirectories();
        GalsatecDatabase.Uploads.Clear();
        GalsatecDatabase.SparseFiles.Clear();
        FileSystemCache.ClearAll();
      }
      catch (Exception e)
      {
        Logger.e("Failed to clear the cache: " + e.Message);
        UIUtils.Alert(null, Strings.CACHE_FAILED_TO_CLEAR_MESSAGE);        
      }
      finally
      {
        // Runs on success or failure. The size then reads as empty, and the trash flag is cleared
        // even if an exception skipped the earlier reset.
        LastKnownCacheSize = 0;
        CleaningTrash = false;
      }
    }

    /// <summary>
    /// Starts the cache cleaner in a background thread.
    /// </summary>
    public static void Start()
    {
      if (IsRunning)
      {
        return; // Already running
      }

      // Each reported download amount is added to the counter, which feeds ApproximateCacheSize
      // until the next clean resets it.
      DownloadStatsManager.UpdateListeners += (DownloadStatsItem item, long bytes) => {
        BytesDownloadedSinceLastClean += bytes;
      };

      IsRunning = true;

      // The trash directory is created first, then the loop waits for the start delay before its
      // first pass.
      RunActionInBackground(async () =>
      {
        DriveUtils.CreateDirectoryWithAttributes(SystemSettings.CacheCleaner.Directory.TrashDirectory, SystemSettings.CacheCleaner.Directory.TrashDirectoryAttributes);

        await Task.Delay(SystemSettings.CacheCleaner.StartTimeDelay);

        await RunLoop();

        IsRunning = false;
      });
    }

    /// <summary>
    /// Walks the whole cache directory on the caller's thread and sums file lengths, skipping files
    /// whose length cannot be read. On success the total becomes LastKnownCacheSize and is passed
    /// to the callback. On failure the callback gets the partial total with the exception.
    /// </summary>
    public static void CalculateDiskSpaceUsed(DiskSpaceUsedCallback callback)
    {
      if (CalculatingDiskSpace)
      {
        callback?.Invoke(false, 0, new Exception("Already calculating disk space"));
        return;
      }
      CalculatingDiskSpace = true;
      Int64 totalBytes = 0;
      try
      {
        // Reset before the scan, so downloads that finish during the scan are added on top of the
        // new measurement.
        BytesDownloadedSinceLastClean = 0;
        DirectoryInfo directoryInfo = new DirectoryInfo(SystemSettings.Cache.Directory);
        foreach (FileInfo file in directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories))
        {
          try
          {
            totalBytes += file.Length;
          }
          catch (Exception)
          {
            // Do nothing
          }
        }
        LastKnownCacheSize = totalBytes;
        callback?.Invoke(true, totalBytes, null);
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner: Failed to calculate the cache size. Reason: " + e.Message);
        callback?.Invoke(false, totalBytes, e);
      }
      finally
      {
        CalculatingDiskSpace = false;
      }
    }

    /// <summary>
    /// Makes the next read of LowDiskSpaceCacheSize query the disk again.
    /// </summary>
    private static void InvalidateMaxCacheSize()
    {
      LowDiskSpaceCacheSize = INVALID_CACHE_MAX_VALUE;
    }
    #endregion Public methods

    #region Cleaning code
    private static async Task RunLoop()
    {
      while(true)
      {
        // While ClearCache runs, the whole pass is skipped and retried after the normal delay.
        if (CleaningTrash)
        {
          Logger.i("CacheCleaner:: Skipping clean-up as cache is being trashed");
          await Task.Delay(SystemSettings.CacheCleaner.DelayBetweenCleaning);
          continue;
        }

        // Any increases made by ConsiderFileForCleanup during the last pass are dropped here. The
        // limit is recomputed from free space as it is now.
        InvalidateMaxCacheSize();

        // Reading LowDiskSpaceCacheSize here triggers its recomputation when mounted.
        string maxCacheString = MountManager.IsMounted ? "(Max cache size=" + GalsatecUtils.HumaniseBytes(LowDiskSpaceCacheSize) + ")" : "";
        Logger.i("CacheCleaner:: Starting a clean-up " + maxCacheString);

        var startTime = DateTime.Now;
        try
        {
          if (!Directory.Exists(SystemSettings.Cache.Directory))
          {
            // Nothing we can do if it doesn't exist
          }
          else
          {
            long totalBytes = 0;
            BytesDownloadedSinceLastClean = 0; // Note: this may get set to non-zero, after we calculate this by any downloads completing.

            totalBytes = await PerformCleanup(new DirectoryInfo(SystemSettings.Cache.Directory), startTime);

            // A warning needs the threshold to be reached and more than TimeBetweenWarning since
            // the last warning. Clicking it opens the drive info tab in settings, and the pass
            // start time is recorded.
            if (totalBytes >= SystemSettings.CacheCleaner.Size.WarningThreshold)
            {
              var diff = startTime.Subtract(TimeLastWarned);
              if (diff > SystemSettings.CacheCleaner.Size.TimeBetweenWarning)
              {
                var totalBytesString = GalsatecUtils.HumaniseBytes(totalBytes);
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.CACHE_SIZE_WARNING, "size", totalBytesString), () =>
                {
                  UIManager.ShowSettings(Galsatec.UI.SettingsWindowItem.DriveInfoTab);
                });
                TimeLastWarned = startTime;
              }
            }
            // The kept total becomes the new baseline. A cleanup aborted for trash cleaning
            // returns 0, which is stored as the size.
            LastKnownCacheSize = totalBytes;
          }
        }
        catch (Exception e)
        {
          Logger.e("CacheCleaner: Failed to clean cache. Error=" + e.Message);
          NotificationManager.ShowError(Strings.CACHE_CLEAN_FAILED);
        }
        finally
        {
          var timeTaken = DateTime.Now.Subtract(startTime);
          Logger.i("CacheCleaner: Finished in: " + timeTaken.ToString());
        }
        await Task.Delay(SystemSettings.CacheCleaner.DelayBetweenCleaning);
      }
    }

    /// <summary>
    /// Rotates four log files, then visits every cached file sorted by full path, pausing between
    /// files. It returns the total size of the files it kept, or 0 if CleaningTrash becomes set
    /// partway through. Errors on one file are logged and the walk continues.
    /// </summary>
    private static async Task<Int64> PerformCleanup(DirectoryInfo directoryInfo, DateTime now)
    {
      Int64 fileCount = 0;
      Int64 cacheSize = 0;
      Int64 bytesProcessed = 0;

      // Logfiles
      CleanLogfile(SystemSettings.Diagnostics.LoggingFilename, SystemSettings.Diagnostics.LoggingFilenameBackup);
      CleanLogfile(SystemSettings.Office.Addins.Word.LoggingFilename, SystemSettings.Office.Addins.Word.LoggingFilenameBackup);
      CleanLogfile(SystemSettings.Office.Addins.Excel.LoggingFilename, SystemSettings.Office.Addins.Excel.LoggingFilenameBackup);
      CleanLogfile(SystemSettings.Office.Addins.Powerpoint.LoggingFilename, SystemSettings.Office.Addins.Powerpoint.LoggingFilenameBackup);

      // Clean cached files
      var orderedList = directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories).OrderBy((item) => { return item.FullName; });
      foreach (FileInfo file in orderedList)
      {
        if (CleaningTrash)
        {
          Logger.i("CacheCleaner: Aborting cleanup when trash is being cleaned");
          return 0;
        }
        try
        {
          // Allow other processes to use the thread
          await Task.Delay(SystemSettings.CacheCleaner.DelayBetweenProcessingEachFile);

          fileCount++;
          // Counts every visited file, deleted or kept, and is used only for the log line;
          // cacheSize counts kept bytes only.
          bytesProcessed += file.Length;

          // Low space is judged from the bytes kept so far in path order. With an 8 GB limit,
          // files after the first 8 GB kept are offered for low-space deletion; when unmounted,
          // that rule never applies.
          bool lowDiskSpace = MountManager.IsMounted ? (cacheSize >= LowDiskSpaceCacheSize) : false;
          cacheSize += ConsiderFileForCleanup(file, now, lowDiskSpace);
        }
        catch (Exception e)
        {
          Logger.e("CacheCleaner: Failed to process '" + file.Name + ". Error=" + e.Message);
        }
      }
      Logger.i("CacheCleaner: Processed " + fileCount + " files (" + GalsatecUtils.HumaniseBytes(bytesProcessed) + ")");
      Logger.i("CacheCleaner: Cache Size (after cleanup)=" + GalsatecUtils.HumaniseBytes(cacheSize));

      return cacheSize;
    }

    /// <summary>
    /// Returns the bytes the file still occupies: its length if kept, 0 if deleted. Upload files,
    /// desktop.ini and custom icon files are kept before any age check.
    /// </summary>
    private static Int64 ConsiderFileForCleanup(FileInfo file, DateTime time, bool lowDiskSPace)
    {
      // Check whether it's an upload file first (the most important?)
      if (GalsatecDatabase.Uploads.ContainsCachePath(file.FullName))
      {
        Logger.d1("CacheCleaner: Skipping upload file: " + file.Name);

        return file.Length;
      }

      /// DesktopIni are sacred, they cannot be deleted
      if (String.Equals(file.Name, "desktop.ini", StringComparison.OrdinalIgnoreCase) ||
          ShareIconManager.IsCustomIconFileName(file.Name))
      {
        return file.Length;
      }

      // Then deal with trash files, which require different logic (their LastAccessTime is their deletion time, not last read time)
      var isTrashFile = TrashManager.IsTrashFileForCachePath(file.FullName);

      // Grab the timespan (such that this will work if this program is running when our system date changes)
      var timeElapsedSinceFileLastUsed = isTrashFile ? time.Subtract(file.LastWriteTime) : time.Subtract(file.LastAccessTime);

      // All three rules are evaluated first, then tried in order: large, low-space, expiry. If a
      // delete fails under one rule, the next rule that applies tries again. For example, with a
      // 100 MB large-file size, a 150 MB file unused past LargeFileSizeExpiry is deleted and 0 is
      // returned.
      bool largeFile = file.Length > SystemSettings.CacheCleaner.Size.LargeFileSize && timeElapsedSinceFileLastUsed >= SystemSettings.CacheCleaner.Size.LargeFileSizeExpiry;
      bool lowDiskSpaceAndExpired = lowDiskSPace && timeElapsedSinceFileLastUsed >= SystemSettings.CacheCleaner.Size.LowDiskSpaceExpiry;
      bool exceedsExpiry = timeElapsedSinceFileLastUsed >= Configuration.CacheFileExpiry;

      if (largeFile && DeleteFile(file, isTrashFile))
      {
        // large file handling
        return 0;
      }
      else if (lowDiskSpaceAndExpired && DeleteFile(file, isTrashFile))
      {
        // low disk space handling
        Logger.w($"CacheCleaner: Low disk space - cleaning {file}");
        // Deleting frees this many bytes, so the budget for later files in this pass grows by the
        // same amount. The next pass resets it.
        LowDiskSpaceCacheSize += file.Length;
        return 0;
      }
      else if (exceedsExpiry && DeleteFile(file, isTrashFile))
      {
        // standard handling
        return 0;
      }

      return file.Length;
    }

    /// <summary>
    /// Rotates a log once its size reaches the configured limit. If its details cannot be read, it
    /// is rotated anyway.
    /// </summary>
    private static void CleanLogfile(string logfile, string backupLogfile)
    {
      try
      {
        if (!File.Exists(logfile))
        {
          return; // Nothing to do
        }

        var fileInfo = new FileInfo(logfile);
        if (fileInfo.Length < SystemSettings.Diagnostics.CacheCleanerLogFileSizeBytes)
        {
          Logger.d1("CacheCleaner:: Logfile (" + logfile + ") doesn't need cleaning");
          return;
        }
        Logger.i("CacheCleaner:: Cleaning logfile (" + logfile + ") because of its size");
        BackupLogFile(logfile, backupLogfile);
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner:: Failed to get logfile (" + logfile + ") information. Error: " + e.Message);
        BackupLogFile(logfile, backupLogfile);
      }
    }

    /// <summary>
    /// Keeps one backup generation by deleting the old backup, then renaming the log onto it. If
    /// the rename fails, the current log is deleted instead. Each failure is logged, not thrown.
    /// </summary>
    private static void BackupLogFile(string logfile, string backupLogfile)
    {
      try
      {
        if (File.Exists(backupLogfile))
        {
          File.Delete(backupLogfile);
        }
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner:: Failed to delete old log (" + backupLogfile + ") file. Error: " + e.Message);
      }

      try
      {
        if (File.Exists(logfile))
        {
          File.Move(logfile, backupLogfile);
        }
        
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner:: Failed to move logfile (" + logfile + ") to 'old'. Error: " + e.Message);
        DeleteLogFile(logfile);
      }
    }

    private static void DeleteLogFile(string logfile)
    {
      try
      {
        if (File.Exists(logfile))
        {
          File.Delete(logfile);
        }
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner:: Failed to delete logfile (" + logfile + "). Error: " + e.Message);
      }
    }

    /// <summary>
    /// Trash files notify the listener and are removed through TrashManager by name and path; other
    /// files are deleted directly. Any exception returns false and leaves the file for a later
    /// pass.
    /// </summary>
    private static Boolean DeleteFile(FileInfo fileToDelete, Boolean isTrashFile)
    {
      try
      {
        
        if (isTrashFile)
        {
          DeletedTrashFileListener?.Invoke(fileToDelete.FullName);
          
          TrashManager.DeletePermanently(fileToDelete.Name, fileToDelete.FullName);
          return true;
        }
        
        fileToDelete.Delete();
        return true;
      }
      catch(Exception e)
      {
        Logger.w("CacheCleaner: Failed to delete: " + fileToDelete.FullName + ", error=" + e.Message);
        // Let's fail and try again next time
        return false;
      }
    }

    /// <summary>
    /// Works only while CleaningTrash is set, and only for paths whose text starts with the cache
    /// directory. Other paths throw, the exception is logged, and false is returned. A directory
    /// that is already missing counts as success; otherwise it is deleted recursively.
    /// </summary>
    private static Boolean DeleteDirectoryInCache(String directory, string overriddenCacheDirectory = null)
    {
      if (!CleaningTrash)
      {
        Logger.e("CacheCleaner: refusing to trash a directory because BeginCleaningTrash() has not been called.");
        return false;
      }

      var cacheDirectory = overriddenCacheDirectory ?? SystemSettings.Cache.Directory;
      Boolean result = false;
      try
      {
        Logger.d1("CacheCleaner: Clearing: " + directory);
        if (!directory.StartsWith(cacheDirectory))
        {
          throw new Exception("Directory is not in the cache '" + directory + "'");
        }

        if (Directory.Exists(directory))
        {
          Directory.Delete(directory, true);
        }
        
        result = true;
      }
      catch (Exception e)
      {
        Logger.e("CacheCleaner: Failed to clear the cache. Error=" + e.Message);
      }

      return result;
    }
    #endregion Clenaing code

    #region Support bundle
    /// <summary>
    /// Public for debugging only - do not use
    /// </summary>
    public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
    {
      // The limit is recomputed, so the bundle shows it against current free space rather than any
      // adjusted value from the last pass.
      InvalidateMaxCacheSize(); // Source of truth is disk free space, which then limits the cache size
      var lastWarned = TimeLastWarned == DateTime.MinValue ? "Never" : TimeLastWarned.ToFormattedDateTime();


      string diskSpaceTotal = "Unknown (not mounted)";
      string diskSpaceUsed = "Unknown (not mounted)";
      string diskSpaceFree = "Unknown (not mounted)";
      string lowSpaceThreshold = "Unknown (not mounted)";
      string lastKnownCacheSize = "Unknown (not mounted)";

      Int64 totalBytes;
      Int64 freeBytes;
      Int64 usedBytes;
      // The "not mounted" text also remains when mounted but the disk query fails; the lines that
      // follow are written in every case.
      if (MountManager.IsMounted && MountManager.GetDiskSpace(out totalBytes, out freeBytes, out usedBytes))
      {
        diskSpaceTotal = GalsatecUtils.HumaniseBytes(totalBytes);
        diskSpaceFree = GalsatecUtils.HumaniseBytes(freeBytes);
        diskSpaceUsed = GalsatecUtils.HumaniseBytes(usedBytes);
        lowSpaceThreshold = GalsatecUtils.HumaniseBytes(LowDiskSpaceCacheSize);
        lastKnownCacheSize = GalsatecUtils.HumaniseBytes(LastKnownCacheSize);
      }

      await writer.WriteLineAsync("Disk Space:");
      await writer.WriteLineAsync("  - Total: " + diskSpaceTotal);
      await writer.WriteLineAsync("  - Used: " + diskSpaceUsed);
      await writer.WriteLineAsync("  - Free: " + diskSpaceFree);
      await writer.WriteLineAsync("  - Low disk space threshold: " + lowSpaceThreshold);
      await writer.WriteLineAsync();
      await writer.WriteLineAsync("Cache:");
      await writer.WriteLineAsync("  - Location: " + Configuration.CacheLocation);
      await writer.WriteLineAsync("  - Last known size: " + lastKnownCacheSize);
      await writer.WriteLineAsync("  - Cached downloads since last clean: " + GalsatecUtils.HumaniseBytes(BytesDownloadedSinceLastClean));
      // Before any measurement this is the sentinel -1, passed to HumaniseBytes as is.
      await writer.WriteLineAsync("  - Current size (approx): " + GalsatecUtils.HumaniseBytes(ApproximateCacheSize));
      await writer.WriteLineAsync("  - Last time user warned: " + lastWarned);
      await writer.WriteLineAsync("  - Time between cleaning: " + TimespanExtensions.HumanizePeriod(SystemSettings.CacheCleaner.DelayBetweenCleaning));
      await writer.WriteLineAsync();
      await writer.WriteLineAsync("Expiry Times:");
      await writer.WriteLineAsync("  - File expiry: " + TimespanExtensions.HumanizePeriod(Configuration.CacheFileExpiry));
      await writer.WriteLineAsync("  - Large file expiry: " + TimespanExtensions.HumanizePeriod(SystemSettings.CacheCleaner.Size.LargeFileSizeExpiry));
      await writer.WriteLineAsync("  - Large file size: " + GalsatecUtils.HumaniseBytes(SystemSettings.CacheCleaner.Size.LargeFileSize));
      await writer.WriteLineAsync("  - Low disk space expiry: " + TimespanExtensions.HumanizePeriod(SystemSettings.CacheCleaner.Size.LowDiskSpaceExpiry));

    }
    #endregion
  }
}
