/*
 * A synthetic, read-only entry for the mount that has no server file behind it, with an optional
 * content provider attached. It reports a share id of "-1", empty server paths and a fixed size.
 * All of its times are the moment it was constructed.
 */
using DokanNet;
using System;
using System.IO;

namespace Galsatec.Models
{
    internal class GalsatecPseudoFileItem : FileItem
    {
        /// <summary>
        /// The local path joins the parent directory and the name; if the name is rooted,
        /// Path.Combine returns the name alone.
        /// </summary>
        public GalsatecPseudoFileItem(string parentDirectory, string name, bool isDirectory = false, GalsatecContentProvider contentProvider = null)
        {
            this.Name = name;
            this.Modified = DateTime.Now;
            this.ParentDirectory = parentDirectory;
            this.ContentProvider = contentProvider;

            LocalPath = Path.Combine(parentDirectory, name);

            ItemIsDirectory = isDirectory;
        }

        public string Name { get; private set; }

        public DateTime Modified { get; private set; }

        public string ParentDirectory { get; private set; }

        public GalsatecContentProvider ContentProvider { get; private set; }

        public bool IsValid => true;

        public bool IsShortcutLink => false;

        private string LocalPath { get; set; }

        #region Implementation of FileItem

        public string ItemShareId => "-1";

        public string ItemName => this.Name;

        /// <summary>
        /// The reported size is fixed: 1024 for files and 0 for directories, whatever the content
        /// provider holds.
        /// </summary>
        public long ItemLength => ItemIsDirectory ? 0 : 1024;

        public bool ItemIsDirectory { get; private set; }

        public string ItemServerPath => string.Empty;

        public string ItemFullLocalPath => this.LocalPath ?? String.Empty;

        public string ItemFullServerPath
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Both files and directories are always reported as ReadOnly.
        /// </summary>
        public FileAttributes ItemAttributes
        {
            get
            {
                if (ItemIsDirectory)
                    return FileAttributes.ReadOnly | FileAttributes.Directory;
                
                return FileAttributes.ReadOnly | FileAttributes.Normal;
            }
        }

        public System.DateTime ItemDate()
        {
            return this.Modified;
        }

        /// <summary>
        /// Every timestamp is the construction time recorded in Modified.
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

        public string ItemGoogleSuiteLink => string.Empty;
        #endregion
    }
}
