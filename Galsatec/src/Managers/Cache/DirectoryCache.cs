/*
 * Keeps a process-wide map from a hashed directory path to GalsatecDirectory objects and sends
 * directory lookups and change notifications to them. FindMatchingFile and FindMatchingFiles
 * handle the root path and "My Files" pseudo-directories separately. For any other path they fetch
 * the cached directory, or build and cache one from FileSystemCache and the share list, and then
 * block on its async search. Upload, add, delete and invalidate notifications only reach
 * directories that are already cached; uncached paths are silently ignored. All reads and writes
 * of the map lock on the dictionary instance itself.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Galsatec.Managers.Cache
{
    class DirectoryCache
    {
        /// <summary>
        /// Keys come from CryptUtils.GetMD5HashForPath. Entries are added only by
        /// GetCachedDirectoryForPath and removed by DeleteDirectory or ClearAll.
        /// </summary>
        static Dictionary<string, GalsatecDirectory> directories = new Dictionary<string, GalsatecDirectory>();

        /// <summary>
        /// Copies the values under the lock, so the lock is not held across each await and changes
        /// to the map during the loop cannot break enumeration. Matching share roots are refreshed
        /// one after another. The callback fires before each refresh, and a failing directory is
        /// logged and skipped.
        /// </summary>
        internal static async Task InvalidateShareDirectoriesWithServiceAuthRequired (bool serviceAuthRequired, InvalidatingShareCallback progressCallback)
        {
            //Loop through all directories, and invalidate them
            List<GalsatecDirectory> directoryClones;
            lock (directories)
                directoryClones = new List<GalsatecDirectory>(directories.Values);
            foreach (var directory in directoryClones)
            {
                try {
                    if (directory.IsRootOfShare && directory.IsServiceAuthRequired == serviceAuthRequired) { 
                        Logger.i($"DirectoryCache[REFRESH]: {directory}");
                        progressCallback?.Invoke(directory.Share, directory.DrivePath);
                        await directory.Invalidate(InvalidatePolicy.ForceRefresh, updateExplorer: true, clearCachedContent: true);
                    }
                }
                catch (Exception ex) {
                    Logger.w($"DirectoryCache: Failed to refresh '{directory}'. Reason: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Swaps in a new instance instead of clearing. Code that already holds the old instance,
        /// such as a running invalidation snapshot, keeps working on the old entries.
        /// </summary>
        internal static void ClearAll()
        {
            directories = new Dictionary<string, GalsatecDirectory>();
        }

        /// <summary>
        /// Does nothing for paths that are not cached or cannot be hashed. Unlike the share refresh
        /// above, it passes clearCachedContent as false.
        /// </summary>
        internal static async Task InvalidateDirectory (string directory, InvalidatePolicy invalidatePolicy, bool updateExplorer = false)
        {
            var directoryKey = CryptUtils.GetMD5HashForPath(directory);
            if (directoryKey != null && (TryGetCachedDirectory(directoryKey, out var serverDirectory)))
                await serverDirectory.Invalidate(invalidatePolicy, updateExplorer, false);
        }

        private static bool TryGetCachedDirectory(string directoryKey, out GalsatecDirectory serverDirectory)
        {
            lock (directories)
                return directories.TryGetValue(directoryKey, out serverDirectory);
        }

        internal static void UploadedItem (DBUploadItem uploadItem)
        {
            // GetDirectoryName returns null for a root path, so uploads at the root are not routed
            // to any directory.
            var parentDir = Path.GetDirectoryName(uploadItem.FileName);
            if (parentDir != null)
            {
                var parentDirKey = CryptUtils.GetMD5HashForPath(parentDir);
                if (parentDirKey != null && (TryGetCachedDirectory(parentDirKey, out var serverDirectory)))
                    serverDirectory.UploadedItem(uploadItem);
            }
        }

        internal static void AddFile (string parentDirectory, GalsatecFile file)
        {
            var parentDirKey = CryptUtils.GetMD5HashForPath(parentDirectory);
            if (parentDirKey != null && (TryGetCachedDirectory(parentDirKey, out var serverDirectory)))
                serverDirectory.AddFile(file);
        }

        internal static void DeleteFile (string parentDirectory, GalsatecFile file)
        {
            if (parentDirectory != null)
            {
                var parentDirKey = CryptUtils.GetMD5HashForPath(parentDirectory);
                if (parentDirKey != null && (TryGetCachedDirectory(parentDirKey, out var serverDirectory)))
                    serverDirectory.DeleteFile(file);
            }
        }

        /// <summary>
        /// Returns true when the path cannot be hashed. Otherwise it returns whether an entry was
        /// actually removed, so false means nothing was cached for that path.
        /// </summary>
        internal static bool DeleteDirectory (string directoryName)
        {
            var directoryKey = CryptUtils.GetMD5HashForPath(directoryName);
            if (directoryKey == null)
                return true;
            lock (directories)
                return directories.Remove(directoryKey);
        }

        /// <summary>
        /// The cases are checked in order: a null directory, the root separator (RootContents), a
        /// "My Files" pseudo root (its ContentProvider), and then the server directory cache. The
        /// async search runs through Task.Run and is waited on synchronously. GetResult rethrows
        /// the original exception rather than an AggregateException.
        /// </summary>
        internal static FileItem FindMatchingFile (string directory, string fileName, TimeSpan customMaxCacheAge, IDokanFileInfo info)
        {
            if (directory == null)
                return null;

            if (directory.Equals(SystemSettings.FileSystem.LocalPathSeparatorString)) {
                return GalsatecUtils.FindMatchingFile(FileSystemManager.RootContents, fileName);
            }

            if (Configuration.UseMyFiles)
            {
                // The "as" cast yields null for anything that is not a pseudo item, so those paths
                // fall through to the server lookup.
                var myFilesDirectory = FileSystemManager.GetRootDirectoryMatching(directory) as GalsatecPseudoFileItem;
                if (myFilesDirectory != null)
                {
                    if (myFilesDirectory.ContentProvider == null)
                    {
                        Logger.w("DirectoryCache: Failed to find matching file for " + myFilesDirectory.Name + ". Reason: Null ContentProvider");
                        return null;
                    }
                    return GalsatecUtils.FindMatchingFile(myFilesDirectory.ContentProvider(), fileName);
                }
            }

            var serverDirectory = GetCachedDirectoryForPath(directory, info);
            if (serverDirectory == null)
                return null;

            return Task.Run(() => serverDirectory.FindMatch(fileName, customMaxCacheAge, info)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The refreshing flag is set on every path. It can only be true when it comes from a
        /// server directory search result.
        /// </summary>
        internal static IList<FileItem> FindMatchingFiles (string directory, string pattern, TimeSpan customMaxCacheAge, out bool refreshing, IDokanFileInfo info)
        {
            if (directory == null)
            {
                refreshing = false;
                return new List<FileItem>();
            }

            if (directory.Equals(SystemSettings.FileSystem.LocalPathSeparatorString))
            {
                refreshing = false;
                return GalsatecUtils.FindMatchingFiles(FileSystemManager.RootContents, pattern);
            }

            if (Configuration.UseMyFiles)
            {
                var myFilesDir = FileSystemManager.GetRootDirectoryMatching(directory) as GalsatecPseudoFileItem;
                if (myFilesDir != null)
                {
                    refreshing = false;
                    if (myFilesDir.ContentProvider == null)
                    {
                        Logger.w("DirectoryCache: Failed to find matching files for " + myFilesDir.Name + ". Reason: Null ContentProvider");
                        return new List<FileItem>();
                    }
                    return GalsatecUtils.FindMatchingFiles(myFilesDir.ContentProvider(), pattern);
                }
            }

            var serverDirectory = GetCachedDirectoryForPath(directory, info);
            if (serverDirectory == null)
            {
                refreshing = false;
                return new List<FileItem>();
            }

            var matches = Task.Run(() => serverDirectory.FindMatches(pattern, customMaxCacheAge, info)).GetAwaiter().GetResult();
            refreshing = matches.Refreshing;
            return matches.MatchedItems;
        }

        /// <summary>
        /// The lock is released while the entry is built. Two threads that miss on the same key can
        /// therefore both build one, and the indexer assignment lets the later one replace the
        /// earlier without throwing. A miss is counted in the stats only when an entry was actually
        /// created. Any exception is logged and treated as not found.
        /// </summary>
        private static GalsatecDirectory GetCachedDirectoryForPath (string directoryPath, IDokanFileInfo info)
        {
            try
            {
                var directoryKey = CryptUtils.GetMD5HashForPath(directoryPath);
                if (directoryKey == null)
                    return null;

                // Look up folder in cache, first examining base directories
                lock (directories) {
                    if (directories.TryGetValue(directoryKey, out var serverDirectory)) {
                        MetadataStatsManager.LocalRequestCacheHitResult(hitCache: true);
                        return serverDirectory;
                    }
                }
                
                // If path not cached fetch it first
                var newServerDirectory = createCacheEntryForDirectory(directoryPath, info);
                if (newServerDirectory != null) {
                    lock (directories) {
                        MetadataStatsManager.LocalRequestCacheHitResult(hitCache: false);
                        directories[directoryKey] = newServerDirectory;
                    }
                }
                return newServerDirectory;
            }
            catch (Exception ex) {
                Logger.w("DirectoryCache: Failed to retrieve cache. Error=" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A share maps to a directory at the share root with an empty relative path. A file item
        /// with a FullPath looks up its share by ShareId. Anything else, including an unknown
        /// share, yields null and nothing is cached.
        /// </summary>
        private static GalsatecDirectory createCacheEntryForDirectory (string directory, IDokanFileInfo info)
        {
            var file = FileSystemCache.GetFile(directory, info);
            if (file == null)
                return null;

            if (file is GalsatecShare share)
                return new GalsatecDirectory(directory, share, "");

            if (file is GalsatecFile f && (f.FullPath != null))
            {
                share = FileSystemManager.ShareForId(f.ShareId);
                if (share != null)
                    return new GalsatecDirectory(directory, share, f.FullPath);
            }

            return null;
        }
    }
}
