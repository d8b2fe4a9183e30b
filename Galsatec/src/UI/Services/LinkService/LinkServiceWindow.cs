using System.Windows;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using static Galsatec.UI.Services.LinkService.LinkServiceWindowWebMessage;
using DriveUtils = Galsatec.Utils.DriveUtils;
using WebUtils = Galsatec.Utils.WebUtils;
using StringUtils = Galsatec.Utils.StringUtils;
using ThreadUtils = Galsatec.Utils.ThreadUtils;
using UIUtils = Galsatec.Utils.UIUtils;
using NetUtils = Galsatec.Utils.NetUtils;
using OnceFlag = Galsatec.Utils.OnceFlag;
using Galsatec.Settings;
using Galsatec.Logging;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Managers.Startup;
using Galsatec.Properties;
using Galsatec.Managers.ServiceLinking;

namespace Galsatec.UI.Services.LinkService
{
    /// <summary>
    /// A WPF Window for authenticating and linking accounts with the main Galsatec server.
    /// </summary>
    [SuppressMessage("Major Code Smell", "S1200:Classes should not be coupled to too many other classes", Justification = "Small class")]
    public partial class LinkServiceWindow : Window {

        public event LinkServiceWindowClosedCallback? LinkServiceWindowClosed;

        #region Track open window instances

        /// <summary>
        /// Counts the user data subfolders in use; it also sets where the next folder name and the
        /// stale-folder cleanup begin.
        /// </summary>
        private static int NumberOfWindows { get; set; } = 0;

        /// <summary>
        /// Deletes any stale WebView2 user data folders created by LinkServiceWindow. This removes WebView2 instances
        /// created in earlier application versions that did not fully clean up their temporary directories.
        /// </summary>
        public static void DeleteStaleUserData() {
            // Folders from index NumberOfWindows upward are treated as stale, so this should run
            // before any window claims a folder.
            WebUtils.DeleteStaleUserDataSubfoldersWithName("LinkService", NumberOfWindows);
        }

        public bool IsClosed { get; private set; } = false;
        private bool LinkedSuccessfully { get; set; } = false;

        #endregion

        #region Main window

        /// <summary>
        /// Activation fires on every focus change; the flag limits browser setup to the first
        /// activation.
        /// </summary>
        private readonly OnceFlag _setupWebPage = new();
        private BusyWindow? _BusyWindow = null;

        private WebView2? WebView { get; set; } = null;
        private BusyWindow BusyWindow => _BusyWindow ??= new BusyWindow(this, 400);
        private bool ProcessingTelegramMessage { get; set; } = false;

        private string? _UserDataFolder = null;
        private string UserDataFolder {
            get {
                if (_UserDataFolder is null) {
                    // The callback raises NumberOfWindows to the end index it was given, so the
                    // next window gets a different folder; Window_Closed lowers it again.
                    WebUtils.PathForUserDataSubfolderWithName("LinkService", NumberOfWindows, (path, endIndex) => {
                        NumberOfWindows = endIndex;
                        _UserDataFolder = path;
                    });
                }
                // Assumes the callback above runs synchronously and sets the path; otherwise this
                // returns null.
                return _UserDataFolder!;
            }
        }

        private bool IsAlreadyClosingWindow { get; set; } = false;

        #endregion

        /// <summary>
        /// When initialised with a service, the window will attempt to link said domain
        /// </summary>
        private string ServerAddress { get; set; }
        /// <summary>
        /// Any page whose address starts with this path counts as a finished link and closes the
        /// window.
        /// </summary>
        private string CompletionPath => ServerAddress + "/services/" + ServiceItem.ServiceId + "/connect";
        private bool ShouldPollForSuccess { get; set; }
        private GalsatecLinkServiceItem ServiceItem { get; set; }

