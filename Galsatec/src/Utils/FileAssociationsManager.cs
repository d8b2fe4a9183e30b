/*
 * Manages the file-type associations that send Word, Excel and PowerPoint documents to this
 * application, and routes opened drive files to the right handler. A backup of the original
 * associations is written on first run. Its existence marks the first-time checks as done, and its
 * contents, loaded once into a static dictionary, supply the original handler ProgIDs. These
 * ProgIDs are used both to restore associations on shutdown or disable and to open documents with
 * their former app. Open checks special shortcuts first, then the lowercased extension, and
 * reports each outcome through the callback with a success flag and a message.
 */
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Cache;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Managers.UI;
using Galsatec.Models;
using Galsatec.Settings;
using Humanizer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Animation;
using Galsatec.Utils;
using Galsatec.UI;
using Galsatec.Net;
using EllaVia;

namespace Galsatec.Utils
{
    class FileAssociationsManager
    {
        private static bool IsStarted { get; set; }
        /// <summary>
        /// Backing cache for OriginalFileAssociations; filled on first access and not reloaded
        /// afterwards.
        /// </summary>
        private static Dictionary<string, string> _OriginalFileAssociations;

        /// <summary>
        /// True once the backup file exists, so deleting that file makes the next Startup behave as
        /// a first run.
        /// </summary>
        private static bool HasRunFirstTimeChecks { get { return File.Exists(SystemSettings.FileAssociations.Paths.OriginalFileAssociations); } }
        private static Dictionary<string, string> OriginalFileAssociations {
            get {
                if (_OriginalFileAssociations == null) {
                    _OriginalFileAssociations = FileAssociationUtils.LoadFromFile(SystemSettings.FileAssociations.Paths.OriginalFileAssociations);
                }
                return _OriginalFileAssociations;
            }
        }

        /// <summary>
        /// IsStarted turns repeated calls within a process into no-ops. On a first run this backs
        /// up the associations and may ask the user; otherwise it applies or removes associations
        /// to match Configuration.UseOfficeAssist.
        /// </summary>
        public static void Startup()
        {
            if (!IsStarted)
            {
                IsStarted = true;
                if (HasRunFirstTimeChecks) {
                    Logger.i("FileAssociation: Starting up");
                    ApplyFileAssociations();
                }
                else {
                    Logger.i("FileAssociation: Starting up for the first time");
                    PerformFirstTimeStartupChecks();
                }
            }
        }

        /// <summary>
        /// Removes the associations whatever UseOfficeAssist says, logging through the immediate
        /// logger.
        /// </summary>
        public static void Shutdown()
        {
            Logger.immediate(LogLevel.Info, "FileAssociation: Shutting Down");
            DisableGalsatecFileAssociationsForOffice();
        }

        public static void ApplyFileAssociations()
        {
            if (Configuration.UseOfficeAssist)
            {
                EnableGalsatecFileAssociationsForOffice();
            }
            else
            {
                DisableGalsatecFileAssociationsForOffice();
            }
        }

