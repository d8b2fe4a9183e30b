using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DokanNet;
using Galsatec.Database;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.DesktopIni;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;
using Path = System.IO.Path;

namespace Galsatec.Managers.Cache
{
	/// <summary>
	/// The file system cache.
	/// </summary>
	internal class FileSystemCache
	{
		/// <summary>
		/// The latest file accessed.
		/// </summary>
		private static CachedFileItem lastFileAccessed;

		/// <summary>
		/// The last cache path accessed.
		/// </summary>
		private static CachedFilePath lastCachePathAccessed;

		/// <summary>
		/// Both last-hit caches start with a null name so they cannot match until a real lookup
		/// stores one. The event handler is subscribed once for the whole process.
		/// </summary>
		static FileSystemCache()
		{
			lastFileAccessed = new CachedFileItem(null, null);
			lastCachePathAccessed = new CachedFilePath(null, null);

			// A cache-location change should invalidate everything that's
			// computed from the cache path - the in-memory last-hit caches
			// and the directory cache.
			Configuration.OnCacheLocationChanged += oldLocation =>
			{
				string newLocation = Configuration.CacheLocation;
				Logging.Logger.i($"FileSystemCache: Changed from '{oldLocation}' to '{newLocation}'");

				// Clearing must happen before anything else uses the new location, because every
				// stored cache path is rooted at the old one.
				ClearAll();

				// Warn the user if the new cache location is on a network drive.
				CacheLocationManager.WarnUserWhenCacheLocationIsOnNetworkDrive();
			};
		}

		/// <summary>
		/// Clears the file system caches.
		/// </summary>
		internal static void ClearAll()
		{
			// Both last-hit entries are replaced rather than edited, so a reader always sees a
			// name and its result from the same lookup.
			lastFileAccessed = new CachedFileItem(null, null);
			lastCachePathAccessed = new CachedFilePath(null, null);

            DirectoryCache.ClearAll();
        }

		/// <summary>
		/// Gets the file (or directory) for the specified file name.
		/// </summary>
		/// <returns>The file.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="customMaxCacheAge">The custom max age between (re)loading the cache directory.</param>
		/// <param name="info">Info.</param>
		internal static FileItem GetFile(string fileName, TimeSpan customMaxCacheAge, IDokanFileInfo info = null)
        {
			// Null or empty names never reach the last-hit cache or the directory cache, and they
			// return null.
			if (!string.IsNullOrEmpty(fileName))
			{
                // With the default max age this hit is reused for as long as MaxCacheAgeForFile
                // allows. With TimeSpan.MaxValue it is reused until the name changes or the cache
                // is cleared.
                CachedFileItem lastFile = lastFileAccessed;
                if (lastFile.Matches(fileName, customMaxCacheAge))
                {
                    return lastFile.FileItem;
                }

				// Offline files are checked before any directory lookup, and their result is never
				// put in the last-hit cache.
				if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName))
				{
					return OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(fileName);
				}

