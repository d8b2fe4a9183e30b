/*
 * Turns a JSON list of share records into share objects that present themselves as read-only
 * directories at the drive root. ParseShares splits the JSON into dictionaries and builds one
 * share per entry, keeping only those with a non-empty id and name. The constructor reads flags
 * from the top level and from an optional "extra" dictionary, and recurses into nested pointer
 * entries. The Item* members then expose each share to the file system layer, and ItemFileInfo
 * packs the name, parse time and attributes into a Dokan FileInformation.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.MaSH;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Text;

namespace Galsatec.Models
{
    public class GalsatecShare : FileItem
    {
        public string Icon { get; }
        public bool Writable { get; }
        public bool Seekable { get; }
        public bool ShowHidden { get; }
        public bool AllowPrivateLinks { get; }
        public bool AllowPublicLinks { get;	}
        public bool EnableThumbnails { get;	}
        public bool PeekEnabled { get; }
        public bool UseAlternateCredentials { get;  }
        public bool IsHidden { get; }
        public bool ShowForSearch { get; }
        public bool IsValid { get; }

        public DateTime DateParsed { get;  private set; }
        public GalsatecShareCheckoutAttr Checkout { get; private set; }
        public bool DirectDownloads { get; private set; }
        public List<GalsatecShare> Pointers { get; private set; }
        public bool UniqueNames { get; private set; }
        public bool IsRenderWebContent { get; private set; }
        public List<Mashlet> Mashlets { get; protected set; }

        /// <summary>
        /// Never returns null: on null JSON it returns an empty list. On an exception it returns
        /// whatever shares were collected before the failure and logs the error together with the
        /// raw JSON.
        /// </summary>
        public static List<GalsatecShare> ParseShares(string JSON)
        {
            var result = new List<GalsatecShare>();

            try
            {
                if (JSON != null)
                {
                    var responses = JSONUtils.ListOfDictionariesForString(JSON);
                    var timestamp = DateTime.Now;
                    for (int i = 0; i < responses.Count; i++)
                    {
                        // Gives each entry a distinct timestamp that rises with its position. With
                        // three entries parsed at time T, they get T-3s, T-2s and T-1s, so earlier
                        // entries look older.
                        var share = new GalsatecShare(responses[i], timestamp - TimeSpan.FromSeconds(responses.Count - i));
                        if (share.IsValid)
                        {
                            result.Add(share);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.e("GalsatecShare: Failed to parse shares: " + e.Message);
                Logger.e("JSON=" + JSON);
            }

            return result;
        }

        public string ShareId { get; } = String.Empty;

        public string Name { get; } = String.Empty;

        public GalsatecShare(Dictionary<string, object> dict, DateTime timestamp)
        {
            ShareId = dict.GetString("id") ?? String.Empty;
            // The name passes through LegaliseShareName and falls back to empty when that returns
            // null, which later makes the share invalid.
            Name = DriveUtils.LegaliseShareName(dict.GetString("name")) ?? String.Empty;
            Icon = dict.GetString("icon");

            Writable = dict.GetBoolean("writable");
            ShowHidden = dict.GetBoolean("show_hidden");
            AllowPrivateLinks = dict.GetBoolean("allow_links");
            AllowPublicLinks = dict.GetBoolean("allow_public_links");
            EnableThumbnails = dict.GetBoolean("enable_thumbnails");
            IsHidden = dict.GetBoolean("hidden");
            // These two flags are not read from the dictionary, so every parsed share has them
            // false.
            UseAlternateCredentials = false;
            PeekEnabled = false;
            DateParsed = timestamp;
            Pointers = new List<GalsatecShare>();

            // Seekable, checkout, scripts, pointers and unique names are read only when "extra" is
            // present. Without it they keep their defaults, and Checkout and Mashlets stay null.
            var extra = dict.GetDictionary("extra");
            if (extra != null)
            {
                Seekable = extra.GetBoolean("seekable");
                IsRenderWebContent = extra.GetBoolean("render_web_content");
                ShowForSearch = extra.GetBoolean("show_for_search");
                DirectDownloads = extra.GetBoolean("direct_downloads");
                Checkout = new GalsatecShareCheckoutAttr(extra);

                // Mashlets stays null when extra has no "scripts" list. The label passed along
                // includes the share id.
                var scripts = extra.GetList<Dictionary<string, object>>("scripts");
                if (scripts != null)
                {
                    Mashlets = Mashlet.MashletsForDictionaries(scripts, "Share-#" + ShareId);
                }

                // Pointers are read from the top-level dictionary, not from extra, but only inside
                // this branch. Each one is parsed recursively with the same timestamp and kept
                // only if it is valid.
                var pointers = dict.GetList<Dictionary<string, object>>("pointers");
                foreach (var pointer in pointers)
                {
                    var pointerItem = new GalsatecShare(pointer, timestamp);
                    if (pointerItem.IsValid)
                    {
                        Pointers.Add(pointerItem);
                    }
                }

                // An explicit "unique_names" value wins. Otherwise a "google" key turns unique
                // names off, and any other share defaults to on.
                if (extra.HasValue("unique_names"))
                {
                    UniqueNames = extra.GetBoolean("unique_names");
                }
                else if (extra.HasValue("google"))
                {
                    UniqueNames = false;
                }
                else
                {
                    UniqueNames = true;
                }
            }

            // Both id and name must be non-empty. ParseShares and the pointer loop drop any share
            // that fails this check.
            IsValid = !String.IsNullOrEmpty(ShareId) && !String.IsNullOrEmpty(Name);
        }

        public override string ToString()
        {
            return "GalsatecShare{\n" +
                   "  id=" + ShareId + "\n" +
                   "  name=" + Name + "\n" +
                   "  icon=" + Icon + "\n" +
                   "}";
        }

        public string ItemFullServerPath
        {
            // Prefixes the name with the local separator, so a share named Docs yields the
            // separator followed by Docs.
            get { return "" + SystemSettings.FileSystem.LocalPathSeparatorString + ItemName; }
        }

        private string _itemFullLocalPath;
        public string ItemFullLocalPath
        {
            get
            {
                // Computed on first access and then cached. Name is set only in the constructor,
                // so the cached value cannot go stale.
                if (_itemFullLocalPath == null)
                {
                    _itemFullLocalPath = Path.Combine(SystemSettings.FileSystem.LocalPathSeparatorString, Name);
                }

                return _itemFullLocalPath;
            }
        }

        public string ItemShareId
        {
            get { return ShareId;  }
        }

        public string ItemServerPath
        {
            get { return ""; }
        }

        public string ItemName
        {
            get { return Name; }
        }

        public FileAttributes ItemAttributes
        {
            get
            {
                // Shares always appear as read-only directories, with Hidden added when the server
                // marks them hidden. Writable does not affect these attributes.
                FileAttributes result = FileAttributes.Directory;
                result |= FileAttributes.ReadOnly;
                if (IsHidden)
                {
                    result |= FileAttributes.Hidden;
                }
                return result;
            }
        }

        public bool ItemIsDirectory
        {
            get { return true; }
        }

        public long ItemLength
        {
            get { return 0; }
        }

        public DateTime ItemDate()
        {
            return DateParsed;
        }

        public FileInformation ItemFileInfo()
        {
            var date = ItemDate();
            // All three timestamps use the parse time, because the constructor reads no per-share
            // dates from the JSON.
            var fileInfo = new FileInformation
            {
                FileName = ItemName,
                CreationTime = date,
                LastAccessTime = date,
                LastWriteTime = date,
                Attributes = ItemAttributes
            };
            return fileInfo;
        }

        public string ItemGoogleSuiteLink
        {
            get { return string.Empty; }
        }

        public bool IsShortcutLink
        {
            get { return false; }
        }
    }
}
