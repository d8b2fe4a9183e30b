/*
 * Exposes an existing desktop.ini file in a local directory as a read-only file item with a fixed
 * name, hidden and system attributes, and the file's real size and write time. Three shared
 * instances are built on first use from the cache, bookmarks and offline-files directories in
 * settings. CreateForShare instead looks in a share's folder under the cache directory. Every
 * factory returns null when the path is empty or the file is absent, so callers must handle a
 * missing item.
 */
using System;
using System.IO;
using System.Windows;
using DokanNet;
using Galsatec.Models;
using Galsatec.Settings;

namespace Galsatec.Managers.DesktopIni;

public class DesktopIniFileItem : FileItem {
    private static readonly object _myFilesLock = new();
    /// <summary>
    /// Volatile so the unlocked null check sees an instance published by another thread; the lock
    /// with ??= lets only one thread build it.
    /// </summary>
    private static volatile DesktopIniFileItem? _myFilesInstance = null;

    public static DesktopIniFileItem? MyFilesInstance {
        get {
            // If the setting is empty or CreateForDirectory returns null, the field stays null, so
            // each later read tries again instead of keeping the failure.
            if (_myFilesInstance == null && !string.IsNullOrEmpty(SystemSettings.Cache.Directory)) {
                lock (_myFilesLock) {
                    _myFilesInstance ??= CreateForDirectory(SystemSettings.Cache.Directory);
                }
            }
            return _myFilesInstance;
        }
    }

    private static readonly object _bookmarksLock = new();
    private static volatile DesktopIniFileItem? _bookmarksInstance = null;

    public static DesktopIniFileItem? BookmarksInstance {
        get {
            if (_bookmarksInstance == null && !string.IsNullOrEmpty(SystemSettings.Bookmarks.Directory)) {
                lock (_bookmarksLock) {
                    _bookmarksInstance ??= CreateForDirectory(SystemSettings.Bookmarks.Directory);
                }
            }
            return _bookmarksInstance;
        }
    }

    private static readonly object _offlineFilesLock = new();
    private static volatile DesktopIniFileItem? _offlineFilesInstance = null;

    public static DesktopIniFileItem? OfflineFilesInstance {
        get {
            if (_offlineFilesInstance == null && !string.IsNullOrEmpty(SystemSettings.OfflineFiles.Directory.Location)) {
                lock (_offlineFilesLock) {
                    _offlineFilesInstance ??= CreateForDirectory(SystemSettings.OfflineFiles.Directory.Location);
                }
            }
            return _offlineFilesInstance;
        }
    }

    /// <summary>
    /// Returns null for an empty path or a missing desktop.ini; the item has no share, so
    /// ItemShareId reads as an empty string.
    /// </summary>
    public static DesktopIniFileItem? CreateForDirectory(string directoryPath) {
        if (!string.IsNullOrEmpty(directoryPath)) {
            var filePath = Path.Combine(directoryPath, "desktop.ini");
            if (File.Exists(filePath)) {
                var fileInfo = new FileInfo(filePath);
                return new DesktopIniFileItem(null, fileInfo, filePath);
            }
        }
        return null;
    }

    /// <summary>
    /// Any exception, including one from a null share, becomes null. For example, cache directory
    /// C:\Cache and share id abc lead to C:\Cache\abc\desktop.ini.
    /// </summary>
    public static DesktopIniFileItem? CreateForShare(GalsatecShare share) {
        try {
            var shareRootPath = GetShareRootCachePath(share.ShareId);
            if (shareRootPath == null) return null;
            
            var desktopIniPath = Path.Combine(shareRootPath, "desktop.ini");
            if (!File.Exists(desktopIniPath)) return null;
            
            var fileInfo = new FileInfo(desktopIniPath);
            return new DesktopIniFileItem(share, fileInfo, desktopIniPath);
        }
        catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Returns null when either the cache directory or the share id is empty; exceptions from
    /// Path.Combine also become null.
    /// </summary>
    public static string? GetShareRootCachePath(string shareId) {
        try {            
            var cacheDir = SystemSettings.Cache.Directory;

            if (string.IsNullOrEmpty(cacheDir) || string.IsNullOrEmpty(shareId)) return null;

            return Path.Combine(cacheDir, shareId);
        }
        catch (Exception) {
            return null;
        }
    }

    private readonly GalsatecShare? _share;
    private readonly FileInfo _fileInfo;

    public DesktopIniFileItem(GalsatecShare? share, FileInfo fileInfo, string? cachePath) {
        CachePath = cachePath;
        
        _share = share;
        _fileInfo = fileInfo;
    }

    public string? CachePath { get; private set; }

    /// <summary>
    /// This is the configured local separator followed by desktop.ini.
    /// </summary>
    public string ItemFullServerPath {
        get {
            return SystemSettings.FileSystem.LocalPathSeparatorString + this.ItemName;
        }
    }

    public string ItemFullLocalPath {
        get {
            return this._fileInfo.FullName;
        }
    }

    public string ItemShareId => this._share?.ShareId ?? string.Empty;

    public string ItemServerPath => "";

    public string ItemName => "desktop.ini";

    public FileAttributes ItemAttributes => FileAttributes.Hidden | FileAttributes.System;

    public bool ItemIsDirectory => false;

    /// <summary>
    /// Length and Exists come from the FileInfo captured at construction, which keeps its values
    /// after the first read until Refresh is called.
    /// </summary>
    public long ItemLength => this._fileInfo.Length;

    public string ItemGoogleSuiteLink => string.Empty;

    public bool IsShortcutLink => false;

    public bool IsValid => this._fileInfo.Exists;

    public DateTime ItemDate() {
        return this._fileInfo.LastWriteTime;
    }

    public FileInformation ItemFileInfo() {
        // The single write time is used for creation, access and write times, since only that time
        // is read.
        var modified = this.ItemDate();
        var fileInfo = new FileInformation {
            FileName = this.ItemName,
            CreationTime = modified,
            LastAccessTime = modified,
            LastWriteTime = modified,
            Attributes = this.ItemAttributes,
            Length = this.ItemLength
        };

        return fileInfo;
    }
}
