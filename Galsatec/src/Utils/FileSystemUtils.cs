using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DokanNet;
using Galsatec.Exceptions;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Security;
using Galsatec.Managers.Trash;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Settings;
using NotificationManager = Galsatec.Managers.Notifications.NotificationManager;
using Strings = Galsatec.Properties.Strings;
using Path = System.IO.Path;

namespace Galsatec.Utils;

class FileSystemUtils
{
    //
    // INTERROGATION
    //

    public static bool ShowFileInDirectory(GalsatecShare? share, string localPath)
    {
        try
        {
            if (share == null || string.IsNullOrEmpty(localPath))
            {
                throw new FileNotFoundException("Null share/path", localPath);
            }

            string? galsatecPath = GalsatecPathForShare(share, localPath);
            if (galsatecPath == null)
            {
                throw new FileNotFoundException("Null galsatec path", localPath);
            }

            Logger.i("Utils: Showing Directory: " + galsatecPath);

            string? drivePath = DriveUtils.DrivePathForPath(galsatecPath);
            if (drivePath == null)
            {
                throw new Exception("Failed to build drive path");
            }

            ProcessUtils.StartExplorerWithSelectedFile(drivePath);

            return true;
        }
        catch (Exception e)
        {
            Logger.w($"Utils: Failed to show directory for '{localPath}'. Reason:\n{e}");
            return false;
        }
    }

    public static bool OpenFile(GalsatecShare? share, string localPath)
    {
        try
        {
            if (share == null || string.IsNullOrEmpty(localPath))
            {
                throw new FileNotFoundException("Null share/path", localPath);
            }

            string? galsatecPath = GalsatecPathForShare(share, localPath);
            if (galsatecPath == null)
            {
                throw new FileNotFoundException("Null galsatec path", localPath);
            }

            Logger.i("Utils: Opening File: " + galsatecPath);

            string? drivePath = DriveUtils.DrivePathForPath(galsatecPath);
            if (drivePath == null)
            {
                throw new Exception("Failed to build drive path");
            }

            if (!ProcessUtils.Execute(drivePath, null, null))
            {
                throw new Exception("Failed to execute file");
            }
            
            return true;
        }
        catch (Exception e)
        {
            Logger.w($"Utils: Failed to open '{localPath}'. Reason:\n{e}");
            return false;
        }
    }

    public static string? GalsatecPathForShare(GalsatecShare? share, string localPath)
    {
        if (share == null)
        {
            return null;
        }
        return Path.Combine(FileSystemManager.PathForShareName(share.Name), localPath.TrimStart(SystemSettings.FileSystem.LocalPathSeparator));
    }

