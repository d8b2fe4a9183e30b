/*
 * Hosts a WebView2 browser that shows the appliance's search page and acts on results the page
 * posts back. On first activation it creates the browser in a per-window user-data folder and
 * checks the appliance API version. It then builds a signed search URL, gets an auth-token
 * redirect and navigates to it. Each web message is parsed into a WebSearchResult, its share and
 * server path are mapped to a local drive path, and the item is opened in Explorer, Office or its
 * default handler. Errors go through ShowError, which closes the window by default; closing
 * disposes the browser and deletes its data folder.
 */
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Office;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Threading.Timer;

namespace Galsatec.UI.WebSearch
{
    public partial class WebSearchWindow : Window
    {
        /// <summary>
        /// Used as the log prefix, as the name of the user-data subfolder and as the feature key in
        /// the appliance version check.
        /// </summary>
        private const String FEATURE_NAME = "WebSearch";

        private BusyWindow _BusyWindow;
        private String _UserDataFolder;
        /// <summary>
        /// Shared between DrivePathForServerPath and the progress loop running on another thread.
        /// It is cleared when mapping starts and set on success or timeout, which stops the
        /// progress loop.
        /// </summary>
        private Boolean ServerPathMappingComplete;

        /// <summary>
        /// Static, so one count is shared by every open window. It is set to the end index reported
        /// when a folder is resolved and lowered after a window's folder deletion finishes.
        /// </summary>
        private static int NumberOfWindows { get; set; }
        /// <summary>
        /// Static so it can run without a window; it passes the feature name and the current window
        /// count to WebUtils.
        /// </summary>
        public static void DeleteStaleUserData()
        {
            WebUtils.DeleteStaleUserDataSubfoldersWithName(FEATURE_NAME, NumberOfWindows);
        }

        public Boolean IsClosed { get; private set; }

        // ===| Private Vars |====================

        private readonly OnceFlag _setupWebPage = new OnceFlag();

        private BusyWindow BusyWindow
        {
          get
          {
              // Created lazily on first use and reused after that, so every ShowBusy and progress
              // update targets the same busy window.
              return _BusyWindow ?? (_BusyWindow = new BusyWindow(this, 400d));
          }
        }

        private String UserDataFolder
        {
            get
            {
                // Resolved once per window. The callback stores the path and updates the shared
                // window count; if the callback never sets a path, the field stays null and the
                // next read tries again.
                if (_UserDataFolder == null)
                {
                    WebUtils.PathForUserDataSubfolderWithName(FEATURE_NAME, NumberOfWindows, (String path, Int32 endIndex) =>
                    {
                        NumberOfWindows = endIndex;
                        _UserDataFolder = path;
                    });
                }
                return _UserDataFolder;
            }
        }

        private WebView2 WebView { get; set; }

        /// <summary>
        /// Latched by the first ShowError call that closes the window, so later errors produce no
        /// further alerts or Close calls.
        /// </summary>
        private Boolean IsAlreadyClosingWebSearch { get; set; }

        private String ServerAddress { get; set; }
        private GalsatecShare SavedSearchShare { get; set; }
        private GalsatecFile SavedSearchFile { get; set; }

        // ===| Initialization |==================

        public WebSearchWindow(String serverAddress, GalsatecShare savedSearchShare = null, GalsatecFile savedSearchFile = null)
        {
            ServerAddress = serverAddress;
            SavedSearchShare = savedSearchShare;
            SavedSearchFile = savedSearchFile;

            InitializeComponent();

            Title = "Galsatec " + Strings.SEARCH;

            Closing += Window_Closing;
            Closed += Window_Closed;

            // SignedOutEvent is static and holds a reference to this window until Window_Closing
            // removes the handler.
            LoginManager.SignedOutEvent += LoginManager_SignedOutEvent;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            LoginManager.SignedOutEvent -= LoginManager_SignedOutEvent;
            // Marks the window closed and disposes the browser on the UI thread, where WebView2
            // must be used.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                IsClosed = true;
                WebView?.Dispose();
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // If the browser was never created, reading UserDataFolder here resolves a folder for
            // the first time. The window count is lowered in the callback whatever the deletion
            // result.
            DriveUtils.DeleteDirectory(UserDataFolder, true, TimeSpan.FromSeconds(10), (success) =>
            {
                NumberOfWindows--;
            });
        }

        private void LoginManager_SignedOutEvent()
        {
            Logger.i(FEATURE_NAME + "[CLOSE]: Signed-out");
            ThreadUtils.RunActionOnUIThread(() =>
            {
                Close();
            });
        }

