/*
 * Tracks which shares support opening Office cloud documents and opens those documents for
 * editing, either in a locally installed Word, Excel or PowerPoint through the document's WebDAV
 * URL, or in the browser through its OneDrive link. The set of supported shares drives an Advanced
 * Query Syntax string, which is sent through WelriNiaComms every time the set changes or is
 * cleared. Every failed open is added to a history list and shown to the user in an alert. Support
 * bundles get the shares, the installed application paths, that history and the current query
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Galsatec.Models;
using WelriNia;
using Galsatec.Settings;
using Galsatec.Utils;
using Galsatec.Net;
using Galsatec.Managers.Cache;
using Galsatec.Logging;

namespace Galsatec.Managers
{
    class OfficeCloudDocumentManager
    {
        /// <summary>
        /// Empties both lists and then pushes the query again; with no shares left, both context
        /// menu queries become AdvancedQuerySyntax.NoMatch().
        /// </summary>
        public static void Invalidate()
        {
            Logger.i("OfficeOnlineManager: Invalidating Shares");
            SupportedShares.Clear();
            HistoricallyUnavailableDocuments.Clear();
            UpdateWindowsExplorerContextMenu();
        }

        public static bool IsOfficeInstalledLocallyForDocument(string documentPath)
        {
            // The path is null when the extension is not one of the three configured Office
            // extensions or when the registry has no path for that application, and the result is
            // then false.
            var path = LocalOfficeApp.AppPathAssociatedWithDocumentPath(documentPath);
            return path == null ? false : File.Exists(path);
        }

        public static bool IsSupportedByShare(GalsatecShare share)
        {
            return SupportedShares.Contains(share);
        }

        /// <summary>
        /// Uses a check, lock, check pattern. The first Contains skips the lock for shares already
        /// known, and the second one inside the lock stops two racing callers from both adding the
        /// share. The context menu is pushed only by the caller that really added it, and outside
        /// the lock.
        /// </summary>
        public static void SupportedByShare(GalsatecShare share)
        {
            if (SupportedShares.Contains(share))
            {
                return;
            }

            bool added = false;
            lock (SupportedShares)
            {
                if (!SupportedShares.Contains(share))
                {
                    SupportedShares.Add(share);
                    added = true;
                }
            }
            if (added)
            {
                UpdateWindowsExplorerContextMenu();
            }
        }

        public static void WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            // Works on a copy sorted by Id, so the written list and the query built from it come
            // from the same snapshot.
            var shares = SupportedShares.OrderBy(x => x.Id).ToList();

            streamWriter.WriteLine(string.Format("Supported Shares so far (count={0}):", shares.Count));
            foreach (var share in shares)
            {
                streamWriter.WriteLine(string.Format("  - '{0}: {1}'", share.Id, share.Name));
            }
            streamWriter.WriteLine();

            streamWriter.WriteLine("Office Applications:");
            streamWriter.WriteLine("  - Word: " + DescriptionForApplicationPath(LocalOfficeApp.WordPath));
            streamWriter.WriteLine("  - Excel: " + DescriptionForApplicationPath(LocalOfficeApp.ExcelPath));
            streamWriter.WriteLine("  - PowerPoint: " + DescriptionForApplicationPath(LocalOfficeApp.PowerpointPath));
            streamWriter.WriteLine();

            // The history is split into two sections by the BrowserBased flag recorded at failure
            // time, so each entry appears in exactly one of them.
            WriteInfoToSupportBundleStream(streamWriter, "Failed Cloud Documents (Browser Office App)", HistoricallyUnavailableDocuments.FindAll(doc => doc.BrowserBased));
            WriteInfoToSupportBundleStream(streamWriter, "Failed Cloud Documents (Local Office App)", HistoricallyUnavailableDocuments.FindAll(doc => !doc.BrowserBased));

            streamWriter.WriteLine("Explorer Context Menu AQS:");
            streamWriter.WriteLine("  - " + AdvancedQuerySyntaxForWindowsExplorerContextMenu(shares));
        }

        private static string DescriptionForApplicationPath(string applicationPath)
        {
            if (applicationPath == null)
            {
                return "Not Installed";
            }

            // Tells the three states apart: no registry entry, an entry whose file is present, and
            // an entry whose file is missing.
            return File.Exists(applicationPath) ? "[EXISTS]: " + applicationPath : "[NOT FOUND]: " + applicationPath;
        }

        private static void WriteInfoToSupportBundleStream(StreamWriter streamWriter, string title, List<OfficeCloudDocument> documents)
        {
            streamWriter.WriteLine("History: [" + title + "]");
            for (int i = 0; i < documents.Count; i++)
            {
                var doc = documents[i];
                streamWriter.WriteLine(string.Format("  - {0}", doc.Timestamp));
                streamWriter.WriteLine("    Path : " + doc.Path);
                streamWriter.WriteLine("    Url  : " + doc.Url);
                if (doc.ErrorMessage != null)
                {
                    streamWriter.WriteLine("    Error: " + doc.ErrorMessage);
                }

                // Puts a blank line between entries but not after the last one, because the two
                // blank lines below already end the section.
                if (i < documents.Count - 1)
                {
                    streamWriter.WriteLine();
                }
            }
            streamWriter.WriteLine(string.Format("Total: {0}", documents.Count));
            streamWriter.WriteLine();
            streamWriter.WriteLine();
        }

        /// <summary>
        /// The same query goes to the Office Online menu. The Office 365 menu gets it only when a
        /// local application resolves for the probe name, and otherwise gets a query that matches
        /// nothing. Any exception is logged and swallowed, so share bookkeeping never fails because
        /// of this push.
        /// </summary>
        private static void UpdateWindowsExplorerContextMenu()
        {
            try
            {
                var aqs = AdvancedQuerySyntaxForWindowsExplorerContextMenu(SupportedShares);
                WelriNiaComms.SendOfficeOnlineAQS(aqs);

                // The probe name's extension goes through AppPathAssociatedWithDocumentPath, so
                // this asks whether the application tied to that extension has a path in the
                // registry and exists on disk.
                if (IsOfficeInstalledLocallyForDocument("dummy.docx"))
                {
                    WelriNiaComms.SendOffice365AQS(aqs);
                } else
                {
                    WelriNiaComms.SendOffice365AQS(AdvancedQuerySyntax.NoMatch());
                }
                
            }
            catch (Exception ex)
            {
                Logger.e("OfficeOnlineManager: Failed to update Windows Registry. Reason=" + ex.Message);
            }
        }

        /// <summary>
        /// An empty list gives NoMatch instead of an And with an empty share clause. Otherwise it
        /// gives the And of two conditions: any configured Office extension, and a location inside
        /// one of the shares.
        /// </summary>
        private static string AdvancedQuerySyntaxForWindowsExplorerContextMenu(List<GalsatecShare> supportedShares)
        {
            if (supportedShares.Count == 0)
            {
                return AdvancedQuerySyntax.NoMatch();
            }

            var rootedInShare = AdvancedQuerySyntax.IsRootedInShare(supportedShares);
            var isDocumentExtension = AdvancedQuerySyntax.HasExtensionInList(SystemSettings.Documents.Office.Extensions.All);
            return AdvancedQuerySyntax.And(new string[] { isDocumentExtension, rootedInShare });
        }

        /// <summary>
        /// Shared by every caller, and guarded by a lock only while adding. It is read and cleared
        /// without that lock.
        /// </summary>
        static List<GalsatecShare> SupportedShares { get; set; } = new List<GalsatecShare>();

        /// <summary>
        /// One failed attempt to open a document. Timestamp is the local time at construction.
        /// </summary>
        private class OfficeCloudDocument
        {
            public string Path { get; private set; }
            public string Url { get; private set; }
            public DateTime Timestamp { get; private set; }
            public bool BrowserBased { get; private set; }
            public string ErrorMessage { get; private set; }

            public OfficeCloudDocument(string path, string url, bool browserBased, string errorMessage)
            {
                this.Path = path;
                this.Url = url;
                Timestamp = DateTime.Now;
                this.BrowserBased = browserBased;
                this.ErrorMessage = errorMessage;
            }
        }        
        /// <summary>
        /// Grows with each failure until Invalidate clears it, and feeds only the support bundle.
        /// </summary>
        static List<OfficeCloudDocument> HistoricallyUnavailableDocuments { get; set; } = new List<OfficeCloudDocument>();

        /// <summary>
        /// The entry is recorded at once on the calling thread, and the alert is posted to the UI
        /// thread. Path.GetFileName can throw on a malformed path, so the alert then falls back to
        /// showing the whole path.
        /// </summary>
        private static void FailedToOpenCloudDocument(string path, string url, bool browserBased, string errorMessage)
        {
            var unavailableDocument = new OfficeCloudDocument(path, url, browserBased, errorMessage);
            HistoricallyUnavailableDocuments.Add(unavailableDocument);

            ThreadUtils.RunActionOnUIThread(() =>
            {
                string click;
                try
                {
                    click = Path.GetFileName(path);
                } catch (Exception)
                {
                    click = path;
                }
                var message = "Sorry. '" + click + "' is unavailable for editing online.";
                UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// The three application paths come from the registry on first use. "UNKNOWN" marks a value
        /// not yet read. A null read result is cached as null, since it no longer equals the
        /// marker, so a missing entry is not looked up again.
        /// </summary>
        public static class LocalOfficeApp
        {
            private static string _WordPath = "UNKNOWN";
            public static string WordPath
            {
                get
                {
                    if (string.Equals(_WordPath, "UNKNOWN"))
                    {
                        _WordPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.WordPath);
                    }
                    return _WordPath;
                }
            }

            private static string _ExcelPath = "UNKNOWN";
            public static string ExcelPath
            {
                get
                {
                    if (string.Equals(_ExcelPath, "UNKNOWN"))
                    {
                        _ExcelPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.ExcelPath);
                    }
                    return _ExcelPath;
                }
            }

            private static string _PowerpointPath = "UNKNOWN";
            public static string PowerpointPath
            {
                get
                {
                    if (string.Equals(_PowerpointPath, "UNKNOWN"))
                    {
                        _PowerpointPath = RegistryUtils.Merged.ReadString(SystemSettings.Documents.Office.Registry.PowerPointPath);
                    }
                    return _PowerpointPath;
                }
            }


            /// <summary>
            /// Compares the lower-cased extension, dot included, with each configured extension in
            /// turn; for example "Plan.XLSX" gives ".xlsx", which would return ExcelPath if that is
            /// the Excel setting. A null path or an unmatched extension gives null.
            /// </summary>
            public static string AppPathAssociatedWithDocumentPath(string documentPath)
            {
                var ext = documentPath != null ? Path.GetExtension(documentPath)?.ToLower() : null;
                if (string.Equals(SystemSettings.Documents.Office.Extensions.Word, ext))
                {
                    return WordPath;
                }
                else if (string.Equals(SystemSettings.Documents.Office.Extensions.Excel, ext))
                {
                    return ExcelPath;
                }
                else if (string.Equals(SystemSettings.Documents.Office.Extensions.PowerPoint, ext))
                {
                    return PowerpointPath;
                }
                return null;
            }

            /// <summary>
            /// Checks the file in the cache, then fetches its metadata asynchronously and continues
            /// in the private overload. Synchronous failures and metadata errors are both recorded
            /// with url "Unknown" and marked as not browser based, and nothing is thrown to the
            /// caller.
            /// </summary>
            public static void EditCloudDocumentAtDrivePath(string drivePath, string newInstanceFlag = null)
            {
                try
                {
                    var file = FileSystemCache.GetFile(drivePath) as GalsatecFile;
                    if (file == null)
                    {
                        throw new Exception("No such file");
                    }

                    var isCloudDocument = file?.OneDriveLink?.IsCloudDocument;
                    if (!isCloudDocument.GetValueOrDefault())
                    {
                        throw new Exception("Not a cloud document");
                    }

                    GalsatecClient.GetFileMetadata(file, (metadata) =>
                    {
                        EditCloudDocumentAtDrivePath(drivePath, file, metadata, newInstanceFlag);
                    }, (error) =>
                    {
                        Logger.w(string.Format("Office[WEBDAV] Cannot get metadata for '{0}'. Reason={1}", drivePath, error));
                        OfficeCloudDocumentManager.FailedToOpenCloudDocument(drivePath, "Unknown", false, error.Reason);
                    });
                } catch (Exception ex)
                {
                    Logger.w("Office[WEBDAV] Cannot open '" + drivePath + "'. Reason=" + ex.Message);
                    OfficeCloudDocumentManager.FailedToOpenCloudDocument(drivePath, "Unknown", false, ex.Message);

                }
            }

            /// <summary>
            /// The drive path is lower-cased before the configured regexes are tried in the order
            /// Word, Excel, PowerPoint, so the first match decides. Unlike the drive path entry
            /// point, this throws instead of recording the failure; the private overload catches it
            /// there.
            /// </summary>
            public static void EditCloudDocumentAtWebDavUrl(string webdavUrl, string drivePath, string newInstanceFlag = null)
            {
                string lower = drivePath.ToLower();
                if (SystemSettings.Documents.Office.Regexes.WordDocument.IsMatch(lower))
                {
                    EditCloudDocumentWithOfficeApp(WordPath, webdavUrl, drivePath, newInstanceFlag);
                }
                else if (SystemSettings.Documents.Office.Regexes.ExcelDocument.IsMatch(lower))
                {
                    EditCloudDocumentWithOfficeApp(ExcelPath, webdavUrl, drivePath, newInstanceFlag);
                }
                else if (SystemSettings.Documents.Office.Regexes.PowerpointDocument.IsMatch(lower))
                {
                    EditCloudDocumentWithOfficeApp(PowerpointPath, webdavUrl, drivePath, newInstanceFlag);
                }
                else
                {
                    throw new Exception("No application associated with " + drivePath);
                }
            }

            /// <summary>
            /// Reads extra.onedrive.webdav_url from the metadata JSON and names the first missing
            /// level in the exception. When webdav_url is absent it falls back to the OneDrive link
            /// in the browser. Every exception, including one from the browser launch, is logged
            /// with the raw metadata and recorded with whatever url holds, which is null after an
            /// absent webdav_url.
            /// </summary>
            private static void EditCloudDocumentAtDrivePath(string drivePath, GalsatecFile file, string metadata, string newInstanceFlag)
            {
                var url = "Unknown";
                try
                {
                    var d = JSONUtils.DictionaryForJSON(metadata);
                    if (d == null)
                    {
                        throw new Exception("Failed to parse JSON");
                    }

                    var dExtra = DictUtils.GetDictionary(d, "extra");
                    if (dExtra == null)
                    {
                        throw new Exception("Failed to find 'extra' in JSON");
                    }

                    var dOnedrive = DictUtils.GetDictionary(dExtra, "onedrive");
                    if (dOnedrive == null)
                    {
                        throw new Exception("Failed to find 'onedrive' in JSON");
                    }

                    // From here url holds the metadata value, so a later failure is recorded with
                    // the real URL instead of "Unknown".
                    url = DictUtils.GetString(dOnedrive, "webdav_url");
                    if (url == null)
                    {
                        var onedriveUrl = file.OneDriveLink.Url;
                        if (onedriveUrl == null)
                        {
                            throw new Exception("Failed to find 'webdav_url' in JSON");
                        }
                        BrowserBasedApp.EditCloudDocumentAtOneDriveUrl(onedriveUrl, drivePath);
                    } else
                    {
                        EditCloudDocumentAtWebDavUrl(url, drivePath, newInstanceFlag);
                    }
                    
                } catch (Exception ex)
                {
                    var message = "Office[WEBDAV] Failed to open " + drivePath + ". Reason: " + ex.Message + ".\nMetadata: " + metadata;
                    Logger.e(message);                    
                    OfficeCloudDocumentManager.FailedToOpenCloudDocument(drivePath, url, false, ex.Message);
                }
            }

            /// <summary>
            /// Throws when the application path is null, the file is missing, or the URL is not
            /// absolute http or https. Those exceptions reach the caller's catch and are recorded
            /// there.
            /// </summary>
            private static void EditCloudDocumentWithOfficeApp(string applicationPath, string webdavUrl, string drivePath, string newInstanceFlag)
            {
                if (applicationPath == null)
                {
                    throw new Exception("Application not found");
                }

                if (!File.Exists(applicationPath))
                {
                    throw new Exception("Application does not exist");
                }
                Logger.i("Office[WEBDAV] Opening " + Path.GetFileName(applicationPath) + " " + webdavUrl);

                Uri documentUri;
                if (webdavUrl == null
                    || !Uri.TryCreate(webdavUrl, UriKind.Absolute, out documentUri)
                    || (documentUri.Scheme != Uri.UriSchemeHttp && documentUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new Exception("Invalid document url");
                }
                // AbsoluteUri gives the normalised, escaped form, and the quotes keep it one
                // argument even if it has spaces.
                var documentArgument = "\"" + documentUri.AbsoluteUri + "\"";

                var appendStr = (newInstanceFlag == null || newInstanceFlag.Length == 0) ? documentArgument : newInstanceFlag + " " + documentArgument;

                // The parent directory is invalidated twice: once right after launch and again
                // from the completion callback, so the listing is fetched again after editing ends
                // too.
                ProcessUtils.Execute(applicationPath, appendStr, () =>
                {
                    Logger.i("Office[WEBDAV] Online editing complete - invalidating " + drivePath);
                    FileSystemCache.InvalidateParentDirectory(drivePath);
                });

                // Invalidate the parent folder for top-speed to reflect our local modifications.
                FileSystemCache.InvalidateParentDirectory(drivePath);
            }
        }

        /// <summary>
        /// Opens cloud documents through their OneDrive link in the default browser instead of a
        /// local application.
        /// </summary>
        public static class BrowserBasedApp
        {
            /// <summary>
            /// Returns true on a successful launch. Otherwise it records a browser-based failure
            /// and returns false. The URL is read before the cloud-document check, so a recorded
            /// failure carries the link URL whenever the file has one.
            /// </summary>
            public static bool EditCloudDocumentAtDrivePath(string drivePath)
            {
                var url = "Unknown";
                try
                {
                    var file = FileSystemCache.GetFile(drivePath) as GalsatecFile;
                    if (file == null)
                    {
                        throw new Exception("No such file");
                    }

                    url = file?.OneDriveLink?.Url;
                    var isCloudDocument = file?.OneDriveLink?.IsCloudDocument;
                    if (!isCloudDocument.GetValueOrDefault())
                    {
                        throw new Exception("Not a cloud document");
                    }
                    
                    Logger.d1("Office[Cloud] Open url '" + file.OneDriveLink.Url + "' for path: '" + drivePath + "'");
                    return EditCloudDocumentAtOneDriveUrl(file.OneDriveLink.Url, drivePath);

                } catch (Exception ex)
                {
                    Logger.w("Office[Cloud] Cannot open '" + drivePath + "'. Reason=" + ex.Message);
                    OfficeCloudDocumentManager.FailedToOpenCloudDocument(drivePath, url, true, ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Never returns false. A failed launch throws instead, and callers record it. On
            /// success the parent directory is invalidated now and again from the browser
            /// completion callback.
            /// </summary>
            public static bool EditCloudDocumentAtOneDriveUrl(string onedriveUrl, string drivePath)
            {
                bool success = ProcessUtils.StartBrowserWithUrl(onedriveUrl, () =>
                {
                    Logger.i("Office[OneDrive] Online editing complete - invalidating " + drivePath);
                    FileSystemCache.InvalidateParentDirectory(drivePath);
                });

                if (!success)
                {
                    throw new Exception("Failed to start office application");
                }

                FileSystemCache.InvalidateParentDirectory(drivePath);
                return true;
            }
        }        
    }
}
