using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galsatec.Models
{
    /// <summary>
    /// A bookmark the user keeps on the server: {"id", "share", "path", "name", "mimetype",
    /// "is_dir", "available_offline", "created"}. On the drive it is a shortcut in the bookmarks
    /// folder, kept at LocalPath. Two bookmarks are the same when their ids are.
    /// </summary>
    public class GalsatecBookmark : FileItem
    {
        public string BookmarkId { get; private set; }
        public string Name { get; private set; }
        public string ShareId { get; private set; }
        /// <summary>
        /// The item's path in its share, without a leading separator.
        /// </summary>
        public string ShortPath { get; private set; }
        public string MimeType { get; private set; }
        public bool IsDirectory { get; private set; }
        public bool IsOfflineFile { get; private set; }
        public DateTime DateCreated { get; private set; }
        public bool IsValid { get; private set; }

        /// <summary>
        /// The shortcut's name in the bookmarks folder; bookmarks sharing a name get a " (n)" suffix.
        /// </summary>
        public string NameInBookmarkDirectory { get; set; }

        /// <summary>
        /// The item's path on the drive once it has been looked up.
        /// </summary>
        public string CachedDriveDestination { get; set; }

        public GalsatecShare Share => FileSystemManager.ShareForId(ShareId);

        public string LocalPath => string.IsNullOrEmpty(NameInBookmarkDirectory) ? null :
            Path.Combine(SystemSettings.Bookmarks.Directory, NameInBookmarkDirectory + SystemSettings.FileSystem.ShortcutExtension);

        public string ToolTip => $"{Share?.Name}{SystemSettings.FileSystem.RemotePathSeparatorString}{ShortPath}";

        public GalsatecBookmark(string json) : this(JSONUtils.DictionaryForJSON(json) ?? new Dictionary<string, object>())
        {
        }

        public GalsatecBookmark(Dictionary<string, object> dict)
        {
            BookmarkId = DictUtils.GetString(dict, "id");
            Name = DictUtils.GetString(dict, "name");
            ShareId = DictUtils.GetString(dict, "share");
            ShortPath = DictUtils.GetString(dict, "path")?.TrimStart(SystemSettings.FileSystem.RemotePathSeparator);
            MimeType = DictUtils.GetString(dict, "mimetype");
            IsDirectory = DictUtils.GetBoolean(dict, "is_dir");
            IsOfflineFile = DictUtils.GetBoolean(dict, "available_offline");
            DateCreated = DictUtils.GetDate(dict, "created", DateTime.MinValue);
            NameInBookmarkDirectory = Name;
            IsValid = !string.IsNullOrEmpty(BookmarkId) && !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(ShareId);
        }

        /// <summary>
        /// Parses one page of /bookmarks, {"items": [...], "next_page": n}; next_page is -1 (or
        /// missing) on the last page. Invalid items are left out.
        /// </summary>
        public static void BookmarksFromServerResponse(string json, cbOnParsedBookmarkResponse callback)
        {
            var bookmarks = new List<GalsatecBookmark>();
            long nextPage = -1;

            var dict = JSONUtils.DictionaryForJSON(json);
            if (dict != null)
            {
                foreach (var item in DictUtils.GetList<Dictionary<string, object>>(dict, "items"))
                {
                    var bookmark = new GalsatecBookmark(item);
                    if (bookmark.IsValid)
                    {
                        bookmarks.Add(bookmark);
                    }
                    else
                    {
                        Logger.w("GalsatecBookmark: Skipping invalid bookmark " + DictUtils.Stringify(item));
                    }
                }
                nextPage = DictUtils.GetLong(dict, "next_page");
            }

            callback?.Invoke(bookmarks, nextPage);
        }

        public override bool Equals(object obj) => obj is GalsatecBookmark other && string.Equals(BookmarkId, other.BookmarkId);

        public override int GetHashCode() => BookmarkId?.GetHashCode() ?? 0;

        public override string ToString() => $"GalsatecBookmark{{Id={BookmarkId}, Name={Name}, Share={ShareId}, Path={ShortPath}, Offline={IsOfflineFile}}}";

        #region Implementation of FileItem

        public string ItemGoogleSuiteLink => string.Empty;
        public string ItemFullLocalPath => LocalPath ?? string.Empty;
        public string ItemFullServerPath => string.Empty;
        public string ItemShareId => ShareId;
        public string ItemServerPath => ShortPath ?? string.Empty;
        public string ItemName => NameInBookmarkDirectory + SystemSettings.FileSystem.ShortcutExtension;
        public long ItemLength => LocalPath != null && File.Exists(LocalPath) ? new FileInfo(LocalPath).Length : 0;
        public bool ItemIsDirectory => false;
        public bool IsShortcutLink => true;
        public FileAttributes ItemAttributes => FileAttributes.ReadOnly | FileAttributes.Normal;

        public DateTime ItemDate() => DateCreated;

        public FileInformation ItemFileInfo()
        {
            return new FileInformation
            {
                FileName = ItemName,
                CreationTime = DateCreated,
                LastAccessTime = DateCreated,
                LastWriteTime = DateCreated,
                Attributes = ItemAttributes,
                Length = ItemLength,
            };
        }

        #endregion
    }
}