        // ===| WebView2 Handlers |===============

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Registers the error, certificate, web-message and title handlers once the core has
            // initialised.
            WebUtils.InitWebView2Core(WebView, e, FEATURE_NAME,
              (msg) => ShowError(msg),
              WebView_ServerCertificateErrorDetected,
              WebView_WebMessageReceived,
              WebView_DocumentTitleChanged);
        }

        private void WebView_ServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            // A certificate error is reported through ShowError with its default close, so the
            // window closes.
            WebUtils.HandleServerCertificateError(e, FEATURE_NAME, (errorStatus) =>
            {
                ShowError($"Certificate Error - {errorStatus}");
            }, null);
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {

        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs on the UI thread. It hides the busy indicator shown during setup, and a failed
            // navigation closes the window.
            ThreadUtils.RunActionOnUIThread(new Action(() =>
            {
                ShowBusy(false, "");

                if (!e.IsSuccess)
                {
                    ShowError(WebUtils.NavigationFailureReason(e));
                }
            }));
        }

        private void WebView_DocumentTitleChanged(object sender, Object e)
        {
            try
            {
                if (WebView != null)
                {
                    // The window title follows the page title. An exception while reading it is
                    // only logged, and the previous title stays.
                    Title = WebView.CoreWebView2.DocumentTitle;
                }
            }
            catch (Exception e1)
            {
                Logger.w(FEATURE_NAME + "[Title] Failed to get document title. Reason: " + e1.Message);
            }
        }

        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            String jsonMsg = WebUtils.StringForWebMessage(e);
            if (String.IsNullOrWhiteSpace(jsonMsg))
            {
                // An empty message shows a not-found alert but keeps the window open.
                ShowError("Received empty result", null, Strings.NOT_FOUND, false);
                return;
            }

            var webResult = new WebSearchResult(jsonMsg);
            // Invalid messages and ones without a server path are ignored silently, except a
            // session-expired message, which is reported even without a server path.
            if (!webResult.IsValid || (webResult.ServerPath == null && webResult.Action != WebSearchResult.WebSearchAction.SessionExpired)) return;