        /// <summary>
        /// Initialise an instance of the LinkServiceWindow with a specific service.
        /// </summary>
        /// <param name="serverAddress">The address of the server to link against</param>
        /// <param name="serviceItem">The service to link up (e.g. Twitter)</param>
        /// <param name="shouldPollForSuccess">Whether to poll the services until the link succeeds</param>
        public LinkServiceWindow(string serverAddress, GalsatecLinkServiceItem serviceItem, bool shouldPollForSuccess) {
            InitializeComponent();
            Title = Strings.LINK_ACCOUNT + " - " + serviceItem.NiceName;
            
            ServerAddress = serverAddress;
            ServiceItem = serviceItem;
            ShouldPollForSuccess = shouldPollForSuccess;

            Closing += Window_Closing;
            Closed += Window_Closed;

            // Unhooked in Window_Closing so a closed window is never asked to close again on
            // sign-out.
            LoginManager.SignedOutEvent += LoginManager_SignedOut;
        }

        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            if (_setupWebPage.TrySet()) {
                // https://learn.microsoft.com/en-gb/microsoft-edge/webview2/reference/winrt/microsoft_web_webview2_core/corewebview2environment#createasync
                WebUtils.CreateUserDataFolderWithSubfolder(UserDataFolder, (bool success) => {
                    if (!success) {
                        ShowError("Failed to create UserDataFolder for LinkService.", null, null, true);
                        return;
                    }

                    // Continue setup, but we must be on the UI thread
                    ThreadUtils.RunActionOnUIThread(() => {
                        Logger.d1($"LinkService: Starting up browser...");
                        ShowBusy(true, Strings.PLEASE_WAIT);
                        if (InitBrowser()) {
                            // LoadWebPage waits for a token request, so it is started off the UI
                            // thread and returns to it to navigate.
                            ThreadUtils.RunActionInBackground(() => {
                                LoadWebPage();
                            });
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Show or activate Galsatec's LinkServiceUI.
        /// </summary>
        public void ShowWindow() {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        /// <summary>
        /// Handler for when the window is about to close. Stops polling by setting IsClosed, releases WebView2
        /// resources and notifies the delegate of the closing event.
        /// </summary>
        /// <param name="sender">The event source</param>
        /// <param name="e">The event arguments</param>
        private void Window_Closing(object? sender, CancelEventArgs e) {
            // Handlers are detached and the WebView disposed before subscribers hear of the close,
            // so they see a finished window.
            ThreadUtils.RunActionOnUIThread(() => {
                LoginManager.SignedOutEvent -= LoginManager_SignedOut;
                IsClosed = true;
                WebView?.Dispose();
                
                // Notify delegate. They must subscribe to this window close event before calling ShowWindow(). The
                //  'delegate' dispose code can clean up any other resources.
                LinkServiceWindowClosed?.Invoke(ServiceItem, LinkedSuccessfully);
            });
        }

        /// <summary>
        /// Handler for when the window has closed. Clears any cached data in the background.
        /// </summary>
        /// <remarks>
        /// We sadly cannot guarantee that a WebView2 window will clear up it's used resources (specifically the cache)
        /// quickly or ever without exception. If we are unable to clear the cache fully, we will do so on the next
        /// application startup or via CleanTemporaryData.
        /// </remarks>
        /// <param name="sender">The event source</param>
        /// <param name="e">The event arguments</param>
        private void Window_Closed(object? sender, EventArgs e) {

            // WebView cannot shut down quickly and cleanly via CleanTemporaryData, so we need to jump through some
            //  hoobs to make sure we clean up the temporary directory even if that fails.
            DriveUtils.DeleteDirectory(UserDataFolder, true, TimeSpan.FromSeconds(10), (success) => {
                // Runs whether or not the delete succeeded, freeing the slot; a folder left behind
                // is picked up by DeleteStaleUserData later.
                NumberOfWindows--;
            });
        }

        /// <summary>
        /// The WebView is ready, and now we can display a URL.
        /// </summary>
        /// <param name="sender">The event source</param>
        /// <param name="e">The event arguments</param>
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e) {
            WebUtils.InitWebView2Core(
                WebView,
                e,
                "LinkService",
                (string errorMsg) => {
                    ShowError(errorMsg, null, null, true);
                },
                WebView_ServerCertificateErrorDetected,
                WebView_WebMessageReceived
            );
        }

        private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // The overlay stays until a navigation completes or an error hides it.
            ShowBusy(true, Strings.PREPARING + "...");
            var json = e.WebMessageAsJson;
            if (string.IsNullOrWhiteSpace(json)) {
                ShowError("Received empty web message", null, Strings.NOT_FOUND);
                return;
            }
            var webMessage = new LinkServiceWindowWebMessage(json);
            if (!webMessage.IsValid) {
                ShowError("Invalid web message", null, Strings.NOT_FOUND);
                return;
            }
            // Only a session-expired message has an effect; other valid actions are accepted and
            // ignored.
            ThreadUtils.RunActionInBackground(() => {
                if (webMessage.Action == WebMessageAction.SessionExpired) {
                    ShowError("Session expired", null, Strings.MESSAGE_SESSION_EXPIRED, true);
                }
            });
        }

        private void WebView_ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e) {
            WebUtils.HandleServerCertificateError(
                e,
                "LinkService",
                (string errorStatus) => {
                    ShowError($"Certificate Error - {errorStatus}", null, Strings.SERVER_CERTIFICATE_IS_NOT_TRUSTED, true);
                }
            );
        }

        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e) {
            WebUtils.LogNavigationStarting(e.Uri, "LinkService");

            // When being linked to as a 'physical App' - and we only need to support Twitter in this regard - instead
            //  of continuing to load, we generate a 'Telegram Message' that in turn forces Windows to restart Galsatec
            //  and give it a specific purpose (the token meant for GalsatecLinkServiceManager). Since WebView2 is
            //  currently not able to gracefully load custom (non http(s)) schemes, we cancel the request, and pass the
            //  Telegram message back to the OS.
            //
            // We use '.StartsWith' here because the token value will be wholey different each time. We only need match
            //  the scheme to continue - everything after that is meant for the OS.
            if (e.Uri.StartsWith(SystemSettings.LinkService.TelegramScheme)) {
                // Set before cancelling so NavigationCompleted can tell this cancel apart from a
                // real failure.
                ProcessingTelegramMessage = true;
                try {
                    // UseShellExecute hands the custom-scheme address to the OS handler; a null
                    // process counts as failure.
                    if (Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }) is null) {
                        var tokens = new List<string>(1) { "token" };
                        // The token query value is masked before the address goes into the
                        // exception message and the log.
                        throw new Exception("Could not execute " + StringUtils.SensitiseURL(e.Uri, tokens));
                    }

                    // The OS has the message now, so stop the browser from navigating to it.
                    e.Cancel = true;
                } catch(Exception error) {
                    // On failure e.Cancel stays false, so the browser goes on trying the
                    // custom-scheme address.
                    Logger.e("LinkService[NavStarted] Telegram Message Failed.\nReason: " + error.Message);
                }
            }
        }

        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) {
            ThreadUtils.RunActionOnUIThread(() => {

                // See WebView_NavigationStarting (ProcessingTelegramMessage) for more context.
                var resume = ProcessingTelegramMessage;
                ProcessingTelegramMessage = false;

                ShowBusy(false);

                if (!e.IsSuccess) {

                    // Ignore cancelled nav if supposed to be resuming
                    if (resume && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) {
                        return;
                    }

                    // We can handle this specifically
                    string? message = null;
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.HostNameNotResolved) {
                        message = ServiceItem.NiceName + "\n" + Strings.NOT_FOUND;
                    }

                    ShowError(WebUtils.NavigationFailureReason(e), null, message, true);
                    return;
                }

                // Check if the current URL is the same as the completion URL
                if (WebView?.Source.AbsoluteUri.StartsWith(CompletionPath) is true) {
                    Logger.i($"LinkService[Complete] Completed successfully for {ServiceItem.NiceName}");
                    LinkedSuccessfully = true;

                    // User-clicking away doesn't apply here - if CompletionPath, we just close.
                    Close();
                }
            });
        }