        /// <summary>
        /// Special drive paths are checked before extensions, so a link-service shortcut, the
        /// sign-in shortcut or the refresh log is handled whatever its extension. The extension is
        /// lowercased, so an uppercase extension matches the same as a lowercase one.
        /// </summary>
        public static void Open(string drivePath, string galsatecPath, FileItem fileItem, FileAssociationsOpenCallback callback)
        {
            if (galsatecPath == null)
            {
                Logger.w("FileAssoc[Open] Cannot open file with null path");
                // A null path is reported as not found rather than thrown.
                callback?.Invoke(false, Properties.Strings.NOT_FOUND);
            }
            else if (GalsatecLinkServiceManager.IsPseudoLinkServiceShortcutForDrivePath(galsatecPath))
            {
                GalsatecLinkServiceManager.LinkServiceForDrivePath(galsatecPath, callback);
            }
            else if (FileSystemManager.IsSignInShortcutForDrivePath(galsatecPath)) 
            {
                FileSystemManager.SignInShortcutOpened();
                callback?.Invoke(true, null);
            }
            else if (OfflineFilesManager.RefreshLog.EqualsDrivePath(galsatecPath)) 
            {
                OfflineFilesManager.RefreshLog.ShowContent();
                callback?.Invoke(true, null);
            }
            else 
            {
                var ext = Path.GetExtension(galsatecPath)?.ToLower();
                if (ext == null) {
                    Logger.w("FileAssoc[Open] Cannot determine file extension");
                    callback?.Invoke(false, Properties.Strings.NOT_FOUND);
                }
                else if (String.Equals(ext, ".webloc")) 
                {
                    OpenWebLocationFile(galsatecPath, callback); 
                } 
                else if (String.Equals(ext, ".search"))
                {
                    WebSearchWindowManager.ShowSavedSearchForPath(drivePath, callback);
                }
                else if (SystemSettings.Documents.Office.Extensions.All.Contains(ext))
                {
                    OpenOfficeDocument(drivePath, galsatecPath, fileItem, callback);
                }
                else if (fileItem == null || fileItem.ItemGoogleSuiteLink == null)
                {
                    OpenGoogleSuiteFile(galsatecPath, drivePath, callback); 
                }
                else 
                {
                    OpenGoogleSuiteFile(galsatecPath, fileItem, drivePath, callback);
                }
            }
        }

        /// <summary>
        /// Only a GalsatecFile whose OneDrive link is a cloud document is edited online, through
        /// the locally installed Office app for the document when there is one and in the browser
        /// otherwise. Both online branches report success once editing is started, without waiting
        /// for its result.
        /// </summary>
        private static void OpenOfficeDocument(string drivePath, string galsatecPath, FileItem fileItem, FileAssociationsOpenCallback callback)
        {
            var galsatecFile = fileItem as GalsatecFile;
            if (galsatecFile == null)
            {
                Logger.i("FileAssociation: Opening Office Document (on other drive) '" + drivePath + "'");
                // A non-GalsatecFile item, including null, is opened as a plain local document.
                OpenNonOnlineOfficeDocumentAtPath(drivePath, callback);
            }
            else if (galsatecFile?.OneDriveLink?.IsCloudDocument != true)
            {
                Logger.i("FileAssociation: Opening Office Document (non-online Galsatec) '" + drivePath + "'");
                OpenNonOnlineOfficeDocumentAtPath(drivePath, callback);
            }
            else if (OfficeCloudDocumentManager.IsOfficeInstalledLocallyForDocument(drivePath))
            {
                // Fetch a webdav link and open the document in an application
                Logger.i("FileAssociation: Opening Office Document (webdav) '" + galsatecPath + "'");
                OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtDrivePath(galsatecPath, null);
                callback?.Invoke(true, null);
            }
            else // Fall back to opening a browser
            {
                // Use this for word and excel documents, etc, if Office is not installed locally
                Logger.i("FileAssociation: Opening Office Document (onedrive link) '" + galsatecPath + "'");
                OfficeCloudDocumentManager.BrowserBasedApp.EditCloudDocumentAtDrivePath(galsatecPath);
                callback?.Invoke(true, null);
            }
        }

        /// <summary>
        /// Tries three openers in turn: the local Office app associated with the document, then the
        /// handler recorded in the backup for the extension, then the last resort. The path is
        /// quoted so that spaces survive as one argument.
        /// </summary>
        private static void OpenNonOnlineOfficeDocumentAtPath(string drivePath, FileAssociationsOpenCallback callback)
        {
            if (OfficeCloudDocumentManager.IsOfficeInstalledLocallyForDocument(drivePath))
            {
                var officeAppPath = OfficeCloudDocumentManager.LocalOfficeApp.AppPathAssociatedWithDocumentPath(drivePath);
                if (officeAppPath != null) {
                    // success comes from ProcessUtils.Execute; the generic error message is passed
                    // either way.
                    var success = ProcessUtils.Execute($"\"{officeAppPath}\"", $"\"{drivePath}\"", null);
                    callback?.Invoke(success, Properties.Strings.ERROR_GENERIC);
                    return;
                }
            }
            UseOriginalHandlerToOpenDocumentAtPath(drivePath, callback);
        }