            // Mapping can poll for many seconds, so it runs in the background rather than in the
            // message handler.
            ThreadUtils.RunActionInBackground(async () =>
            {
                if (webResult.Action == WebSearchResult.WebSearchAction.SessionExpired)
                {
                    ShowError("session expired", null, Strings.MESSAGE_SESSION_EXPIRED);
                    return;
                }

                ShowBusy(true, Strings.PREPARING + "... " + webResult.Name);
                try
                {
                    // resolve real server path into a local drive path
                    var share = FileSystemManager.ShareForId(webResult.ShareId) ?? throw new Exception($"No share found for '{webResult.ShareId}'");
                    // Can throw TimeoutException from the polling loop, which is caught below and
                    // reported with the slow-connection text.
                    var galsatecPath = await DrivePathForServerPath(share, webResult.ServerPath) ?? throw new Exception($"Could not map server path '{webResult.ServerPath}'");

                    // Action is nullable; GetValueOrDefault compares a missing action as the
                    // enum's default value, and anything that is not OpenContainer is opened as a
                    // file.
                    if (webResult.Action.GetValueOrDefault() == WebSearchResult.WebSearchAction.OpenContainer)
                    {
                        OpenDirectoryForWebResult(galsatecPath);
                    }
                    else
                    {
                        OpenFileForWebResult(webResult, galsatecPath);
                    }

                    ShowBusy(false, "");
                }
                catch (TimeoutException ex)
                {
                    String msg = $"{Strings.NOT_FOUND}\n\n{Strings.SLOW_CONNECTION_DETECTED}";
                    ShowError(ex.Message, webResult.Name, msg, false);
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message, webResult.Name, Strings.NOT_FOUND, false);
                }
            });
        }

        // ===| Event Handlers |==================

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // TrySet succeeds only on the first activation, so browser setup and page loading
            // happen once however often the window is reactivated.
            if (_setupWebPage.TrySet())
            {
                Logger.d1(FEATURE_NAME + ": Starting up browser...");

                ShowBusy(true, Strings.PLEASE_WAIT);

                if (InitBrowser())
                {
                    // The version check and page load run in the background so OnActivated returns
                    // promptly.
                    ThreadUtils.RunActionInBackground(()=>
                    {
                        ShowSearchPageIfSupportedByAppliance();
                    });
                }
            }
        }

        // ===| Public Methods |==================

        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        // ===| Web-related methods |=============

        private Boolean InitBrowser()
        {
            // Returns early once a browser exists, so repeated calls never add a second control to
            // MainGrid.
            if (WebView != null) return true;

            // add browser
            WebView = WebUtils.NewWebView2(UserDataFolder, (wv) =>
            {
                MainGrid.Children.Add(wv);
            }, WebView_CoreWebView2InitializationCompleted,
            WebView_NavigationStarting, WebView_NavigationCompleted);

            if (WebView == null)
            {
                ShowError("Failed to initialise the browser");
                return false;
            }

            return true;
        }

        private void ShowSearchPageIfSupportedByAppliance()
        {
            // If the appliance's API version is below the configured minimum, an update-required
            // message is shown and the window closes.
            if (!NetUtils.ApplianceSupportsFeature(FEATURE_NAME, SystemSettings.Search.MinumimAPIVersion))
            {
                ShowError(null, null, Strings.MESSAGE_FEATURE_REQUIRES_UPDATE);
                return;
            }

            ThreadUtils.RunActionInBackground(() =>
            {
                _ = LoadWebPage();
            });
        }

        private async Task LoadWebPage()
        {
            Dictionary<String, String> queryParams = null;
            // Saved-search parameters are added only when both a share and a file server path are
            // present. For example, they send saved_share, saved_path and saved_loaded "0";
            // otherwise queryParams stays null.
            if (SavedSearchShare != null)
            {
                // save last search path and share
                if (SavedSearchFile?.ServerPath != null)
                {
                    queryParams = new()
                        {
                            { "saved_share", SavedSearchShare.ItemShareId },
                            { "saved_path", SavedSearchFile.ServerPath },
                            { "saved_loaded", "0" },
                        };
                }
            }

            // The endpoint is appended directly to ServerAddress. A null result from the signer
            // closes the window.
            var searchUrl = GalsatecRequestSigner.UrlForWebRequestWithEndpoint($"{ServerAddress}{SystemSettings.Search.Network.Endpoint}", queryParams);
            if (searchUrl == null)
            {
                ShowError("Failed to compile search url");
                return;
            }

            var postData = new PostData();
            // The time-to-live is posted in minutes, as taken from the search network settings.
            postData.Add("ttl", $"{SystemSettings.Search.Network.TimeToLiveInMinutes}");

            await GalsatecClient.WebRedirectWithAuthTokenForUrl(searchUrl, postData, (redirectUri) =>
            {
                // The token query parameter is masked before the redirect URL is logged.
                string sentitiseUrl = Utils.StringUtils.SensitiseURL(redirectUri, ["token"]);
                Logger.i($"{FEATURE_NAME}[Load] Opening '{sentitiseUrl}'");
                // WebView2 may only be used on the UI thread, so navigation is marshalled through
                // the application dispatcher.
                Application.Current.Dispatcher.InvokeAsync(async ()=>
                {
                    try
                    {
                        // Throws if the browser was never created; the catch below reports this
                        // and closes the window.
                        ArgumentNullException.ThrowIfNull(WebView, "WebView");

                        // Waits for the core to finish initialising so that CoreWebView2 and its
                        // Environment are available for building the request.
                        await WebView.EnsureCoreWebView2Async();
                        var request = WebView.CoreWebView2.Environment.CreateWebResourceRequest(redirectUri, "GET", null, null);
                        // The GET request is signed before navigation, so the first page load
                        // carries the signature as well as the token.
                        GalsatecRequestSigner.SignRequest(request);
                        WebView.CoreWebView2.NavigateWithWebResourceRequest(request);
                    }
                    catch (Exception ex)
                    {
                        ShowError($"Failed to navigate to search. Reason: {ex.Message}");
                    }
                });
                
            }, (error) =>
            {
                // A failure to obtain the redirect closes the window after the alert.
                ShowError($"Failed to contact the search server. Error: {error}");
            });
        }

        private static void OpenDirectoryForWebResult(String galsatecPath)
        {
            Logger.i(FEATURE_NAME + ": Showing Directory: " + galsatecPath);

            // A null drive path throws, and the caller's catch turns it into a not-found alert.
            String path = DriveUtils.DrivePathForPath(galsatecPath) ?? throw new Exception("Failed to build drive path");
            ProcessUtils.StartExplorerWithSelectedFile(path);
        }

        private void OpenFileForWebResult(WebSearchResult webResult, String galsatecPath)
        {
            // Preference order: local Office over WebDAV when Office handles the document and a
            // WebDAV link exists; otherwise Office Online for a OneDrive cloud document; otherwise
            // the file's default handler at its drive path.
            if (OfficeCloudDocumentManager.IsOfficeInstalledLocallyForDocument(galsatecPath) && !String.IsNullOrEmpty(webResult.WebDavLink) )
            {
                Logger.i($"{FEATURE_NAME}: Opening webdav with Office: {galsatecPath} ({webResult.WebDavLink})");
                OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtWebDavUrl(webResult.WebDavLink, galsatecPath, null);
                return;
            }
            else if (webResult.OneDriveLink?.Url != null && webResult.OneDriveLink.IsCloudDocument)
            {
                Logger.i($"{FEATURE_NAME}: Opening with Office Online: {galsatecPath} ({webResult.OneDriveLink.Url})");
                OfficeCloudDocumentManager.BrowserBasedApp.EditCloudDocumentAtOneDriveUrl(webResult.OneDriveLink.Url, galsatecPath);
                return;
            }

            var path = DriveUtils.DrivePathForPath(galsatecPath) ?? throw new Exception("Failed to build drive path");
            Logger.i(FEATURE_NAME + ": Opening File: " + galsatecPath);
            // Execute returning false shows a localised message with the item name substituted, or
            // "Unknown", and leaves the window open.
            if (!ProcessUtils.Execute(path, null))
            {
                var reason = LocaliseManager.LocaliseUsingKeyValue(Strings.FAILED_TO_OPEN_ITEM, "item", webResult?.Name ?? "Unknown");
                ShowError($"Failed to open {path}", null, reason, false);
            }
        }

        // ===| Utility Methods |=================

        // NOTE: Called on non-UI thread
        private void ShowError(String reason, String title = null, String message = null, Boolean close = true)
        {
            // Once a closing error has been handled, every later call returns here, including
            // non-closing ones.
            if (IsAlreadyClosingWebSearch) return;

            // Latches: a non-closing call never clears a flag set by an earlier closing one.
            IsAlreadyClosingWebSearch = close || IsAlreadyClosingWebSearch;

            Logger.w($"{FEATURE_NAME}: Failed. Reason: {reason} (closing search={close}).");
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // The window closes before the alert is raised. The alert has a null owner, so it
                // still shows after the window has gone.
                if (close)
                {
                    Close();
                }

                // Missing text falls back to the window's default title and the generic error
                // message.
                if (title == null) { title = "Galsatec " + Strings.SEARCH; }
                if (message == null) { message = Strings.ERROR_GENERIC; }
                ShowBusy(false);
                UIUtils.Alert(null, title, message, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);
            });
        }

        private void ShowBusy(Boolean visible, String message = "")
        {
            BusyWindow.Show(visible, message);
        }

        private async Task<String> DrivePathForServerPath(GalsatecShare share, String serverPath)
        {
            ServerPathMappingComplete = false;
            // The progress loop starts before mapping and reads ServerPathMappingComplete to know
            // when to stop.
            IncrementProgressBarUntilServerPathMappingCompleted();

            var StartTime = DateTime.Now;
            // wait for server path to be mapped to a drive path
            String drivePath = FileSystemCache.FindDrivePathForLink(share, serverPath, out var isRootLessMode);
            // Polls once a second only while the cache reports root-less mode and no path. Outside
            // root-less mode, the first lookup is returned even if null, and the caller then
            // throws.
            while (isRootLessMode && drivePath == null)
            {
                var elapsedTime = DateTime.Now.Subtract(StartTime);
                // For example, with a 30 s timeout, lookups run at about 0, 1, 2 … s until a path
                // appears or 30 s have elapsed, and then TimeoutException is thrown.
                if (elapsedTime >= SystemSettings.Search.Network.ServerPathMappingTimeout )
                {
                    ServerPathMappingComplete = true;
                    throw new TimeoutException("Timed-out when mapping search path");
                }
                Logger.w($"{FEATURE_NAME}: Server is taking a while to respond. (waited:{elapsedTime} max:{SystemSettings.Search.Network.ServerPathMappingTimeout})");
                await Task.Delay(TimeSpan.FromSeconds(1));
                drivePath = FileSystemCache.FindDrivePathForLink(share, serverPath, out isRootLessMode);
            }
            // Set before returning so the progress loop stops and jumps to 100%.
            ServerPathMappingComplete = true;

            return drivePath;
        }

        private void IncrementProgressBarUntilServerPathMappingCompleted()
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                var period = TimeSpan.FromSeconds(0.25);
                // Steps of 0.25 s up to the mapping timeout. For example, with a 20 s timeout,
                // count 5 gives 5 × 100 / 20 = 25%. The loop ends early when
                // ServerPathMappingComplete is set.
                for (double count = 0; count < SystemSettings.Search.Network.ServerPathMappingTimeout.TotalSeconds; count += period.TotalSeconds)
                {
                    if (ServerPathMappingComplete) break;

                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        var percentComplete = (count * 100) / SystemSettings.Search.Network.ServerPathMappingTimeout.TotalSeconds;
                        BusyWindow.UpdateProgress(percentComplete);
                    });

                    await Task.Delay(period);
                }

                // Runs after the loop ends, whether by completion or by reaching the timeout, so
                // the bar always finishes full.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    BusyWindow.UpdateProgress(100);
                });
            });
        }
    }
}
