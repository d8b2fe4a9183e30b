using System;
using System.IO;
using System.Collections.Generic;

using Galsatec.Managers;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Logging;
using Galsatec.Utils;
using Galsatec.Database;
using Galsatec.FileSystem;

using DokanNet;

namespace Galsatec.Cache
{
    internal class FileSystemCache
    {
        private static CachedFileItem lastFileAccessed = new CachedFileItem(null, null);
        private static CachedFilePath lastCachePathAccessed = new CachedFilePath(null, null);

        private class CachedFileItem
        {
            public string FileName { get; private set; }
            public FileItem FileItem { get; private set; }
            public DateTime TimeCached { get; private set; }
            public TimeSpan Age { get { return DateTime.Now.Subtract(this.TimeCached); } }

            public CachedFileItem(string fileName, FileItem fileItem)
            {
                this.FileName = fileName;
                this.FileItem = fileItem;
                this.TimeCached = DateTime.Now;
            }

            public bool Matches(string fileName, TimeSpan maxAge)
            {
                return this.Age <= maxAge && string.Equals(this.FileName, fileName, StringComparison.OrdinalIgnoreCase);
            }
        }
        private class CachedFilePath
        {
            public string FileName { get; private set; }
            public string CachePath { get; private set; }

            public CachedFilePath(string fileName, string cachePath)
            {
                this.FileName = fileName;
                this.CachePath = cachePath;
            }

            public bool Matches(string fileName)
            {
                return string.Equals(this.FileName, fileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static void ClearAll()
        {
            lastFileAccessed = new CachedFileItem(null, null);
            lastCachePathAccessed = new CachedFilePath(null, null);

            DirectoryCache.ClearAll();
        }
        internal static FileItem GetFile(string fileName, TimeSpan customMaxCacheAge)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // Firstly check that we've not recently looked up this file to maintain consistency!
                CachedFileItem lastFile = lastFileAccessed;
                if (lastFile.Matches(fileName, customMaxCacheAge))
                {
                    return lastFile.FileItem;
                }

                // Files must be enumerated over the network, so this is the first time we've looked up this file recently
                string parentDir = Path.GetDirectoryName(fileName);
                string targetFileName = Path.GetFileName(fileName);

                // This isn't cached at all so look up through the directory cache
                FileItem result = FindMatchingFile(parentDir, targetFileName, TimeSpan.MaxValue);
                if (result != null)
                {
                    if (result.IsShortcutLink)
                    {
                        // we want to return the shortcut regardless of the max cache age because we may want it's aliased
                        // path later and so shortcuts should always have a TimeSpan.MaxValue maximum age
                        lastFileAccessed = new CachedFileItem(fileName, result);
                        return result;
                    }

                    if (result.ItemIsDirectory || customMaxCacheAge >= SystemSettings.Cache.MaxCacheAgeForFile)
                    {
                        lastFileAccessed = new CachedFileItem(fileName, result);
                        return result;
                    }

                    // If we want to get an updated version then we find the file again using the custom max cache age in order to get a new file!
                    result = FindMatchingFile(parentDir, targetFileName, customMaxCacheAge);
                    if (result != null)
                    {
                        lastFileAccessed = new CachedFileItem(fileName, result);
                        return result;
                    }
                }
            }
            return null;
        }
        internal static FileItem GetFile(string fileName)
        {
            return GetFile(fileName, SystemSettings.Cache.MaxCacheAgeForFile);
        }
        internal static string GetCachePathForShare(GalsatecShare share)
        {
            if (share != null && share.IsValid)
                return Path.Combine(SystemSettings.Cache.Directory, share.ItemShareId);
            return null;
        }
        public static string GetCachePathForFile(GalsatecFile file)
        {
            if (file != null && file.IsValid)
            {
                string hash = GalsatecUtils.GetMD5HashForPath(file.ItemFullServerPath);
                if (hash != null)
                    return Path.Combine(Path.Combine(SystemSettings.Cache.Directory, file.ItemShareId), hash);
            }
            return null;
        }
        public static string GetCachePathForFilename(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName == SystemSettings.FileSystem.LocalPathSeparator)
                return SystemSettings.Cache.Directory;
            if (fileName.Contains("desktop.ini"))
                return Path.Combine(SystemSettings.Cache.Directory, "desktop.ini");

            CachedFilePath lastPath = lastCachePathAccessed;
            if (lastPath.Matches(fileName))
                return lastPath.CachePath;

