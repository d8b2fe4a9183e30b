/*
 * Models one remote file or folder from a server metadata dictionary, and presents it to the
 * DokanNet mount through the FileItem members. Most constructors copy the share identity and then
 * call parseFile, which fills names, sizes and flags, normalizes the server and local paths, reads
 * link and checkout data from the "extra" block, and sets IsValid last. The upload and placeholder
 * constructors skip parsing and set their fields directly. Entries that have a ParentOfflineFile
 * get a server path prefixed with the offline id and a local path inside the offline cache
 * directory. The attribute and path getters derive their values from the fields set during
 * construction.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Office;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.WebServer;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Galsatec.Models
{
    public class GalsatecFile : FileItem
    {
        /// <summary>
        /// The metadata constructors set this at the end of parseFile: Name must be non-null, Size
        /// at least zero and ShareId non-empty. The upload constructor needs only a length of zero
        /// or more. The placeholder constructor always sets it to false.
        /// </summary>
        public bool IsValid { get; protected set; }
        public string ShareName { get; protected set; }

        /// <summary>
        /// The "name" value from metadata; OverrideName(null) restores Name to it.
        /// </summary>
        public string OriginalServerName { get; protected set; }
        public string Name { get; protected set; }
        public DateTime Modified { get; protected set; }
        public long Size { get; protected set; }
        public bool IsDirectory { get; protected set; }
        public bool IsHidden { get; protected set; }
        public string MimeType { get; protected set; }
        public string ShareId { get; protected set; } = String.Empty;
        /// <summary>
        /// After parseFile this always begins with the remote separator. For offline entries it is
        /// also prefixed with the offline id.
        /// </summary>
        public string ServerPath { get; protected set; }
        /// <summary>
        /// The metadata "path" converted to local separators with a leading local separator. The
        /// root of an offline entry becomes an empty string.
        /// </summary>
        public string FullPath { get; protected set; }
        /// <summary>
        /// The parent path joined to the display Name. parseFile leaves it unset for offline
        /// entries.
        /// </summary>
        public string NamePath { get; protected set; }

        /// <summary>
        /// Read from extra.link; the string "false", in any letter case, is stored as null.
        /// </summary>
        public string LinkId { get; protected set; }

        public bool ReadOnlyShare { get; protected set; }

        /// <summary>
        /// Every constructor assigns this, so it is non-null after construction.
        /// </summary>
        public GalsatecFileCheckoutAttributes Checkout { get; private set; }

        /// <summary>
        /// Set only when the entry has a non-blank MimeType and the parsed link reports itself
        /// valid.
        /// </summary>
        public OneDriveLink OneDriveLink { get; private set; }

        public string GoogleSuiteLink { get; protected set; }

        /// <summary>
        /// Only the bool constructor sets this; it is exposed as IsShortcutLink.
        /// </summary>
        public bool IsPointerToShare { get; private set; }

        /// <summary>
        /// When true, the constructors also force IsHidden to true.
        /// </summary>
        public bool IsOwnerFile { get; private set; }

        public OfflineEntry ParentOfflineFile { get; private set; }

        /// <summary>
        /// Only the offline constructor sets ParentOfflineFile, so only entries built that way
        /// count as offline.
        /// </summary>
        public bool IsOfflineFile => ParentOfflineFile != null;

        /// <summary>
        /// When true, parseFile replaces Size with the configured maximum content size.
        /// </summary>
        public bool IsRenderWebContent { get; private set; }

        private string _nameWithoutExtension;
        /// <summary>
        /// Cached on first read; for example, "report.docx" gives "report".
        /// </summary>
        public string NameWithoutExtension
        {
            get
            {
                if(_nameWithoutExtension == null)
                {
                    _nameWithoutExtension = Path.GetFileNameWithoutExtension(Name);
                }

                return _nameWithoutExtension;
            }
        }

        private string _extension;
        /// <summary>
        /// Cached on first read; for example, "report.docx" gives ".docx". parseFile reads it, so
        /// the cache is filled from the Name set during parsing.
        /// </summary>
        public string Extension
        {
            get
            {
                if(_extension == null)
                {
                    _extension = Path.GetExtension(Name);
                }

                return _extension;
            }
        }

        /// <summary>
        /// Never throws: any parse failure is logged with the raw JSON and gives a placeholder with
        /// IsValid false. The parent folder comes from filePath; for "\Docs\a.txt" it is "\Docs",
        /// and a null result becomes an empty string.
        /// </summary>
        public static GalsatecFile ParseMetadata(GalsatecShare share, string filePath, string JSON)
        {
            try
            {
                // A null dictionary is turned into an exception so it goes through the same catch
                // path as malformed JSON.
                Dictionary<string, object> dict = JSONUtils.DictionaryForJSON(JSON) ?? throw new Exception("Null dictionary");
                string dirName = Path.GetDirectoryName(filePath) ?? String.Empty;

                return new GalsatecFile(share, dirName, null, dict);
            }
            catch (Exception e)
            {
                Logger.e("GalsatecFile: Failed to parse metadata:\n" + JSON + "\nReason: " + e.Message);
                return new GalsatecFile();
            }
        }

        public static GalsatecFile GetInvalidFile()
        {
            return new GalsatecFile
            {
                IsValid = false
            };
        }

        /// <summary>
        /// ShareId must be set before parseFile because its final validity check reads it. The
        /// owner-file check runs after parsing because it needs Name. The |= keeps any hidden flag
        /// that came from metadata.
        /// </summary>
        public GalsatecFile(GalsatecShare share, string parentPath, string overrideName, Dictionary<string, object> dict)
        {
            this.ShareId = share.ShareId;
            this.ShareName = share.Name;
            this.ReadOnlyShare = !share.Writable;

            parseFile(share, parentPath, dict, overrideName);
            this.IsOwnerFile = OfficeUtils.IsOwnerFile(this.Name);
            this.IsHidden |= this.IsOwnerFile;

            // The share is passed to the cloud document manager only for links marked as cloud
            // documents.
            if (this.OneDriveLink != null && this.OneDriveLink.IsCloudDocument)
            {
                OfficeCloudDocumentManager.SupportedByShare(share);
            }
        }

        /// <summary>
        /// ParentOfflineFile is assigned before parseFile so that IsOfflineFile is already true
        /// during parsing. That setting skips NamePath, adds the offline id to ServerPath and
        /// empties a root FullPath.
        /// </summary>
        public GalsatecFile(string shareId, string shareName, bool shareWritable, Dictionary<string, object> dict, OfflineEntry parentOfflineFile)
        {
            this.ParentOfflineFile = parentOfflineFile;
            this.ShareId = shareId;
            this.ShareName = shareName;
            this.ReadOnlyShare = !shareWritable;

            parseFile(null, null, dict, null);
            this.IsOwnerFile = OfficeUtils.IsOwnerFile(this.Name);
            this.IsHidden |= this.IsOwnerFile;
        }

        /// <summary>
        /// Builds an entry from a pending upload instead of server metadata. FullPath and NamePath
        /// both take the upload's file name, and the timestamp is converted to local time. The
        /// Checkout has no extra info, so it reads as not checked out. A negative length marks the
        /// entry invalid.
        /// </summary>
        public GalsatecFile(GalsatecShare share, DBUploadItem uploadItem, long length)
        {
            this.ShareId = share.ShareId;
            this.ShareName = share.Name;

            this.Size = length;
            this.Name = uploadItem.DisplayName;
            this.Modified = uploadItem.Timestamp.ToLocalTime();
            this.IsDirectory = false;
            this.FullPath = uploadItem.FileName;
            this.NamePath = uploadItem.FileName;
            this.ServerPath = SystemSettings.FileSystem.RemotePathSeparatorString + uploadItem.ServerPath;
            this.ReadOnlyShare = !share.Writable;

            this.Checkout = new GalsatecFileCheckoutAttributes(null);
            this.IsOwnerFile = OfficeUtils.IsOwnerFile(this.Name);
            this.IsHidden |= this.IsOwnerFile;

            this.IsValid = length >= 0;
        }

        /// <summary>
        /// A placeholder that is always invalid, optionally marking a shortcut to a share.
        /// </summary>
        public GalsatecFile(bool isPointerToShare = false)
        {
            this.IsValid = false;
            this.IsPointerToShare = isPointerToShare;
            this.Checkout = new GalsatecFileCheckoutAttributes(null);
        }

        /// <summary>
        /// The flag is applied locally and is not sent anywhere; see IsCheckedOutByCurrentUser.
        /// </summary>
        public void SetCheckedOutByCurrentUser(bool checkedOut)
        {
            if (this.Checkout != null)
            {
                this.Checkout.IsCheckedOutByCurrentUser = checkedOut;
            }
        }

        public void OverrideName(string overrideName)
        {
            if (overrideName == null)
            {
                this.Name = this.OriginalServerName;
            }
            else
            {
                this.Name = overrideName;
            }
        }

        /// <summary>
        /// Field order matters here: Name must be set before NamePath, Extension and the validity
        /// check, and the "google" URL and render-web-content steps overwrite the metadata Size.
        /// </summary>
        private void parseFile(GalsatecShare share, string parentPath, Dictionary<string, object> dict, string overrideName)
        {
            this.OriginalServerName = DictUtils.GetString(dict, "name");
            OverrideName(overrideName);
            this.Modified = DictUtils.GetDate(dict, "modified", DateTime.MinValue);
            this.Size = DictUtils.GetLong(dict, "size");
            this.IsDirectory = DictUtils.GetBoolean(dict, "is_dir", false);
            this.IsHidden = DictUtils.GetBoolean(dict, "hidden", false);

            if (!IsOfflineFile)
            {
                // For example, a parent path of "\Docs" and a Name of "a.txt" give "\Docs\a.txt"
                // when the local separator is a backslash.
                this.NamePath = parentPath + SystemSettings.FileSystem.LocalPathSeparatorString + Name;
            }

            var serverPath = DictUtils.GetString(dict, "path") ?? String.Empty;

            if (serverPath.StartsWith(SystemSettings.FileSystem.RemotePathSeparatorString))
            {
                this.ServerPath = serverPath;
            }
            else
            {
                this.ServerPath = SystemSettings.FileSystem.RemotePathSeparatorString + serverPath;
            }

            // For example, an OfflineId of "7" and a server path of "/docs/a.txt" give
            // "/7/docs/a.txt" when the remote separator is "/".
            if(IsOfflineFile && ParentOfflineFile is not null)
            {
                this.ServerPath = $"{SystemSettings.FileSystem.RemotePathSeparator}{ParentOfflineFile.OfflineId}{this.ServerPath}";
            }

            // "path" is read again so FullPath never contains the offline id prefix.
            var fullPath = DictUtils.GetString(dict, "path") ?? String.Empty;
            fullPath = fullPath.Replace(SystemSettings.FileSystem.RemotePathSeparatorString, SystemSettings.FileSystem.LocalPathSeparatorString);

            if (fullPath.StartsWith(SystemSettings.FileSystem.LocalPathSeparatorString))
            {
                this.FullPath = fullPath;
            }
            else
            {
                this.FullPath = SystemSettings.FileSystem.LocalPathSeparatorString + fullPath;
            }

            // An empty offline root lets ItemFullLocalPath build bookmark name + FullPath as just
            // the bookmark name.
            if (IsOfflineFile && String.Equals(this.FullPath, SystemSettings.FileSystem.LocalPathSeparatorString))
            {
                this.FullPath = "";
            }

            this.MimeType = DictUtils.GetString(dict, "mimetype");

            var extraInfo = DictUtils.GetDictionary(dict, "extra");
            if (extraInfo is not null)
            {
                this.LinkId = DictUtils.GetString(extraInfo, "link");
                if(this.LinkId is not null && String.Equals(this.LinkId, "false", StringComparison.OrdinalIgnoreCase))
                {
                    this.LinkId = null;
                }

                var googleExtra = DictUtils.GetDictionary(extraInfo, "google");
                if (googleExtra is not null)
                {
                    this.GoogleSuiteLink = DictUtils.GetString(googleExtra, "url");
                    if (this.GoogleSuiteLink is not null)
                    {
                        // The size becomes the URL length plus one newline; for example, a
                        // 40-character URL with a two-character newline gives 42.
                        this.Size = this.GoogleSuiteLink.Length + Environment.NewLine.Length;
                    }
                }

                if (!String.IsNullOrWhiteSpace(this.MimeType))
                {
                    var oneDriveLink = new OneDriveLink(extraInfo, this.MimeType);
                    if (oneDriveLink.IsValid)
                    {
                        this.OneDriveLink = oneDriveLink;
                    }
                }
            }

            // This runs even when extraInfo is null, which gives default not-checked-out values.
            this.Checkout = new GalsatecFileCheckoutAttributes(extraInfo);

            IsRenderWebContent = RenderWebContentManager.IsRenderWebContentFile(share,Extension);
            if (IsRenderWebContent)
            {
                Size = SystemSettings.RenderWebContent.MaxContentSize;
            }


            this.IsValid = this.Name is not null && this.Size >= 0 && !String.IsNullOrEmpty(this.ShareId);
        }

        /// <summary>
        /// Reading ItemFullLocalPath here fills its cache as a side effect.
        /// </summary>
        public override string ToString()
        {
            return "GalsatecFile{ShareId=" + this.ShareId + ", Name='" + this.Name + "', FullPath='" + this.FullPath + "', ItemServerPath='" + this.ItemServerPath + "', ItemFullLocalPath='" + this.ItemFullLocalPath + "', ItemFullServerPath='" + this.ItemFullServerPath + "', MimeType='" + this.MimeType + "', Modified=" + this.Modified.ToString() + ", Size=" + this.Size.ToString() + ", IsDirectory=" + this.IsDirectory.ToString() + ", IsHidden=" + this.IsHidden.ToString() + ", LinkId=" + this.LinkId + ", IsValid=" + this.IsValid.ToString() + "}";
        }

        #region Implementation of FileItem

        public string ItemShareId => ShareId;

        public string ItemName => Name ?? String.Empty;

        public long ItemLength => Size;

        public bool ItemIsDirectory => IsDirectory;

        public string ItemServerPath => ServerPath ?? String.Empty;

        private string _ItemFullLocalPath;
        /// <summary>
        /// Computed once and cached, including an empty result when the needed data is missing.
        /// Offline entries resolve to the offline cache directory plus the offline id plus the MD5
        /// hash of bookmark name + FullPath. Other entries resolve to the separator + ShareName +
        /// NamePath.
        /// </summary>
        public string ItemFullLocalPath
        {
            get
            {
                if (_ItemFullLocalPath == null)
                {
                    string fullLocalPath = String.Empty;
                    if (IsOfflineFile)
                    {
                        string bookmarkName = ParentOfflineFile?.BookMark?.Name;
                        string offlineId = ParentOfflineFile?.OfflineId;
                        if ((bookmarkName is not null) && (offlineId is not null))
                        {
                            string localRelativeServerPath = bookmarkName + FullPath;
                            var localRelativeServerPathHash = CryptUtils.GetMD5HashForPath(localRelativeServerPath);
                            if(localRelativeServerPathHash is not null)
                            {
                                // If no hash is produced, the unhashed bookmark-relative path is
                                // used without the offline id folder.
                                localRelativeServerPath = Path.Combine(offlineId, localRelativeServerPathHash);
                            }
                            fullLocalPath = Path.Combine(
                                SystemSettings.OfflineFiles.Directory.Location,
                                localRelativeServerPath);
                        }
                    }
                    else if ((this.NamePath is not null) && (this.ShareName is not null))
                    {
                        // The leading separators are trimmed because Path.Combine drops its first
                        // argument when the second is rooted. For example, ShareName "Team" and
                        // NamePath "\Docs\a.txt" give "\Team\Docs\a.txt".
                        string localRelativeNamePath = this.NamePath.TrimStart(SystemSettings.FileSystem.LocalPathSeparator);
                        fullLocalPath = SystemSettings.FileSystem.LocalPathSeparatorString + Path.Combine(this.ShareName, localRelativeNamePath);
                    }
                    _ItemFullLocalPath = fullLocalPath;
                }

                return _ItemFullLocalPath;
            }
        }

        /// <summary>
        /// Not cached. Offline entries return ServerPath; other entries return the separator +
        /// ShareName + FullPath, for example "\Team\docs\a.txt".
        /// </summary>
        public string ItemFullServerPath
        {
            get
            {
                if(IsOfflineFile)
                {
                    return ServerPath ?? string.Empty;
                }

                return SystemSettings.FileSystem.LocalPathSeparatorString + this.ShareName + this.FullPath;
            }
        }

        /// <summary>
        /// Directories return early with only Directory and optionally Hidden. Files become
        /// ReadOnly when the share is read-only, when another user has the file checked out, or
        /// when the entry is offline.
        /// </summary>
        public FileAttributes ItemAttributes
        {
            get
            {
                FileAttributes attr;
                if (this.IsDirectory)
                {
                    attr = FileAttributes.Directory;
                    if (this.IsHidden)
                    {
                        attr |= FileAttributes.Hidden;
                    }
                    return attr;
                }
                else
                {
                    attr = FileAttributes.Normal;
                    if (this.IsHidden)
                    {
                        attr |= FileAttributes.Hidden;
                    }
                }

                if (this.ReadOnlyShare)
                {
                    attr |= FileAttributes.ReadOnly;
                }

                if(this.Checkout is not null)
                {
                    if (this.Checkout.IsCheckedOutByOtherUser)
                    {
                        attr |= FileAttributes.ReadOnly;
                    }
                }

                if(IsOfflineFile)
                {
                    attr |= FileAttributes.ReadOnly;
                }

                return attr;
            }
        }

        public System.DateTime ItemDate()
        {
            return this.Modified;
        }

        /// <summary>
        /// The modified time is used for the creation, access and write times.
        /// </summary>
        public FileInformation ItemFileInfo()
        {
            System.DateTime date = (this as FileItem).ItemDate();
            return new FileInformation
            {
                FileName = (this as FileItem).ItemName,
                CreationTime = date,
                LastAccessTime = date,
                LastWriteTime = date,
                Attributes = (this as FileItem).ItemAttributes,
                Length = (this as FileItem).ItemLength,
            };
        }

        /// <summary>
        /// Empty when the metadata had no extra.google.url.
        /// </summary>
        public string ItemGoogleSuiteLink => this.GoogleSuiteLink ?? String.Empty;

        public bool IsShortcutLink => IsPointerToShare;

        #endregion
    }
}