        /// <summary>
        /// The original ProgID's shell open command supplies the program and its argument template,
        /// with %1 replaced by the path; for example, the template "%1" with the path D:\a.docx
        /// becomes "D:\a.docx". Any exception, such as one from the registry lookup, is logged and
        /// reported as a generic failure.
        /// </summary>
        private static void UseOriginalHandlerToOpenDocumentAtPath(string drivePath, FileAssociationsOpenCallback callback)
        {
            try
            {
                var ext = Path.GetExtension(drivePath);
                var originalHandlerProgId = GetProgIDForOriginalHandlerForFileExtension(ext);
                if (originalHandlerProgId != null)
                {
                    string fileName, args;
                    RegistryUtils.LookupRegistryCommand($@"Software\Classes\{originalHandlerProgId}\shell\open\command", out fileName, out args);
                    args = args?.Replace("%1", drivePath);

                    Logger.d1("FileAssociation: Execute('" + fileName + "', args='" + args + "')");
                    var success = ProcessUtils.Execute(fileName, args, null);
                    callback?.Invoke(success, Properties.Strings.ERROR_GENERIC);
                }
                else
                {
                    UseLastResortToOpenDocumentAtPath(drivePath, callback);
                }
            }
            catch (Exception e)
            {
                Logger.e("FileAssociation: Failed to open " + drivePath + " with original handler. Reason: " + e.Message);
                callback?.Invoke(false, Properties.Strings.ERROR_GENERIC);
            }
        }

        /// <summary>
        /// Only the Word extension has a fallback, WordPad; every other extension reports a
        /// localised no-app message naming the file, such as a.xlsx.
        /// </summary>
        private static void UseLastResortToOpenDocumentAtPath(string drivePath, FileAssociationsOpenCallback callback)
        {
            if (String.Equals(Path.GetExtension(drivePath), SystemSettings.FileAssociations.Word.Extension))
            {
                // If all else fails try open with wordpad for Word documents
                var success = ProcessUtils.Execute(SystemSettings.FileAssociations.WordPad, $"\"{drivePath}\"", null);
                callback?.Invoke(success, Properties.Strings.ERROR_GENERIC);
            }
            else {
                Logger.w("FileAssociation: No app available to open '" + drivePath + "'");
                var message = LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.ERROR_NO_APP_FOR_NAME, "name", Path.GetFileName(drivePath), LocaliseOptions.None);
                callback?.Invoke(false, message);
            }
        }

        /// <summary>
        /// Launches the browser only when a URL can be extracted from the .webloc file; otherwise
        /// the file is reported as not found.
        /// </summary>
        private static void OpenWebLocationFile(string path, FileAssociationsOpenCallback callback)
        {
            var webUrl = NetUtils.ExtractUrlFromWebLocation(path);
            if (webUrl != null) {
                Logger.i("OpenWebLocationFile:: Opening URL: " + webUrl);
                var success = ProcessUtils.StartBrowserWithUrl(webUrl, null);
                callback?.Invoke(success, Properties.Strings.ERROR_GENERIC);
            }
            else {
                Logger.w("FileAssociation: Failed to extract url from " + path);
                callback?.Invoke(false, Properties.Strings.NOT_FOUND);
            }
        }

        /// <summary>
        /// The parent directory's cache is invalidated right after launching and again when
        /// StartBrowserWithUrl runs its callback, so listings pick up changes made by online
        /// editing.
        /// </summary>
        private static void OpenGoogleSuiteFile(string path, string drivePath, FileAssociationsOpenCallback callback)
        {
            // Shortcut to cached url, if public link
            // - this function uses the cached item without necessarily calling the server
            var url = NetUtils.ExtractUrlFromLocalGoogleSuiteFile(path);
            if (url != null) {
                Logger.i("OpenGoogleSuiteFile:: Opening URL: " + url);
                ProcessUtils.StartBrowserWithUrl(url, () => {
                    Logger.i("FileAssociations: Online editing complete - invalidating " + drivePath);
                    FileSystemCache.InvalidateParentDirectory(drivePath);
                });
                FileSystemCache.InvalidateParentDirectory(drivePath);
                callback?.Invoke(true, null);
            }
            else {
                Logger.w("FileAssociation: Failed to extract url from " + path);
                callback?.Invoke(false, Properties.Strings.NOT_FOUND);
            }
        }