            if (string.Equals(Path.GetExtension(fileName), SystemSettings.FileSystem.ShortcutExtension, StringComparison.OrdinalIgnoreCase))
            {
                GalsatecBookmark bookmark = BookmarkManager.FindBookmarkForPath(fileName);
                if (bookmark != null)
                {
                    lastCachePathAccessed = new CachedFilePath(fileName, bookmark.ItemFullLocalPath);
                    return bookmark.ItemFullLocalPath;
                }

                GalsatecPointer file = GetFile(fileName) as GalsatecPointer;
                if (file != null)
                {
                    lastCachePathAccessed = new CachedFilePath(fileName, file.CachePath);
                    return file.CachePath;
                }
            }

            string[] separators = fileName.Split(new char[] { SystemSettings.FileSystem.LocalPathSeparator[0] });
            if (separators.Length <= 2)
            {
                // ie if this is the root directory (\) or a top-level share (\my documents) then return the base cache directory
                lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                return SystemSettings.Cache.Directory;
            }
            if (Configuration.UseMyFiles && separators.Length == 3)
            {
                // when using myFiles ie if this is a top-level share (\my documents) then return the base cache directory
                // We don't want to return cache directories for these items ever, as we always
                // want them to be looked up so we mount new versions & links if relevant
                lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                return SystemSettings.Cache.Directory;
            }
            
            FileItem file2 = FileSystemCache.GetFile(fileName);
            if (file2 == null)
            {
                // if we can't find a parent with a cache path then check if there's a pending upload!
                DBUploadItem uploadItem = GalsatecDatabase.GetLatestUploadItem(fileName);
                if (uploadItem != null)
                {
                    lastCachePathAccessed = new CachedFilePath(fileName, uploadItem.CachePath);
                    return uploadItem.CachePath;
                }

                file2 = FileSystemCache.GetFile(Path.GetDirectoryName(fileName));
                if (file2 == null)
                    return null;

                string path = Path.Combine(SystemSettings.Cache.Directory, file2.ItemShareId);
                string hash = GalsatecUtils.GetMD5HashForPath(Path.Combine(file2.ItemFullServerPath, Path.GetFileName(fileName)));
                if (hash == null)
                    return null;

                path = Path.Combine(path, hash);
                lastCachePathAccessed = new CachedFilePath(fileName, path);
                return path;
            }
            if (file2.IsShortcutLink)
            {
                GalsatecPointer fileLink = file2 as GalsatecPointer;
                if (fileLink == null)
                {
                    Logger.e("GetPath: Shortcut is not a pointer to share!. Item=" + file2);
                    return null;
                }
                return fileLink.CachePath;
            }
            string hash2 = GalsatecUtils.GetMD5HashForPath(file2.ItemFullServerPath);
            if (hash2 == null)
                return null;
            else
                return Path.Combine(Path.Combine(SystemSettings.Cache.Directory, file2.ItemShareId), hash2);
        }
        internal static IList<FileInformation> FindFiles(string directoryName, string directoryCachePath, string searchPattern)
        {
            IList<FileInformation> fileInfoList = new List<FileInformation>();
            IList<FileItem> itemList = FindMatchingFiles(directoryName, searchPattern, TimeSpan.MaxValue);
            foreach (FileItem item in itemList)
            {
                if (item is GalsatecPointer)
                    fileInfoList.Add((item as GalsatecPointer).ItemFileInfo());
                else
                    fileInfoList.Add(item.ItemFileInfo());
            }
            return fileInfoList;
        }

        internal static void UploadedItem(DBUploadItem uploadItem)
        {
            if (uploadItem == null)
                return;

            DirectoryCache.UploadedItem(uploadItem);
        }
        internal static void AddFile(string fileName, GalsatecFile file)
        {
            if (fileName == null || file == null || !file.IsValid)
                return;

            string parentDirectory = Path.GetDirectoryName(fileName);
            if (parentDirectory == null)
                return;

            DirectoryCache.AddFile(parentDirectory, file);
        }
        internal static void DeleteFile(string parentDirectory, GalsatecFile file)
        {
            lastFileAccessed = new CachedFileItem(null, null);
            lastCachePathAccessed = new CachedFilePath(null, null);

            if (parentDirectory == null || file == null || !file.IsValid)
                return;

            DirectoryCache.DeleteFile(parentDirectory, file);

            return;
        }
        internal static void ForcedParentDirectoryRefresh(string fileName)
        {
            if (fileName == null)
                return;

            lastFileAccessed = new CachedFileItem(null, null);
            lastCachePathAccessed = new CachedFilePath(null, null);

            string parentDirectory = Path.GetDirectoryName(fileName);
            if (parentDirectory == null)
                return;

            DirectoryCache.InvalidateDirectory(parentDirectory, true);
        }
        internal static void InvalidateParentDirectory(string fileName)
        {
            if (fileName == null)
                return;

            lastFileAccessed = new CachedFileItem(null, null);
            lastCachePathAccessed = new CachedFilePath(null, null);

            string parentDirectory = Path.GetDirectoryName(fileName);
            if (parentDirectory == null)
                return;

            DirectoryCache.InvalidateDirectory(parentDirectory, false);
        }
        internal static void DeleteDirectory(string directoryName)
        {
            if (directoryName == null)
                return;

            lastFileAccessed = new CachedFileItem(null, null);
            lastCachePathAccessed = new CachedFilePath(null, null);

            GalsatecFile directory = GetFile(directoryName) as GalsatecFile;
            if (directory != null)
                DeleteFile(Path.GetDirectoryName(directoryName), directory);

            DirectoryCache.DeleteDirectory(directoryName);

            return;
        }

