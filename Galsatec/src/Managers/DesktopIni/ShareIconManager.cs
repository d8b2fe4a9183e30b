using Galsatec.Managers.Cache;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Galsatec.Managers.DesktopIni
{
    /// <summary>
    /// Downloads per-share icons under content-hash file names and stages them. desktop.ini is
    /// switched to a new icon only when CommitShareIcon is called.
    /// </summary>
    public static class ShareIconManager
    {
        #region Consts

        // Prefix identifying an icon that was downloaded for a share
        public const string CustomIconFilePrefix = "custom-";

        // Delay used to stagger share icon downloads, keeping them paced and avoiding
        // bursting the disk/network.
        public const int IconDownloadStaggerMs = 150;

        // Grace window (seconds) during which value updates may overwrite an icon that was already
        // downloaded for this share. This lets the icon be corrected shortly after the initial
        // share appears (which can arrive via the bootstrap before the full share list updates)
        // while still never resorting to a 24h TTL/Last-Modified heuristic.
        public const int IconDownloadGraceSeconds = 30;

        #endregion

        #region Local Directory Synchronization

        // Ensures the 'custom.ico' file and 'desktop.ini' exist for a shared directory.
        // Unlike the shared tree, this looks at the shared tree local cache paths to determine where to create files.
        public static async Task<bool> EnsureShareIconFiles(GalsatecShare share)
        {
            try
            {
                // GetShareIconPaths throws when the share has no cache path. The catch below turns
                // that into a false result.
                var (shareCachePath, customIconPath, desktopIniCachePath, desktopIniVirtualPath) = GetShareIconPaths(share);

                bool wroteAnything = false;

                // Re-use the icon previously downloaded for this share, if any. Without this, a later
                // EnsureShareIconFiles pass rewrote 'custom.ico' from the asset icon and desktop.ini was
                // then pointed at the asset icon even though the downloaded file still existed.
                var existingIconPath = FindCustomIconFile(shareCachePath);

                // Need to pass icon 'Name' here, not share name
                if (existingIconPath == null)
                {
                    var iconPath = await DesktopIniUtils.SaveIconForIconName(share.Icon, shareCachePath);
                    if (string.IsNullOrEmpty(iconPath))
                    {
                        Logger.w($"ShareIcon[Ensure] Failed to save asset icon for share '{share.ShareId}:{share.Name}'");
                    }
                    else
                    {
                        wroteAnything = true;
                    }
                }
                
                // desktop.ini points at whatever icon is on disk: the prior download, or the asset icon just saved above
                var desktopIniIconPath = existingIconPath ?? customIconPath;

                // Write the desktop.ini file atomically
                if (await WriteShareDesktopIni(desktopIniCachePath, desktopIniIconPath, desktopIniVirtualPath, overwrite: false))
                {
                    wroteAnything = true;
                }

                // The result is true if at least one of the two files was written. When both were
                // already present it is false, which is not an error.
                return wroteAnything;
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[Ensure] Failed to create desktop.ini for share '{share.ShareId}:{share.Name}'. Reason:\n{ex}");
                return false;
            }
        }

        // Downloads share icon file and stages it for a given share, but does NOT point
        // desktop.ini at the new file. desktop.ini still references current icon (or
        // is created pointing at the asset icon from scratch if this is the first icon).
        //
        // Returns the path of the icon file that was downloaded, or nil if nothing was downloaded.
        // The returned path does NOT have any desktop.ini referencing it until CommitShareIcon is called.
        public static async Task<string?> DownloadShareIcon(GalsatecShare share)
        {
            try
            {
                var (shareCachePath, _, desktopIniCachePath, _) = GetShareIconPaths(share);

                // Download / apply the icon file only. Do not write desktop.ini yet.
                var customIconPath = await TryDownloadShareIcon(share, shareCachePath);
                if (string.IsNullOrEmpty(customIconPath))
                {
                    return null;
                }

                // If desktop.ini already references the same icon path, there is nothing to commit
                var existingIconPath = GetDesktopIniIconPath(desktopIniCachePath);
                // The comparison ignores case because Windows paths are case-insensitive. An icon
                // that is already committed gives null, which means there is nothing to commit.
                if (string.Equals(existingIconPath, customIconPath, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return customIconPath;
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[Download] Failed to download remote icon for share '{share.ShareId}:{share.Name}'. Reason:\n{ex}");
                return null;
            }
        }

        // Points the share's desktop.ini at an icon file previously staged by DownloadShareIcon.
        // This is the only operation that changes what is displayed. It should only be called once the
        // icon has downloaded, the tree has been removed, and the delay between toggles has elapsed
        public static async Task<bool> CommitShareIcon(GalsatecShare share, string iconPath)
        {
            try
            {
                var (shareCachePath, _, desktopIniCachePath, desktopIniVirtualPath) = GetShareIconPaths(share);

                // Point desktop.ini at the pre-downloaded icon file
                if (await WriteShareDesktopIni(desktopIniCachePath, iconPath, desktopIniVirtualPath, overwrite: true))
                {
                    // Delete any other custom icons that are no longer needed
                    PruneCustomIcons(shareCachePath, iconPath);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[Commit] Failed to commit remote icon for share '{share.ShareId}:{share.Name}'. Reason:\n{ex}");
                return false;
            }
        }

        public static async Task<string?> TryDownloadShareIcon(GalsatecShare share, string shareCachePath)
        {
            try
            {
                // With no ShareId there is nothing to request from the server, so no download is
                // attempted.
                if (string.IsNullOrEmpty(share.ShareId))
                {
                    return null;
                }

                using var iconStream = await GalsatecClient.DownloadCustomIconForShareId(share.ShareId);
                if (iconStream == null)
                {
                    Logger.w($"ShareIcon[DownloadIcon] Download failed for share '{share.ShareId}:{share.Name}'");
                    return null;
                }

                // Name the icon file with a content hash instead of using the server's 24h TTL / Last-Modified heuristic
                using var memoryStream = new MemoryStream();
                await iconStream.CopyToAsync(memoryStream);

                var iconBytes = memoryStream.ToArray();

                // MD5 is used here only to give files distinct names. The same bytes always
                // produce the same "custom-<32 hex>.ico" name, so downloading an unchanged icon
                // again reuses the existing file.
                var contentHash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(iconBytes)).ToLowerInvariant();
                var iconPath = System.IO.Path.Combine(shareCachePath, $"{CustomIconFilePrefix}{contentHash}.ico");

                // If an icon with the same content hash already exists, reuse the cached file
                if (File.Exists(iconPath))
                {
                    return iconPath;
                }

                // We need to save or convert the stream to an ICO file
                using var bufferStream = new System.IO.MemoryStream(iconBytes);

                // Use atomic write to make sure we're not reading a partially saved icon, for example when reading it from Explorer
                if (await ImageUtils.SavePngToIcoFileAtomic(bufferStream, iconPath))
                {
                    // Return path for custom icon file
                    return iconPath;
                }

                Logger.w($"ShareIcon[DownloadIcon] Failed to convert downloaded icon for share '{share.ShareId}:{share.Name}'");
                return null;
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[DownloadIcon] Exception while downloading icon for share '{share.ShareId}:{share.Name}'. Reason:\n{ex}");
                return null;
            }
        }

        // True for any custom share icon file name
        public static bool IsCustomIconFileName(string fileName)
        {
            // This covers both the asset icon "custom.ico" and downloaded files named
            // "custom-<hash>.ico".
            return string.Equals(fileName, DesktopIniUtils.CustomIconFileName, StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith(CustomIconFilePrefix, StringComparison.OrdinalIgnoreCase);
        }

        // The custom icon (downloaded and possibly asset) currently in share cache, or nil if none.
        public static string? FindCustomIconFile(string shareCachePath)
        {
            try
            {
                if (string.IsNullOrEmpty(shareCachePath))
                {
                    return null;
                }

                // The "custom-*.ico" pattern does not match "custom.ico", because the file name
                // has no hyphen.
                var customIcons = Directory.EnumerateFiles(shareCachePath, $"{CustomIconFilePrefix}*.ico")
                    .Concat(Directory.EnumerateFiles(shareCachePath, "custom.ico"))
                    .ToList();

                if (customIcons.Count == 0)
                {
                    return null;
                }

                // Prefer a downloaded icon over the asset icon if both exist for whatever reason
                return customIcons.FirstOrDefault(path => System.IO.Path.GetFileName(path).StartsWith(CustomIconFilePrefix, StringComparison.OrdinalIgnoreCase))
                    ?? customIcons[0];
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[FindIcon] Failed to locate custom icon in '{shareCachePath}'. Reason:\n{ex.Message}");
                return null;
            }
        }

        // Deletes any custom icon files other than the one being kept because they are no longer
        // references. This prevents stale downloaded icons from accumulating.
        public static void PruneCustomIcons(string shareCachePath, string keepIconPath)
        {
            try
            {
                if (string.IsNullOrEmpty(shareCachePath))
                {
                    return;
                }

                // Only file names are compared, so a keepIconPath from a different directory still
                // protects the file with the same name here.
                var keepFileName = System.IO.Path.GetFileName(keepIconPath);

                var customIcons = Directory.EnumerateFiles(shareCachePath, $"{CustomIconFilePrefix}*.ico")
                    .Concat(Directory.EnumerateFiles(shareCachePath, "custom.ico"));

                foreach (var iconPath in customIcons)
                {
                    if (string.Equals(System.IO.Path.GetFileName(iconPath), keepFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        // Each delete failure is handled separately, so one locked file does not
                        // stop the rest from being pruned.
                        File.Delete(iconPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.w($"ShareIcon[PruneIcons] Failed to delete superseded icon '{iconPath}'. Reason:\n{ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[PruneIcons] Failed to prune custom icons in '{shareCachePath}'. Reason:\n{ex.Message}");
            }
        }

        // The icon path currently referenced by a desktop.ini file, or nil if there is no IconFile value
        public static string? GetDesktopIniIconPath(string desktopIniCachePath)
        {
            try
            {
                if (!File.Exists(desktopIniCachePath))
                {
                    return null;
                }

                // Only read the first few lines, as the icon file line is found near the top of the file
                foreach (var rawLine in File.ReadLines(desktopIniCachePath))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Quotes are removed so that a quoted path compares equal to the unquoted
                        // paths written by this code.
                        var iconPath = line[(line.IndexOf('=') + 1)..].Trim().Trim('"');
                        return string.IsNullOrEmpty(iconPath) ? null : iconPath;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.w($"ShareIcon[ReadIconPath] Failed to read icon path from '{desktopIniCachePath}'. Reason:\n{ex.Message}");
                return null;
            }
        }

        // All paths for a share's icon and desktop.ini files
        private static (string shareCachePath, string customIconPath, string desktopIniCachePath, string desktopIniVirtualPath) GetShareIconPaths(GalsatecShare share)
        {
            var shareCachePath = DesktopIniFileItem.GetShareRootCachePath(share.ShareId);
            if (string.IsNullOrEmpty(shareCachePath))
            {
                throw new Exception("Share cache path is null");
            }

            var customIconPath = System.IO.Path.Combine(shareCachePath, DesktopIniUtils.CustomIconFileName);
            var desktopIniCachePath = System.IO.Path.Combine(shareCachePath, DesktopIniManager.DesktopIniFileName);
            // The virtual path uses the share's display name on the mounted drive, while the cache
            // path uses the ShareId.
            var desktopIniVirtualPath = System.IO.Path.Combine(FileSystemManager.PathForShareName(share.Name, true), DesktopIniManager.DesktopIniFileName);

            return (shareCachePath, customIconPath, desktopIniCachePath, desktopIniVirtualPath);
        }

        // Wraps DesktopIniUtils.WriteDesktopIniFileAtomically for a share's desktop.ini file.
        // If overwrite is true, the file is replaced unconditionally
        // If overwrite is false, the file is only written if it does not already exist
        // Returns true if the file was written
        private static async Task<bool> WriteShareDesktopIni(string desktopIniCachePath, string customIconPath, string desktopIniVirtualPath, bool overwrite)
        {
            if (!overwrite && File.Exists(desktopIniCachePath))
            {
                return false;
            }

            // Explorer is not notified from here, so callers that change the share icon must
            // refresh the folder themselves.
            return await DesktopIniUtils.WriteDesktopIniFileAtomically(desktopIniCachePath, customIconPath, desktopIniVirtualPath, notifyExplorer: false);
        }

        #endregion
    }
}
