/*
 * Tracks open files by name, with a counter of opens and closes, and records writes as a pending
 * timestamp. A background loop, started only once, queues an upload for each dirty file after it
 * has been idle for UploadDelay. UploadFileIfRequiredOnClose queues one immediately. Both paths
 * clear LastWritten under LockObject, so each write is queued only once, and ModifiedTime keeps
 * the write time for GetModifiedAttributes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers.FileSystem
{
    class OpenFileManager
    {
        private static object StartLock { get; set; } = new object();
        private static bool Started { get; set; }  = false;
        private static object LockObject { get; } = new object();
        /// <summary>
        /// Keyed by the file name exactly as callers pass it, using the dictionary's default
        /// case-sensitive ordinal comparer.
        /// </summary>
        private static Dictionary<string, OpenFileDetails> OpenFiles { get; set; } = new Dictionary<string, OpenFileDetails>();

        public static List<OpenFileDetails> ListOfOpenFiles
        {
            get
            {
                // This locks LockObject, so it excludes the writers that lock LockObject.
                lock (LockObject)
                {
                    return new List<OpenFileDetails>(OpenFiles.Values);
                }
            }
        }

        /// <summary>
        /// Only the first call gets past the StartLock check. After StartupDelay the write monitor
        /// loops for the rest of the process's life.
        /// </summary>
        public static void Start()
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                lock (StartLock)
                {
                    if (Started)
                        return;

                    Started = true;
                }

                await Task.Delay(SystemSettings.OpenFileManager.StartupDelay);
                await MonitorWrites();
            });
        }

        /// <summary>
        /// Returns false for files that FileSystemUtils says to ignore, because those are never
        /// tracked.
        /// </summary>
        public static bool IsFileOpen(string fileName, string cachePath)
        {
            if (FileSystemUtils.ShouldIgnoreFile(fileName, cachePath))
            {
                return false;
            }
            return OpenFiles.TryGetValue(fileName, out _);
        }

        /// <summary>
        /// Each open adds one to Tally; for example, two opens of the same path leave Tally at 2 on
        /// a single record.
        /// </summary>
        public static void Opened(string fileName, string cachePath)
        {
            if (FileSystemUtils.ShouldIgnoreFile(fileName, cachePath))
            {
                return;
            }

            lock (LockObject)
            {
                if (!OpenFiles.TryGetValue(fileName, out OpenFileDetails details))
                {
                    details = new OpenFileDetails(fileName, cachePath);
                    OpenFiles.Add(fileName, details);
                }
                details.Tally++;
            }
        }

        /// <summary>
        /// Removes the record only when the count reaches zero; two opens followed by one close
        /// leave the file tracked with Tally 1. Names that are not tracked are ignored.
        /// </summary>
        public static void Closed(string fileName)
        {
            lock (LockObject)
            {
                if (OpenFiles.TryGetValue(fileName, out OpenFileDetails details))
                {
                    details.Tally--;
                    if (details.Tally <= 0)
                    {
                        OpenFiles.Remove(fileName);
                    }
                }
            }
        }
     
        // Note: this function are here to allow for special operations,
        // for example office files which need to close before they allow uploading.
        public static bool UploadFileIfRequiredOnClose(string fileName, GalsatecShare share, string serverPath)
        {
            OpenFileDetails openFile;
            bool madeChanges;
            lock (LockObject)
            {
                // An untracked file has no pending write, so nothing is queued.
                if (!OpenFiles.TryGetValue(fileName, out openFile))
                {
                    return false;
                }

                // If changes were made or close force upload...
                madeChanges = openFile.LastWritten > DateTime.MinValue;
                // Clearing LastWritten under the lock ensures the monitor does not queue the same
                // write a second time.
                if (madeChanges)
                {
                    // Keeps the write time as ModifiedTime after LastWritten is cleared.
                    openFile.ModifiedTime = openFile.LastWritten;
                    openFile.LastWritten = DateTime.MinValue;
                    OpenFiles[openFile.FilePath] = openFile;
                }
            }

            if (madeChanges)
            {
                // Queued outside the lock, using the values captured while it was held.
                GalsatecDatabase.Uploads.Add(openFile.FilePath, openFile.CachePath, share, serverPath);
            }

            return madeChanges;
         }

        /// <summary>
        /// Only tracked files are marked; a write to a path that was never opened is ignored. The
        /// LastWritten setter also updates ModifiedTime.
        /// </summary>
        public static void MarkFileAsDirty(string fileName, long length)
        {
            lock (LockObject)
            {
                if (OpenFiles.TryGetValue(fileName, out OpenFileDetails details))
                {
                    details.LastWritten = DateTime.UtcNow;
                    details.Length = length;
                }
            }
        }

        /// <summary>
        /// A file stays dirty until the monitor or a close queues its upload and clears
        /// LastWritten.
        /// </summary>
        public static bool IsFileDirty(string fileName)
        {
            OpenFileDetails openFile;
            lock (LockObject)
            {
                if (!OpenFiles.TryGetValue(fileName, out openFile))
                {
                    return false;
                }
            }
            return (openFile.LastWritten > DateTime.MinValue);
        }

        /// <summary>
        /// For example, with a 5 s RecentlyWrittenPeriod, a write 2 s ago gives true. A cleared
        /// LastWritten of DateTime.MinValue gives a huge span and so false.
        /// </summary>
        public static bool WasDataWrittenRecently(string fileName)
        {
            OpenFileDetails openFile;
            lock (LockObject)
            {
                if (!OpenFiles.TryGetValue(fileName, out openFile))
                {
                    return false;
                }
            }

            return DateTime.UtcNow.Subtract(openFile.LastWritten).TotalSeconds < SystemSettings.Upload.Times.RecentlyWrittenPeriod.TotalSeconds;
        }

        /// <summary>
        /// Reports false when the file is not tracked or has never been written; length is still
        /// set for tracked files. A file opened but never written gives 0 and DateTime.MinValue.
        /// </summary>
        public static bool GetModifiedAttributes(string fileName, out DateTime modifiedTime, out long length)
        {
            if (OpenFiles.Count == 0)
            {
                modifiedTime = DateTime.MinValue;
                length = 0;
                return false;
            }

            OpenFileDetails openFile;
            lock (LockObject)
            {
                if (!OpenFiles.TryGetValue(fileName, out openFile))
                {
                    modifiedTime = DateTime.MinValue;
                    length = 0;
                    return false;
                }
            }

            length = openFile.Length;

            modifiedTime = openFile.ModifiedTime;
            if (modifiedTime.Equals(DateTime.MinValue))
            {
                return false;
            }

            return true;
        }

        // Helper Functions
        private static async Task MonitorWrites()
        {
            Logger.i("OpenFile[Monitor] Starting");
            while (true)
            {
                // NOTE: if uploads are `OFF` then we assume not file uploads are going to occur.
                if (Configuration.IsUploadOnChange && OpenFiles.Count > 0)
                {
                    foreach (OpenFileDetails details in ListOfOpenFiles)
                    {
                        UploadMonitoredFileIfRequired(details);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Skips files with no pending write and files written within UploadDelay; for example,
        /// with a 3 s delay, a write 1 s ago waits for a later pass. It then resolves the server
        /// path, falling back to the parent directory plus the file name for new files.
        /// </summary>
        private static void UploadMonitoredFileIfRequired(OpenFileDetails details)
        {
            if (details.LastWritten == DateTime.MinValue)
            {
                return; // Ignore not modified.
            }

            if (DateTime.UtcNow.Subtract(details.LastWritten) < SystemSettings.OpenFileManager.UploadDelay)
            {
                return; // Ignore not idle files...
            }

            if (!FileSystemCache.GetServerPath(details.FilePath, out GalsatecShare share, out string serverPath))
            {
                if (!FileSystemCache.GetServerDirectory(details.FilePath, out share, out serverPath))
                {
                    Logger.w("OpenFile[Upload] Cannot find server path for '" + details.FilePath + "'");
                    return;
                }
                // For example, the directory path "/docs" becomes "/docs" followed by the remote
                // separator and "a.txt".
                serverPath += SystemSettings.FileSystem.RemotePathSeparatorString + details.DisplayName;
            }

            OpenFileDetails openFile = null;
            if(share != null && serverPath != null)
            {
                lock (LockObject)
                {
                    // details comes from the snapshot, so the current entry is fetched again. It
                    // may be gone, or it may be a new record if the file was closed and reopened.
                    if (!OpenFiles.TryGetValue(details.FilePath, out openFile))
                    {
                        return; // It no-longer exists.
                    }
                    // Uses the snapshot's write time and clears the pending flag under the lock,
                    // so the next pass and a close do not queue this write again.
                    openFile.ModifiedTime = details.LastWritten;
                    openFile.LastWritten = DateTime.MinValue;
                    OpenFiles[openFile.FilePath] = openFile;
                }

                Logger.i("OpenFile[Upload] Upload-on-change '" + openFile.FilePath + "'");
                GalsatecDatabase.Uploads.Add(openFile.FilePath, details.CachePath, share, serverPath);
            }
        }
    }
}
