/*
 * Opens cloud-backed office documents found on the mounted drive, either in a locally installed
 * office app through a WebDAV URL or in the browser through the file's OneDriveLink URL. It also
 * keeps two static lists used for diagnostics. SupportedShares holds the shares known to support
 * this feature, and each new share rebuilds an Advanced Query Syntax filter that is passed to
 * WelriNiaComms for the Explorer context menu. Every failed open is appended to
 * HistoricallyUnavailableDocuments and shown to the user in an alert.
 * WriteInfoToSupportBundleStream dumps both lists and the local app paths into a support bundle.
 * Invalidate clears both lists and pushes an empty filter.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileAssociations;
using Galsatec.Managers.i18n;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Galsatec.Managers.Office
{
    class OfficeCloudDocumentManager
    {
        /// <summary>
        /// Clearing the shares makes the rebuilt filter a no-match query, so context menu entries
        /// disappear until shares are reported again through SupportedByShare.
        /// </summary>
        public static void Invalidate()
        {
            Logger.i("OfficeOnlineManager: Invalidating Shares");
            SupportedShares.Clear();
            HistoricallyUnavailableDocuments.Clear();
            UpdateWindowsExplorerContextMenu();
        }

        /// <summary>
        /// Return true if the Office Application is installed locally
        /// </summary>
        public static bool IsOfficeInstalledLocallyForDocument(String documentPath)
        {
            // The app path comes from the document's extension. A path that is registered but
            // missing on disk counts as not installed.
            var appPath = LocalOfficeApp.AppPathAssociatedWithDocumentPath(documentPath);
            return appPath != null && File.Exists(appPath);
        }

        public static bool IsSupportedByShare(GalsatecShare share)
        {
            return SupportedShares.Contains(share);
        }

        /// <summary>
        /// The first Contains is a fast path without the lock. The second check inside the lock
        /// stops two callers from adding the same share. The context menu is rebuilt outside the
        /// lock, and only after a real addition.
        /// </summary>
        public static void SupportedByShare(GalsatecShare share)
        {
            if (SupportedShares.Contains(share))
                return;

            var changed = false;
            lock (SupportedShares)
            {
                if (SupportedShares.Contains(share))
                    return;
                SupportedShares.Add(share);
                changed = true;
            }
            if (changed)
                UpdateWindowsExplorerContextMenu();
        }

        /// <summary>
        /// Shares are sorted by ShareId so the bundle output is stable. The failure history is
        /// split into browser and local-app attempts, and the context menu query is written last
        /// using the same sorted list.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            var sortedShares = SupportedShares.OrderBy(x => x.ShareId).ToList();
            await streamWriter.WriteLineAsync($"Supported Shares so far (count={sortedShares.Count}):");
            foreach (var x in sortedShares)
            {
                await streamWriter.WriteLineAsync($"  - '{x.ShareId}: {x.Name}'");
            }
            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("Office Applications:");
            await streamWriter.WriteLineAsync("  - Word: " + DescriptionForApplicationPath(LocalOfficeApp.WordPath));
            await streamWriter.WriteLineAsync("  - Excel: " + DescriptionForApplicationPath(LocalOfficeApp.ExcelPath));
            await streamWriter.WriteLineAsync("  - PowerPoint: " + DescriptionForApplicationPath(LocalOfficeApp.PowerpointPath));
            await streamWriter.WriteLineAsync();
            await WriteInfoToSupportBundleStream(streamWriter, "Failed Cloud Documents (Browser Office App)", HistoricallyUnavailableDocuments.FindAll(doc => doc.BrowserBased));
            await WriteInfoToSupportBundleStream(streamWriter, "Failed Cloud Documents (Local Office App)", HistoricallyUnavailableDocuments.FindAll(doc => !doc.BrowserBased));
            await streamWriter.WriteLineAsync("Explorer Context Menu AQS:");
            await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntaxForWindowsExplorerContextMenu(sortedShares));
        }

        /// <summary>
        /// Separates three cases: no registry entry ("Not Installed"), a registered path missing on
        /// disk ("[NOT FOUND]") and a registered path that exists ("[EXISTS]").
        /// </summary>
        private static String DescriptionForApplicationPath(String? applicationPath)
        {
            if (applicationPath == null)
                return "Not Installed";
            if (!File.Exists(applicationPath))
                return "[NOT FOUND]: " + applicationPath;
            return "[EXISTS]: " + applicationPath;
        }

        private static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter, string title, List<OfficeCloudDocument> documents)
        {
            await streamWriter.WriteLineAsync("History: [" + title + "]");
            for (var i = 0; i < documents.Count; i++)
            {
                var document = documents[i];
                await streamWriter.WriteLineAsync($"  - {document.Timestamp}");
                await streamWriter.WriteLineAsync("    Path : " + document.Path);
                await streamWriter.WriteLineAsync("    Url  : " + document.Url);
                if (document.ErrorMessage != null)
                    await streamWriter.WriteLineAsync("    Error: " + document.ErrorMessage);
                // A blank line separates entries but is not written after the last one. The total
                // and two blank lines follow even when the list is empty.
                if (i < documents.Count - 1)
                    await streamWriter.WriteLineAsync();
            }
            await streamWriter.WriteLineAsync($"Total: {documents.Count}");
            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync();
        }

        private static List<GalsatecShare> SupportedShares { get; set; } = new List<GalsatecShare>();

        /// <summary>
        /// The browser-based entry always gets the share filter. The local-app entry gets the same
        /// filter only when a local app exists for .docx files, and a no-match query otherwise.
        /// Errors are logged, so a failed update never reaches the callers that reported a share.
        /// </summary>
        private static void UpdateWindowsExplorerContextMenu()
        {
            try
            {
                var onlyOfficeOnlineAQS = AdvancedQuerySyntaxForWindowsExplorerContextMenu(SupportedShares);
                WelriNiaComms.SendOfficeOnlineAQS(onlyOfficeOnlineAQS);

                // A probe file name: AppPathAssociatedWithDocumentPath looks only at the
                // extension, so this checks whether the app linked to that extension is present.
                if (IsOfficeInstalledLocallyForDocument("dummy.docx"))
                {
                    WelriNiaComms.SendOffice365AQS(onlyOfficeOnlineAQS);
                }
                else
                {
                    WelriNiaComms.SendOffice365AQS(AdvancedQuerySyntax.NoMatch());
                }
            }
            catch (Exception e)
            {
                Logger.e("OfficeOnlineManager: Failed to update Windows Registry. Reason=" + e.Message);
            }
        }

        /// <summary>
        /// With no shares the result is a query that matches nothing. Otherwise it matches files
        /// that have a listed office extension and are rooted in one of the shares.
        /// </summary>
        private static String AdvancedQuerySyntaxForWindowsExplorerContextMenu(List<GalsatecShare> supportedShares)
        {
            if (supportedShares.Count == 0)
                return AdvancedQuerySyntax.NoMatch();
            var driveQuery = AdvancedQuerySyntax.IsRootedInShare(supportedShares);
            var typeQuery = AdvancedQuerySyntax.HasExtensionInList(SystemSettings.Documents.Office.Extensions.All);
            return AdvancedQuerySyntax.And(typeQuery, driveQuery);
        }

        /// <summary>
        /// The three app paths are read from the registry lazily. "UNKNOWN" marks a path not yet
        /// read, so each registry lookup runs at most once per process, even when it returns null.
        /// </summary>
        public static class LocalOfficeApp
        {
            public static String? WordPath
            {
                get
                {
                    // A null result is also cached, because null never equals "UNKNOWN", so a
                    // missing app is not looked up again.
                    if (String.Equals(_WordPath, "UNKNOWN"))
                        _WordPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.WordPath, "", false);
                    return _WordPath;
                }
            }

            public static String? ExcelPath
            {
                get
                {
                    if (String.Equals(_ExcelPath, "UNKNOWN"))
                        _ExcelPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.ExcelPath, "", false);
                    return _ExcelPath;
                }
            }

            public static String? PowerpointPath
            {
                get
                {
                    if (String.Equals(_PowerpointPath, "UNKNOWN"))
                        _PowerpointPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.PowerPointPath, "", false);
                    return _PowerpointPath;
                }
            }

            /// <summary>
            /// The extension is lowercased before the ordinal comparison, so "Report.DOCX" yields
            /// ".docx". A null path, or one with an unlisted extension, returns null.
            /// </summary>
            public static String? AppPathAssociatedWithDocumentPath(String? documentPath)
            {
                if (documentPath != null)
                {
                    var ext = Path.GetExtension(documentPath)?.ToLower();
                    if (String.Equals(SystemSettings.Documents.Office.Extensions.Word, ext))
                        return WordPath;
                    if (String.Equals(SystemSettings.Documents.Office.Extensions.Excel, ext))
                        return ExcelPath;
                    if (String.Equals(SystemSettings.Documents.Office.Extensions.PowerPoint, ext))
                        return PowerpointPath;
                }
                return null;
            }

            /// <summary>
            /// Resolves the drive path to a cached file. Non-cloud files go to the last-resort
            /// opener, and an error is recorded only if that also fails. For cloud files the
            /// metadata is fetched and the success callback continues in the private overload;
            /// fetch errors and exceptions are recorded as failures with "Unknown" as the URL.
            /// </summary>
            public static async Task EditCloudDocumentAtDrivePath(String drivePath, String? newInstanceFlag = null)
            {
                try
                {
                    var file = FileSystemCache.GetFile(drivePath, null) as GalsatecFile;
                    if (file == null)
                        throw new Exception("No such file");
                    var url = file.OneDriveLink?.Url;
                    var isCloudDocument = file.OneDriveLink?.IsCloudDocument ?? false;
                    if (url == null || !isCloudDocument)
                    {
                        Logger.w("Office[WEBDAV] Cannot open '" + drivePath + "' because it is not a cloud document");
                        await FileAssociationsManager.Open.UseLastResortForDocumentAtPath(drivePath, file, (success, message) =>
                        {
                            if (!success)
                                FailedToOpenCloudDocument(drivePath, "null", false, "Not a cloud document");
                        });
                        return;
                    }

                    await GalsatecClient.GetFileMetadata(file, (metadata) =>
                    {
                        EditCloudDocumentAtDrivePath(drivePath, file, metadata, newInstanceFlag);
                    }, (error) =>
                    {
                        Logger.w($"Office[WEBDAV] Cannot get metadata for '{drivePath}'. Reason={error}");
                        FailedToOpenCloudDocument(drivePath, "Unknown", false, error.Reason);
                    });
                }
                catch (Exception e)
                {
                    Logger.w("Office[WEBDAV] Cannot open '" + drivePath + "'. Reason=" + e.Message);
                    FailedToOpenCloudDocument(drivePath, "Unknown", false, e.Message);
                }
            }

            /// <summary>
            /// The path is lowercased before the regexes are tested. They are tried in the order
            /// Word, Excel, PowerPoint, and the first match whose app path is known wins. If none
            /// matches, an exception is thrown for the caller to catch.
            /// </summary>
            public static void EditCloudDocumentAtWebDavUrl(String webdavUrl, String drivePath, String? newInstanceFlag = null)
            {
                var filename = drivePath.ToLower();
                if (WordPath != null && SystemSettings.Documents.Office.Regexes.WordDocument.IsMatch(filename))
                {
                    EditCloudDocumentWithOfficeApp(WordPath, webdavUrl, drivePath, newInstanceFlag);
                    return;
                }
                if (ExcelPath != null && SystemSettings.Documents.Office.Regexes.ExcelDocument.IsMatch(filename))
                {
                    EditCloudDocumentWithOfficeApp(ExcelPath, webdavUrl, drivePath, newInstanceFlag);
                    return;
                }
                if (PowerpointPath != null && SystemSettings.Documents.Office.Regexes.PowerpointDocument.IsMatch(filename))
                {
                    EditCloudDocumentWithOfficeApp(PowerpointPath, webdavUrl, drivePath, newInstanceFlag);
                    return;
                }
                throw new Exception("No application associated with " + drivePath);
            }

            /// <summary>
            /// Reads extra.onedrive.webdav_url from the metadata JSON. A missing level throws,
            /// while a missing webdav_url falls back to the browser with the file's OneDriveLink
            /// URL. The URL starts as "Unknown" so that a failure before it is parsed still records
            /// something in the history.
            /// </summary>
            private static void EditCloudDocumentAtDrivePath(String drivePath, GalsatecFile file, String metadata, String? newInstanceFlag)
            {
                var url = "Unknown";
                try
                {
                    url = DictUtils.GetString(
                        DictUtils.GetDictionary(
                            DictUtils.GetDictionary(JSONUtils.DictionaryForJSON(metadata) ?? throw new Exception("Failed to parse JSON"), "extra") ?? throw new Exception("Failed to find 'extra' in JSON"),
                        "onedrive") ?? throw new Exception("Failed to find 'onedrive' in JSON"), "webdav_url");
                    if (url == null)
                    {
                        var oneDriveUrl = file.OneDriveLink?.Url;
                        if (oneDriveUrl == null)
                            throw new Exception("Failed to find 'webdav_url' in JSON");
                        BrowserBasedApp.EditCloudDocumentAtOneDriveUrl(oneDriveUrl, drivePath);
                        return;
                    }
                    EditCloudDocumentAtWebDavUrl(url, drivePath, newInstanceFlag);
                }
                catch (Exception e)
                {
                    Logger.e($"Office[WEBDAV] Failed to open {drivePath}. Reason: {e.Message}.\nMetadata: {metadata}");
                    FailedToOpenCloudDocument(drivePath, url, false, e.Message);
                }
            }

            private static void EditCloudDocumentWithOfficeApp(String applicationPath, String webdavUrl, String drivePath, String? newInstanceFlag)
            {
                if (applicationPath == null)
                    throw new Exception("Application not found");
                if (!File.Exists(applicationPath))
                    throw new Exception("Application does not exist");
                Logger.i("Office[WEBDAV] Opening " + Path.GetFileName(applicationPath) + " " + webdavUrl);
                // An empty or null flag means only the URL is passed. A flag "/x" with a URL u
                // gives the arguments "/x u".
                var parameters = newInstanceFlag == null || newInstanceFlag.Length == 0 ? webdavUrl : newInstanceFlag + " " + webdavUrl;
                // The callback runs when ProcessUtils reports that editing is complete. It
                // invalidates the parent directory again on a background task, so changes saved by
                // the app show up in the cached listing.
                ProcessUtils.Execute(applicationPath, parameters, () =>
                {
                    Logger.i("Office[WEBDAV] Online editing complete - invalidating " + drivePath);
                    ThreadUtils.FireAsync(() => { return FileSystemCache.InvalidateParentDirectory(drivePath); }, "OfficeDoc.WebDAV");
                });
                // This invalidation runs right after launch, in addition to the one in the
                // completion callback.
                FileSystemCache.InvalidateParentDirectory(drivePath);
            }

            private static String? _WordPath = "UNKNOWN";
            private static String? _ExcelPath = "UNKNOWN";
            private static String? _PowerpointPath = "UNKNOWN";
        }

        /// <summary>
        /// Opens cloud documents in the web browser through the file's OneDriveLink URL, with no
        /// local app involved.
        /// </summary>
        public static class BrowserBasedApp
        {
            public static async Task EditCloudDocumentAtDrivePath(String drivePath)
            {
                String? url = null;
                try
                {
                    var file = FileSystemCache.GetFile(drivePath, null) as GalsatecFile;
                    if (file == null)
                        throw new Exception("No such file");
                    // The URL is captured before the cloud check so that a later exception can
                    // record it, falling back to "null" if it was never read.
                    url = file.OneDriveLink?.Url;
                    var isCloudDocument = file.OneDriveLink?.IsCloudDocument ?? false;
                    if (url == null || !isCloudDocument)
                    {
                        Logger.w("Office[Cloud] Cannot open '" + drivePath + "' because it is not a cloud document");
                        await FileAssociationsManager.Open.UseLastResortForDocumentAtPath(drivePath, file, (success, message) =>
                        {
                            if (!success)
                                FailedToOpenCloudDocument(drivePath, "null", true, "Not a cloud document");
                        });
                        return;
                    }
                    Logger.d1($"Office[Cloud] Open url '{url}' for path: '{drivePath}'");
                    EditCloudDocumentAtOneDriveUrl(url, drivePath);
                }
                catch (Exception e)
                {
                    Logger.w("Office[Cloud] Cannot open '" + drivePath + "'. Reason=" + e.Message);
                    FailedToOpenCloudDocument(drivePath, url ?? "null", true, e.Message);
                }
            }

            /// <summary>
            /// Throws when the browser cannot be started, so callers treat that the same as any
            /// other failed open. The callback invalidates the parent directory when editing ends.
            /// </summary>
            public static void EditCloudDocumentAtOneDriveUrl(String onedriveUrl, String drivePath)
            {
                var result = ProcessUtils.StartBrowserWithUrl(onedriveUrl, () =>
                {
                    Logger.i("Office[OneDrive] Online editing complete - invalidating " + drivePath);
                    ThreadUtils.FireAsync(() => { return FileSystemCache.InvalidateParentDirectory(drivePath); }, "OfficeDoc.OneDrive");
                });
                if (!result)
                    throw new Exception("Failed to start office application");
            }
        }

        /// <summary>
        /// Records the failure for the support bundle, then shows a localised warning naming the
        /// file on the UI thread. If GetFileName throws, the raw path is shown instead.
        /// </summary>
        private static void FailedToOpenCloudDocument(string path, string url, bool browserBased, string errorMessage)
        {
            HistoricallyUnavailableDocuments.Add(new OfficeCloudDocument(path, url, browserBased, errorMessage));
            ThreadUtils.RunActionOnUIThread(() =>
            {
                String filename;
                try
                {
                    filename = Path.GetFileName(path);
                }
                catch (Exception)
                {
                    filename = path;
                }
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_NOT_FOUND_ONLINE, "filename", filename, LocaliseOptions.None);
                UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
            });
        }

        /// <summary>
        /// One failed open attempt: drive path, URL tried, whether the browser path was used, the
        /// error and the local time it was recorded.
        /// </summary>
        private class OfficeCloudDocument
        {
            public OfficeCloudDocument(string path, string url, bool browserBased, string errorMessage)
            {
                Path = path;
                Url = url;
                Timestamp = DateTime.Now;
                BrowserBased = browserBased;
                ErrorMessage = errorMessage;
            }

            public String Path { get; private set; }
            public String Url { get; private set; }
            public DateTime Timestamp { get; private set; }
            public Boolean BrowserBased { get; private set; }
            public String? ErrorMessage { get; private set; }
        }

        /// <summary>
        /// Entries are only ever added here, and are removed only by Invalidate, so the support
        /// bundle shows every failure since the last invalidation.
        /// </summary>
        private static List<OfficeCloudDocument> HistoricallyUnavailableDocuments { get; set; } = new List<OfficeCloudDocument>();
    }
}
