namespace Galsatec.FileSystem;

using DokanNet;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Office;
using Galsatec.Managers.Security;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Managers.Trash;
using Galsatec.Managers.WebServer;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileAccess = System.IO.FileAccess;

public partial class GalsatecWidget {
    /*
     *   ##### ###### #     # #####     ####### #     # #     # #     #  #####  ####### ### ####### #     #  #####
     *  #     # #      ##    #  ####       #    #     # ##    # #     # #     #    #     #  #     # ##    # #     #
     *  #       #      # #   # #          #    #     # # #   # #     # #          #     #  #     # # #   # #
     *   #####  ##### #  #  #  ####       #    #     # #  #  # #     # #          #     #  #     # #  #  #  #####
     *        # #      #   # #             #    #     # #   # # #     # #          #     #  #     # #   # #       #
     *  #     # #      #    ## #            #    #     # #    ## #     # #     #    #     #  #     # #    ## #     #
     *   #####  ###### #     # #####       #     #####  #     #  #####   #####     #    ### ####### #     #  #####
     */
    public class Directory {
        static FileSystemSecurity? _security = null;
        public static FileSystemSecurity Security {
            get {
                if (_security == null) {
                    FileSystemAccessRule everyone = new FileSystemAccessRule(
                      new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                      FileSystemRights.FullControl,
                      AccessControlType.Allow);
                    _security = new DirectorySecurity();
                    _security.AddAccessRule(everyone);
                }
                return _security;
            }
        }
        public static DirectoryInfo CreateDirectory(string fileName, string cachePath) {
            Logger.fs($"FileSystem:CreateDirectory({Path.GetFileName(fileName)})");
            var task = Task<DirectoryInfo>.Run(() => FileSystemUtils.CreateDirectory(fileName, cachePath));
            task.GetAwaiter().GetResult();
            return task.Result;
        }
        public static void Delete(string fileName, string cachePath) {
            Logger.fs($"DeleteDirectory({Path.GetFileName(fileName)})");
            var task = Task.Run(() => FileSystemUtils.DeleteDirectory(fileName, cachePath));
            task.GetAwaiter().GetResult();
        }
        public static void Move(string oldName, string oldCachePath, string newName, string newcachePath) {
            try {
                Logger.fs($"MoveDirectory({Path.GetFileName(oldName)}, {Path.GetFileName(newName)})");
                var task = Task.Run(() => FileSystemUtils.MoveDirectory(oldName, oldCachePath, newName, newcachePath));
                task.GetAwaiter().GetResult();
                return;
            } catch (Exception e) {
                Logger.e($"GalsatecDirectory:: Failed to move directory: '{oldName}'. Error={e.Message}");
                throw;
            }
        }


        /// <summary>
        /// Uses the full listing with the "*" pattern, so pending uploads and offline entries also
        /// count as content.
        /// </summary>
        public static bool IsEmpty(string fileName, string cacheName, IDokanFileInfo info) {
            return FindFiles(fileName, cacheName, "*", info).Count == 0;
        }
        public static IList<FileInformation> FindFiles(string directoryName, string directoryCachePath, string searchPattern, IDokanFileInfo info) {
            if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(directoryName)) {
                return OfflineFilesManager.Filesystem.FindFiles(directoryName, searchPattern);
            }
            // cacheShouldRefreshFilesManually is produced here but never read.
            var items = FileSystemCache.FindFiles(directoryName, searchPattern, out bool cacheShouldRefreshFilesManually, info);
            return synchroniseFiles(directoryName, directoryCachePath, items, searchPattern)
                .OrderBy(f => f.FileName)
                .ToList();
        }
        public static bool Exists(string fileName, string cachePath) {
            return FileSystemCache.DirectoryExists(fileName, cachePath);
        }
        public static FileInformation GetFileInfo(string fileName, string cachePath, IDokanFileInfo info) {
            return FileSystemCache.GetFileInformation(fileName, cachePath, SystemSettings.Cache.ListDirectory.MaxAge, info);
        }
        static IList<FileInformation> synchroniseFiles(string directoryName, string directoryCachePath, IList<FileInformation> serverFiles, string searchPattern) {
            // We do not need to merge the bookmarks db with the server response
            // becuase we create real shortcut files and therefore they will be 
            // present in server response.

            // First check for uploading files and add them if they are missing.
            if(directoryName == SystemSettings.FileSystem.LocalPathSeparatorString) {
                return serverFiles;
            }
            serverFiles = synchroniseUploads(directoryName, directoryCachePath, serverFiles, searchPattern);

            // Now check for any open files
            serverFiles = synchroniseOpenFiles(directoryName, directoryCachePath, serverFiles, searchPattern);

            return serverFiles;
        }
        static IList<FileInformation> synchroniseOpenFiles(string directoryName, string directoryCachePath, IList<FileInformation> serverFiles, string searchPattern) {
            try {
                var openFiles = OpenFileManager.ListOfOpenFiles;
                if (openFiles.Count == 0) {
                    return serverFiles;
                }
                for (int i = 0; i < serverFiles.Count; i++) {
                    var file = serverFiles[i];
                    foreach (var openFile in openFiles) {
                        // Only the last write time is overridden, and only by open files that
                        // recorded a modification. Names match without regard to case, and a later
                        // match replaces an earlier one.
                        if (openFile != null && openFile.ModifiedTime > DateTime.MinValue && string.Equals(openFile.DisplayName, file.FileName, StringComparison.OrdinalIgnoreCase)) {
                            file.LastWriteTime = openFile.ModifiedTime;
                            serverFiles[i] = file;
                        }
                    }
                }
            } catch (Exception e) {
                Logger.w($"Directory: Failed to synchronise open files. Error={e.Message}");
            }
            return serverFiles;
        }