        /// <summary>
        /// googleLink is read as soon as GetGoogleSuitePath returns, so only a link passed to the
        /// success callback before that return is used. A server error or an invalid or missing
        /// link is reported as not found.
        /// </summary>
        private static void OpenGoogleSuiteFile(string path, FileItem fileItem, string drivePath, FileAssociationsOpenCallback callback)
        {
            if (fileItem == null)
            {
                Logger.w("FileAssociation: null fileItem for " + path);
                callback?.Invoke(false, Properties.Strings.NOT_FOUND);
            }    
            else {
                GoogleSuiteLink googleLink = null;
                GalsatecClient.GetGoogleSuitePath(fileItem, link => {
                    googleLink = link;
                }, serverError => {
                    Logger.e("OpenGoogleSuiteFile:: Failed to retrieve link for: " + fileItem.ItemName + ", error=" + serverError);
                });

                if (googleLink?.IsValid == true) {
                    Logger.i("OpenGoogleSuiteFile:: Opening URL: " + googleLink.Url);
                    ProcessUtils.StartBrowserWithUrl(googleLink.Url, () => { 
                        Logger.i("FileAssociations: Online editing complete - invalidating " + drivePath);
                        FileSystemCache.InvalidateParentDirectory(drivePath);
                    });
                    FileSystemCache.InvalidateParentDirectory(drivePath);
                    callback?.Invoke(true, null);
                }
                else {
                    callback?.Invoke(false, Properties.Strings.NOT_FOUND);
                }
            }
        }