        internal static bool GetServerPath(string fileName, out GalsatecShare serverShare, out string serverPath)
        {
            if (fileName != null)
            {
                FileItem file = FileSystemCache.GetFile(fileName);
                if (file != null)
                {
                    serverShare = FileSystemManager.ShareForId(file.ItemShareId);
                    serverPath = file.ItemServerPath;
                    return true;
                }

                // If the file's been deleted then see if we have a pending upload to the server where we can return the path
                DBUploadItem uploadItem = GalsatecDatabase.GetLatestUploadItem(fileName);
                if (uploadItem != null)
                {
                    serverShare = FileSystemManager.ShareForId(uploadItem.ServerShareId);
                    if (serverShare != null)
                    {
                        serverPath = uploadItem.ServerPath;
                        return true;
                    }
                }
            }
            serverShare = null;
            serverPath = null;
            return false;
        }
        internal static bool GetServerDirectory(string fileName, out GalsatecShare serverShare, out string serverPath)
        {
            if (fileName != null)
            {
                FileItem file = FileSystemCache.GetFile(Path.GetDirectoryName(fileName));
                if (file != null)
                {
                    serverShare = FileSystemManager.ShareForId(file.ItemShareId);
                    if (serverShare != null && file.ItemServerPath != null)
                    {
                        serverPath = file.ItemServerPath;
                        return true;
                    }
                }
            }
            serverShare = null;
            serverPath = null;
            return false;
        }
        internal static FileInformation GetFileInformation(string fileName, string cachePath)
        {
            if (fileName == SystemSettings.FileSystem.LocalPathSeparator)
                return FileSystemManager.RootFileInfo;

            if (fileName.ToLower().Contains("desktop.ini"))
            {
                // hide the desktop.ini file within every directory by returning this file info
                DateTime time = DateTime.Now;
                FileInformation desktopIniInfo = new DokanNet.FileInformation();
                desktopIniInfo.FileName = "desktop.ini";
                desktopIniInfo.Attributes = FileAttributes.Hidden | FileAttributes.ReadOnly | FileAttributes.System;
                desktopIniInfo.CreationTime = time;
                desktopIniInfo.LastAccessTime = time;
                desktopIniInfo.LastWriteTime = time;
                desktopIniInfo.Length = 0;
                return desktopIniInfo;
            }

            // If we're mounted to a normal share, then we're going to get the file from the server
            // ie see if this file exists on the server, and if so get that fileInfo from the server
            // NOTE: If the file is a directory or a link we ALWAYS want to return the file from the server
            // in order to get the latest info about the file size etc
            FileItem file = GetFile(fileName);
            if (file == null)
                return FileSystemUtils.FileInformationForCachePath(fileName, cachePath);

            if (file.ItemIsDirectory || file.IsShortcutLink)
            {
                if (file is GalsatecPointer)
                    return (file as GalsatecPointer).ItemFileInfo();
                return file.ItemFileInfo();
            }

            // If we're currently uploading to to this file or it has pending uploads then we need to
            // both return the file attributes, and store this fileInfo so we don't keep updating later
            DateTime uploadLastWriteTime;
            long uploadLength;
            if (OpenFileManager.GetModifiedAttributes(fileName, out uploadLastWriteTime, out uploadLength))
            {
                FileInformation uploadingInfo = file.ItemFileInfo();
                uploadingInfo.LastWriteTime = uploadLastWriteTime;
                uploadingInfo.Length = uploadLength;
                return uploadingInfo;
            }

            // If we've got a pending upload then we need to return the cachePath rather than the remote path ...
            // This situation occurs if the user uploads a new version of the file to the server but then
            // renames it, or deletes while the upload is in progress.
            if (GalsatecDatabase.ContainsUpload(fileName))
                return FileSystemUtils.FileInformationForCachePath(fileName, cachePath);

            // otherwise return the file attributes from the server itemFileInfo
            return file.ItemFileInfo();
        }
        internal static FileAttributes GetAttributes(string fileName, string cachePath)
        {
            return GetFileInformation(fileName, cachePath).Attributes;
        }