        private void LoginManager_SignedOut() {
            ThreadUtils.RunActionOnUIThread(() => {
                Logger.i("LinkServiceUI[CLOSE]: Signed-out");
                Close();
            });
        }

        #region Launch Web Page

        private bool InitBrowser() {
            if (WebView is not null) {
                // Repeat calls reuse the existing browser so only one WebView is added to
                // MainGrid.
                return true; // ready to go if the browser is already instantiated
            }

            // Create/find browser
            WebView = WebUtils.NewWebView2(
                UserDataFolder,
                (wv) => {
                    MainGrid.Children.Add(wv);
                },
                WebView_CoreWebView2InitializationCompleted,
                WebView_NavigationStarting,
                WebView_NavigationCompleted
            );
            // Any error already shown closes the window; false stops LoadWebPage from starting.
            if (WebView is null) {
                ShowError("LinkService: Failed to initialise the browser", null, null, true);
                return false;
            }

            return true;
        }

        private async Task LoadWebPage() {
            await GalsatecClient.GetWebAuthToken(null, (endpoint, webToken) => {
                var url = LinkServiceUrlWithEndpoint(endpoint, webToken);
                Application.Current.Dispatcher.InvokeAsync(async () => {
                    try {
                        ArgumentNullException.ThrowIfNull(WebView, nameof(WebView));
                        // LinkServiceUrlWithEndpoint returns null on any build failure, which
                        // lands here as a navigation error and closes the window.
                        ArgumentNullException.ThrowIfNull(url, nameof(url));

                        // Required for some weird reason
                        await WebView.EnsureCoreWebView2Async();

                        // GalsatecRequestSigner lets us always validate requests are from this application.
                        var request = WebView!.CoreWebView2!.Environment.CreateWebResourceRequest(url, "GET", null, null);
                        // A signed request is sent in place of a plain Navigate so the server can
                        // tell the request came from this application.
                        GalsatecRequestSigner.SignRequest(request);
                        WebView.CoreWebView2.NavigateWithWebResourceRequest(request);

                        // Success always comes from a browser redirect, so we must start listening once we've started.
                        if (ShouldPollForSuccess) {
                            // Polling begins only after navigation starts, so a link finished in
                            // the browser is caught even without reaching the completion page.
                            PollServicesUntilLinked();
                        }
                    } catch(Exception e) {
                        ShowError($"LinkServiceUI[{ServiceItem.ServiceId}]: Navigation failed. Reason: " + e.Message, null, null, true);
                    }
                });
            }, (error) => {
                ShowError($"LinkServiceUI[{ServiceItem.ServiceId}]: Failed to get webToken. Reason: " + error.Reason, null, null, true);
            });
        }

