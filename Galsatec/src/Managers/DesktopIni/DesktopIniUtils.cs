using Galsatec.Managers.Cache;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Trash;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Galsatec.Managers.DesktopIni
{
    /// <summary>
    /// Helpers for building desktop.ini files in the cache and describing them to Dokan as file
    /// information.
    /// </summary>
    static class DesktopIniUtils
    {
        #region Types

        public enum DesktopIniFileType
        {
            Real,
            Virtual,
            Fallback
        }

        #endregion

        #region Properties

        /// <summary>
        /// The keys are the top-level directory names on the mounted drive. The cache path is
        /// looked up lazily, so an instance that is null yields a null path rather than an
        /// exception.
        /// </summary>
        static readonly Dictionary<string, Func<string?>> VirtualDirectoryMappings = new()
        {
            // Paths considered as virtual directories, with a function to return their cache paths
            // This allows us to dynamically get the correct cache path when attempting to load or set the desktop.ini file in them
            [FileSystemManager.MyFilesDir.Name] = () => DesktopIniFileItem.MyFilesInstance?.CachePath,
            [FileSystemManager.BookmarksDir.Name] = () => DesktopIniFileItem.BookmarksInstance?.CachePath,
            [FileSystemManager.OfflineFilesDir.Name] = () => DesktopIniFileItem.OfflineFilesInstance?.CachePath,
        };

        #endregion

        #region Helpers

        public const string CustomIconFileName = "custom.ico";
        const string DefaultIconName = "folder";

        // Get the cache path for desktop.ini files in virtual directories or nil if not a virtual directory
        public static string? GetVirtualDirectoryDesktopIniPath(string fileName)
        {
            // Every virtual directory lookup is turned off, Bookmarks and Offline included,
            // whenever My Files is disabled.
            if (!Configuration.UseMyFiles)
            {
                return null;
            }

            var separatorString = SystemSettings.FileSystem.LocalPathSeparatorString;
            if (separatorString == null || separatorString.Length == 0)
            {
                return null;
            }

            // Only the first character of the separator string is used. For example,
            // "\MyFiles\desktop.ini" splits into "", "MyFiles" and "desktop.ini", so exactly three
            // parts means a file directly inside a top-level directory.
            var pathComponents = fileName.Split(separatorString[0]);

            // Deeper paths such as "\MyFiles\sub\desktop.ini" have four or more parts and are not
            // treated as virtual directories.
            if (pathComponents.Length != 3)
            {
                return null;
            }

            var directoryName = pathComponents[1];
            if (string.IsNullOrEmpty(directoryName))
            {
                return null;
            }

            if (!VirtualDirectoryMappings.TryGetValue(directoryName, out var pathGenerator))
            {
                return null;
            }

            // This allows us to dynamically get the correct cache path when attempting to load or set the desktop.ini file in them
            return pathGenerator();
        }

        // Check if the cache file exists
        public static bool VirtualDirectoryDesktopIniExists(string fileName)
        {
            return GetVirtualDirectoryDesktopIniPathWithExists(fileName).exists;
        }

        static (string? path, bool exists) GetVirtualDirectoryDesktopIniPathWithExists(string fileName)
        {
            var cachePath = GetVirtualDirectoryDesktopIniPath(fileName);
            return (cachePath, cachePath != null && System.IO.File.Exists(cachePath));
        }

        // Create a FileInformation object for the given type (Real, Virtual, or Fallback)
        public static DokanNet.FileInformation CreateDesktopIniFileInformation(DesktopIniFileType type, FileInfo? fileInfo = null)
        {
            var now = DateTime.Now;
            // Every type starts out as Hidden and System. Real and Fallback also add ReadOnly,
            // while Virtual keeps only these two.
            var attributes = System.IO.FileAttributes.System | System.IO.FileAttributes.Hidden;
            long fileSize = 0;
            var creationTime = now;
            var lastWriteTime = now;
            var lastAccessTime = now;

            switch (type)
            {
                case DesktopIniFileType.Real:
                    {
                        if (fileInfo != null)
                        {
                            // ReadOnly is added only when file info is supplied. A Real type
                            // passed without fileInfo ends up looking the same as Virtual.
                            attributes |= System.IO.FileAttributes.ReadOnly;

                            creationTime = fileInfo.CreationTime;
                            lastWriteTime = fileInfo.LastWriteTime;
                            lastAccessTime = fileInfo.LastAccessTime;
                            fileSize = fileInfo.Length;
                        }
                        break;
                    }

                // A Virtual entry has length zero and timestamps set to now.
                case DesktopIniFileType.Virtual:
                    {
                        // No special timestamps or size for virtual.
                        break;
                    }

                case DesktopIniFileType.Fallback:
                    {
                        attributes |= System.IO.FileAttributes.ReadOnly;

                        // No special timestamps or size for fallback
                        break;
                    }
            }

            return new DokanNet.FileInformation()
            {
                FileName = "desktop.ini",
                Attributes = attributes,
                CreationTime = creationTime,
                LastAccessTime = lastAccessTime,
                LastWriteTime = lastWriteTime,
                Length = fileSize
            };
        }

        // Writes a desktop.ini file atomically to the specified cache path using a temporary file.
        // Overwrites any existing file at the destination.
        // If successful, optionally notifies Explorer of changes.
        public static async Task<bool> WriteDesktopIniFileAtomically(string desktopIniCachePath, string iconPath, string desktopIniVirtualPath, bool notifyExplorer = true)
        {
            try
            {
                // Desktop.ini content
                // IconResource first for icon from .exe or .dll files
                // IconFile second for the PNG --> ICO converted file
                var desktopIniContent = $"[.ShellClassInfo]\n" +
                                        $"IconFile={iconPath}\n" +
                                        $"IconIndex=0\n" +
                                        $";GalsatecIconUpdated={DateTime.UtcNow:o}";

                // Ensure any existing files are deleted before writing
                // This is also done to ensure trash manager does not move desktop.ini files to the trash folder
                await TrashManager.DeleteWithoutKeeping(desktopIniCachePath);
                // If an earlier write failed and left a .tmp file behind, it is cleared here so
                // that FileMode.Create below starts from an empty file.
                await TrashManager.DeleteWithoutKeeping(desktopIniCachePath + ".tmp");

                // Use a temporary file first to ensure atomic write
                var tempFilePath = desktopIniCachePath + ".tmp";
                // FileShare.None keeps anyone else from reading the temp file while it is only
                // partly written.
                await using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await using (var streamWriter = new StreamWriter(fileStream, new UTF8Encoding(false)))
                    {
                        await streamWriter.WriteAsync(desktopIniContent);
                        await streamWriter.FlushAsync();
                    }
                }

                // Move the temporary file to the final destination atomically
                System.IO.File.Move(tempFilePath, desktopIniCachePath, overwrite: true);

                // Notify Explorer of changes if requested
                if (notifyExplorer)
                {
                    // The refresh goes to the folder that contains desktop.ini, as seen on the
                    // mounted drive. When that folder cannot be mapped to a drive path, the raw
                    // path is used instead.
                    var directoryPath = System.IO.Path.GetDirectoryName(desktopIniVirtualPath);
                    if (!string.IsNullOrEmpty(directoryPath))
                    {
                        NativeMethods.RefreshFolderIcon(DriveUtils.DrivePathForPath(directoryPath) ?? directoryPath);
                    }
                }

                // A false result means the old desktop.ini may already have been deleted, since
                // the deletes above run before the write.
                return true;
            }
            catch (Exception ex)
            {
                Logger.w($"DesktopIni[WriteAtomic] Failed to write desktop.ini atomically. Reason:\n{ex}");
                return false;
            }
        }

        // Create a virtual desktop.ini for a virtual directory, ensuring it is ready BEFORE Explorer checks the first time
        // This is called on startup to ensure directories are ready before the Galsatec drive is mounted
        public static async Task<bool> CreateDesktopIniForVirtualDirectory(string iconName, string directoryCachePath, string directoryVirtualPath, FileAttributes? directoryAttributes = null)
        {
            try
            {
                // If a custom directory attribute is provided, apply it to the directory.
                // This effectively creates the directory if it doesn't already
                if (directoryAttributes != null)
                {
                    // This happens before the icon is saved, because the icon file is written into
                    // this directory.
                    FileSystemUtils.CreateApplicationDirectory(directoryCachePath, directoryAttributes.Value);
                }

                var iconPath = await SaveIconForIconName(iconName, directoryCachePath);
                if (string.IsNullOrEmpty(iconPath))
                {
                    // The throw is caught below, so the caller receives false rather than an
                    // exception.
                    throw new Exception($"Failed to save {iconName} icon");
                }

                // Write the desktop.ini file atomically
                var desktopIniPath = System.IO.Path.Combine(directoryCachePath, DesktopIniManager.DesktopIniFileName);

                // We need to make sure sure the icon is visible inside the mount point, and not the real path.
                var desktopIniVirtualPath = System.IO.Path.Combine(directoryVirtualPath, DesktopIniManager.DesktopIniFileName);

                // Explorer is always notified here. The share icon code calls the same writer with
                // notifyExplorer set to false.
                return await WriteDesktopIniFileAtomically(desktopIniPath, iconPath, desktopIniVirtualPath);
            }
            catch (Exception ex)
            {
                Logger.w($"DesktopIni[Create] Failed to create desktop.ini for {iconName}. Reason:\n{ex}");
                return false;
            }
        }

        // Attempt to save icon with given name, falling back to default 'folder' icon if needed
        // The icon name is resolved by replacing hyphens with underscores and adding the file extension.
        // Be careful when changing this method, as it can cause icons to not load leading to empty/null icon issues.
        public static async Task<string?> SaveIconForIconName(string iconName, string targetPath, bool shouldRetry = true)
        {
            // If no icon name is provided, use the default icon
            if (string.IsNullOrEmpty(iconName))
            {
                // Turning off the retry prevents a second, identical attempt with "folder" once
                // the default itself has failed.
                iconName = DefaultIconName;
                shouldRetry = false;
            }

            // Build the icon path, replacing hyphens with underscores and adding the file extension
            var iconPath = iconName.Replace('-', '_') + ".png";

            try
            {
                // Look for the icon as a PNG file in our embedded resources
                using (var pngStream = ImageUtils.FindIconInResources(iconPath))
                {
                    if (pngStream != null)
                    {
                        // Every bundled icon is written to the same custom.ico, whatever its name,
                        // so a later save replaces the earlier one.
                        var icoFilePath = System.IO.Path.Combine(targetPath, CustomIconFileName);

                        if (await ImageUtils.SavePngToIcoFileAtomic(pngStream, icoFilePath))
                        {
                            return icoFilePath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.w($"DesktopIni[SaveIcon] Failed to save icon '{iconName}'. Reason:\n{ex}");
            }

            // If we get here, save to file failed. Try again with default icon

            if (shouldRetry)
            {
                Logger.w($"DesktopIni[SaveIcon] Could not save icon with name '{iconName}', trying '{DefaultIconName}'");
                // The single fallback attempt runs with shouldRetry false, so the recursion stops
                // after one level.
                return await SaveIconForIconName(DefaultIconName, targetPath, false);
            }

            Logger.w($"DesktopIni[SaveIcon] Could not save icon with name '{iconName}'");
            return null;
        }

        #endregion
    }
}
