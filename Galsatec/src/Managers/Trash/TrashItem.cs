/*
 * Describes one file in the trash folder, built from its path and a FileInfo snapshot that fixes
 * its deletion date (the file's last write time) and its size. Each derived value is computed on
 * first read and cached in a backing field, so later changes to the file on disk do not show up.
 * These values are the raw name, extension, display name with the timestamp suffix stripped,
 * formatted date and size, file type and sniffed likely types. Equality and hashing use only the
 * raw path, which lets lists of items find duplicates by location.
 */
using Galsatec.Logging;
using Galsatec.Managers.FileTypeSniffer;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.Managers.Trash
{
    public class TrashItem
    {
        private string? _RawName;
        private string? _FileExtension;
        /// <summary>
        /// These two fields are public but use the same null-means-not-yet-computed caching as the
        /// private ones, so assigning them from outside overrides what the getters would compute.
        /// </summary>
        public bool? _IsOwnerFile;

        public List<string>? _LikelyFileExtensions;
        private string? _HumanisedName;
        private string? _HumanisedDateDeleted;
        private string? _HumanisedSize;
        private string? _HumanisedFileType;

        /// <summary>
        /// Date and size are read once here and never refreshed; the deletion date is the file's
        /// LastWriteTime.
        /// </summary>
        public TrashItem(string rawFilePath, FileInfo fileInfo)
        {
            RawFilePath = rawFilePath;
            DateDeleted = fileInfo.LastWriteTime;
            Size = fileInfo.Length;
        }

        public string RawFilePath { get; private set; }

        public string RawName
        {
            get
            {
                if (_RawName == null)
                {
                    // Any failure, or a path that yields an empty or whitespace name, is logged
                    // and cached as "Unknown", so this getter never throws and never returns
                    // empty.
                    try
                    {
                        _RawName = Path.GetFileName(RawFilePath);

                        if (string.IsNullOrWhiteSpace(_RawName))
                            throw new Exception("Resulted in an empty filename");
                    }
                    catch (Exception e)
                    {
                        Logger.w($"TrashItem: Failed to compile raw name for '{RawFilePath}'. Reason:{e.Message}");

                        _RawName = "Unknown";
                    }
                }

                return _RawName;
            }
        }

        public DateTime DateDeleted { get; private set; }
        public long Size { get; private set; }

        public string FileExtension
        {
            get
            {
                if (_FileExtension == null)
                {
                    try
                    {
                        // The extension keeps its leading dot (e.g. ".docx") or is empty; it comes
                        // from RawName, so an "Unknown" name gives an empty extension.
                        _FileExtension = Path.GetExtension(RawName) ?? "";
                    }
                    catch (Exception)
                    {
                        _FileExtension = "";
                    }
                }

                return _FileExtension;
            }
        }

        public bool IsOwnerFile
        {
            get
            {
                _IsOwnerFile ??= OfficeUtils.IsOwnerFile(RawName);

                return (bool)_IsOwnerFile;
            }
        }

        public List<string> LikelyFileExtensions
        {
            get
            {
                if (_LikelyFileExtensions == null)
                {
                    // Reading HumanisedFileType first also fills the extension cache, and its
                    // value is the fallback entry used in both branches.
                    string currentType = HumanisedFileType;

                    if (IsOwnerFile)
                    {
                        _LikelyFileExtensions = new()
                        {
                            $"{currentType} (Owner file)"
                        };
                    }
                    else
                    {
                        // For other files the sniffer's guesses are kept and the extension-derived
                        // type is put in front when missing, so it is always the first entry if it
                        // was absent.
                        _LikelyFileExtensions = FileTypeSnifferManager.IdentifyFile(RawFilePath, currentType);

                        if (!_LikelyFileExtensions.Contains(currentType))
                            _LikelyFileExtensions.Insert(0, currentType);
                    }
                }

                return _LikelyFileExtensions;
            }
        }

        public string HumanisedName
        {
            get
            {
                if (_HumanisedName == null)
                {
                    try
                    {
                        // The extension is removed first and re-appended after, so the cut at the
                        // last separator only trims the base name; with separator "#",
                        // "notes#123.txt" becomes "notes.txt", and a name without the separator
                        // stays whole.
                        string nameWithoutTimestamp = Path.GetFileNameWithoutExtension(RawName);

                        int timestampIdenfitierSeparator = nameWithoutTimestamp.LastIndexOf(SystemSettings.TrashManager.TimestampSeparator);

                        if (timestampIdenfitierSeparator != -1)
                            nameWithoutTimestamp = nameWithoutTimestamp.Substring(0, timestampIdenfitierSeparator);

                        _HumanisedName = nameWithoutTimestamp + FileExtension;
                    }
                    catch (Exception e)
                    {
                        Logger.w($"TrashItem: Failed to get name of '{RawFilePath}'. Reason:{e.Message}");

                        _HumanisedName = RawName;
                    }
                }

                return _HumanisedName;
            }
        }

        public string HumanisedDateDeleted
        {
            get
            {
                if (_HumanisedDateDeleted == null)
                    _HumanisedDateDeleted = DateDeleted.ToFormattedDateTime();

                return _HumanisedDateDeleted;
            }
        }

        public string HumanisedSize
        {
            get
            {
                if (_HumanisedSize == null)
                    _HumanisedSize = Size.HumaniseBytes();

                return _HumanisedSize;
            }
        }

        public string HumanisedFileType
        {
            get
            {
                // Drops the leading dot and lower-cases, so ".PDF" gives "pdf"; with no extension
                // Strings.UNKNOWN is used.
                _HumanisedFileType ??= FileExtension.Length > 0
                                     ? FileExtension.Substring(1, FileExtension.Length - 1).ToLower()
                                     : Strings.UNKNOWN;

                return _HumanisedFileType;
            }
        }

        public string HumanisedLikelyFileTypes
        {
            get => string.Join(", ", LikelyFileExtensions);
        }

        public System.Windows.Media.ImageSource Icon
        {
            get => FileIconManager.IconForFilename(RawFilePath);
        }

        /// <summary>
        /// Hash and equality use only RawFilePath with ordinal, case-sensitive comparison, so items
        /// for the same path are equal whatever their size or date; TrashManager relies on this
        /// through List.Contains.
        /// </summary>
        public override int GetHashCode()
        {
            return RawFilePath.GetHashCode();
        }

        public override bool Equals(object? obj)
        {
            if (obj is not TrashItem item)
                return false;

            return string.Equals(RawFilePath, item.RawFilePath);
        }

        public override string ToString() => $"TrashItem('{RawName}', {HumanisedDateDeleted}, Size:{HumanisedSize})";
    }
}