        static IList<FileInformation> synchroniseUploads(string directoryName, string directoryCachePath, IList<FileInformation> serverFiles, string searchPattern) {
            var uploads = GalsatecDatabase.Uploads.GetUploadsInDirectory(directoryName, false);
            if (uploads.Count == 0) {
                return serverFiles;
            }
            // A pending upload replaces the server entry with the same name, ignoring case, so the
            // listing shows the local size and times. It is appended if the server does not have
            // it yet.
            foreach (var uploadItem in uploads!) {
                if (uploadItem.DisplayName != null && RegexUtils.IsDosWildcardMatch(uploadItem.DisplayName, searchPattern)) {
                    FileInformation fileInfo;
                    try {
                        fileInfo = FileSystemUtils.FileInformationForCachePath(uploadItem.DisplayName, uploadItem.CachePath!);
                    } catch (Exception) {
                        // Most likely a trash upload that has been removed
                        continue;
                    }
                    int existingIndex = -1;
                    for (int i = 0; i < serverFiles.Count; i++) {
                        if (String.Equals(serverFiles[i].FileName, uploadItem.DisplayName, StringComparison.OrdinalIgnoreCase)) {
                            existingIndex = i;
                            break;
                        }
                    }
                    if (existingIndex != -1) {
                        serverFiles[existingIndex] = fileInfo;
                    } else {
                        serverFiles.Add(fileInfo);
                    }
                }
            }
            return serverFiles;
        }
    }

    /*
     *  ####### ###  #          #######      ####### #     # #     #  #####  ####### ### ####### #     #  #####
     *  #        #   #          #            #     # ##    # #     # #     #    #     #  #     # ##    # #     #
     *  #        #   #          #            #     # # #   # #     # #          #     #  #     # # #   # #
     *  #####    #   #          #####        #     # #  #  # #     # #          #     #  #     # #  #  #  #####
     *  #        #   #          #            #     # #   # # #     # #          #     #  #     # #   # #       #
     *  #        #   #          #            #     # #    ## #     # #     #    #     #  #     # #    ## #     #
     *  #       ###  #######    #######      #     # #     #  #####   #####     #    ### ####### #     #  #####
     */
    public class File {
        static FileSystemSecurity? _security = null;
        public static FileSystemSecurity Security {
            get {
                if (_security == null) {
                    FileSystemAccessRule everyone = new FileSystemAccessRule(
                      new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                      FileSystemRights.FullControl,
                      AccessControlType.Allow);
                    _security = new FileSecurity();
                    _security.AddAccessRule(everyone);
                }
                return _security;
            }
        }
        public static void Move(string oldName, string oldCachePath, string newName, string newcachePath) {
            try {
                Logger.fs($"Move({Path.GetFileName(oldName)}, {Path.GetFileName(newName)})");
                // If either the source or the target is being edited, the move is done with the
                // last argument set to false, which is the value that depends on editing.
                var edited = OfficeLocalDocumentManager.IsBeingEdited(oldName);
                edited |= OfficeLocalDocumentManager.IsBeingEdited(newName);
                var task = Task.Run(() => FileSystemUtils.MoveFile(oldName, oldCachePath, newName, newcachePath, !edited));
                task.GetAwaiter().GetResult();
                // The temp-file mapping is updated only after the move succeeds. If the move
                // fails, the exception is rethrown before this line.
                TempFileMapper.MovedFileAtPath(oldName, newName);
                return;
            } catch (Exception e) {
                Logger.e($"GalsatecFile:: Failed to move: '{oldName}'. Error={e.Message}");
                throw;
            }
        }
        public static void Delete(string fileName, string cachePath, bool deleteRemotely) {
            try {
                var b = BookmarkManager.FindBookmarkForPath(fileName);
                if (b != null) {
                    BookmarkManager.DeleteBookmark(b);
                }
                if (deleteRemotely) {
                    // Files open for editing are removed only locally, so the server copy
                    // survives.
                    deleteRemotely = OfficeLocalDocumentManager.IsBeingEdited(fileName) == false;
                }
                Logger.fs($"Delete({Path.GetFileName(fileName)}, remotely={deleteRemotely})");
                var task = Task.Run(() => FileSystemUtils.DeleteFile(fileName, cachePath, deleteRemotely));
                task.GetAwaiter().GetResult();
                return;
            } catch (Exception) {
                throw;
            } finally {
                // Editing state for the file is cleared even when the delete throws.
                OfficeLocalDocumentManager.DeletedFile(fileName);
            }
        }
        public static bool Exists(string fileName, string cachePath) {
            // Link-service pseudo shortcuts have no cache entry but must always exist.
            if(GalsatecLinkServiceManager.IsPseudoLinkServiceShortcutForDrivePath(fileName)) {
                // Essentially a pseudo file
                return true;
            }
            return FileSystemCache.FileExists(fileName, cachePath);
        }
        // Actually ineffective since it is for local filesystem not virtual
        public static void SetAttributes(string fileName, string cachePath, FileAttributes attributes) {
        }
        public static void SetCreationTime(string fileName, string cachePath, DateTime time) {
            try {
                // Timestamps are applied only to a cache file that is present. Otherwise the call
                // does nothing and does not throw.
                if (FileSystemUtils.IsCacheFileOnline(cachePath)) {
                    System.IO.File.SetCreationTime(cachePath, time);
                }
            } catch (Exception e) {
                Logger.e($"GalsatecFile:: Failed to set create time: '{fileName}'. Error={e.Message}");
                throw;
            }
        }
        public static void SetLastAccessTime(string fileName, string cachePath, DateTime time) {
            try {
                if (FileSystemUtils.IsCacheFileOnline(cachePath)) {
                    System.IO.File.SetLastAccessTime(cachePath, time);
                }
            } catch (Exception e) {
                Logger.e($"GalsatecFile:: Failed to set access time: '{fileName}'. Error={e.Message}");
                throw;
            }
        }
        public static void SetLastWriteTime(string fileName, string cachePath, DateTime time) {
            try {
                if (FileSystemUtils.IsCacheFileOnline(cachePath)) {
                    System.IO.File.SetLastWriteTime(cachePath, time);
                }
            } catch (Exception e) {
                Logger.e($"GalsatecFile:: Failed to set access time: '{fileName}'. Error={e.Message}");
                throw;
            }
        }
        public static FileInformation GetFileInfo(string fileName, string cachePath, IDokanFileInfo info) {
            try {
                if(GalsatecLinkServiceManager.IsPseudoLinkServiceShortcutForDrivePath(fileName)) {
                    return GalsatecLinkServiceManager.PseudoLinkServiceShortcutFileInformation;
                }
                // An open file reports its local cache state, so the size and times reflect writes
                // that are not uploaded yet.
                if (OpenFileManager.IsFileOpen(fileName, cachePath)) {
                    return FileSystemUtils.FileInformationForCachePath(fileName, cachePath);
                }
                return FileSystemCache.GetFileInformation(fileName, cachePath, info);
            } catch (Exception) {
                throw;
            }
        }
        public static FileAttributes GetAttributes(string fileName, string cachePath, IDokanFileInfo info) {
            return GetFileInfo(fileName, cachePath, info).Attributes;
        }
    }

    /*
     *   #####                  #######
     *  #     # ##### #####     #        # #      ######
     *  #         #   #    #    #        # #      #
     *   #####    #   #    #    #####    # #      #####
     *        #   #   #####     #        # #      #
     *  #     #   #   #   #     #        # #      #
     *   #####    #   #    #    #        # ###### #####
     */
    public partial class FileStream : IDisposable {
        /// <summary>
        /// Counter with no increments in this file; Identifier only appears in log lines to tell
        /// concurrent handles apart.
        /// </summary>
        static long GlobalIdentifier { get; set; } = 0;
        /// <summary>
        /// Drive paths of checked-out files that this process holds open for writing. Entries are
        /// added after a successful checkout and removed when a writable handle closes.
        /// </summary>
        static readonly List<string> _checkedOutFilesWithWriteHandle = new List<string>();
        static DateTime lastOfflineWarning = DateTime.MinValue;
        private TimeSpan downloadTimeout;

        #region FileStream Components
        System.IO.FileStream? fileStream;
        System.IO.Stream? galsatecStream = null;
        readonly string fileName;
        string? cacheFile;
        GalsatecShare? serverShare;
        string? serverPath;
        #endregion

        #region Public Properties
        /// <summary>
        /// The lock is released before the caller uses the list, so the Add, Remove and Contains
        /// calls that follow are not serialised by it.
        /// </summary>
        static List<string> checkedOutFilesWithWriteHandle {
            get {
                lock (_checkedOutFilesWithWriteHandle) {
                    return _checkedOutFilesWithWriteHandle;
                }
            }
        }
        public static bool IsCheckedOutFileOpenForWriting(string fileName) {
            return checkedOutFilesWithWriteHandle.Contains(fileName);
        }
        public bool StreamingDownload { get; private set; }
        private GalsatecSparseStream? SparseStream { get; set; }
        public Microsoft.Win32.SafeHandles.SafeFileHandle? SafeFileHandle { get { return fileStream?.SafeFileHandle; } }
        /// <summary>
        /// The order matters. A sparse stream takes priority, then the remote stream, and only then
        /// the local file, which may block until the download finishes or downloadTimeout runs out.
        /// </summary>
        public long Length { get {
                if(SparseStream != null) {
                    return SparseStream!.Length;
                }
                if (StreamingDownload) {
                    return galsatecStream?.Length ?? 0;
                }
                if (!IsAvailable) {
                    waitForDownload();
                }
                return fileStream?.Length ?? 0;
            } set
            {
                // Sparse streams are opened only for reading, so resizing one is refused.
                if(SparseStream != null) {
                    throw new InvalidOperationException();
                }
                if (!IsAvailable) {
                    waitForDownload();
                }
                fileStream?.SetLength(value);
                // Any size change marks the file dirty so that closing it can queue an upload.
                OpenFileManager.MarkFileAsDirty(fileName, value);
            } }
        public long Position {
            get {
                if(SparseStream != null) {
                    return SparseStream.Position;
                }
                if (StreamingDownload) {
                    return galsatecStream?.Position ?? 0;
                }
                if (!IsAvailable) {
                    waitForDownload();
                }
                return fileStream?.Position ?? 0;
            } set {
                if(SparseStream != null) {
                    SparseStream.Position = value;
                    return;
                }
                if (StreamingDownload) {
                    if (galsatecStream != null) {
                        galsatecStream.Position = value;
                    }
                    return;
                }
                if (!IsAvailable) {
                    waitForDownload();
                }
                if (fileStream != null) {
                    fileStream.Position = value;
                }
            }
        }
        bool _isAvailable;
        /// <summary>
        /// A streaming download counts as available straight away because reads go to the remote
        /// stream and never wait on the local cache file.
        /// </summary>
        public bool IsAvailable { 
            get {
                lock (this) {
                    return StreamingDownload || _isAvailable;
                }
            } private set {
                lock (this) {
                    _isAvailable = value;
                }
            } }
        bool _downloadTimedOut;
        public bool DownloadTimedOut { get {
                lock (this) {
                    return _downloadTimedOut;
                }
            } private set {
                lock (this) {
                    _downloadTimedOut = value;
                }
            } }
        bool _ignoreFile;
        public bool IgnoreFile { get {
                lock (this) {
                    return _ignoreFile;
                }
            } private set {
                lock (this) {
                    _ignoreFile = value;
                }
            } }
        public long Identifier { get; set; }
        #endregion  

        #region Constructor

        public FileStream(string fileName, string cachePath, FileMode mode, FileAccess access, IDokanFileInfo dokanInfo)
            : this(fileName, cachePath, mode, access, FileShare.ReadWrite, 4096, FileOptions.None, dokanInfo) { }

        #endregion

        #region Public API
        /// <summary>
        /// Reads in a non-streaming download block in waitForDownload and throw IOException once
        /// downloadTimeout passes without the file arriving.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) {
            if (SparseStream != null) {
                return SparseStream.Read(buffer, offset, count);
            }
            if (StreamingDownload) {
                return galsatecStream?.Read(buffer, offset, count) ?? 0;
            }
            if (!IsAvailable) {
                waitForDownload();
            }
            return fileStream?.Read(buffer, offset, count) ?? 0;
        }
        public void Write(byte[] buffer, int offset, int count) {
            // Sparse streams are read-only. Writes are refused instead of being passed to a partly
            // downloaded file.
            if(SparseStream != null) {
                throw new InvalidOperationException();
            }
            if (!IsAvailable) {
                waitForDownload();
            }
            if (fileStream != null) {
                fileStream.Write(buffer, offset, count);
                // Every write records the new length as dirty, and uploadToServerIfModified reads
                // that state on close.
                OpenFileManager.MarkFileAsDirty(fileName, fileStream.Length);
            }
        }
        public void Dispose() {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Internal
        internal void Lock(long offset, long length) {
            if (SparseStream != null) {
                SparseStream.Lock(offset, length);
                return;
            }
            if (!IsAvailable) {
                waitForDownload();
            }
            fileStream?.Lock(offset, length);
        }
        internal void Unlock(long offset, long length) {
            if (SparseStream != null) {
                SparseStream.Unlock(offset, length);
                return;
            }
            if (!IsAvailable) {
                waitForDownload();
            }
            fileStream?.Unlock(offset, length);
        }
        internal void Flush() {
            if (SparseStream != null) {
                SparseStream.Flush();
                return;
            }
            if (!IsAvailable) {
                waitForDownload();
            }
            fileStream?.Flush();
        }
        #endregion

        #region Dispose
        //Destructor 
        ~FileStream() {
            // Call dispose with false.  Since we're in the
            // destructor call, the managed resources will be
            // disposed of anyways.
            Dispose(false);
        }
        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                SparseStream?.Dispose();
                SparseStream = null;
                if (fileStream?.CanWrite ?? false) {
                    Logger.fs($"Close[{Identifier}] (size:{Length}b) '{Path.GetFileName(fileName)}'");
                }
                // The early return skips OpenFileManager.Closed and the upload check, because a
                // streaming handle never owns a local writable file.
                if (StreamingDownload) {
                    // We are streaming - Just close the remote stream and dispose the handle
                    StreamingDownload = false;
                    galsatecStream?.Dispose();
                    galsatecStream = null;
                    return;
                }
                if (fileStream != null) {
                    // Only writable handles release the checkout entry and may queue an upload.
                    // Read-only closes just release the local handle.
                    if (fileStream.CanWrite) {
                        // Check to see if this is a file that was checked out and is 
                        // open for modifications - either during `Dispose` or when 
                        // opening the file to begin with.
                        checkedOutFilesWithWriteHandle.Remove(fileName);
                        uploadToServerIfModified();
                    }
                    // The upload check runs first while fileStream is still alive, because a new
                    // file is queued using fileStream.Name.
                    fileStream.Dispose();
                    fileStream = null;
                    OpenFileManager.Closed(fileName);
                }
            }
        }
        /// <summary>
        /// Failures are logged and swallowed so that closing the handle always finishes. A missing
        /// share or path, or a null stream, ends up here too.
        /// </summary>
        private void uploadToServerIfModified() {
            try {
                if (serverShare == null || serverPath == null) {
                    throw new Exception("Invalid stream");
                }
                // Upload if needed
                if (OpenFileManager.UploadFileIfRequiredOnClose(fileName, serverShare, serverPath)) {
                    Logger.fs($"Trigger Upload[{Identifier}] (changed) '{Path.GetFileName(fileName)}'");
                } else {
                    // Not modified, check if previously identified as a new file, indicated by
                    // the existance of an entry in the review upload
                    if (GalsatecDatabase.Uploads.ContainsFileName(fileName)) {
                        // The file already has an entry in review uploads - we check it regardless
                        //  of whether or not the file has been modified. This prevents this path
                        //  being retraced for files that have been closed after the first access.
                        return;
                    }
                    // A file already in the server listing but not marked dirty counts as
                    // unchanged. Only files unknown to the cache are queued as new.
                    if (FileSystemCache.GetFile(fileName, null) != null) {
                        // If the file already exists on the server (in cache), we cannot check the
                        // modify time as we do above for new files
                        return;
                    }
                    if (fileStream == null) {
                        throw new Exception("Null stream");
                    }
                    Logger.fs($"Trigger Upload[{Identifier}] (new) '{Path.GetFileName(fileName)}'");
                    // After this, the file has an entry in Uploads, so the ContainsFileName check
                    // above short-circuits any later close of the same file.
                    GalsatecDatabase.Uploads.Add(fileName, fileStream.Name, serverShare!, serverPath!);
                }
            } catch (Exception e) {
                Logger.e($"Filesystem[{Identifier}] - Failed to check if modified '{Path.GetFileName(fileName)}'. Error={e.Message}");
            }
        }
        #endregion Dispose

        #region File State Logic
        /// <summary>
        /// Write access first rejects drive paths that belong to offline files, then runs the write
        /// checks instead of the read checks.
        /// </summary>
        private void preOpenFileChecks(string fileName, string cachePath, FileMode mode, FileAccess access, IDokanFileInfo dokanInfo) {
            if (access.HasFlag(FileAccess.Write)) {
                OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(fileName, true);
                performWriteChecks(fileName, cachePath, mode, access, dokanInfo);
                return;
            }
            performReadChecks(fileName, cachePath, mode, access, dokanInfo);
        }
        protected void performWriteChecks(string fileName, string cachePath, FileMode mode, FileAccess access, IDokanFileInfo? dokanInfo) {
            if(FileSystemManager.IsOffline) {
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.GALSATEC_IS_OFFLINE_CANNOT_OPEN_FILE, "file", Path.GetFileName(fileName)));
                throw new UnauthorizedAccessException("FileStream::performWriteChecks - Cannot write to a file when offline.");
            }

            // Only the root directory is blocked for writing. Names in rootWriteIgnores fail
            // silently without a warning, but they are still refused.
            if(Path.GetDirectoryName(fileName) == SystemSettings.FileSystem.LocalPathSeparatorString) {
                // Files are not allowed to be written to the root directory of the virtual disk
                if(!SystemSettings.FileSystem.rootWriteIgnores.Contains(fileName)) {
                    NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_TO_ROOT);
                }
                throw new UnauthorizedAccessException("FileStream::performWriteChecks - Cannot write to a file in root.");
            }
            // Ignored files skip every server lookup and are served from the local path as they
            // are.
            if (IgnoreFile) {
                IsAvailable = true;
                return; // Why bothered performing IO operations for this file? it is ignored.
            }            
            FileItem? file = FileSystemCache.GetFile(fileName, SystemSettings.Cache.MaxCacheAgeForFile, dokanInfo);
            // A file missing from the cache is treated as a new file. Its share and parent path
            // are resolved so that closing it can upload the file as new.
            if (file == null) {
                // Share and path is needed for new file uploads
                if (FileSystemCache.GetServerDirectory(fileName, out serverShare, out serverPath) == false) {
                    Logger.e($"Filesystem[{Identifier}] - Cannot parse fileName(1) '{Path.GetFileName(fileName)}'");
                    throw new UnauthorizedAccessException("Unable to locate file in cache");
                }
                if(serverShare == null || serverShare.Writable == false) {
                    NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
                    throw new UnauthorizedAccessException("FileSystemUtils::performWriteChecks - Cannot create file on read-only share");
                }
                // The denied-filename check applies only when the cache file is not already an
                // online offline file.
                if(!FileSystemUtils.IsCacheFileOnline(cachePath) && SecurityManager.IsFilenameDenied(fileName)) {
                    // Uploading this type of file considered a threat
                    throw new UnauthorizedAccessException("FileStream::performWriteChecks - filename is considered threat: " + fileName);
                }
                // serverPath is given the file name here, so it always names the file itself. For
                // example, a parent path of "/docs" and a name of "a.txt" become "/docs" +
                // separator + "a.txt".
                serverPath = serverPath + SystemSettings.FileSystem.RemotePathSeparatorString + Path.GetFileName(fileName);
                IsAvailable = true;
                return;
            }
            if(file.IsShortcutLink) {
                // This may require update
                throw new UnauthorizedAccessException("FileStream::performWriteChecks - Cannot modify a shortcut link");
            }

            // Clearly this is a file that has sufficient details for cache lookup, including server share
            serverShare = FileSystemManager.ShareForId(file.ItemShareId);
            if (serverShare == null) {
                throw new UnauthorizedAccessException("FileStream::performWriteChecks - Cannot find share");
            }
            serverPath = file.ItemServerPath;

            if(!serverShare.Writable) {
                NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
                throw new UnauthorizedAccessException("FileStream::performWriteChecks - Cannot modify a file on read-only share");
            }

            // The checkout runs before any truncate or download. If it fails, the open is refused
            // with nothing changed locally.
            if(serverShare.Checkout?.Enabled ?? false) {
                if(!Task.Run(async () => await performCheckout(serverShare, serverPath, file)).GetAwaiter().GetResult()) {
                    NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUT_FAILED, "file", Path.GetFileName(fileName)));
                    throw new UnauthorizedAccessException("FileStream::perfromWriteCheck - failed to checkout: " + fileName);
                }
            }

            // The remaining checks are to determine whether we need to fully retrieve the file or if it is already locally cached
            // If none of the conditions is met, then we know the file must be retrieved.
            if (mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.Truncate) {
                // In instances of truncation or creation, we don't need the existing file
                Logger.fs($"Overwrite[{Identifier}] '{Path.GetFileName(fileName)}'");
                TrashManager.DeleteButKeep(fileName, cachePath);
                IsAvailable = true;
                StreamingDownload = false;
                return;
            }
            // A sparse cache file is reused for writing only when every byte has been written,
            // that is, when the recorded size equals the file length. Otherwise it is deleted
            // permanently and fetched again.
            if (MountManager.FilesystemSupportsSparseFiles && serverShare.Seekable) {
                var fileInfo = new FileInfo(cachePath);
                if(fileInfo != null && fileInfo.Exists && fileInfo.Attributes.HasFlag(FileAttributes.SparseFile)) {
                    if(GalsatecDatabase.SparseFiles.GetSizeWrittenToDiskForFileName(cachePath) == fileInfo.Length) {
                        Logger.fs($"SparseFile[{Identifier}] Opened for writing '{Path.GetFileName(fileName)}'");
                        IsAvailable = true;
                        StreamingDownload = false;
                        return;
                    }
                    TrashManager.DeletePermanently(fileName, cachePath);
                }
            }
            retrieveFile(fileName, cachePath, file, dokanInfo);
        }
        private async Task<bool> performCheckout(GalsatecShare share, string path, FileItem file) {
            // Only a GalsatecFile that has checkout attributes can be checked out. Any other
            // FileItem refuses write access.
            if (file is not GalsatecFile galsatecFile || galsatecFile.Checkout is not GalsatecFileCheckoutAttributes checkout) {
                throw new UnauthorizedAccessException("FileStream::performCheckout - Cannot find file");
            }
            if (checkout.IsCheckedOutByOtherUser) {
                Dictionary<string, string> variables = new Dictionary<string, string>() {
                    { "file", galsatecFile.Name ?? "Unknown" },
                    { "user", checkout.UserName ?? "Unknown" },
                    { "date", checkout.Date.ToShortDateString() }
                };
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingDictionary(Strings.ERROR_CHECKOUT_BY_OTHER, variables));
                throw new UnauthorizedAccessException("FileStream::performCheckout - Cannot modify a checked-out file");
            }
            // With automatic checkout turned off, writing goes ahead without taking a checkout.
            if(!SystemSettings.Checkout.IsAutomaticCheckOutEnabled) {
                return true;
            }

            // When checkouts are disabled, a checkout this user already holds blocks writing,
            // because a queued checkout may be pending.
            if(Configuration.IsDisableCheckouts) {
                if(checkout.IsCheckedOutByCurrentUser) {
                    // Checkouts are queued and performed periodically - if they are disabled while
                    //  a file checkout is queued this could happen
                    NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUTS_DISABLED, "file", galsatecFile.Name ?? "Unknown"));
                    throw new UnauthorizedAccessException("FileStream::performCheckout - already checked-out but checkouts are disabled: " + fileName);
                }
                return true;
            }

            if(checkout.IsCheckedOutByCurrentUser) {
                // Already checked out by this user, we can simply return
                return true;
            }

            // The result is set only by the callbacks. If neither callback runs, false is returned
            // and the open is refused.
            bool result = false;
            // Perform the checkout asynchronously
            await Galsatec.Net.Client.GalsatecClient.Checkout(share, path, true
                , () => { 
                    galsatecFile.SetCheckedOutByCurrentUser(true);
                    // Recording the file here lets Dispose drop the entry when the writable handle
                    // closes.
                    checkedOutFilesWithWriteHandle.Add(fileName);
                    result = true;
                }
                , (error) => {
                    Logger.e($"Filesystem[{Identifier}] - Failed to checkout file '{Path.GetFileName(fileName)}'. Error={error}");
                    result = false;
                });
            return result;
        }
        protected void performReadChecks(string fileName, string cachePath, FileMode mode, FileAccess access, IDokanFileInfo? dokanInfo) {
            if (IgnoreFile) {
                IsAvailable = true;
                return; // Why bothered performing IO operations for this file? it is ignored.
            }
            // While offline, only a cache file that is fully present can be read. Sparse or
            // missing content throws. At most one warning is shown per OfflineWarningPeriod.
            if (FileSystemManager.IsOffline) {
                // If offline, we can still access local files.
                // Check if local file exists in full first
                var fileInfo = new FileInfo(cachePath);
                if(fileInfo != null && !fileInfo.Attributes.HasFlag(FileAttributes.SparseFile)) {
                    // Full local file or offing file that is online
                    IsAvailable = true;
                    return;
                }
                // else fall through - this means user wants to read full file or sparse file not downloaded and we 
                // still need to descend this call may be to get listing or something else.
                DateTime now = DateTime.Now;
                if (now.Subtract(lastOfflineWarning) > SystemSettings.App.OfflineWarningPeriod) {
                    // Only warn if it has been some time since last warning
                    lastOfflineWarning = now;
                    NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.GALSATEC_IS_OFFLINE_CANNOT_OPEN_FILE, "file", Path.GetFileName(fileName)));
                }
                throw new UnauthorizedAccessException("FileStream::performReadChecks - Cannot read a file when offline.");
            }
            FileItem? file = FileSystemCache.GetFile(fileName, SystemSettings.Cache.MaxCacheAgeForFile, dokanInfo);
            if (file == null) {
                // This means the lookup of the cache failed to find it

                // Cache doesn't contain file, are we reading an offline file?
                if(FileSystemUtils.IsCacheFileOnline(cachePath)) {
                    IsAvailable = true; // Safe to open online file
                    return;
                }
                // If not an offline file, we must error
                Logger.e($"Filesystem[{Identifier}] - Cannot parse fileName(2) '{Path.GetFileName(fileName)}'");
                throw new UnauthorizedAccessException("FileStream::preOpenFileChecks - Cannot find file path.");
            }
            // Otherwise: We have lookup information

            if(file.IsShortcutLink) {
                // There is one reason we are reading a shortcut, namely if the registered file type is 
                // being changed and a re-register is occuring. The best solution is simply to re-create
                // the file - we cannot create any other content anyway.
                // As of now I don't have an automated check for when this may occur so we do the check
                // here.
                if(file is GalsatecPointer pointerFile) {
                    pointerFile.WriteShortcutFile();
                }
                IsAvailable = true;
                return;
            }

            serverShare = FileSystemManager.ShareForId(file.ItemShareId);
            if (serverShare == null) {
                // This means we were not able to open a share from the cache itme
                throw new UnauthorizedAccessException("FileStream::preOpenFileChecks - Cannot find share.");
            }
            serverPath = file.ItemServerPath; // Server path for cache file

            // Large files on seekable shares are read through a sparse stream. In that case
            // retrieveFile is skipped, and IsAvailable stays false because every member checks
            // SparseStream first.
            if(ShouldOpenReadOnlySparseFileForFile(file, serverShare, cachePath)) {
                this.SparseStream = new GalsatecSparseStream(serverShare, serverPath, fileName, cachePath, file, dokanInfo);
                return;
            }
            retrieveFile(fileName, cachePath, file, dokanInfo);
        }

        /// <summary>
        /// A sparse stream is used only when the OS supports sparse files, the share is seekable,
        /// the size reaches SparseStream.Size, the extension is included, and the cache file is
        /// sparse. The fileInfo null check never fails, since the constructor returns an instance.
        /// </summary>
        bool ShouldOpenReadOnlySparseFileForFile(FileItem file, GalsatecShare? share, string cachePath) {
            if (share != null
                 && MountManager.FilesystemSupportsSparseFiles // OS supports sparse files
                 && share.Seekable // share supports seekable stream 
                 && file.ItemLength >= SystemSettings.SparseStream.Size
                ) {
                if(!SystemSettings.SparseStream.Regexes.IncludedExtensions.IsMatch(file.ItemName)) {
                    return false; // Extension is not explicitly included
                }
                var fileInfo = new FileInfo(cachePath);
                // Not available locally in full OR sparse
                return fileInfo == null || fileInfo.Attributes.HasFlag(FileAttributes.SparseFile);
            }
            return false;
        }
        private void retrieveFile(string fileName, string cachePath, FileItem file, IDokanFileInfo? dokanInfo) {

            if((file as GalsatecFile)?.IsRenderWebContent == true) {
                // Generate sub-directory to hold files - will be local only
                RenderWebContentManager.PopulateCache(serverShare, serverPath, fileName, cachePath);
                // But now we must open the file
                IsAvailable = true;
                return;
            }

            // If the cache copy is usable, the local file opens at once. Otherwise a seekable
            // share is streamed, and anything else is downloaded.
            IsAvailable = FileSystemUtils.ShouldUseLocallyCachedFile($"{Identifier}", fileName, cachePath, file);
            if(!IsAvailable) {
                if(serverShare == null || serverPath == null) {
                    throw new Exception("Cannot retrieve file with invalid details");
                }
                if(serverShare.Seekable) {
                    if(galsatecStream == null) {
                        // An existing remote stream is reused, so calling retrieveFile again does
                        // not open a second one.
                        galsatecStream = DownloadStreamManager.GetStream(serverShare!, serverPath!, fileName, cachePath, file, dokanInfo);
                    }
                    StreamingDownload = true;
                    return;
                }
                downloadFile(fileName, cachePath, file, dokanInfo);
            }
        }
        private void downloadFile(string fileName, string cachePath, FileItem file, IDokanFileInfo? dokanInfo) {
            // Files above SmallFileSize always start their own download with the large timeout.
            // Only small files join a download already in progress.
            if(file.ItemLength > SystemSettings.Download.SmallFileSize) {
                downloadFileWithTimeout(fileName, cachePath, SystemSettings.Download.LargeFileTimeout, dokanInfo);
                return;
            }

            if (DownloadManager.IsDownloadInProgress(cachePath)) {
                // This loop can only end through the download-in-progress check, because
                // DownloadTimedOut is set only in waitForDownload. IsAvailable is then set even if
                // that download failed.
                do {
                    Thread.Sleep(TimeSpan.FromSeconds(0.5));
                    // Awaiting outputFileStream
                } while (!DownloadTimedOut && DownloadManager.IsDownloadInProgress(cachePath));
                IsAvailable = true; // Does not mean it will not time out
                return;
            }
            // Otherwise if not already downloading, we need to queue it for trigger
            downloadFileWithTimeout(fileName, cachePath, SystemSettings.Download.SmallFileTimeout, dokanInfo);
        }

        private void downloadFileWithTimeout(string fileName, string cachePath, TimeSpan timeOut, IDokanFileInfo? dokanInfo) {
            if(serverShare == null || serverPath == null) {
                throw new Exception("Cannot download invalid file");
            }
            // This timeout is kept for later reads and writes. waitForDownload measures from each
            // call, not from the start of the download.
            downloadTimeout = timeOut;

            // Small files are still streamed - this solved the timeout issues
            // whereby the client is waiting too long for a file to be triggerd
            // causing an exception in the folr.cs client (System.Text.Json)
            ThreadUtils.RunActionInBackground(async () => {
                // The download runs in the background, and a success marks the handle available
                // from that thread. That is why IsAvailable and its siblings take a lock.
                if (!DownloadManager.IsDownloadInProgress(cachePath)) {
                    var result = await DownloadManager.DownloadFile(fileName, cachePath, serverShare, serverPath, dokanInfo?.ProcessId);
                    if (result == DokanResult.Success) {
                        IsAvailable = true;
                    }
                }
            });

            // The wait is capped at TriggerTimeout, and afterwards the open returns even if the
            // file is still unavailable. Later IO then waits again in waitForDownload, up to
            // downloadTimeout.
            DateTime startTime = DateTime.Now;
            do {
                Thread.Sleep(TimeSpan.FromMilliseconds(500));
                DateTime now = DateTime.Now;
                if (now.Subtract(startTime) < SystemSettings.Download.TriggerTimeout) {
                    // do nothing - we've got more time
                    continue;
                }
                break;
            }
            // break out even if the file never becomes available
            //   Should help in situation download fails, while it is
            //   opened in Microsoft Office READ ONLY Protected View.
            while (!IsAvailable);
        }
        /// <summary>
        /// This polls every 500 ms. The handle is marked timed out and an IOException is thrown
        /// once downloadTimeout passes. The check runs after the sleep, so a timeout of zero still
        /// waits one period.
        /// </summary>
        private void waitForDownload() {
            DateTime startTime = DateTime.Now;
            do {
                Thread.Sleep(TimeSpan.FromMilliseconds(500));
                DateTime now = DateTime.Now;
                if (now.Subtract(startTime) >= downloadTimeout) {
                    DownloadTimedOut = true;
                    throw new IOException("Download Timed Out:" + fileName);
                }
            }
            while (!IsAvailable);
        }
        #endregion

        #region Debug
        /// <summary>
        /// Hex dump debug
        /// </summary>
        private void DebugBlock(byte[] buffer, int offset, int count) {
            // The loop bound is count, not offset + count, so only bytes at indices below count
            // are dumped. Each line shows 16 bytes in hex and as printable characters.
            for (int i = offset; i < count; i += 16) {
                // Convert to formatted string
                StringBuilder builder = new StringBuilder();
                StringBuilder chars = new StringBuilder();
                for (int j = 0; j < 16 && (i + j) < count; j++) {
                    byte charVal = buffer[i + j];
                    builder.Append(charVal.ToString("x2")).Append(' ');
                    var isPrintable = char.IsLetterOrDigit((Char)charVal) || char.IsPunctuation((Char)charVal);
                    chars.Append(isPrintable ? Convert.ToChar(charVal) : '.');
                }
                Logger.special($"{i:x8} {string.Format("{0,-48}", builder)} - {chars}");
            }
        }

        #endregion Debug
    }
}