    /// <summary>
    /// The order matters. A file still downloading or a sparse placeholder is never used. A file
    /// with local unsaved changes is always used, even when the server copy looks newer.
    /// </summary>
    public static bool ShouldUseLocallyCachedFile(string? identifier, string fileName, string cachePath, FileItem file)
    {
        if (DownloadManager.IsDownloadInProgress(cachePath))
        {
            return false;
        }
        
        if (IsCacheFileOnline(cachePath) == false)
        {
            return false;
        }

        var isDirty = OpenFileManager.IsFileDirty(fileName);
        if (isDirty)
        {
            return true;
        }

        // Check if the local file can be used
        try
        {
            FileInfo cacheFileInfo = new FileInfo(cachePath);
            // The cache copy counts as current when its length matches the server and it is not
            // older than the server date. The seconds are truncated toward zero, so a copy up to
            // 0.99 s older still passes, e.g. -0.7 s becomes 0.
            var itemDifference = cacheFileInfo.LastWriteTimeUtc.Subtract(file.ItemDate().ToUniversalTime());
            
            var shouldUseCache = (cacheFileInfo.Length == file.ItemLength && (long)itemDifference.TotalSeconds >= 0);
            if (shouldUseCache == false)
            {
                // We should use the cache anyway if it is pending to be uploaded
                var uploadsContainsFile = GalsatecDatabase.Uploads.ContainsFileName(fileName);
                if (uploadsContainsFile)
                {
                    return true;
                }
                
                Logger.i($"CheckFile[{identifier}] '{file.ItemName}'. (local:{cacheFileInfo.Length}b {cacheFileInfo.LastWriteTime}) (remote:{file.ItemLength}b {file.ItemDate()})");
            }

            return shouldUseCache;
        }
        catch (Exception e)
        {
            Logger.e($"CheckFile[{identifier}] Cannot determine local file's attributes: '{fileName}'. Error={e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This method takes a filename, and creates a unique path with the filename
    /// in the application's specified temporary folder, generally the temp folder which can be found with %USERPROFILE%\AppData\Local\Temp
    /// </summary>
    /// <param name="filename">A filename, including extension, to be used as the filename for the returned path (e.g. "mydocument.txt")</param>
    /// <returns>A path to a filename that does not yet exist (e.g. "C:\Users\user\AppData\Local\Temp\ce0de80a-bdc7-49b3-a432-6580a3a8c868.mydocument.txt")</returns>
    /// <throws>Exception if the temporary path cannot be built.</throws>
    public static string TemporaryPathWithFilename(string filename)
    {
        try
        {
            string tempDir = System.IO.Path.GetTempPath();
            Guid guid = Guid.NewGuid();
            return tempDir + guid + "." + filename;
        }
        catch (Exception e)
        {
            throw new Exception("Failed to create temp path for '" + filename + ". Error:" + e.Message);
        }
    }

    /// <summary>
    /// This method takes a URL (including filename) and creates a unique path with the filename
    /// in the application's specified temporary folder, generally the temp folder which can be found with %USERPROFILE%\AppData\Local\Temp
    /// </summary>
    /// <param name="url">A http or https URL (e.g. "http://192.168.0.15/images/galsatec.png")</param>
    /// <returns>A path to a filename that does not yet exist (e.g. "C:\Users\user\AppData\Local\Temp\ce0de80a-bdc7-49b3-a432-6580a3a8c868.galsatec.png")</returns>
    /// <throws>Exception if the URL is invalid.</throws>
    public static string TemporaryPathForUrl(string url)
    {
        try {
      	    Uri uri = new Uri(url);      		
      	    string filename = uri.PathAndQuery;
            int queryPos = filename.IndexOf('?');
            if (queryPos >= 0)
            {
                filename = filename.Remove(queryPos);
            }
            return TemporaryPathWithFilename(Path.GetFileName(filename));       		
        }
        catch (Exception e)
        {
            throw new Exception("Failed to create temp path for '" + url + ". Error:" + e.Message);
        }
    }

    /// <summary>
    /// Creates a directory and sets the specified file attributes.
    /// </summary>
    /// <param name="directory">The path of the directory to create</param>
    /// <param name="attributes">The file attributes to set on the directory after creation.</param>
    /// <returns>A DirectoryInfo object describing the newly created directory</returns>
    public static DirectoryInfo CreateApplicationDirectory(string directory, System.IO.FileAttributes attributes)
    {
        DirectoryInfo directoryInfo = Directory.CreateDirectory(directory);
        directoryInfo.Attributes = attributes;
        return directoryInfo;
    }

    /// <summary>
    /// Given a filename, return the expected GalsatecShare that it refers to
    /// </summary>
    /// <param name="fileName">E.g. \Shared1\documents\test.txt</param>
    /// <returns>The Galsatec Share (or null if the share does not exist on the filesystem)</returns>
    public static GalsatecShare? ShareForFileName(string? fileName)
    {
        // Returns a share only when the path has exactly indexOfShare + 1 separators, i.e. it
        // names an item directly inside the share directory. With UseMyFiles off,
        // "\Shared1\test.txt" gives "Shared1", while "\Shared1" or "\Shared1\a\b.txt" gives null.
        if (string.IsNullOrEmpty(fileName))
            return null;
            
        char c = SystemSettings.FileSystem.LocalPathSeparatorString[0];
        // The share name is the segment after separator number indexOfShare (zero-based). With
        // UseMyFiles one extra leading segment sits before it, e.g. "\x\Shared1\file".
        int indexOfShare = (Configuration.UseMyFiles ? 2 : 1);
        int expectedNumSeparators = indexOfShare + 2;
        int numSeparators = 0;
        int foundAt = 0;
        int secondSeparatorAt = -1;
        int thirdSeparatorAt = -1;

        for (int i = 0; i < fileName.Length; i++)
        {
            if (fileName[i] == c)
            {
                numSeparators++;
                // Records the start and end of the share segment when the separator that closes it
                // is reached. foundAt still points just past the previous separator at that
                // moment, so it must be updated only after this check.
                if (numSeparators - 1 == indexOfShare)
                {
                    secondSeparatorAt = foundAt;
                    thirdSeparatorAt = i;
                }

                foundAt = i + 1;
            }
        }

        // Example for "\Shared1\test.txt" with indexOfShare 1: separators sit at 0 and 8, so the
        // substring runs from 1 for 7 characters and gives "Shared1".
        if (numSeparators + 1 == expectedNumSeparators)
        {
            var share = fileName.Substring(
                secondSeparatorAt >= 0 ? secondSeparatorAt : foundAt,
                (thirdSeparatorAt >= 0 ? thirdSeparatorAt : fileName.Length) - (secondSeparatorAt >= 0 ? secondSeparatorAt : foundAt)
            );
            return FileSystemManager.ShareForName(share);
        }
        
        return null;
    }
    
    /// <summary>
    /// Both the path and the mount path are wrapped in trailing separators so the match covers
    /// whole segments. Without that, "\Share10\x" would match a share mounted at "Share1". The path
    /// must start with a separator to match at all.
    /// </summary>
    public static GalsatecShare? ShareThatContainsDrivePath(string path)
    {
        char c = SystemSettings.FileSystem.LocalPathSeparator;
        path = $"{path}{c}";
        
        foreach (var share in FileSystemManager.MountedShares)
        {
            string mountPath = FileSystemManager.PathForShareName(share.Name);
            if (path.StartsWith($"{c}{mountPath}{c}"))
            {
                return share;
            }
        }

        return null;
    }

    /// <summary>
    /// Name patterns are checked first, so an ignored name needs no cache file. Attribute checks
    /// only run when the cache file exists. desktop.ini is kept even when it is hidden or system,
    /// so folder customisation still syncs. Any error counts as "ignore".
    /// </summary>
    public static bool ShouldIgnoreFile(string filePath, string? cachePath)
    {
        try
        {
            string fileName = Path.GetFileName(filePath);
            if (SystemSettings.FileSystem.IgnoreFilesRegex.IsMatch(fileName))
            {
                return true;
            }
            
            if (cachePath != null && File.Exists(cachePath))
            {
                FileInfo cacheFileInfo = new FileInfo(cachePath);
                
                bool isSystemOrHiddenOrTemporary = (cacheFileInfo.Attributes & SystemSettings.FileSystem.IgnoreFilesAttributes) != 0;
                bool isDesktopIni = fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
                return isSystemOrHiddenOrTemporary && !isDesktopIni;
            }

            return false;
        }
        catch (Exception e)
        {
            Logger.e("Failed to determine whether file is one to ignore: " + filePath + ", error=" + e.Message);
            return true;
        }
    }

    public static bool IsCacheFileOffline(string fullCachePath)
    {
        return !File.Exists(fullCachePath);
    }

    /// <summary>
    /// A sparse cache file is a placeholder whose content has not been downloaded, so it does not
    /// count as a usable local copy.
    /// </summary>
    public static bool IsCacheFileOnline(string fullCachePath)
    {
        FileInfo fileInfo = new FileInfo(fullCachePath);
        if (fileInfo == null)
        {
            return false;
        }

        return fileInfo != null && !fileInfo.Attributes.HasFlag(System.IO.FileAttributes.SparseFile);
    }

    public static bool IsFileItemOffline(FileItem fileItem)
    {
        string? cachePath = FileSystemCache.GetCachePathForFilename(fileItem.ItemFullLocalPath);
        if (cachePath == null)
        {
            return true;
        }
        return File.Exists(cachePath);
    }
    
    public static bool IsFileItemOnline(FileItem fileItem)
    {
        string? cachePath = FileSystemCache.GetCachePathForFilename(fileItem.ItemFullLocalPath);
        if (cachePath == null)
        {
            return false;
        }
        return !File.Exists(cachePath);
    }

    //
    // OPERATION
    //
    
    public static async Task<DirectoryInfo?> CreateDirectory(string fileName, string? cachePath)
    {
        // Only the ignored-file branch returns a DirectoryInfo. After a server create the result
        // stays null.
        DirectoryInfo? directoryInfo = null;
        
        // System or temporary folders are created only in the local cache and never sent to the
        // server. cachePath is assumed non-null on this path.
        if (ShouldIgnoreFile(fileName, cachePath))
            return Directory.CreateDirectory(cachePath!);
        
        if (FileSystemManager.IsOffline)
        {
            NotificationManager.ShowWarning(Strings.ERROR_OFFLINE_CHANGES);
            throw new UnauthorizedAccessException("Cannot create a directory when offline.");
        }

        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(fileName);
        
        // Record it on the server
        if (!FileSystemCache.GetServerDirectory(fileName, out GalsatecShare? serverShare, out string? serverPath))
        {
            Logger.e("FileSystemUtils::CreateDirectory - Cannot parse fileName: " + fileName);
            throw new UnauthorizedAccessException("Cannot create a directory with an invalid path.");
        }
        
        ArgumentNullException.ThrowIfNull(serverShare, nameof(serverShare));
        ArgumentNullException.ThrowIfNull(serverPath, nameof(serverPath));

        string? directoryName = Path.GetFileName(fileName);
        if (directoryName != null)
        {
            // Directory is nested, append it to the server path, otherwise it creates it in the incorrect location.
            serverPath = serverPath + SystemSettings.FileSystem.RemotePathSeparatorString + directoryName;
        }
        
        if (!serverShare.Writable)
        {
            NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
            throw new UnauthorizedAccessException("Cannot create a directory on a read-only share.");
        }

        // The success callback starts the cache update without awaiting it, so this method returns
        // before the new folder is in the cache. An exception rethrown there does not reach the
        // caller.
        await GalsatecClient.CreateFolder(
        fileInfo: serverShare, path: serverPath, ghostSource: true,
        delegate (GalsatecFile newDirectory)
        {
            #pragma warning disable CS4014
            ThreadUtils.FireAsync(async () => {
                try {
                    // Directory could not have existed beforehand - add to cache so it appears immediately.
                    FileSystemCache.AddFile(fileName, newDirectory);
                    await FileSystemCache.ForcedParentDirectoryRefresh(fileName);
                } catch (Exception e) {
                    Logger.w("FileSystemUtils: Failed to Update Cache - Create Directory: " + fileName + ", error=" + e.Message);
                    throw;
                }
            }, "FileSystem.CreateFolder");
            #pragma warning restore CS4014
        },
        delegate (GalsatecError error)
        {
            Logger.e("FileSystemUtils: Create Folder FAILED: " + fileName + ", error=" + error.Exception.Message);
            // Throwing from the error callback turns a server failure into an access-denied result
            // for the file system request.
            throw new UnauthorizedAccessException("Create Folder Error: " + error.Exception.Message, error.Exception);
        });
        
        return directoryInfo;
    }

    public static async Task DeleteDirectory(string fileName, string cachePath)
    {
        if (FileSystemManager.IsOffline)
        {
            NotificationManager.ShowWarning(Strings.ERROR_OFFLINE_CHANGES);
            throw new System.UnauthorizedAccessException("Cannot delete a directory when offline.");
        }

        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(fileName);
        
        // A folder with queued uploads cannot be deleted, because those uploads would lose their
        // target.
        var uploadsContains = GalsatecDatabase.Uploads.GetUploadsInDirectory(fileName, true);
        if (uploadsContains.Count > 0)
        {
            NotificationManager.ShowWarning(Strings.ERROR_DIRECTORY_CONTAINS_UPLOADS);
            throw new System.UnauthorizedAccessException();
        }

        // Record it on the server
        if (!FileSystemCache.GetServerPath(fileName, out GalsatecShare? serverShare, out string? serverPath))
        {
            Logger.e("FileSystemUtils::DeleteDirectory - Cannot parse fileName: " + fileName);
            throw new System.UnauthorizedAccessException("Cannot delete a directory with an invalid path");
        }

        if (serverShare == null || serverPath == null)
        {
            Logger.e("FileSystemUtils::DeleteDirectory - null details: " + fileName);
            throw new System.UnauthorizedAccessException("Cannot delete a directory with null detailss");
        }

        if (!serverShare.Writable)
        {
            NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
            throw new System.UnauthorizedAccessException("Cannot delete a directory on a read-only share");
        }

        // The cache is cleared before the server call, so the folder disappears locally even if
        // the server delete later fails. A cache error here is logged and does not stop the
        // delete.
        try
        {
            // We also invalidate the parent of this directory, as we want to recache the directory one level up
            // This solves a bug when moving directories within other directories without having those directories cached
            FileSystemCache.DeleteDirectory(fileName);
            FileSystemCache.InvalidateParentDirectory(fileName);
        }
        catch (Exception e)
        {
            // Continue even if we failed
            Logger.w("FileSystemUtils: Failed to Update Cache - Delete: " + fileName + ", error=" + e.Message);
        }

        await GalsatecClient.Delete(
        fileInfo: serverShare, path: serverPath, ghostSource: true,
        delegate ()
        {
        },
        delegate (GalsatecError error)
        {
            Logger.e($"FileSystemUtils: Failed to delete directory: {fileName}. Error={error}");
            throw new System.UnauthorizedAccessException(error.Exception.Message, error.Exception);
        });
    }

    public static async Task MoveDirectory(string oldName, string oldCachePath, string newName, string newCachePath)
    {
        if (FileSystemManager.IsOffline)
        {
            NotificationManager.ShowWarning(Strings.ERROR_OFFLINE_CHANGES);
            throw new OperationCanceledException("Cannot move a directory when offline.");
        }

        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(oldName);
        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(newName);

        if (SecurityManager.IsRenameDenied(newName))
        {
            throw new OperationCanceledException("Move directory denied by SecurityManager");
        }
        
        var uploadsContains = GalsatecDatabase.Uploads.GetUploadsInDirectory(oldName, true);
        if (uploadsContains.Count > 0)
        {
            NotificationManager.ShowWarning(Strings.ERROR_DIRECTORY_CONTAINS_UPLOADS);
            throw new OperationCanceledException("Move directory denied: contains uploads");
        }
        
        // Get the old server location
        if (!FileSystemCache.GetServerPath(oldName, out GalsatecShare? oldServerShare, out string? oldServerPath))
        {
            Logger.e("FileSystemUtils::MoveDirectory - Cannot parse oldName: " + oldName);
            throw new OperationCanceledException("Cannot move a directory from an invalid path.");
        }
        ArgumentNullException.ThrowIfNull(oldServerShare, nameof(oldServerShare));
        ArgumentNullException.ThrowIfNull(oldServerPath, nameof(oldServerPath));

        // Get the new server location
        if (!FileSystemCache.GetServerDirectory(newName, out GalsatecShare? newServerShare, out string? newServerPath))
        {
            Logger.e("FileSystemUtils::MoveDirectory - Cannot parse newName: " + newName);
            throw new OperationCanceledException("Cannot move a directory to an invalid path.");
        }

        ArgumentNullException.ThrowIfNull(newServerShare, nameof(newServerShare));
        ArgumentNullException.ThrowIfNull(newServerPath, nameof(newServerPath));

        // Append directory name to the path
        string? directoryName = Path.GetFileName(newName);
        if (directoryName != null)
        {
            // Directory is nested, append it to the server path, otherwise it creates it in the incorrect location.
            newServerPath = newServerPath + SystemSettings.FileSystem.RemotePathSeparatorString + directoryName;
        }
        
        if (!oldServerShare.Writable || !newServerShare.Writable)
        {
            NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
            throw new OperationCanceledException("Cannot rename/move a directory on a read-only share.");
        }
        
        // Moving a folder across shares is refused with an alert and no exception. The call
        // returns normally and nothing is moved.
        if (!string.Equals(oldServerShare.ShareId, newServerShare.ShareId))
        {
            // Cannot rename/move a directory to a different share, this will override normal rename behaviour
            ThreadUtils.RunActionOnUIThread(() =>
            {
                var oldFileName = Path.GetFileName(oldName);
                var msg = LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CANNOT_MOVE_DIRECTORY_TO_NEW_SHARE, "directory", oldFileName!);
                UIUtils.Alert(null, msg);
            });
            return;
        }
        
        // Move to the new location
        await GalsatecClient.MoveFile(
        oldFileInfo: oldServerShare, oldPath: oldServerPath,
        newFileInfo: newServerShare, newFileName: newServerPath,
        delegate (GalsatecFile movedFile)
        {
            // Delete at old path, create new directory at new path, and invalidate parent
            FileSystemCache.DeleteDirectory(oldName);
            FileSystemCache.AddFile(newName, movedFile);
            FileSystemCache.InvalidateParentDirectory(oldName);
            FileSystemCache.InvalidateParentDirectory(newName);
        },
        delegate (GalsatecError error)
        {
            Logger.e("FileSystemUtils: Move Folder FAILED: " + oldName + " to " + newName + ", error=" + error);
            throw new UnauthorizedAccessException("Move Folder Error: " + error.Exception.Message, error.Exception);
        });
    }

    public static async Task DeleteFile(string fileName, string cachePath, bool deleteRemotely)
    {
        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(fileName);
        
        // issue: we cannot delete this file while it is uploading, as the server will refuse to move the file if it is in use
        // as such, we stall the upload (while the server cancels it), and then continue our move once that has completed.
        UploadManager.StallUploadsForFilename(fileName);
        if (deleteRemotely)
        {
            await Task.Delay(1000);
        }
        else
        {
            // A local-only delete returns before the offline check, so it still works offline.
            deleteLocalFile(fileName, cachePath);
            return;
        }
        
        if (FileSystemManager.IsOffline)
        {
            NotificationManager.ShowWarning(Strings.ERROR_OFFLINE_CHANGES);
            throw new UnauthorizedAccessException("Cannot delete a file when offline.");
        }

        var directoryName = Path.GetDirectoryName(fileName);
        // Items in the bookmark folder are bookmarks, not server files, and are removed through
        // BookmarkManager.
        if (FileSystemManager.IsBookmarkDirectory(directoryName))
        {
            if (!await BookmarkManager.DeleteBookmark(fileName))
            {
                throw new UnauthorizedAccessException("Failed to delete bookmark (" + fileName + ").");
            }
            return;
        }

        // Record it on the server
        if (FileSystemCache.GetFile(fileName, SystemSettings.Cache.MaxCacheAgeForFile) is not GalsatecFile file)
        {
            // It has never existed on the server - delete it locally instead.
            if (GalsatecDatabase.Uploads.ContainsFileName(fileName))
            {
                GalsatecDatabase.Uploads.DeleteUploadsWithFileName(fileName);
                deleteLocalFile(fileName, cachePath);
                return;
            }
            
            // The server does not know about the file.
            Logger.w("The server does not know about: " + fileName);
            throw new FileNotFoundException("The server does not know about: " + fileName);
        }

        if (file.IsDirectory)
        {
            string error = "Refusing to delete a directory when a file is expected: " + fileName;
            Logger.w(error);
            throw new FileNotFoundException(error);
        }

        // A shortcut to a share cannot be deleted. The change notification after a short delay
        // makes Explorer show the item again.
        if (file.IsShortcutLink)
        {
            NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.POINTER_CANNOT_BE_MODIFIED, "pointer", file.Name ?? string.Empty));
            ThreadUtils.RunActionInBackgroundAfterTimespan("shortcutlink", TimeSpan.FromSeconds(0.5), () =>
            {
                NativeMethods.SendChangedNotificationForFile(fileName, true);
            });
            return;
        }
        
        if (FileSystemManager.ShareForId(file.ShareId) is not { } share || file.ServerPath == null)
        {
            Logger.e("FileSystemUtils::DeleteFile - Cannot parse fileName: " + fileName);
            throw new UnauthorizedAccessException("Cannot delete a file with an invalid path.");
        }
        
        string path = file.ServerPath;

        if (!share.Writable)
        {
            NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
            throw new UnauthorizedAccessException("Cannot delete a file on a read-only share.");
        }

        if ((share.Checkout?.Enabled ?? false))
        {
            checkUserCanDeleteFileWithCheckouts(share, file);
        }

        // Queued uploads are removed before the server delete so they do not re-create the file
        // afterwards.
        if (GalsatecDatabase.Uploads.ContainsFileName(fileName))
        {
            GalsatecDatabase.Uploads.DeleteUploadsWithFileName(fileName);
        }

        await GalsatecClient.Delete(
        fileInfo: share, path: path, ghostSource: true,
        () =>
        {
            // The local copy is removed whether or not the server delete succeeds. Errors are only
            // logged, and not-found is treated as already deleted.
            deleteLocalFile(file, fileName, cachePath, updateCache: true);
        },
        (GalsatecError error) =>
        {
            deleteLocalFile(file, fileName, cachePath, updateCache: true);
            if (error.Exception is not GalsatecNotFoundException)
            {
                Logger.e("FileSystemUtils: Delete File FAILED: " + fileName + ", error=" + error);
            }
        });
    }