        internal static bool DirectoryExists(string fileName, string cachePath)
        {
            if (fileName == SystemSettings.FileSystem.LocalPathSeparator)
                return true;

            FileItem file = FileSystemCache.GetFile(fileName);
            return file != null && file.ItemIsDirectory;
        }
        internal static bool FileExists(string fileName, string cachePath)
        {
            if (fileName == SystemSettings.FileSystem.LocalPathSeparator)
                return true;

            // hide the desktop.ini & autoRun.inf files on all shares within Windows Explorer
            string compareString = fileName.ToLower();
            if (compareString.Contains("desktop.ini") || compareString.Contains("autorun.inf"))
                return false;

            // Check if we've got a pending upload to the server ...
            if (GalsatecDatabase.ContainsUpload(fileName))
                return true;

            // Next see if this file exists on the server ...
            FileItem file = GetFile(fileName);
            if (file != null)
                return true;

            // If the file doesn't exist on the server, then see if we can use a cached offline file if one exists
            if (FileSystemUtils.IsCacheFileOnline(cachePath))
                return true;
            return false;
        }
        private static FileItem FindMatchingFile(string directoryName, string fileName, TimeSpan customMaxCacheAge)
        {
            if (directoryName == SystemSettings.FileSystem.LocalPathSeparator)
                return GalsatecUtils.FindMatchingFile(FileSystemManager.RootContents, fileName);

            if (Configuration.UseMyFiles)
            {
                GalsatecPseudoDir shareDirectory = FileSystemManager.GetRootDirectoryMatching(directoryName) as GalsatecPseudoDir;
                if (shareDirectory != null)
                    return GalsatecUtils.FindMatchingFile(shareDirectory.ContentProvider(), fileName);
            }
            return DirectoryCache.FindMatchingFile(directoryName, fileName, customMaxCacheAge);
        }
        private static IList<FileItem> FindMatchingFiles(string directoryName, string searchPattern, TimeSpan customMaxCacheAge)
        {
            if (directoryName == SystemSettings.FileSystem.LocalPathSeparator)
                return GalsatecUtils.FindMatchingFiles(FileSystemManager.RootContents, searchPattern);

            if (Configuration.UseMyFiles)
            {
                GalsatecPseudoDir shareDirectory = FileSystemManager.GetRootDirectoryMatching(directoryName) as GalsatecPseudoDir;
                if (shareDirectory != null)
                    return GalsatecUtils.FindMatchingFiles(shareDirectory.ContentProvider(), searchPattern);
            }
            return DirectoryCache.FindMatchingFiles(directoryName, searchPattern, customMaxCacheAge);
        }

        internal static string FindDrivePathForLink(GalsatecShare share, string serverPath)
        {
            if (!serverPath.StartsWith(SystemSettings.FileSystem.RemotePathSeparator))
                serverPath = SystemSettings.FileSystem.RemotePathSeparator + serverPath;

            string rootDirectory = FileSystemManager.PathForShareName(share.Name, true);
            return FindDrivePathForLink(rootDirectory, serverPath);
        }
        private static string FindDrivePathForLink(string searchDirectory, string serverPath)
        {
            IList<FileItem> searchDirectoryContents = FileSystemCache.FindMatchingFiles(searchDirectory, "*", TimeSpan.MaxValue);
            foreach (FileItem item in searchDirectoryContents)
            {
                if (string.Equals(serverPath, item.ItemServerPath, StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(searchDirectory, item.ItemName);
                if (item.ItemIsDirectory)
                {
                    string compareDirectory = item.ItemServerPath + SystemSettings.FileSystem.RemotePathSeparator;
                    if (serverPath.StartsWith(compareDirectory))
                    {
                        searchDirectory = Path.Combine(searchDirectory, item.ItemName);
                        return FindDrivePathForLink(searchDirectory, serverPath);
                    }
                }

            }
            return null;
        }
    }
}
