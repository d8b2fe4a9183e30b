/*
 * Tracks a single file download as a progress item and renders its current state as a localised
 * status line. The display name is taken lazily from the file name's last path part. ToString
 * picks a message template by state and inserts that name, plus the progress percent while the
 * download is running.
 */
using Galsatec.Managers;
using Galsatec.Managers.i18n;
using Galsatec.Properties;
using System.IO;

namespace Galsatec.Models
{
    /// <summary>
    /// A ProgressBaseItem subclass specific for tracking file downloads.
    /// </summary>
    public class DownloadItem : ProgressBaseItem
    {
        public string FileName { get; }
        public string CachePath { get; }
        public GalsatecShare ServerShare { get; }
        public string ServerPath { get; }

        private string _displayName;
        public string DisplayName
        {
            get
            {
                // Computed once and cached; FileName is get-only, so the cached value cannot go
                // stale.
                if (_displayName == null)
                {
                    _displayName = Path.GetFileName(FileName);
                }
                return _displayName;
            }
        }

        public DownloadItem(string fileName, string cachePath, GalsatecShare serverShare, string serverPath) :
            base(Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true)
        {
            FileName = fileName;
            CachePath = cachePath;
            ServerShare = serverShare;
            ServerPath = serverPath;
        }

        public override string ToString()
        {
            string retVal;
            switch (State)
            {
                case ProgressState.Complete:
                    retVal = LocaliseManager.LocaliseUsingKeyValue(Strings.DOWNLOAD_COMPLETE_NAME, "name", DisplayName);
                    break;
                // Failed and Aborted share one branch, and IsCanceled alone decides the text, so
                // an aborted item that was not canceled shows the failed message.
                case ProgressState.Failed:
                case ProgressState.Aborted:
                    if (IsCanceled)
                    {
                        retVal = LocaliseManager.LocaliseUsingKeyValue(Strings.DOWNLOAD_CANCELLED_NAME, "name", DisplayName);
                    }
                    else
                    {
                        retVal = LocaliseManager.LocaliseUsingKeyValue(Strings.DOWNLOAD_FAILED_NAME, "name", DisplayName);
                    }
                    break;
                case ProgressState.Waiting:
                    // This template takes its name under the "file" placeholder, unlike the other
                    // templates here, which use "name".
                    retVal = LocaliseManager.LocaliseUsingKeyValue(Strings.DOWNLOAD_PREPARING_NAME, "file", DisplayName);
                    break;
                // Every other state, such as an active transfer, shows the name with
                // ProgressPercent in the "percent" placeholder.
                default:
                    retVal = LocaliseManager.LocaliseUsingKeysAndValues(Strings.DOWNLOADING_NAME_PERCENT,
                        new string[] { "name", "percent" },
                        new string[] { DisplayName, this.ProgressPercent.ToString() }
                    );
                    break;
            }
            return retVal;
        }
    }
}
