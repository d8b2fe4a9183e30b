using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Cache
{
    /// <summary>
    /// Keys are MD5 hashes of the directory path, so every lookup must hash the path in the same
    /// way as when the entry was added.
    /// </summary>
    internal class DirectoryCache
    {
        private static Dictionary<string, GalsatecDirectory> directories = new Dictionary<string, GalsatecDirectory>();

        /// <summary>
        /// A new dictionary is assigned rather than the old one being cleared. A caller already
        /// holding the old instance, including a lock taken on it, keeps working with that
        /// instance.
        /// </summary>
        internal static void ClearAll()
        {
            directories = new Dictionary<string, GalsatecDirectory>();
        }

        internal static void InvalidateDirectory(string directory, bool forceRefresh)
        {
            string directoryId = GalsatecUtils.GetMD5HashForPath(directory);
            if (TryGetCachedDirectory(directoryId, out var cachedDirectory))
            {
                cachedDirectory.Invalidate(forceRefresh);
            }
        }

        /// <summary>
        /// The item is passed to the cached parent rather than the parent being invalidated, so an
        /// upload doesn't force a full resync of the folder. If the parent isn't cached, nothing
        /// happens.
        /// </summary>
        internal static void UploadedItem(DBUploadItem uploadItem)
        {
            //Move rather than invalidate (as this would force cache sync).
            var directory = Path.GetDirectoryName(uploadItem.FileName);
            if (directory != null)
            {
                string parentId = GalsatecUtils.GetMD5HashForPath(directory);
                if (TryGetCachedDirectory(parentId, out var cachedDirectory))
                {
                    cachedDirectory.UploadedItem(uploadItem);
                }
            }
        }

        /// <summary>
        /// Add a file to a given directory. Note that this should only be necessary when creating special file types
        /// that won't be returned by the underlying WCF requests (eg. empty folders created by mkdir)
        /// </summary>
        /// <param name="parentDirectory">The directory to add the file to</param>
        /// <param name="file">The file to add to the directory</param>
        internal static void AddFile(string parentDirectory, GalsatecFile file)
        {
            if(parentDirectory != null)
            {
                string parentId = GalsatecUtils.GetMD5HashForPath(parentDirectory);
                if (TryGetCachedDirectory(parentId, out var cachedDirectory))
                {
                    cachedDirectory.AddFile(file);
                }
            }
        }

        /// <summary>
        /// Deletes a file from a given directory. Note that this should only be necessary when creating special file 
        /// types that won't be returned by the underlying WCF requests (eg. empty folders created by mkdir)
        /// </summary>
        /// <param name="parentDirectory">The directory to delete the file from</param>
        /// <param name="file">The file to delete from the directory</param>
        internal static void DeleteFile(string parentDirectory, GalsatecFile file)
        {
            if (parentDirectory != null)
            {
                string parentId = GalsatecUtils.GetMD5HashForPath(parentDirectory);
                if (TryGetCachedDirectory(parentId, out var cachedDirectory))
                {
                    cachedDirectory.DeleteFile(file);
                }
            }
        }

        private static bool TryGetCachedDirectory(string directoryId, out GalsatecDirectory cachedDirectory)
        {
            lock (directories)
            {
                return directories.TryGetValue(directoryId, out cachedDirectory);
            }
        }

        /// <summary>
        /// Deletes a directory cache entry
        /// </summary>
        /// <param name="directoryName">The directory name to remove from cache</param>
        internal static bool DeleteDirectory(string directoryName)
        {
            string directoryId = GalsatecUtils.GetMD5HashForPath(directoryName);
            lock (directories)
            {
                return directories.Remove(directoryId);
            }
        }

        /// <summary>
        /// Lookups are resolved in order: the drive root first, then My Files pseudo directories,
        /// then the cached listing. A null directory gives null.
        /// </summary>
        internal static FileItem FindMatchingFile(string directory, string fileName, TimeSpan customMaxCacheAge)
        {
            if (directory == null)
                return null;

            if (directory.Equals(SystemSettings.FileSystem.LocalPathSeparator))
            {
                return GalsatecUtils.FindMatchingFile(FileSystemManager.RootContents, fileName);
            }

            if (Configuration.UseMyFiles)
            {
                if(FileSystemManager.GetRootDirectoryMatching(directory) is GalsatecPseudoDir pseudoDir)
                {
                    return GalsatecUtils.FindMatchingFile(pseudoDir.ContentProvider(), fileName);
                }
            }

            //Cache directory
            var matchingFolder = getCachedDirectoryForPath(directory);
            return matchingFolder?.FindMatch(fileName, customMaxCacheAge);
        }

        /// <summary>
        /// Returns an empty list rather than null when nothing matches or no listing could be
        /// built.
        /// </summary>
        internal static IList<FileItem> FindMatchingFiles(string directory, string pattern, TimeSpan customMaxCacheAge)
        {
            if (directory == null)
                return new List<FileItem>();

            if (directory.Equals(SystemSettings.FileSystem.LocalPathSeparator))
            {
                return GalsatecUtils.FindMatchingFiles(FileSystemManager.RootContents, pattern);
            }

            if (Configuration.UseMyFiles)
            {
                if (FileSystemManager.GetRootDirectoryMatching(directory) is GalsatecPseudoDir pseudoDir)
                {
                    return GalsatecUtils.FindMatchingFiles(pseudoDir.ContentProvider(), pattern);
                }
            }

            //Cache directory
            var matchingFolder = getCachedDirectoryForPath(directory);
            if (matchingFolder == null)
                return new List<FileItem>();
            return matchingFolder.FindMatches(pattern, customMaxCacheAge);
        }


        /// <summary>
        /// Returns the cached version of the directory for the given directory path, if there is no cache
        /// one will be created and returned (from the file system cache)
        /// </summary>
        /// <param name="directoryPath">The directory path</param>
        /// <returns>The cached folder</returns>
        private static GalsatecDirectory getCachedDirectoryForPath(string directoryPath)
        {
            try
            {
                string directoryId = GalsatecUtils.GetMD5HashForPath(directoryPath);

                lock (directories)
                {
                    //Use cache if there directory appears in the cache, otherwise create and add to the cache
                    if (directories.TryGetValue(directoryId, out var cachedDirectory))
                        return cachedDirectory;
                }

                var cacheEntry = createCacheEntryForDirectory(directoryPath);
                if (cacheEntry != null)
                {
                    lock (directories)
                    {
                        if (!directories.ContainsKey(directoryId))
                            directories.Add(directoryId, cacheEntry);
                    }
                }
                return cacheEntry;
            }
            catch (Exception e)
            {
                Logger.w("DirectoryCache: Failed to retrieve cache. Error=" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Create a the FolderContents object which will cache the directory specified.
        /// This call will perform an initial request to download folder contents upfront to create the cache
        /// </summary>
        /// <param name="directory">The directory to get contents for</param>
        private static GalsatecDirectory createCacheEntryForDirectory(string directory)
        {
            var item = FileSystemCache.GetFile(directory);
            if(item == null)
                return null;

            if (item is GalsatecShare share)
            {
                //Directory is share root (include LabelName (to allow for expected drive name when empty))
                return new GalsatecDirectory(directory, share, "");
            }
            else if (item is GalsatecFile file)
            {
                share = FileSystemManager.ShareForId(file.ShareId);
                if (share != null)
                {
                    //Directory isn't share root
                    return new GalsatecDirectory(directory, share, file.FullPath);
                }
            }

            return null;
        }
    }
}
