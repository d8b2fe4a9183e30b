using DokanNet;
using Galsatec.Exceptions;
using Galsatec.Models;
using Galsatec.Managers.Cache;
using Galsatec.Net;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Logging;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Office;

namespace Galsatec.Managers
{
    class ForceOfficeAssistManager
    {
        /// <summary>
        /// Runs when a file is opened through the drive. Throwing GalsatecDenyOfficeOpenException
        /// blocks the open, and every early return lets it go ahead.
        /// </summary>
        public static void OpeningFile(string filename, IDokanFileInfo dokanInfo)
        {
            if (Configuration.OfficeAssistAllowOpen)
            {
                return;
            }

            if (!OfficeUtils.IsOfficeDocument(filename))
            {
                return;
            }

            // If it's not in the cache, then we won't deny it
            var file = FileSystemCache.GetFile(filename, null) as GalsatecFile;
            if (file == null)
            {
                return;
            }

            // Check it's a cloud document
            var isCloudDocument = file?.OneDriveLink?.IsCloudDocument;
            if (!isCloudDocument.GetValueOrDefault())
            {
                return;
            }

            // Here, the file is both an office doc and a cloud doc, and not specifically whitelisted
            // As a 2nd guard step, we will test whether the PID is actually Office App..
            if (!ProcessUtils.IsOfficeApplicationForPid(dokanInfo?.ProcessId))
            {
                return;
            }

            var message = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_ALLOW_OFFICE_ASSIST_OPEN_NOTIFICATION, "filename", file.Name);
            // The notification action opens the document through the local Office app instead of
            // the blocked direct open. Word gets the "/w" argument.
            NotificationManager.ShowInfo(message, true, false, () => {
                Logger.i("ForceOfficeAssist[NOTIFICATION]: Opening cloud document for " + file.Name);

                if (OfficeUtils.IsWordDocumentForMimeType(file.MimeType))
                {
                    OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtDrivePath(filename, "/w");
                } else
                {
                    OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtDrivePath(filename);
                }
                
            });
            Logger.w("ForceOfficeAssist[DENY]: Preventing Office access to cloud document: " + file.Name);

            // The document is an office document, so we'll stop it from appearing in Word, Excel and Powerpoint.
            throw new GalsatecDenyOfficeOpenException("Prevented Office access to cloud document");
        }
    }
}
