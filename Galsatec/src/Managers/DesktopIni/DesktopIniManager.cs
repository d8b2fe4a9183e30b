using DokanNet;
using Galsatec.Managers.Cache;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Galsatec.Managers.DesktopIni
{
    /// <summary>
    /// Serves folder icon settings for the mounted drive: answers Dokan queries for desktop.ini and
    /// creates the desktop.ini files for the virtual directories before Explorer reads them.
    /// </summary>
    public static class DesktopIniManager
    {
        #region Consts

        public const string DesktopIniFileName = "desktop.ini";

        #endregion

        #region Properties

        public static DesktopIniFileItem MyFilesDesktopIniFile => DesktopIniFileItem.MyFilesInstance;

        public static DesktopIniFileItem BookmarksDesktopIniFile => DesktopIniFileItem.BookmarksInstance;

        public static DesktopIniFileItem OfflineFilesDesktopIniFile => DesktopIniFileItem.OfflineFilesInstance;

        #endregion

        #region FileItem

        // Returns a new DesktopIniFileItem instance for the given share.
        //
        // The returned instance should not be stored anywhere, it just contains information for the given share.
        // Its associated properties points to the tree item's share properties, so the information is always up to date.
        //
        public static FileItem GetDesktopIniFileItem(GalsatecShare share)
        {
            return DesktopIniFileItem.CreateForShare(share);
        }

        // Used to copy desktop.ini to temp path while accessing file in the Galsatec mount.
        // See GetDesktopIniFileItem and GalsatecSecondaryDownload.GetPath for more information.
        //
        // Returns the path where the desktop.ini should exist.
        //
        public static string? GetCachePathForDesktopIni(string fileName)
        {
            // Any name other than desktop.ini has no cache location, so null tells the caller to
            // treat the request as an ordinary file.
            if (!string.Equals(System.IO.Path.GetFileName(fileName), DesktopIniFileName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A share with an icon keeps its desktop.ini under a directory named by ItemShareId
            // inside the cache directory. This check comes before the virtual directory lookup, so
            // a share's own file always takes priority.
            var share = FileSystemUtils.ShareForFileName(fileName);
            if (share != null && share.Icon != null)
            {
                return System.IO.Path.Combine(SystemSettings.Cache.Directory, share.ItemShareId, DesktopIniFileName);
            }

            var virtualDesktopIniPath = DesktopIniUtils.GetVirtualDirectoryDesktopIniPath(fileName);
            if (virtualDesktopIniPath != null)
            {
                return virtualDesktopIniPath;
            }

            // When the name is neither a share with an icon nor a virtual directory, there is no
            // cache location for its desktop.ini.
            return null;
        }

        // Check if the cache file exists
        private static (string? path, bool exists) GetCachePathForDesktopIniWithExists(string fileName)
        {
            var cachePath = GetCachePathForDesktopIni(fileName);
            // The path is returned even when the file is missing, so callers can still use it as
            // the place to write.
            return (cachePath, cachePath != null && System.IO.File.Exists(cachePath));
        }

        // Called by Dokan, when we receive a FindFilesWithPattern or GetFileInformation with fileName="desktop.ini"
        // 
        // Returns a FileInformation for the desktop.ini file. If the file does not exist, creates a stub desktop.ini file with the correct attributes and content.
        public static FileInformation GetFileInformationForDesktopIni(string fileName)
        {
            var (desktopIniPath, cacheFileExists) = GetCachePathForDesktopIniWithExists(fileName);

            // If desktop.ini exists in the cache path, return its file information showing it as not hidden or system file.
            if (cacheFileExists && desktopIniPath != null)
            {
                // A cached file is reported as Real, which makes Dokan report its actual size and
                // timestamps.
                var cachedIniFileInfo = new System.IO.FileInfo(desktopIniPath);
                return DesktopIniUtils.CreateDesktopIniFileInformation(DesktopIniUtils.DesktopIniFileType.Real, cachedIniFileInfo);
            }

            // We haven't created our desktop.ini at this point (either because we didn't get to it yet or because it's a shared directory / virtual directory with no desktop.ini on server)

            // If desktop.ini should exist, but doesn't yet, then report a virtual desktop.ini file with hidden and system attributes.
            // This is because, at runtime, the galsatec filesystem is not the one providing the icon. It's still the server.
            //
            // Because of this, we can't advertise desktop.ini as hidden and system file, otherwise Explorer will request a refresh
            // immediately after the file is written to cache, resulting in the default directory icon to be shown.
            //
            if (ShouldDesktopIniExist(fileName))
            {
                return DesktopIniUtils.CreateDesktopIniFileInformation(DesktopIniUtils.DesktopIniFileType.Virtual);
            }

            // We have a fallback desktop.ini file for truly virtual directories like Tags, or for offline/hydrating directories/files without desktop.ini from server
            // This desktop.ini is meant as a fallback only untile we get the real file from the server.
            //
            return DesktopIniUtils.CreateDesktopIniFileInformation(DesktopIniUtils.DesktopIniFileType.Fallback);
        }

        // If true, the desktop.ini file should exist, either because it references a custom share, or one of the virtual directories.
        // In both cases, desktop.ini is used to define the icon of the directory.
        public static bool ShouldDesktopIniExist(string fileName)
        {
            // This applies the same name filter as GetCachePathForDesktopIni, so any other file
            // name always yields false.
            if (!string.Equals(System.IO.Path.GetFileName(fileName), DesktopIniFileName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var share = FileSystemUtils.ShareForFileName(fileName);
            if (share != null && share.Icon != null)
            {
                // For a share with an icon, only the file on disk counts. A share whose icon has
                // not been written yet returns false, and the caller then falls back to the
                // Fallback file information.
                return System.IO.File.Exists(System.IO.Path.Combine(SystemSettings.Cache.Directory, share.ItemShareId, DesktopIniFileName));
            }

            // We only care about file existence here because this method should return false when the fake icon was not created yet, for example
            // while hydrating (if local directory doesn't exist at all, ignore this step).
            if (DesktopIniUtils.VirtualDirectoryDesktopIniExists(fileName))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Create

        // Creates desktop.ini files for virtual directories such as My Files, Offline Files, etc.
        public static async Task<bool> CreateDesktopIniForVirtualDirectories()
        {
            // Any exception while the tasks are being set up or run is logged, and the method
            // returns false instead of throwing to the startup code.
            try
            {
                var tasks = new List<Task<bool>>();

                // Bookmarks are never added here, even though CreateDesktopIniForBookmarks exists
                // below.
                if (Configuration.UseMyFiles)
                {
                    tasks.Add(CreateDesktopIniForMyFiles());
                }
                if (Configuration.UseOfflineFiles && OfflineFilesManager.ShouldShowInExplorer)
                {
                    tasks.Add(DesktopIniUtils.CreateDesktopIniForVirtualDirectory(
                        "offline", 
                        SystemSettings.OfflineFiles.Directory.Location, 
                        FileSystemManager.OfflineFilesDir.ItemFullLocalPath,
                        SystemSettings.OfflineFiles.Directory.Attributes
                    ));
                }

                // Task.WhenAll waits for every write to finish. The result is true only if all of
                // them succeeded, and it is also true when no directories are enabled and the list
                // is empty.
                return (await Task.WhenAll(tasks)).All(result => result);

            }
            catch (Exception ex)
            {
                Logger.w($"DesktopIni[CreateVirtual] Failed to create desktop.ini files for virtual directories. Reason:\n{ex}");
                return false;
            }
        }

        // Used by Explorer on the virtual directory "My Files" if it exists. 
        public static async Task<bool> CreateDesktopIniForMyFiles()
        {
            // No attributes are passed for My Files, so this call never creates the cache
            // directory. It must already exist.
            return await DesktopIniUtils.CreateDesktopIniForVirtualDirectory(
                "myfiles",
                SystemSettings.Cache.Directory,
                FileSystemManager.MyFilesDir.ItemFullLocalPath
            );
        }

        // Used by Explorer on the virtual directory "Bookmarks" if it exists. 
        public static async Task<bool> CreateDesktopIniForBookmarks()
        {
            return await DesktopIniUtils.CreateDesktopIniForVirtualDirectory(
                "bookmarks",
                SystemSettings.Bookmarks.Directory,
                FileSystemManager.BookmarksDir.ItemFullLocalPath,
                SystemSettings.Bookmarks.DirectoryAttributes
            );
        }

        // Used by Explorer on the virtual directory "Offline" if it exists. 
        public static async Task<bool> CreateDesktopIniForOfflineFiles()
        {
            return await DesktopIniUtils.CreateDesktopIniForVirtualDirectory(
                "offline",
                SystemSettings.OfflineFiles.Directory.Location,
                FileSystemManager.OfflineFilesDir.ItemFullLocalPath,
                SystemSettings.OfflineFiles.Directory.Attributes
            );
        }

        #endregion
    }
}
