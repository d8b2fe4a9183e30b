using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.i18n;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;

namespace Galsatec.Models
{
    /// <summary>
    /// A ProgressBaseItem subclass specific for tracking database uploads.
    /// </summary>
    public class DBUploadItem : ProgressBaseItem
    {
        /// <summary>
        /// The time of upload creation.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// The filename of the item to be uploaded.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// A user displayable filename of the item to be uploaded.
        /// </summary>
        private string _displayName;
        /// <summary>
        /// Cached on first read; FileName never changes after construction, so the cache does not
        /// go stale.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (_displayName == null)
                {
                    _displayName = Path.GetFileName(FileName);
                }
                return _displayName;
            }
        }

        /// <summary>
        /// The path of the cache file that has the contents to be uploaded.
        /// This is an absolute path on the system.
        /// </summary>
        public string CachePath { get; private set; }

        /// <summary>
        /// The ID of the share on the server.
        /// </summary>
        public string ServerShareId { get; private set; }

        /// <summary>
        /// The path of the file on the server, without the share ID.
        /// </summary>
        public string ServerPath { get; private set; }

        /// <summary>
        /// The resulting GalsatecFile from the upload request.
        /// </summary>
        public GalsatecFile UploadedFile { get; set; }

        /// <summary>
        /// Modified file time of uploaded file.
        /// </summary>
        public DateTime ModifiedFileTime { get; set; }

        /// <summary>
        /// Create a new upload item
        /// </summary>
        /// <param name="filename">The filename of the item to be uploaded.</param>
        /// <param name="cachepath">The path of the cache file that has the contents to be uploaded.</param>
        /// <param name="serverShareId">The ID of the share to be uploaded to on the server</param>
        /// <param name="serverPath">The path of the file in the share to be uploaded to on the server</param>
        public DBUploadItem(DateTime timeStamp, string filename, string cachepath, string serverShareId, string serverPath) :
            base(Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true)
        {
            Timestamp = timeStamp;
            FileName = filename;
            CachePath = cachepath;
            ServerShareId = serverShareId;
            ServerPath = serverPath;
        }


        /// <summary>
        /// Change the item's cache path.
        /// This is the path of the cache file that contains the contents to upload.
        /// </summary>
        /// <param name="newCachePath">the path to the new upload-cache file</param>
        public void UpdateCachePath(string newCachePath)
        {
            CachePath = newCachePath;
        }

        /// <summary>
        /// Provide a hash code for the upload item instances.
        /// </summary>
        /// <returns>a hash code for the upload item</returns>
        public override int GetHashCode()
        {
            return CachePath.GetHashCode();
        }

        //
        //  Override interfaces
        //

        /// <summary>
        /// Test if this upload item is equal to another instance
        /// </summary>
        /// <param name="obj">The object to test against</param>
        public override bool Equals(object obj)
        {
            DBUploadItem other = obj as DBUploadItem;
            if (other == null)
                return false;

            return this.GetHashCode() == other.GetHashCode();
        }

        /// <summary>
        /// Convert this upload item to a friendly name string
        /// </summary>
        /// <returns>A user friendly string about this upload item</returns>
        public override string ToString()
        {
            string prepend;
            // DisplayName is null only when FileName is null, since GetFileName returns null for
            // null input.
            string displayName = DisplayName ?? "Unknown";
            switch (State)
            {
                case ProgressState.Waiting:
                    prepend = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOAD_PREPARING, "file", displayName);
                    break;
                case ProgressState.InUse:
                    prepend = Strings.UPLOAD_IN_USE + ": " + displayName;
                    break;
                case ProgressState.Aborted:
                    prepend = Strings.UPLOAD_CANCELLED + ": " + displayName;
                    break;
                case ProgressState.Failed:
                    prepend = Strings.UPLOAD_FAILED + ": " + displayName;
                    break;
                case ProgressState.Complete:
                    prepend = Strings.UPLOAD_COMPLETE + ": " + DisplayName;
                    break;
                // Any state not listed above shows the percentage text.
                default:
                    prepend = LocaliseManager.LocaliseUsingKeysAndValues(Strings.UPLOAD_PERCENT,
                        new string[] { "file", "percent" },
                        new string[] { displayName, $"{this.ProgressPercent}" }
                    );
                    break;
            }
            return prepend;
        }
    }
}