        #endregion // Launch web page

        #region Poll shares until success

        private void PollServicesUntilLinked() {
            GalsatecLinkServiceManager.PollServicesUntilLinkedForItem(ServiceItem, (linkedSuccessfully) => {

                // At this point, the service has linked, OR the poll for success was unsuccessful OR link failed -
                //  either way, linkedSuccessfully can be used to set a property that LinkServiceWindowClosed fed
                //  back to the delegate so it can proceed with other actions regardless of the success result.
                if (linkedSuccessfully is true) {
                    Logger.i($"LinkServiceUI[{ServiceItem.ServiceId}]: Service linked successfully");
                    LinkedSuccessfully = true;

                    ThreadUtils.RunActionOnUIThread(() => {
                        Close();
                    });
                    return false; // break out of the loop
                }
                return IsClosed == false;
            });
        }

        #endregion // Poll shares until success

        #region URL

        private string? LinkServiceUrlWithEndpoint(string endpoint, string webToken) {
            try {
                ArgumentNullException.ThrowIfNull(webToken, nameof(webToken));
                var urlString = ServiceItem.Uri;
                ArgumentNullException.ThrowIfNull(urlString, nameof(ServiceItem.Uri));

                // The service address is passed as the redirect target; a malformed one throws and
                // the method returns null.
                var uriBuilder = new UriBuilder(urlString);
                return NetUtils.StandardURIForWebRequestWithPath(ServerAddress + endpoint)
                        .QueryParam("token", webToken)
                        .QueryParam("redirect_uri", uriBuilder)
                        .ToString();
            } catch(Exception e) {
                Logger.e($"LinkService[]: Failed to build service url. Reason: " + e.Message);
                return null;
            }
        }

        #endregion // URL

        #region Log and alert issues

        private void ShowError(string reason, string? title = null, string? message = null, bool close = false) {
            // Once a closing error has run, later errors are dropped so the user gets one alert
            // instead of one per failing callback.
            if (IsAlreadyClosingWindow) {
                return;
            }
            // A non-closing error leaves the flag as it was, so later errors can still alert.
            IsAlreadyClosingWindow = close || IsAlreadyClosingWindow;

            Logger.w($"LinkServiceUI: Failed. Reason: {reason} (closing search={close}).");

            ThreadUtils.RunActionOnUIThread(() => {
                if (close) {

                    // This should always be done before showing alerts to prevent the user double-alerting themselves
                    Close();
                }

                title ??= "Galsatec " + Strings.LINK_ACCOUNT;
                message ??= Strings.ERROR_GENERIC;

                ShowBusy(false, "");
                // The alert has no owner because this window may already be closed.
                UIUtils.Alert(null, title, message, icon: MessageBoxImage.Warning);
            });
        }

        private void ShowBusy(bool visible, string message = "") {
            BusyWindow.Show(visible, message);
        }

        #endregion
    }
}