				string fileNameOnly = Path.GetFileName(fileName);
                if (string.Equals(fileNameOnly, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    GalsatecShare share = FileSystemUtils.ShareForFileName(fileName);
                    if (share != null)
					{
                        // This result is stored in the last-hit cache only when it is not null.
                        // The method returns here even when it is null, so desktop.ini never falls
                        // through to the directory cache.
                        FileItem desktopIni = DesktopIniManager.GetDesktopIniFileItem(share);
                        if (desktopIni != null)
						{
                            lastFileAccessed = new CachedFileItem(fileName, desktopIni);
						}
                        return desktopIni;
					}
                }

                // A bare name without a directory part looks in the directory listed under the
                // empty string.
                string directoryName = Path.GetDirectoryName(fileName) ?? string.Empty;

				// The first lookup accepts a listing of any age, so a file that exists only in a
				// stale listing is still found here.
				FileItem file = FindMatchingFile(directoryName, fileNameOnly, TimeSpan.MaxValue, info);

				if (file != null)
				{
					if (file.IsShortcutLink)
					{
                        lastFileAccessed = new CachedFileItem(fileName, file);
                        return file;
					}

					// Directories, and callers whose allowed age is at least the default, accept
					// the stale hit. For example, with a default of 10 s, asking with 30 s returns
					// at once, while asking with 2 s goes on to the stricter lookup.
					if (file.ItemIsDirectory || customMaxCacheAge >= SystemSettings.Cache.MaxCacheAgeForFile)
					{
                        lastFileAccessed = new CachedFileItem(fileName, file);
                        return file;
                    }

					// try and find exact match unless directory has expired
					file = FindMatchingFile(directoryName, fileNameOnly, customMaxCacheAge, info);

					if (file != null)
					{
                        lastFileAccessed = new CachedFileItem(fileName, file);
                        return file;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the file (or directory) for the specified file name.
		/// </summary>
		/// <returns>The file.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="info">Info.</param>
		internal static FileItem GetFile(string fileName, IDokanFileInfo info = null)
		{
			// This uses the default file age, so a hit stays valid for MaxCacheAgeForFile.
			return GetFile(fileName, SystemSettings.Cache.MaxCacheAgeForFile, info);
		}

		/// <summary>
		/// Gets the cache path for the given share.
		/// </summary>
		/// <returns></returns>
		/// <param name="share">Share</param>
		/// <param name="overriddenCacheDirectory">Optional: Provide a to use as a prefix. If null, the system cache directory will be used.</param>
		internal static string GetCachePathForShare(GalsatecShare share, string overriddenCacheDirectory = null)
		{
			// An invalid share gives null instead of a path under the cache root.
			if (share != null && share.IsValid)
			{
				return Path.Combine(
					overriddenCacheDirectory ?? SystemSettings.Cache.Directory,
					share.ItemShareId);
			}

			return null;
		}

		/// <summary>
		/// Gets the cache path for the given file (or directory).
		/// </summary>
		/// <returns>The cache path.</returns>
		/// <param name="file">File</param>
		public static string GetCachePathForFile(GalsatecFile file)
		{
			if (file != null)
			{
				if (file.IsValid)
				{
					// Cache files sit flat under one folder per share and are named by the MD5
					// hash of the server path, so the folder tree on the server is not repeated on
					// disk. Example: ShareId "s1" and server path "/a/b.txt" give
					// Cache.Directory\s1\<hash of "/a/b.txt">.
					string hashedPath = CryptUtils.GetMD5HashForPath(file.ItemFullServerPath);

					if (hashedPath != null)
					{
						return Path.Combine(
							Path.Combine(
								SystemSettings.Cache.Directory,
								file.ItemShareId),
							hashedPath);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the cache path for filename.
		/// </summary>
		/// <returns>The cache path for filename.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="info">Info.</param>
		public static string GetCachePathForFilename(string fileName, IDokanFileInfo info = null)
		{
			string hashedPath = null;

			// The drive root and empty names map to the cache root itself and never touch the
			// last-hit cache. Because of this, CachedFilePath never has to match a null name.
			if (string.IsNullOrEmpty(fileName)
                || fileName == SystemSettings.FileSystem.LocalPathSeparatorString)
			{
                return SystemSettings.Cache.Directory;
			}

            // This is a substring test, so any path that contains "desktop.ini" is routed here,
            // not only files with that exact name.
            if (fileName.Contains("desktop.ini"))
            {
                return DesktopIniManager.GetCachePathForDesktopIni(fileName);
            }

            CachedFilePath lastPath = lastCachePathAccessed;
            if (lastPath.Matches(fileName))
            {
                return lastPath.CachePath;
            }

            // Shortcut paths are resolved before the component count is checked, so a shortcut at
            // any depth goes to its bookmark or to its pointer target.
            if (string.Equals(
                    Path.GetExtension(fileName),
                    SystemSettings.FileSystem.ShortcutExtension,
                    StringComparison.OrdinalIgnoreCase)
                )
            {
                GalsatecBookmark bookmark = BookmarkManager.FindBookmarkForPath(fileName);

                if (bookmark != null)
                {
                    lastCachePathAccessed = new CachedFilePath(fileName, bookmark.ItemFullLocalPath);
                    return bookmark.ItemFullLocalPath;
                }

                // This GetFile call can also replace the last file-item hit.
                if (GetFile(fileName, info) is GalsatecPointer pointer)
                {
                    lastCachePathAccessed = new CachedFilePath(fileName, pointer.CachePath);
                    return pointer.CachePath;
                }
            }

            // A leading separator gives an empty first component. "\Share" splits into ["",
            // "Share"] (length 2), and "\MyFiles\Share" splits into three components.
            string[] pathComponents = fileName.Split(SystemSettings.FileSystem.LocalPathSeparatorString[0]);

            // 0 => "\\"
            if (pathComponents.Length < 2)
			{
                // Fewer than two components means the name has no separator at all. Such a name is
                // treated as the root.
                lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                return SystemSettings.Cache.Directory;
			}

			// 1 => List of shares
			if (pathComponents.Length == 2)
			{
				// A share folder has no cache file of its own, so it maps to the cache root, but
				// only if the name is one of the root entries.
				FileItem file = GalsatecUtils.FindMatchingFile(FileSystemManager.RootContents, pathComponents[1]);

				if (file == null)
				{
					Logging.Logger.w($"GetPath: Path not found '{fileName}'");
					return null;
				}

                lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                return SystemSettings.Cache.Directory;
            }

            // In the my-files layout the second level is a pseudo directory. Offline-file paths
            // under it are served before the online lookup.
            if (Configuration.UseMyFiles)
            {
                if (pathComponents.Length >= 3)
                {
                    // offline files support
                    if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName))
                    {
                        GalsatecFile offlineFile = OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(fileName);

                        if (offlineFile == null)
                        {
                            return null;
                        }

                        if (offlineFile.ItemIsDirectory)
                        {
                            lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                            return SystemSettings.Cache.Directory;
                        }

                        // file
                        if (File.Exists(offlineFile.ItemFullLocalPath))
                        {
                            lastCachePathAccessed = new CachedFilePath(fileName, offlineFile.ItemFullLocalPath);
                            return offlineFile.ItemFullLocalPath;
                        }

                        return null;
                    }

                    // 2 => My files directory
                    if (pathComponents.Length == 3)
                    {
                        lastCachePathAccessed = new CachedFilePath(fileName, SystemSettings.Cache.Directory);
                        return SystemSettings.Cache.Directory;
                    }
                }
            }

            // if we have our file online its path is quicker to find, as follows...
            FileItem currentFile = GetFile(fileName, info);

            // we couldn't find the current file, maybe it's a file being uploaded?
            if (currentFile == null)
			{
				// A pending upload keeps its own cache path, which takes precedence over computing
				// one from the parent.
				DBUploadItem uploadItem = GalsatecDatabase.Uploads.GetLatestUploadItem(fileName);

				if (uploadItem != null)
				{
                    lastCachePathAccessed = new CachedFilePath(fileName, uploadItem.CachePath);
                    return uploadItem.CachePath;
				}

				// we have no item (or it's gone)
				// let's try finding it's parent path...
				string parentPath = Path.GetDirectoryName(fileName);
				if (parentPath == null)
				{
					return null;
				}

				FileItem parentDirectoryItem = GetFile(parentPath, info);
				if (parentDirectoryItem == null)
				{
					return null;
				}

				// Get the cache directory of the share that holds the parent directory of the path we asked for
				string cachePath1 = Path.Combine(
					SystemSettings.Cache.Directory,
					parentDirectoryItem.ItemShareId);

				// now return the path to where this download should go
				hashedPath = CryptUtils.GetMD5HashForPath(
					Path.Combine(
						parentDirectoryItem.ItemFullServerPath,
						Path.GetFileName(fileName)));

				if (hashedPath == null)
				{
					return null;
				}

				string cachePath2 = Path.Combine(cachePath1, hashedPath);
				lastCachePathAccessed = new CachedFilePath(fileName, cachePath2);

                return cachePath2;
			}

			// File is a shortcut, return the final destination of that shortcut
			if (currentFile.IsShortcutLink)
			{
				// handle file pointers (responsible for linking shortcut in file system to file system in share)
				if (currentFile is not GalsatecPointer pointer)
				{
					// Only pointers carry a cache path for a shortcut. Any other shortcut item has
					// no local file.
					Logging.Logger.e($"GetPath: Shortcut is not a pointer to share!. Item={currentFile}");
					return null;
				}

                // This result is not stored in the last-hit cache, so a repeated call resolves it
                // again.
                return pointer.CachePath;
			}

			// Unlike the other branches, this result is not stored in the last-hit cache either.
			hashedPath = CryptUtils.GetMD5HashForPath(currentFile.ItemFullServerPath);
            if (hashedPath == null)
			{
				return null;
			}

            return Path.Combine(
				Path.Combine(
					SystemSettings.Cache.Directory,
					currentFile.ItemShareId),
				hashedPath);
		}

		/// <summary>
		/// Find all files for a directory.
		/// </summary>
		/// <returns>Collection of files found.</returns>
		/// <param name="directoryName">Directory name to search into.</param>
		/// <param name="searchPattern">Search pattern.</param>
		/// <param name="refreshing">If <c>true</c> a cache refresh is currently in progress, meaning the results may be out of date.</param>
		/// <param name="info">Info.</param>
		internal static IList<FileInformation> FindFiles(
			string directoryName, string searchPattern,
			out bool refreshing, IDokanFileInfo info)
		{
			// Pointers and ordinary files both contribute their own file info. A pointer describes
			// the linked item.
			List<FileInformation> rawFindFiles = new List<FileInformation>();

            // Any cached listing age is accepted here. The refreshing flag tells the caller
            // whether a reload is in progress.
            foreach (FileItem file in FindMatchingFiles(directoryName, searchPattern, TimeSpan.MaxValue, out refreshing, info))
			{
				if (file is GalsatecPointer pointer)
				{
					// this accounts for "active links" to other shares
					rawFindFiles.Add(pointer.ItemFileInfo());
				}
				else
				{
					rawFindFiles.Add(file.ItemFileInfo());
				}
			}

			// this accounts for pseudo services linked that "point" to current directory, and send a "set" of files as a result
			if (GalsatecLinkServiceManager.FileInformationForPseudoLinkServiceShortcutForDrivePath(directoryName, searchPattern, out FileInformation fileInfo))
			{
				// At most one pseudo-service entry is added, after all the real entries.
				rawFindFiles.Add(fileInfo);
			}

            return rawFindFiles;
		}

        #region Upload Item Caching

        internal static void UploadedItem(DBUploadItem uploadItem)
        {
            if (uploadItem != null)
			{
                DirectoryCache.UploadedItem(uploadItem);
            }
        }

        #endregion

        #region File Cache API

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="file">File.</param>
        internal static void AddFile(string fileName, GalsatecFile file)
		{
			if (fileName != null && file != null && file.IsValid)
			{
				// A bare name is registered under the empty-string directory.
				DirectoryCache.AddFile(Path.GetDirectoryName(fileName) ?? string.Empty, file);
			}
		}

		/// <summary>
		/// Deletes the file.
		/// </summary>
		/// <param name="parentDirectory">File name.</param>
		/// <param name="file">File.</param>
		internal static void DeleteFile(string parentDirectory, GalsatecFile file)
		{
            // clear cached file items/cache paths
            lastFileAccessed = new CachedFileItem(null, null);
            // Both last-hit caches are reset even when the arguments are rejected, so a deleted
            // item is never served from them.
            lastCachePathAccessed = new CachedFilePath(null, null);

            if (parentDirectory != null && file != null && file.IsValid)
			{
				DirectoryCache.DeleteFile(parentDirectory, file);
			}
		}

		/// <summary>
		/// Forces a refresh of this files parent directory.
		/// </summary>
		/// <returns>The parent directory refresh.</returns>
		/// <param name="fileName">File name.</param>
		internal static async Task ForcedParentDirectoryRefresh(string fileName)
		{
			if (fileName != null)
			{
                // clear cached file items/cache paths
                lastFileAccessed = new CachedFileItem(null, null);
                lastCachePathAccessed = new CachedFilePath(null, null);

                // The last-hit caches are cleared before the awaited refresh, so lookups made
                // during the refresh already miss them.
                await DirectoryCache.InvalidateDirectory(
					Path.GetDirectoryName(fileName) ?? string.Empty,
                    InvalidatePolicy.ForceRefresh);
            }
		}

		/// <summary>
		/// Invalidates the given file name directory parent, causing a (local) refresh on next access.
		/// </summary>
		/// <param name="fileName">File name.</param>
		internal static async Task InvalidateParentDirectory(string fileName)
		{
			if (fileName != null)
			{
                // clear cached file items/cache paths
                lastFileAccessed = new CachedFileItem(null, null);
                lastCachePathAccessed = new CachedFilePath(null, null);

                await DirectoryCache.InvalidateDirectory(
					Path.GetDirectoryName(fileName) ?? string.Empty,
                    InvalidatePolicy.ExpireLocal);
            }
		}

		/// <summary>
		/// Deletes the given directory and it's parent.
		/// </summary>
		/// <returns>The directory.</returns>
		/// <param name="directoryName">Directory name.</param>
		internal static void DeleteDirectory(string directoryName)
		{
			if (directoryName != null)
			{
                // clear cached file items/cache paths
                lastFileAccessed = new CachedFileItem(null, null);
                lastCachePathAccessed = new CachedFilePath(null, null);

                // The last-hit caches were just cleared, so this lookup goes to the directory
                // cache. The entry is removed from its parent's listing first, then the
                // directory's own cached listing is dropped.
                if (GetFile(directoryName) is GalsatecFile directory)
				{
					DeleteFile(Path.GetDirectoryName(directoryName) ?? string.Empty, directory);
				}

				DirectoryCache.DeleteDirectory(directoryName);
			}
		}
		#endregion

		#region Item and Path data

		/// <summary>
		/// Gets a share for the given file.
		/// </summary>
		/// <returns><c>true</c> if a share match is found, <c>false</c> otherwise.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="serverShare">An out param for the server share as a galsatec share object.</param>
		/// <param name="serverPath">An out param for the server path as a server API compliant path (i.e. uses /).</param>
		internal static bool GetServerPath(string fileName, out GalsatecShare serverShare, out string serverPath)
		{
			if (fileName != null)
			{
				FileItem file = GetFile(fileName);
				if (file != null)
				{
					// The share may not be found for the item's id, but a found item still returns
					// true.
					serverShare = FileSystemManager.ShareForId(file.ItemShareId);
					serverPath = file.ItemServerPath;
					return true;
				}

                // the server path is stored in the upload as a convenience
                DBUploadItem uploadItem = GalsatecDatabase.Uploads.GetLatestUploadItem(fileName);
				// An upload only counts if its share is still known.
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

		/// <summary>
		/// Gets a share for the parent directory of a given file.
		/// </summary>
		/// <returns><c>true</c> if a share match is found, <c>false</c> otherwise.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="serverShare">An out param for the server share as a galsatec share object.</param>
		/// <param name="serverPath">An out param for the server path as a server API compliant path.</param>
		internal static bool GetServerDirectory(string fileName, out GalsatecShare serverShare, out string serverPath)
		{
			if (fileName != null)
			{
				string searchDirectory = Path.GetDirectoryName(fileName);
				if (searchDirectory != null)
				{
					FileItem item = GetFile(searchDirectory);

					if (item != null)
					{
						serverShare = FileSystemManager.ShareForId(item.ItemShareId);

						// Both the share and a server path are required. Otherwise both outputs
						// are null.
						if (serverShare != null && item.ItemServerPath != null)
						{
							serverPath = item.ItemServerPath;
							return true;
						}
					}
				}
			}

			serverShare = null;
            serverPath = null;
			return false;
		}

		/// <summary>
		/// Gets the file and folder information for the given file or folder path.
		/// </summary>
		/// <returns>The file information.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="cachePath">Cache path.</param>
		/// <param name="info">Info.</param>
		internal static FileInformation GetFileInformation(string fileName, string cachePath, IDokanFileInfo info)
		{
            return GetFileInformation(fileName, cachePath, SystemSettings.Cache.MaxCacheAgeForFile, info);
		}

		/// <summary>
		/// Gets the file and folder information for the given file or folder path.
		/// </summary>
		/// <returns>The file information.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="cachePath">Cache path.</param>
		/// <param name="customMaxcacheAge">Custom max cache age.</param>
		/// <param name="info">Info.</param>
		internal static FileInformation GetFileInformation(string fileName, string cachePath, TimeSpan customMaxcacheAge, IDokanFileInfo info)
		{
			// The root and anything that resolves to the cache root report the root's attributes
			// and times, with length 0.
			if ((fileName == SystemSettings.FileSystem.LocalPathSeparatorString) ||
                (cachePath == SystemSettings.Cache.Directory))
			{
				FileInformation rootAttributes = FileSystemManager.RootFileInfo;

				return new FileInformation
				{
                    FileName = Path.GetFileName(fileName),
                  	Attributes = rootAttributes.Attributes,
					CreationTime = rootAttributes.CreationTime,
					LastAccessTime = rootAttributes.LastAccessTime,
					LastWriteTime = rootAttributes.LastWriteTime,
					Length = 0
				};
			}

			// The name is lower-cased before the substring test, so the match ignores case.
			if (fileName.ToLower().Contains("desktop.ini"))
			{
                return DesktopIniManager.GetFileInformationForDesktopIni(fileName);
			}

			FileItem file = GetFile(fileName, customMaxcacheAge, info);

			if (file == null)
			{
				// Offline files are consulted only when the online lookup fails.
				if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName))
				{
					GalsatecFile offlineFile = OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(fileName);
					if (offlineFile != null)
					{
						return offlineFile.ItemFileInfo();
					}
				}

				// no file, fall back to the information of the cache path
				return FileSystemUtils.FileInformationForCachePath(fileName, cachePath);
			}

			if (file.ItemIsDirectory || file.IsShortcutLink)
			{
				if (file is GalsatecPointer pointer)
				{
					return pointer.ItemFileInfo();
				}

				return file.ItemFileInfo();
			}

			// For an open file, OpenFileManager's modification time and size replace the cached
			// ones. The other fields come from the cached item.
			if (OpenFileManager.GetModifiedAttributes(fileName, out DateTime lastModified, out long fileSizeBytes))
			{
                FileInformation currentFileInfo = file.ItemFileInfo();

				currentFileInfo.LastWriteTime = lastModified;
				currentFileInfo.Length = fileSizeBytes;

				return currentFileInfo;
			}

			// For a file with a pending upload, the local cache file's information is reported
			// instead of the server item's.
			if (GalsatecDatabase.Uploads.ContainsFileName(fileName))
			{
				return FileSystemUtils.FileInformationForCachePath(fileName, cachePath);
			}

			return file.ItemFileInfo();
		}

		/// <summary>
		/// Gets the attributes for the given file or folder path.
		/// </summary>
		/// <returns>The attributes.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="cachePath">Cache path.</param>
		/// <param name="info">Info.</param>
		internal static FileAttributes GetAttributes(string fileName, string cachePath, IDokanFileInfo info)
		{
			return GetFileInformation(fileName, cachePath, info).Attributes;
		}

		#endregion

		#region File System Queries

		/// <summary>
		/// Checks if a directory exists.
		/// </summary>
		/// <returns><c>true</c>, if directory exists, <c>false</c> otherwise.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="cachePath">Cache path.</param>
		internal static bool DirectoryExists(string fileName, string cachePath)
		{
			// Ignored names are reported as missing before any lookup runs.
			if (FileSystemUtils.ShouldIgnoreFile(fileName, cachePath))
            {
				return false;
			}
			
            // this happens for explorer folder/file navigation to root server directory
			if (fileName == SystemSettings.FileSystem.LocalPathSeparatorString)
			{
				return true;
            }

			FileItem file = GetFile(fileName);
			if (file != null)
			{
				// An existing item that is a file answers false here, even if an offline directory
				// has the same path.
				return file.ItemIsDirectory;
			}

			if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName))
			{
				GalsatecFile offlineFile = OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(fileName);
				return (offlineFile != null && offlineFile.ItemIsDirectory);
			}

			return false;
        }

		/// <summary>
		/// Checks if a file exists.
		/// </summary>
		/// <returns><c>true</c>, if file exists, <c>false</c> otherwise.</returns>
		/// <param name="fileName">File name.</param>
		/// <param name="cachePath">Cache path.</param>
		internal static bool FileExists(string fileName, string cachePath)
		{
            // this happens for explorer folder/file navigation to root server directory
            if (fileName == SystemSettings.FileSystem.LocalPathSeparatorString)
			{
				return true;
			}

			string normalizedFileName = fileName.ToLower();

			// These names are decided by DesktopIniManager alone and never reach the upload table
			// or the directory cache.
			if (normalizedFileName.Contains("desktop.ini") ||
                normalizedFileName.Contains("autorun.inf"))
			{
				return DesktopIniManager.ShouldDesktopIniExist(fileName);
			}

			// this check must come before the GetFile(fileName) as many of
			// our uploads are non-conflicting with our server files
			if (GalsatecDatabase.Uploads.ContainsFileName(fileName))
			{
				return true;
			}

			if (GetFile(fileName) != null)
			{
				return true;
			}

			if (OfflineFilesManager.Filesystem.IsOfflineFileForDrivePath(fileName))
			{
				return OfflineFilesManager.Filesystem.FindOfflineFileForDrivePath(fileName) != null;
			}

            // this could be a read only cache hit... (could be to a file that has been removed since caching)
            if (FileSystemUtils.IsCacheFileOnline(cachePath))
			{
				return true;
			}

			return false;
        }

		internal static string FindDrivePathForLink(GalsatecShare share, string serverPath, out bool refreshing)
		{
			// always resolve this relative to the root, by adding a leading slash
			serverPath = Path.Combine(
				SystemSettings.FileSystem.RemotePathSeparatorString,
                serverPath);

            // find share name directory in virtual file system (could also have duplicates of course)
			string searchDirectory = FileSystemManager.PathForShareName(share.Name, true);

			// if we're targeting the root, we're done!
			// if we're not targeting the root, and the root contains actual content and not another share (i.e. hybrid view) it could contain the target, need to seek inside out...
			if (serverPath.Length == 1)
			{
				refreshing = false;
				return searchDirectory;
			}

			return FindDrivePathForLinkOnShareWithNonUniqueContent(searchDirectory, serverPath, out refreshing);
		}

        /// <summary>
        /// Maps a server path to the drive path of its parent directory within the given share.
        /// </summary>
        /// <returns>The drive path of the parent directory.</returns>
        /// <param name="share">Share.</param>
        /// <param name="serverPath">Server path.</param>
        private static string MapServerPathToParentDrivePath(GalsatecShare share, string serverPath)
        {
            // Example: with my-files on, share "Docs" and a parent directory "a", the result is
            // "\" + MyFilesDir.Name + "\Docs\a". Each component is converted with
            // GetDriveNameForServerName.
            string parentDirectory = Path.GetDirectoryName(serverPath);

            string drivePath = SystemSettings.FileSystem.LocalPathSeparatorString;

            // add myfiles subdir
            if (Configuration.UseMyFiles)
            {
                drivePath += FileSystemManager.MyFilesDir.Name + SystemSettings.FileSystem.LocalPathSeparatorString + share.Name;
            }
            else
            {
                drivePath += share.Name;
            }

            // add additional dirs, sanitizing their names for the drive
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                string[] components = parentDirectory.Split(SystemSettings.FileSystem.LocalPathSeparator, StringSplitOptions.None);

                foreach (string component in components)
                {
                    string name = DriveUtils.GetDriveNameForServerName(component, null);
                    drivePath += SystemSettings.FileSystem.LocalPathSeparatorString + name;
                }
            }

            return drivePath;
        }

        private static FileItem FindMatchingFile(string directoryName, string fileName, TimeSpan customMaxCacheAge, IDokanFileInfo info)
		{
			// The root listing comes from FileSystemManager and never from the directory cache.
			if (directoryName == SystemSettings.FileSystem.LocalPathSeparatorString)
			{
				return GalsatecUtils.FindMatchingFile(FileSystemManager.RootContents, fileName);
			}

			if (Configuration.UseMyFiles)
			{
				// for offline files support
				if ((FileSystemManager.GetRootDirectoryMatching(directoryName) is GalsatecPseudoFileItem pseudoFile) &&
				    (pseudoFile.ContentProvider != null))
				{
					return GalsatecUtils.FindMatchingFile(pseudoFile.ContentProvider(), fileName);
				}
			}

			// look into the directory cache for it
			return DirectoryCache.FindMatchingFile(directoryName, fileName, customMaxCacheAge, info);
        }

		private static IList<FileItem> FindMatchingFiles(string directoryName, string searchPattern, TimeSpan customMaxCacheAge, out bool refreshing, IDokanFileInfo info)
		{
            if (directoryName == SystemSettings.FileSystem.LocalPathSeparatorString)
			{
                // Listings built in memory are never refreshing.
                refreshing = false;
				return GalsatecUtils.FindMatchingFiles(FileSystemManager.RootContents, searchPattern);
			}

			if (Configuration.UseMyFiles)
			{
				// for offline files support
				if ((FileSystemManager.GetRootDirectoryMatching(directoryName) is GalsatecPseudoFileItem pseudoFile) &&
				    (pseudoFile.ContentProvider != null))
				{
                    refreshing = false;
                    return GalsatecUtils.FindMatchingFiles(pseudoFile.ContentProvider(), searchPattern);
                }
            }

            return DirectoryCache.FindMatchingFiles(directoryName, searchPattern, customMaxCacheAge, out refreshing, info);
		}

		private static string FindDrivePathForLinkOnShareWithNonUniqueContent(string searchDirectory, string serverPath, out bool refreshing)
		{
			// Any listing age is accepted. The refreshing flag reflects the last directory that
			// was listed.
			foreach (FileItem file in FindMatchingFiles(searchDirectory, "*", TimeSpan.MaxValue, out refreshing, null))
			{
				// the file we're looking for
				if (string.Equals(serverPath, file.ItemServerPath, StringComparison.OrdinalIgnoreCase))
				{
					return Path.Combine(searchDirectory, file.ItemName);
				}

                // file is a subdirectory of the file we're looking for?
                if (file.ItemIsDirectory)
				{
                    // The trailing separator keeps "/ab" from counting as a container for
                    // "/abc/x". Only a directory whose path plus the separator is a prefix of the
                    // target is descended, one level per recursion.
                    string containing = file.ItemServerPath + SystemSettings.FileSystem.RemotePathSeparatorString;

                    if (serverPath.StartsWith(containing))
					{
						// we should have the right path for this file (a file or directory contains match)
						searchDirectory = Path.Combine(searchDirectory, file.ItemName);
						return FindDrivePathForLinkOnShareWithNonUniqueContent(searchDirectory, serverPath, out refreshing);
					}
				}
			}

			// nothing found
			return null;
		}
		#endregion

		#region Nested type: CachedFileItem
		/// <summary>
		/// A simple class that holds for caching, a file item by filename used extensively in dokan open file call.
		/// </summary>
		private class CachedFileItem
		{
			/// <summary>
			/// TimeCached uses local time, and Age is measured against it on every Matches call.
			/// </summary>
			public CachedFileItem(string fileName, FileItem fileItem)
			{
				FileName = fileName;
				FileItem = fileItem;

				TimeCached = DateTime.Now;
            }

			public string FileName { get; private set; }
			public FileItem FileItem { get; private set; }
            public DateTime TimeCached { get; private set; }

			public TimeSpan Age => DateTime.Now.Subtract(TimeCached);
            
			/// <summary>
			/// Names are compared ignoring case, as on the drive. An entry with a null name never
			/// matches a non-null name.
			/// </summary>
			public bool Matches(string fileName, TimeSpan maxAge)
			{
                return Age <= maxAge && string.Equals(FileName, fileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A simple class that holds for caching, a path by filename used extensively in dokan disk IO calls (to read and write data by file handle).
        /// </summary>
        private class CachedFilePath
		{
			/// <summary>
			/// Path hits carry no age. They stay valid until the name changes or a delete,
			/// invalidate or clear replaces them.
			/// </summary>
			public CachedFilePath(string fileName, string cachePath)
            {
				FileName = fileName;
                CachePath = cachePath;
			}

			public string FileName { get; private set; }
			public string CachePath { get; private set; }

            public bool Matches(string fileName)
			{
                return string.Equals(FileName, fileName, StringComparison.OrdinalIgnoreCase);
            }
        }
        #endregion
    }
}