    public static async Task MoveFile(string oldName, string oldCachePath, string newName, string? newCachePath, bool moveRemotely)
    {
        bool stalled = false;
        
        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(oldName);
        OfflineFilesManager.Filesystem.ThrowExceptionIfOfflineFileForDrivePath(newName);
        
        // See DeleteFile for an explanation of the following:
        if (UploadManager.StallUploadsForFilename(oldName) || UploadManager.StallUploadsForFilename(newName))
        {
            stalled = true;
            Logger.w($"FilesystemUtils: Pausing while server cancels upload");
            await Task.Delay(1000);
        }
        
        // Windows 10 action will fail with "file name already exists in this folder" with Google Docs.
        // Remove the Google Docs extension client-side so that the user does not experience this failure.
        // We will therefore not be able to rename a Docs File, it seems.
        newName = GoogleDocsUtils.RemoveGoogleFileExtension(newName);
        
        if (FileSystemManager.IsOffline)
        {
            NotificationManager.ShowWarning(Strings.ERROR_OFFLINE_CHANGES);
            throw new OperationCanceledException("Cannot move a file when offline.");
        }
        
        if (FileSystemManager.IsBookmarkDirectory(Path.GetDirectoryName(oldName)))
        {
            NotificationManager.ShowWarning(Strings.BOOKMARK_CANNOT_BE_RENAMED);
            Logger.w($"FileSystemUtils:: Refusing to rename bookmark to: '{newName}'");
            return;
        }

        // A pointer to a share cannot be renamed to a file on disk
        if (string.Equals(Path.GetExtension(oldName), SystemSettings.FileSystem.ShortcutExtension, StringComparison.OrdinalIgnoreCase))
        {
            if (FileSystemCache.GetFile(oldName) is FileItem fileItem && fileItem.IsShortcutLink)
            {
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.POINTER_CANNOT_BE_MODIFIED, "pointer",fileItem.ItemName));
                Logger.w($"FileSystemUtils:: Refusing to rename pointer to share to: '{newName}'");
                return;
            }
        }

        if (SecurityManager.IsRenameDenied(newName))
        {
            throw new OperationCanceledException("Move file denied by SecurityManager");
        }
        
        // A destination that is a system or temporary name cannot live on the server. The file is
        // moved only locally, its old uploads are dropped, and any server copy under the old name
        // is deleted.
        if (ShouldIgnoreFile(newName, newCachePath))
        {
            // The server cannot accept the request, because it is a system/special file.
            // It may have been deleted. The best we can do is move it locally
            GalsatecDatabase.Uploads.DeleteUploadsWithFileName(oldName);
            localFileMove(oldName, oldCachePath, newName, newCachePath!, refresh: false);

            // Remote delete the file if it existed
            if (FileSystemCache.GetFile(oldName) != null)
            {
                await DeleteFile(oldName, oldCachePath, deleteRemotely: true);
            }
            return;
        }

        // Record it on the server - if the MoveFile fails, we will assume that the file does not exist on the
        // server (it may have not have been uploaded yet) and therefore continue with a local move regardless.

        // Get the new server location
        if (!FileSystemCache.GetServerDirectory(newName, out GalsatecShare? newServerShare, out string? newServerPath))
        {
            Logger.e("FileSystemUtils::MoveFile - Cannot parse newName: " + newName);
            throw new OperationCanceledException("Cannot move a file to an invalid path.");
        }

        ArgumentNullException.ThrowIfNull(newServerShare, nameof(newServerShare));
        ArgumentNullException.ThrowIfNull(newServerPath, nameof(newServerPath));

        string? newFileName = Path.GetFileName(newName);
        if (newFileName != null)
        {
            newServerPath = newServerPath + SystemSettings.FileSystem.RemotePathSeparatorString + newFileName;
        }

        // Moving a system or temporary file to a normal name is done locally and then queued as a
        // new upload, since the server never held the old file.
        if (ShouldIgnoreFile(oldName, oldCachePath))
        {
            // The client cannot accept the request, because it is trying to move a system or special file.
            // The best we can do is pre-emptively move the file locally and upload to server
            localFileMove(oldName, oldCachePath, newName, newCachePath!, refresh: false);
            GalsatecDatabase.Uploads.Add(newName, newCachePath!, newServerShare, newServerPath);
            return;
        }

        // Get the old server location
        if (!FileSystemCache.GetServerPath(oldName, out GalsatecShare? oldServerShare, out string? oldServerPath))
        {
            Logger.e("FileSystemUtils::MoveFile - Cannot parse oldName: " + oldName);
            throw new OperationCanceledException("Cannot move a file from an invalid path.");
        }
        ArgumentNullException.ThrowIfNull(oldServerShare, nameof(oldServerShare));
        ArgumentNullException.ThrowIfNull(oldServerPath, nameof(oldServerPath));
        
        if (!oldServerShare.Writable || !newServerShare.Writable)
        {
            NotificationManager.ShowWarning(Strings.ERROR_CANNOT_WRITE_READONLY_SHARE);
            throw new OperationCanceledException("Cannot rename/move a file on a read-only share.");
        }
        
        // A local-only move queues an upload at the new location and drops the old cache entry,
        // leaving the server to catch up through the upload queue.
        if (!moveRemotely)
        {
            localFileMove(oldName, oldCachePath, newName, newCachePath!, refresh: false);
            GalsatecDatabase.Uploads.Add(newName, newCachePath!, newServerShare, newServerPath);
            DeleteFromFilesystemCache(oldName);
            return;
        }
        
        // Move to the new location
        if ((newServerShare.Checkout?.Enabled ?? false) || (oldServerShare.Checkout?.Enabled ?? false))
        {
            if (FileSystemCache.GetFile(oldName, SystemSettings.Cache.MaxCacheAgeForFile) is GalsatecFile file)
            {
                checkUserCanMoveFileWithCheckouts(oldServerShare, newServerShare, file);
            }
        }
    
        await GalsatecClient.MoveFile(
        oldFileInfo: oldServerShare, oldPath: oldServerPath,
        newFileInfo: newServerShare, newFileName: newServerPath,
        delegate (GalsatecFile movedFile)
        {
            // If moved remotely, delete at old path, update at new path. invalidate parent
            GalsatecDatabase.Uploads.MoveUpload(oldName, newName, newCachePath, newServerShare, newServerPath);

            // The server's cache path for the moved file takes precedence over the one the caller
            // passed in.
            var uploadedCachePath = FileSystemCache.GetCachePathForFile(movedFile);
            if (uploadedCachePath != null)
            {
                newCachePath = uploadedCachePath;
            }
            
            // Update local cache with new path from server
            localFileMove(oldName, oldCachePath, newName, newCachePath, refresh: true);
            DeleteFromFilesystemCache(oldName);
            FileSystemCache.AddFile(newName, movedFile);
        },
        delegate (GalsatecError error)
        {
            // The upload record is moved even on failure. The cases below that continue with a
            // local move then upload to the new path.
            GalsatecDatabase.Uploads.MoveUpload(oldName, newName, newCachePath, newServerShare, newServerPath);
            
            // If we tried to move a newly uploaded file that hasn't yet been committed to the index, MoveFile will
            // fail with a VersionNotFoundError. This isn't a huge problem, because the move will be retried by the
            // Upload Manager.
            if (error.Exception is GalsatecNotFoundException)
            {
                Logger.w("FileSystemUtils: '" + oldName + "' Not Found on server - continuing local move");
                localFileMove(oldName, oldCachePath, newName, newCachePath!, refresh: false);
                return;
            }
            
            // ... The same goes for attempts to move a file that is in use (for example, while it's uploading)
            // We will do our best not to attempt this, when possible, regardless.
            if (stalled && error.Exception is GalsatecBadRequestException)
            {
                Logger.w("FileSystemUtils: '" + oldName + "' In Use on server - continuing local move");
                localFileMove(oldName, oldCachePath, newName, newCachePath!, refresh: false);
                return;
            }
            
            Logger.e("FileSystemUtils: Move File FAILED: " + oldName + " to " + newName);
            throw new UnauthorizedAccessException("Move File Error: " + error.Exception.Message, error.Exception);
        });
    }
    
    public static bool UpdateFileInfo(string fileName, FileInformation serverFileInfo)
    {
        try
        {
            return UpdateFileInfo(new FileInfo(fileName), serverFileInfo);
        }
        catch (Exception e)
        {
            Logger.w("Failed to update file info: " + fileName + ", error=" + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Missing server times fall back to the current time. Attributes are reset to Normal, so any
    /// read-only or hidden flag on the local copy is cleared.
    /// </summary>
    private static bool UpdateFileInfo(FileSystemInfo localFileInfo, FileInformation serverFileInfo)
    {
        try
        {
            DateTime now = DateTime.Now;
            localFileInfo.CreationTime = serverFileInfo.CreationTime == null ? now : (DateTime)serverFileInfo.CreationTime;
            localFileInfo.LastAccessTime = now;
            localFileInfo.LastWriteTime = serverFileInfo.LastWriteTime == null ? now : (DateTime)serverFileInfo.LastWriteTime;
            localFileInfo.Attributes = System.IO.FileAttributes.Normal;

        return true;
        }
        catch (Exception e)
        {
            Logger.w("Failed to update file info: " + serverFileInfo.FileName + ", error=" + e.Message);
            return false;
        }
    }

    public static bool TouchFile(string path)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return true;
        }
        catch (Exception e)
        {
            Logger.w($"FileUtils: Failed to touch '{path}'. Error={e.Message}");
            return false;
        }
    }

    /// <summary>
    /// For example ("report", ".docx", 2) gives "report (2).docx", and a null extension gives
    /// "report (2)".
    /// </summary>
    public static string FileNameWithCount(string filenameWithoutExtension, string? extension, int count)
    {
        if (extension == null)
        {
            return string.Format("{0} ({1})", filenameWithoutExtension, count);
        }
        return string.Format("{0} ({1}){2}", filenameWithoutExtension, count, extension);
    }

    /// <summary>
    /// For example ("a.txt", "v2") gives "a-v2.txt". Any directory part of fileName is dropped. On
    /// error the name is returned unchanged.
    /// </summary>
    public static string FileNameByAddingPostfixIdentifier(string fileName, string identifier, string separator = "-")
    {
        try
        {
            string extension = Path.GetExtension(fileName) ?? "";
            return Path.GetFileNameWithoutExtension(fileName) + separator + identifier + extension;
        }
        catch (Exception e)
        {
            Logger.e($"FileUtils: Failed to add identifier to filename (filename={fileName}, identifier={identifier}). Error={e.Message}");
            return fileName;
        }
    }

    #region Private Methods

    /// <summary>
    /// The compound assignment writes to the cache file itself, clearing its read-only flag on
    /// disk, and not only the returned value.
    /// </summary>
    public static FileInformation FileInformationForCachePath(string fileName, string cachePath)
    {
        FileInfo fileInfo = new FileInfo(cachePath);
        return new FileInformation
        {
            FileName = Path.GetFileName(fileName),
            Attributes = fileInfo.Attributes &= ~System.IO.FileAttributes.ReadOnly,
            CreationTime = fileInfo.CreationTime,
            LastAccessTime = fileInfo.LastAccessTime,
            LastWriteTime = fileInfo.LastWriteTime,
            Length = fileInfo.Length
        };
    }
    
    private static void localFileMove(string oldName, string oldCachePath, string newName, string newCachePath, bool refresh)
    {
        try
        {
            // The same cache path on both sides means there is nothing to move locally.
            if (string.Equals(oldCachePath, newCachePath))
                return;

            if (File.Exists(oldCachePath))
            {
                // An existing file at the destination is moved to trash first, because File.Move
                // throws when the destination exists.
                TrashManager.DeleteButKeep(newName, newCachePath);
                File.Move(oldCachePath, newCachePath);
                
                // Parent listings are only invalidated for server-confirmed moves. Local-only
                // moves leave them to later refreshes.
                if (refresh)
                {
                    FileSystemCache.InvalidateParentDirectory(oldName);
                    FileSystemCache.InvalidateParentDirectory(newName);
                }
            }
        }
        catch (Exception e)
        {
            Logger.w("FileSystemUtils: Failed to Update Cache - MoveFile: " + oldName + " to " + newName + ", error=" + e.Message);
            throw;
        }
    }

    /// <summary>
    /// This overload logs and swallows errors so a failed local clean-up cannot fail a server
    /// delete that already happened. The overload below rethrows.
    /// </summary>
    private static void deleteLocalFile(FileItem file, string fileName, string cachePath, bool updateCache)
    {
        try
        {
            if (updateCache)
            {
                DeleteFromFilesystemCache(fileName, file as GalsatecFile);
            }
            
            TrashManager.DeleteButKeep(fileName, cachePath);
        }
        catch (Exception e)
        {
            Logger.w("FileSystemUtils: Failed to Update Cache - DeleteFile: " + file.ItemName + ", error=" + e.Message);
        }
    }

    private static void deleteLocalFile(string fileName, string cachePath)
    {
        try
        {
            TrashManager.DeleteButKeep(fileName, cachePath);
        }
        catch (Exception e)
        {
            Logger.w("FileSystemUtils: Failed to Update Cache - DeleteFile: " + fileName + ", error=" + e.Message);
            throw;
        }
    }

    static void checkUserCanDeleteFileWithCheckouts(GalsatecShare serverShare, GalsatecFile file)
    {
        // If the file is checked out by another user, refuse to delete - not necessary if checked-out by the same user.
        if (file.Checkout?.IsCheckedOutByOtherUser ?? false)
        {
            var dict = new Dictionary<string, string> {["file"] = file.Name ?? string.Empty, ["user"] = file.Checkout.UserName ?? string.Empty, ["date"] = file.Checkout.Date.ToShortDateString()};
            NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingDictionary(Strings.ERROR_CHECKOUT_BY_OTHER, dict));
            throw new System.UnauthorizedAccessException("Cannot delete a file that is checked-out by another user.");
        }
    }

    static void checkUserCanMoveFileWithCheckouts(GalsatecShare oldServerShare, GalsatecShare newServerShare, GalsatecFile file)
    {
        // If the file is not checked out, nothing prevents the move
        if (file.Checkout?.IsCheckedOut != true)
        {
            return;
        }
        
        // If the target share is differrent to the old share (we are moving the file), and we are checked out, inform the user
        if (!string.Equals(newServerShare.ShareId, oldServerShare.ShareId))
        {
            var dic = new Dictionary<string, string>
                {["file"] = file.Name ?? string.Empty, ["user"] = file.Checkout?.UserName ?? string.Empty, ["date"] = file.Checkout?.Date.ToShortDateString() ?? string.Empty};
            NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingDictionary(Strings.ERROR_CHECKOUT_BY_OTHER, dic));
            throw new System.UnauthorizedAccessException("Cannot move a checked-out file to a new share: " + file.Name);
        }
        
        // If the file is checked out by another user, refuse to move - not necessary if checked-out by the same user.
        if (file.Checkout?.IsCheckedOutByOtherUser ?? false)
        {
            var dict = new Dictionary<string, string> {["file"] = file.Name ?? string.Empty, ["user"] = file.Checkout.UserName ?? string.Empty, ["date"] = file.Checkout.Date.ToShortDateString()};
            NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingDictionary(Strings.ERROR_CHECKOUT_BY_OTHER, dict));
            throw new System.UnauthorizedAccessException("Cannot move/rename a file that is checked-out by another user.");
        }
    }

    static void DeleteFromFilesystemCache(string path, GalsatecFile? file = null)
    {
        // Cache entries are keyed by parent directory. If the item cannot be found in the cache,
        // nothing is removed.
        string? filePath = Path.GetDirectoryName(path);
        file ??= FileSystemCache.GetFile(path) as GalsatecFile;
        if (filePath != null && file != null)
        {
            FileSystemCache.DeleteFile(filePath, file);
        }
    }

    #endregion
}
