/*
 * Routes a request to open a drive file to the handler that matches it, and reports the outcome
 * through a callback that takes a success flag and an optional user-facing error string. File
 * first checks special drive paths (link-service shortcuts, the sign-in shortcut, the offline
 * refresh log), then dispatches on the lower-cased extension: saved searches, web locations,
 * Office documents, and every other extension as a Google Suite file. Office documents go to a
 * locally installed Office app when one is found, otherwise to a cloud editor or, as a last
 * resort, to a server page in the browser built from the file's share and server path. Google
 * Suite files try the server-supplied link first and fall back to the URL read from the file on
 * disk. The Google Suite and last-resort browser paths invalidate the cached parent directory when
 * the browser's completion action runs, so the listing is reloaded after online editing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Office;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.ServiceLinking;
using Galsatec.Managers.Startup;
using Galsatec.Managers.UI;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Managers.FileAssociations
{
    internal class FileAssociationsManager
    {
        public FileAssociationsManager() { }

        internal static class Open
        {
            /// <summary>
            /// Checks run in order and the first match returns, so a shortcut or log path is
            /// handled before its extension is considered. drivePath decides the route and is what
            /// Office handling receives, while fullPath is what the saved-search, web-location and
            /// Google Suite handlers are given.
            /// </summary>
            public static async Task File(string fullPath, string? drivePath, FileItem? fileItem, FileAssociationsOpenCallback callback)
            {
                // A null drivePath cannot be matched against any special case or extension, so the
                // request fails with NOT_FOUND at once.
                if (drivePath == null)
                {
                    Logger.w("FileAssoc[Open] Cannot open file with null path");
                    callback.Invoke(false, Strings.NOT_FOUND);
                    return;
                }

                /*
                 * Special cases
                 */

                if (GalsatecLinkServiceManager.IsPseudoLinkServiceShortcutForDrivePath(drivePath))
                {
                    GalsatecLinkServiceManager.LinkServiceForDrivePath(drivePath, callback);
                    return;
                }

                if (FileSystemManager.IsSignInShortcutForDrivePath(drivePath))
                {
                    FileSystemManager.SignInShortcutOpened();
                    callback.Invoke(true, null);
                    return;
                }

                if (OfflineFilesManager.RefreshLog.EqualsDrivePath(drivePath))
                {
                    OfflineFilesManager.RefreshLog.ShowContent();
                    callback.Invoke(true, null);
                    return;
                }

                /*
                 * Cloud Documents
                 */

                string? extension = System.IO.Path.GetExtension(drivePath)?.ToLower();

                // Path.GetExtension returns null only for a null path, which was excluded above; a
                // path without an extension gives an empty string, which skips every extension
                // check and ends up in the Google Suite handling.
                if (extension == null)
                {
                    Logger.w($"FileAssoc[Open] Cannot determine file extension");
                    callback.Invoke(false, Strings.NOT_FOUND);
                    return;
                }

                // The extension was lower-cased first, so "Query.SEARCH" gives ".search" and
                // matches this ordinal comparison.
                if (string.Equals(extension, ".search"))
                {
                    WebSearchWindowManager.ShowSavedSearchForPath(fullPath, callback);
                    return;
                }

                if (string.Equals(extension, ".webloc"))
                {
                    WebLocation(fullPath, callback);
                    return;
                }

                if (SystemSettings.Documents.Office.Extensions.All.Contains(extension))
                {
                    await OfficeDocument(drivePath, fileItem, callback);
                    return;
                }

                // Without a file item or a suite link there is nothing to ask the server for, so
                // the URL is read from the file at fullPath instead.
                if (fileItem == null || string.IsNullOrEmpty(fileItem.ItemGoogleSuiteLink))
                {
                    GoogleSuiteFileViaDisk(fullPath, callback);
                    return;
                }

                // The appliance attempt gets its own callback, so any failure there (no item,
                // failed link request, invalid link) silently retries via the on-disk file and the
                // caller only sees the disk result; its drivePath parameter receives fullPath.
                await GoogleSuiteFileViaAppliance(fileItem, fullPath, (bool success, string? errorMessage) =>
                {
                    if (!success)
                    {
                        GoogleSuiteFileViaDisk(fullPath, callback); // Fall back to using the 'on disk' file 
                    } 
                    else
                    {
                        callback.Invoke(true, null);                // otherwise continue as you were
                    }
                });
            }

            // ** Internet Location File: *.webloc

            private static void WebLocation(string drivePath, FileAssociationsOpenCallback callback)
            {
                // The parameter is named drivePath, but File passes fullPath here.
                string? url = NetUtils.ExtractUrlFromWebLocation(drivePath);

                if (url == null)
                {
                    Logger.w($"FileAssoc[WebLoc] Failed to extract url from {drivePath}");
                    callback.Invoke(false, Strings.NOT_FOUND);
                    return;
                }

                Logger.i($"FileAssoc[WebLoc] Opening: {url}");

                bool success = ProcessUtils.StartBrowserWithUrl(url);
                // The browser launch result becomes the success flag; a failed launch reports
                // ERROR_GENERIC.
                callback.Invoke(success, success ? null : Strings.ERROR_GENERIC);
            }

            // ** Google Suite via 'on disk' stub file: *.gdoc, *.gsheet, *.gslides, *.gform

            private static void GoogleSuiteFileViaDisk(string drivePath, FileAssociationsOpenCallback callback)
            {
                string? url = NetUtils.ExtractUrlFromLocalGoogleSuiteFile(drivePath);

                if (url == null)
                {
                    Logger.w($"FileAssoc[Google(Loc)] Failed to extract url from {drivePath}");
                    // The file name is substituted for the "filename" key, so a path ending in
                    // "Budget.gsheet" yields the not-found-online message naming "Budget.gsheet".
                    string string_ = LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_NOT_FOUND_ONLINE, "filename", Path.GetFileName(drivePath));
                    callback.Invoke(false, string_);
                    return;
                }

                Logger.i($"FileAssoc[Google(Loc)] Opening: {url}");

                // The completion action hands the parent-directory invalidation to
                // ThreadUtils.FireAsync under a label rather than running it inline.
                ProcessUtils.StartBrowserWithUrl(url, () =>
                {
                    Logger.i($"FileAssoc[Google(Loc)] Online editing complete - invalidating {drivePath}");
                    ThreadUtils.FireAsync(() =>
                    {
                        return FileSystemCache.InvalidateParentDirectory(drivePath);
                    }, "FileAssoc.GoogleLocal");
                });

                // Success is reported as soon as the launch has been requested; the cache
                // invalidation happens later, in the completion action.
                callback.Invoke(true, null);
            }

            // ** Google Suite via the appliance: *.gdoc, *.gsheet, *.gslides, *.gform

            private static async Task GoogleSuiteFileViaAppliance(FileItem? fileItem, string drivePath, FileAssociationsOpenCallback callback)
            {
                if (fileItem == null)
                {
                    Logger.w($"FileAssoc[Google(Rem)] Failed to find file for {drivePath}");
                    callback.Invoke(false, Strings.NOT_FOUND);
                    return;
                }

                // googleLink is set only by the success handler below and is read after the await,
                // so a link counts only if that handler has run by the time the call completes.
                GoogleSuiteLink? googleLink = null;

                await GalsatecClient.GetGoogleSuitePath(fileItem,
                                                     (GoogleSuiteLink link) => { googleLink = link; },
                                                     (GalsatecError? error) => { Logger.e($"FileAssoc[Google(Rem)] Failed to retrieve link for: {fileItem.ItemName}, error={error}"); });

                // A missing link, one flagged invalid, or one without a URL all report NOT_FOUND,
                // which File turns into the on-disk fallback.
                if (googleLink == null || !googleLink.IsValid || googleLink.Url == null)
                {
                    callback.Invoke(false, Strings.NOT_FOUND);
                    return;
                }

                Logger.i($"FileAssoc[Google(Rem)] Opening: {googleLink.Url}");

                // As with the on-disk route, the parent directory is invalidated once the browser
                // reports editing complete.
                ProcessUtils.StartBrowserWithUrl(googleLink.Url, () =>
                {
                    Logger.i($"FileAssoc[Google(Rem)] Online editing complete - invalidating {drivePath}");
                    ThreadUtils.FireAsync(() =>
                    {
                        return FileSystemCache.InvalidateParentDirectory(drivePath);
                    }, "FileAssoc.GoogleRemote");
                });

                callback.Invoke(true, null);
            }

            // ** Office Documents: *.doc, *.docx, *.ppt, *.pptx, *.xls, *.xlsx, *.vsd, *.vsdx
            private static async Task OfficeDocument(string drivePath, FileItem? fileItem, FileAssociationsOpenCallback callback)
            {
                // Files from other drives have no GalsatecFile. If no local Office app opens them,
                // the last resort can only show the no-app message.
                if (fileItem == null || fileItem is not GalsatecFile)
                {
                    Logger.i($"FileAssoc[Open] Office Document (on other drive) '{drivePath}'");
                    await LocalOfficeDocumentAtPath(drivePath, null, callback);
                    return;
                }

                // The check above guarantees fileItem is a GalsatecFile here, so this cast does
                // not yield null.
                GalsatecFile? galsatecFile = fileItem as GalsatecFile;

                // Comparing with true treats a missing OneDrive link, or a null IsCloudDocument,
                // as a document that is not in the cloud.
                if (galsatecFile?.OneDriveLink?.IsCloudDocument != true)
                {
                    Logger.i($"FileAssoc[Open] Office Document (non-online Galsatec) '{drivePath}'");
                    await LocalOfficeDocumentAtPath(drivePath, galsatecFile, callback);
                    return;
                }

                // A cloud document is edited through the local Office app when one is installed
                // for it, otherwise through the browser-based app; in both cases success is
                // reported once the edit call returns.
                if (OfficeCloudDocumentManager.IsOfficeInstalledLocallyForDocument(drivePath))
                {
                    Logger.i($"FileAssoc[Open] Office Document (webdav) '{drivePath}'");
                    await OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtDrivePath(drivePath);
                    callback.Invoke(true, null);
                    return;
                }
                else
                {
                    Logger.i($"FileAssoc[Open] Office Document (onedrive link) '{drivePath}'");
                    await OfficeCloudDocumentManager.BrowserBasedApp.EditCloudDocumentAtDrivePath(drivePath);
                    callback.Invoke(true, null);
                    return;
                }
            }

            // ** Local Office documents within Galsatec: *.doc, *.docx, *.ppt, *.pptx, *.xls, *.xlsx, *.vsd, *.vsdx

            private static async Task LocalOfficeDocumentAtPath(string drivePath, GalsatecFile? galsatecFile, FileAssociationsOpenCallback callback)
            {
                if (OfficeCloudDocumentManager.IsOfficeInstalledLocallyForDocument(drivePath))
                {
                    Logger.d1($"FileAssoc[Open] Using installed office {drivePath}");

                    // If Office is installed but no app path is associated with this document,
                    // control falls through to the last resort as well.
                    string? appPath = OfficeCloudDocumentManager.LocalOfficeApp.AppPathAssociatedWithDocumentPath(drivePath);

                    if (appPath != null)
                    {
                        // Both paths are wrapped in quotes so that paths containing spaces are
                        // each passed as a single argument.
                        bool success = ProcessUtils.Execute($"\"{appPath}\"", $"\"{drivePath}\"");
                        callback.Invoke(success, success ? null : Strings.ERROR_GENERIC);
                        return;
                    }
                }

                // Fall-through to Galsatec server based attempts 
                await UseLastResortForDocumentAtPath(drivePath, galsatecFile, callback);
            }

            /// <summary>
            /// Without a share and server path no portal URL can be built, so a null galsatecFile
            /// ends with the no-app message.
            /// </summary>
            public static async Task UseLastResortForDocumentAtPath(string drivePath, GalsatecFile? galsatecFile, FileAssociationsOpenCallback callback)
            {
                // Without a GalsatecFile there is no share or server path to build a portal URL
                // from.
                if (galsatecFile == null)
                {
                    ShowNoAppToOpenFileMessage(drivePath, callback);
                    return;
                }

                // Exceptions thrown while building the URL or awaiting the redirect request are
                // caught below and reported as ERROR_GENERIC.
                try
                {
                    // 1: Galsatec server path options (no local Office app found)
                    string? serverAddress = LoginManager.ServerAddress;

                    if (string.IsNullOrEmpty(serverAddress))
                    {
                        Logger.w($"FileAssoc[Open] Cannot get server address for file '{drivePath}'");
                        callback.Invoke(false, Strings.NOT_FOUND);
                        return;
                    }

                    GalsatecShare? share = FileSystemManager.ShareForId(galsatecFile.ShareId);

                    if (share == null)
                    {
                        Logger.w($"FileAssoc[Open] Cannot find share for file '{drivePath}' with ShareId '{galsatecFile.ShareId}'");
                        callback.Invoke(false, Strings.NOT_FOUND);
                        return;
                    }

                    // Example: ServerPath "\Reports\Team\Q1.xlsx" in share "Finance" gives
                    // directoryPath "/Reports/Team", fileName "Q1.xlsx" and remoteURI
                    // "/home/files/Finance/Reports/Team?details=Q1.xlsx".
                    string serverPath = galsatecFile.ServerPath ?? string.Empty;
                    string directoryPath = Path.GetDirectoryName(serverPath)?.Replace('\\', '/') ?? string.Empty;
                    string fileName = Path.GetFileName(serverPath);
                    string remoteURI = $"/home/files/{share.Name}{directoryPath}?details={fileName}";

                    // remoteURI starts with a slash and is appended directly to the server
                    // address; the success handler receives the authenticated redirect URI to
                    // open.
                    await GalsatecClient.WebRedirectWithAuthTokenForUrl(serverAddress + remoteURI, new PostData(), (string redirectUri) =>
                    {
                        Logger.i($"FileAssoc[Open] Opening document in browser: {drivePath}");

                        // Here the browser launch result decides the reported outcome, and the
                        // completion action invalidates the parent directory so the listing is
                        // reloaded.
                        if (ProcessUtils.StartBrowserWithUrl(redirectUri, () =>
                        {
                            Logger.i($"FileAssoc[Open] Browser closed for document: {drivePath}");

                            ThreadUtils.FireAsync(() =>
                            {
                                return FileSystemCache.InvalidateParentDirectory(drivePath);
                            }, "FileAssoc.Open");
                        }))
                        {
                            callback.Invoke(true, null);
                        }
                        else
                        {
                            callback.Invoke(false, Strings.ERROR_GENERIC);
                        }
                    }, (GalsatecError error) =>
                    {
                        // A failed redirect request is logged with the error and reported to the
                        // user as the generic error.
                        Logger.e($"FileAssoc[Open] Failed to get authenticated URL for '{drivePath}': {error}");
                        callback.Invoke(false, Strings.ERROR_GENERIC);
                    });
                }
                catch (Exception ex)
                {
                    Logger.e($"FileAssoc[Open] Exception while opening document '{drivePath}': {ex.Message}");
                    callback.Invoke(false, Strings.ERROR_GENERIC);
                }
            }

            private static void ShowNoAppToOpenFileMessage(string drivePath, FileAssociationsOpenCallback callback)
            {
                Logger.w($"FileAssoc[Open] No app available to open '{drivePath}'");

                // The file name is substituted for the "name" key, so "Plan.vsdx" gives the no-app
                // message naming "Plan.vsdx".
                string string_ = LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_NO_APP_FOR_NAME, "name", Path.GetFileName(drivePath));
                callback.Invoke(false, string_);
            }
        }
    }
}
