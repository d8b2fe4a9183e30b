namespace Galsatec.FileSystem;

using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;
using System.Threading;
using FileAccess = System.IO.FileAccess;

public partial class GalsatecWidget {
    public partial class FileStream {
        /// <summary>
        /// The checks decide where the content comes from: a sparse stream or a remote stream
        /// need no local file; otherwise the cache file is opened once it is available, waiting
        /// for its download up to the download timeout.
        /// </summary>
        public FileStream(string fileName, string cachePath, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, IDokanFileInfo dokanInfo) {
            this.fileName = fileName;
            this.cacheFile = cachePath;
            Identifier = ++GlobalIdentifier;
            IgnoreFile = FileSystemUtils.ShouldIgnoreFile(fileName, cachePath);

            preOpenFileChecks(fileName, cachePath, mode, access, dokanInfo);

            if (StreamingDownload && access.HasFlag(FileAccess.Write)) {
                // Writes go to the cache file, so the download that the remote stream started is
                // awaited instead of streaming.
                StreamingDownload = false;
                galsatecStream?.Dispose();
                galsatecStream = null;
                DateTime startTime = DateTime.Now;
                while (DownloadManager.IsDownloadInProgress(cachePath) && DateTime.Now.Subtract(startTime) < SystemSettings.Download.LargeFileTimeout) {
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                }
                IsAvailable = System.IO.File.Exists(cachePath);
                if (!IsAvailable) {
                    DownloadTimedOut = true;
                    throw new IOException("Download Timed Out:" + fileName);
                }
            }

            if (SparseStream != null || StreamingDownload) {
                Logger.fs($"Open[{Identifier}] ({(SparseStream != null ? "sparse" : "streaming")}) '{Path.GetFileName(fileName)}'");
                return;
            }

            if (!IsAvailable) {
                waitForDownload();
            }
            // A truncated file's cache copy has already gone to the trash, so it is created anew.
            fileStream = new System.IO.FileStream(cachePath, mode == FileMode.Truncate ? FileMode.Create : mode, access, share, bufferSize, options);
            OpenFileManager.Opened(fileName, cachePath);
            Logger.fs($"Open[{Identifier}] ({access}) '{Path.GetFileName(fileName)}'");
        }
    }
}