        /// <summary>
        /// Writes to a .tmp file and then moves it into place, so the backup file, whose existence
        /// marks first-time checks as done, only appears once it is fully written. Does nothing
        /// once the backup exists, which keeps the first recorded associations; a failure is
        /// logged, and the next call tries again.
        /// </summary>
        private static void SaveOriginalFileAssociations()
        {
            // Create a backup of the original settings
            if (!HasRunFirstTimeChecks)
            {
                Logger.d1("FileAssociations: Saving Original File Associations");
                try {
                    var tmpFileName = SystemSettings.FileAssociations.Paths.OriginalFileAssociations + ".tmp";
                    var success = FileAssociationUtils.SaveOriginalFileAssociationsToFile(tmpFileName);
                    if (!success) {
                        throw new Exception("Failed to write file associations to " + tmpFileName);
                    }
                    // File.Move throws if the target already exists; that exception lands in the
                    // catch and is only logged.
                    File.Move(tmpFileName, SystemSettings.FileAssociations.Paths.OriginalFileAssociations);
                }
                catch (Exception e) {
                    Logger.w("FileAssociations: Failed to save original file associations. Reason: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The backup is saved first, so the originals are captured before any change. If the user
        /// may change Office Assist, they are asked on the UI thread, and a Yes only sets
        /// UseOfficeAssist; otherwise the associations are applied only if Office Assist is already
        /// on.
        /// </summary>
        private static void PerformFirstTimeStartupChecks()
        {
            // Create a backup of the original settings
            if (!HasRunFirstTimeChecks)
            {
                SaveOriginalFileAssociations();

                if (Configuration.IsUserCanChangeOfficeAssist)
                {
                    ThreadUtils.RunActionOnUIThread(new Action(() =>
                    {
                        if (UIUtils.AlertYN(null, Properties.Strings.MESSAGE_OFFICE_ASSIST, MessageBoxImage.Question, Properties.Strings.YES, Properties.Strings.NO, SystemSettings.Styles.CButtonGreen, SystemSettings.Styles.CButtonDefault) == MessageBoxResult.Yes)
                        {
                            Configuration.UseOfficeAssist = true;
                        }
                    }));
                }
                else if (Configuration.UseOfficeAssist)
                {
                    ApplyFileAssociations();
                }
            }
        }

        /// <summary>
        /// Runs on a background thread and saves the backup first, so the original handlers are
        /// recorded before they are replaced. Each result is OR-ed into failures; for example, a
        /// failed Excel registration alone sets it to 1 and produces a single warning.
        /// </summary>
        private static void EnableGalsatecFileAssociationsForOffice()
        {
            Logger.i("FileAssociation: Enabling file associations");
            ThreadUtils.RunActionInBackground(new Action(() =>
            {
                SaveOriginalFileAssociations();

                int failures = 0;
                bool success;

                success = FileAssociationUtils.SetProgramID(
                    SystemSettings.FileAssociations.Word.ProgID,
                    SystemSettings.FileAssociations.Word.Extension,
                    SystemSettings.FileAssociations.Word.Description,
                    OfficeUtils.PathForWordIcon()
                );
                failures |= (success ? 0 : 1);

                success = FileAssociationUtils.SetProgramID(
                    SystemSettings.FileAssociations.Excel.ProgID,
                    SystemSettings.FileAssociations.Excel.Extension,
                    SystemSettings.FileAssociations.Excel.Description,
                    OfficeUtils.PathForExcelIcon()
                );
                failures |= (success ? 0 : 1);

                success = FileAssociationUtils.SetProgramID(
                    SystemSettings.FileAssociations.PowerPoint.ProgID,
                    SystemSettings.FileAssociations.PowerPoint.Extension,
                    SystemSettings.FileAssociations.PowerPoint.Description,
                    OfficeUtils.PathForPowerpointIcon()
                );
                failures |= (success ? 0 : 1);

                if (failures != 0)
                {
                    NotificationManager.ShowWarning(Properties.Strings.MESSAGE_OA_SETUP_FAILED, false, false, null);
                }
            }));
        }

        /// <summary>
        /// Runs on the calling thread. Word, PowerPoint and Excel each have their ProgID removed
        /// together with the ProgID of their original handler, looked up afresh for that extension.
        /// </summary>
        private static void DisableGalsatecFileAssociationsForOffice()
        {
            Logger.immediate(LogLevel.Info, "FileAssociation: Disabling file associations");
            
            // Disable WORD
            var originalHandlerProgId = GetProgIDForOriginalHandlerForFileExtension(SystemSettings.FileAssociations.Word.Extension);
            FileAssociationUtils.RemoveProgramID(
                SystemSettings.FileAssociations.Word.ProgID,
                SystemSettings.FileAssociations.Word.Extension,
                originalHandlerProgId
            );

            // Disable Powerpoint
            originalHandlerProgId = GetProgIDForOriginalHandlerForFileExtension(SystemSettings.FileAssociations.PowerPoint.Extension);
            FileAssociationUtils.RemoveProgramID(
                SystemSettings.FileAssociations.PowerPoint.ProgID,
                SystemSettings.FileAssociations.PowerPoint.Extension,
                originalHandlerProgId
            );

            // Disable Excel
            originalHandlerProgId = GetProgIDForOriginalHandlerForFileExtension(SystemSettings.FileAssociations.Excel.Extension);
            FileAssociationUtils.RemoveProgramID(
                SystemSettings.FileAssociations.Excel.ProgID,
                SystemSettings.FileAssociations.Excel.Extension,
                originalHandlerProgId
            );
        }

        /// <summary>
        /// The saved backup wins, and only an extension missing from it falls back to the registry.
        /// </summary>
        private static string GetProgIDForOriginalHandlerForFileExtension(string ext)
        {
            if (OriginalFileAssociations.TryGetValue(ext, out var originalHandlerProgId)) {
                return originalHandlerProgId;
            }
            else {
                // Fall back to checking which app Windows has recorded as the most-recently lookup for this type
                return RegistryUtils.LookupFirstOpenWithProgIDForFileExtension(ext);
            }
        }
    }
}
