/*
 * Shows one file's custom fields in an embedded WebView2 browser and keeps the page in step with
 * server events. On the first successful activation it builds the browser in a per-window data
 * folder. A background task then asks the client for an authenticated redirect URL and navigates
 * to it on the UI thread with a request that GalsatecRequestSigner modifies. Server-sent events
 * for the same share and file either push updated field data into the page through JavaScript or,
 * on delete or move, show an error and close the window. Sign-out closes the window, and so do a
 * session_expired web message and each load failure handled here, which pass through ShowError;
 * IsAlreadyClosingWindow lets only the first closing error alert. Closing unsubscribes the static
 * events and disposes the browser; Closed deletes the data folder and lowers the shared window
 * count.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Net.SSE;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.UI.WebCustomFields
{
    public partial class CustomFieldsWindow : Window
    {
        /// <summary>
        /// Names the per-window browser data subfolders and serves as the log prefix.
        /// </summary>
        private const string DataFolderName = "CustomFields";

        private BusyWindow? _BusyWindow            = null;
        private string?     _UserDataFolder        = null;

        private readonly OnceFlag _setupWebPage = new();

        /// <summary>
        /// Shared by every instance: it is set from the end index the folder lookup reports and
        /// lowered in the deletion callback.
        /// </summary>
        private static int NumberOfWindows { get; set; }

        public static void DeleteStaleUserData()
        {
            WebUtils.DeleteStaleUserDataSubfoldersWithName(DataFolderName, NumberOfWindows);
        }

        /// <summary>
        /// file must not be null, because its Name is read for the title here and its ServerPath is
        /// used later when matching events and building the URL.
        /// </summary>
        public CustomFieldsWindow(string serverAddress, GalsatecShare share, GalsatecFile file)
        {
            ServerAddress = serverAddress;
            InitializeComponent();
            AllowDrop  = true;
            GalsatecShare = share;
            GalsatecFile  = file;
            Title      = file.Name + " " + Strings.CUSTOM_FIELDS;
            
            Closing          += Window_Closing;
            Closed           += Window_Closed;
            
            // Both events are static, so they hold references to this window until Window_Closing
            // removes these handlers.
            LoginManager.SignedOutEvent    += LoginManager_SignedOutEvent;
            ServerSentEvents.EventReceived += ServerSentEvents_EventReceived;
        }
        
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unsubscribing first stops sign-out or server events from calling into a window whose
            // browser is being disposed.
            ServerSentEvents.EventReceived -= ServerSentEvents_EventReceived;
            LoginManager.SignedOutEvent    -= LoginManager_SignedOutEvent; 
            
            ThreadUtils.RunActionOnUIThread(delegate
            {
                IsClosed = true;
                WebView?.Dispose();
            });
        }
        
        private void Window_Closed(object? sender, EventArgs e)
        {
            // Delete the user data folder when the window is closed..
            // We don't need it anymore.
            DriveUtils.DeleteDirectory(UserDataFolder, true, TimeSpan.FromSeconds(10), delegate
            {
                NumberOfWindows--;
            });
        }

        private void LoginManager_SignedOutEvent()
        {
            Logger.i($"{DataFolderName}[CLOSE]: Signed-out ({Path})");
            // Close goes through the UI-thread helper, so it works whatever thread raises the
            // sign-out event.
            ThreadUtils.RunActionOnUIThread(Close);
        }

        // Custom Fields
        #region Authentication

        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Unlike the update window, this one registers a web message handler so the page can
            // report that the session expired.
            WebUtils.InitWebView2Core(WebView, e, DataFolderName, delegate(string msg)
            {
                ShowError(msg, null, null, true);
            }, WebView_ServerCertificateErrorDetected, WebView_WebMessageReceived);
        }

        private void WebView_ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            WebUtils.HandleServerCertificateError(e, DataFolderName, delegate(string errorStatus)
            {
                ShowError("Certificate Error - " + errorStatus, null, null, true);
            }, null);
        }

        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
        }

        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            ThreadUtils.RunActionOnUIThread(delegate
            {
                ShowBusy(false);
                if (!e.IsSuccess)
                {
                    ShowError(WebUtils.NavigationFailureReason(e), null, null, true);
                }
            });
        }

        private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The text is parsed as JSON; only an action of session_expired, e.g.
            // {"action":"session_expired"}, shows the expiry alert and closes the window. Other
            // messages are ignored, and parse failures are only logged.
            var result = WebUtils.StringForWebMessage(e);

            try
            {
                var resultDict = JSONUtils.DictionaryForJSON(result);
                if (string.Equals(DictUtils.GetString(resultDict, "action"), "session_expired"))
                {
                    ShowError("Session expired", null, Strings.MESSAGE_SESSION_EXPIRED, true);
                }
            }
            catch(Exception ex)
            {
                Logger.e($"{DataFolderName}: Failed to parse result '{result}'.\nPath: {Path}\nReason: {ex.Message}");
            }
        }

        #endregion Authentication

        // CustomFields
        #region CustomFields
        private void ServerSentEvents_EventReceived(SSEItem? item)
        {
            // Delete checks the item's current location and Move checks its initial one, so a file
            // moved away counts as removed from this window. FieldsUpdate is passed on, and null
            // items and other event types are ignored.
            if (item != null)
            {
                if (item.EventType == SSEItemType.Delete)
                {
                    if (item.Share != null && item.File != null)
                        ServerSentItemDeletedRemotely(item.Share, item.File);
                }
                else if (item.EventType == SSEItemType.Move)
                {
                    if (item.InitialShare != null && item.InitialFile != null)
                        ServerSentItemDeletedRemotely(item.InitialShare, item.InitialFile);
                }
                else if (item.EventType == SSEItemType.FieldsUpdate)
                {
                    ServerSentItemFieldsUpdated(item);
                }
            }
        }
        #endregion CustomFields

        // Window Lifecycle
        #region Window

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            
            // TrySet lets the setup run on only one activation, so the browser is built and the
            // page loaded once.
            if (_setupWebPage.TrySet())
            {
                Logger.d1($"{DataFolderName}: Starting up browser for {Path}...");
                ShowBusy(true, Strings.PLEASE_WAIT);
                // When InitBrowser fails it has already reported the error and requested closing,
                // so no load starts; LoadWebPage itself marshals navigation back to the UI thread.
                if (InitBrowser())
                {
                    ThreadUtils.RunActionInBackground(delegate
                    {
                        LoadWebPage();
                    });
                }
            }
        }

        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        private bool InitBrowser()
        {
            if (WebView != null)
                return true;

            // The callback adds the control to MainGrid, and the handlers cover initialisation,
            // navigation start and navigation completion.
            WebView = WebUtils.NewWebView2(UserDataFolder, delegate(WebView2 wv)
            {
                MainGrid.Children.Add(wv);
            },
                            WebView_CoreWebView2InitializationCompleted,
                            WebView_NavigationStarting,
                            WebView_NavigationCompleted);
                    

            if (WebView == null)
            {
                ShowError("Failed to initialise the browser", null, null, true);
                return false;
            }
            else
            {
                return true;
            }
        }

        #endregion Window

        // Controls
        #region Controls

        private async Task LoadWebPage()
        {
            // Joins the server address, the configured endpoint, the share id and the file's
            // server path; e.g. share 42 with path /docs/a.txt gives
            // {server}{endpoint}/42/docs/a.txt. A null result from the signer ends the load with a
            // closing error.
            var url = GalsatecRequestSigner.UrlForWebRequestWithEndpoint($"{ServerAddress}{SystemSettings.CustomFields.Network.Endpoint}/{GalsatecShare.ShareId}{GalsatecFile.ServerPath}");
            if (url == null)
            {
                ShowError("Failed to compile search url", null, null, true);
                return;
            }
            
            // The token lifetime in minutes from settings is sent as the ttl form field with the
            // redirect request.
            var ttlPostData = new PostData();
            ttlPostData.Add("ttl", $"{SystemSettings.CustomFields.Network.TimeToLiveinMinutes}");
            // The first callback receives the redirect URI that carries the auth token; the second
            // receives server errors, which close the window.
            await GalsatecClient.WebRedirectWithAuthTokenForUrl(url, ttlPostData, delegate(string redirectUri)
            {
                // Must run this on the UI thread or the browser can throw an exception -
                // "Operation on wrong thread".
                Application.Current.Dispatcher.InvokeAsync<Task>(async delegate
                {
                    try
                    {
                        // The logged copy goes through SensitiseURL with the token key, while the
                        // unmasked redirectUri is used only for the request.
                        var sensitizedRedirectionUri = StringUtils.SensitiseURL(redirectUri, ["token"]);
                        Logger.i($"{DataFolderName}[LOAD] Opening '{sensitizedRedirectionUri}'");
                        // A null WebView throws into the catch below, which turns it into a
                        // closing error.
                        ArgumentNullException.ThrowIfNull(WebView, nameof(WebView));
                        // Waits for CoreWebView2 so that the Environment and navigation calls
                        // below have a core to work with.
                        await WebView.EnsureCoreWebView2Async();
                        // A GET request object is built instead of setting Source, so that
                        // GalsatecRequestSigner can modify it before navigation.
                        var request = WebView.CoreWebView2.Environment.CreateWebResourceRequest(redirectUri, "GET", null, null);
                        GalsatecRequestSigner.SignRequest(request);
                        WebView.CoreWebView2.NavigateWithWebResourceRequest(request);
                    }
                    catch (Exception e)
                    {
                        ShowError("Failed to establish session. Detail: " + e.Message, null, null, true);
                    }
                });                
            }, delegate(GalsatecError error)
            {
                ShowError($"Failed to contact the server. Detail: {error}", null, null, true);
            });
        }

        private void ServerSentItemFieldsUpdated(SSEItem item)
        {
            // Share ids must match exactly, while server paths match ignoring case; a null WebView
            // or another file makes the event a no-op.
            if (WebView != null && string.Equals(GalsatecShare.ShareId, item.Share?.ShareId) && string.Equals(GalsatecFile.ServerPath, item?.File?.ServerPath, StringComparison.OrdinalIgnoreCase))
            {
                var updatedFields = item?.UpdatedFields;
                if (updatedFields != null)
                {
                    ThreadUtils.RunActionOnUIThread(delegate()
                    {
                        // updatedFields is inserted unchanged as the call argument, so it has to
                        // be a valid JavaScript expression, such as a JSON object.
                        var js = $"fieldDataChanged({updatedFields})";
                        Logger.i($"{DataFolderName}[UPDATE] Executing:\n{js}");
                        WebUtils.ExecuteJavascript(WebView, js);

                    });
                }
            }
        }

        private void ServerSentItemDeletedRemotely(GalsatecShare share, GalsatecFile file)
        {
            // Uses the same matching rule as the fields update: exact share id and server path
            // ignoring case.
            if (string.Equals(GalsatecShare.ShareId, share?.ShareId) && string.Equals(GalsatecFile.ServerPath, file.ServerPath, StringComparison.OrdinalIgnoreCase))
            {
                ShowError("File deleted remotely", null, Strings.ERROR_ITEM_MOVED_OR_DELETED, true);
            }
        }

        #endregion Controls

        // Utils
        #region Utils
        private void ShowError(string reason, string? title, string? message, bool close)
        {
            // Once a closing error has been handled, later errors, such as a navigation failure
            // after a delete event, are dropped, so only one alert appears.
            if (IsAlreadyClosingWindow)
            {
                return;
            }
            // A non-closing call leaves the flag unchanged, so later errors still get their own
            // alert.
            IsAlreadyClosingWindow = close || IsAlreadyClosingWindow;
            
            Logger.w($"{DataFolderName}: Failed for {Path}.\nReason: {reason} (closing={close}).");

            ThreadUtils.RunActionOnUIThread(delegate
            {
                // Only overwrite if nil
                title   ??= Strings.CUSTOM_FIELDS + ": " + (GalsatecFile?.Name ?? "");
                // With no title given, the custom fields label with the file name is used, and
                // with no message, the generic error text.
                message ??= Strings.ERROR_GENERIC;
                
                ShowBusy(false, "");
                // The alert is given no owner window.
                UIUtils.Alert(null, title, message, MessageBoxButton.OK, MessageBoxImage.Warning, HorizontalAlignment.Center);

                if (close)
                {
                    Close();
                }
            });
        }
        
        private void ShowBusy(bool visible, string message = "")
        {
            BusyWindow.Show(visible, message);
        }

        /// <summary>
        /// Created lazily on first access, with this window as owner.
        /// </summary>
        private BusyWindow BusyWindow => _BusyWindow ??= new BusyWindow(this, 300);

        public bool IsClosed { get; private set; }

        private WebView2? WebView  { get; set; }
        /// <summary>
        /// Set by the first closing error and never cleared.
        /// </summary>
        private bool IsAlreadyClosingWindow { get; set; }

        private string? ServerAddress { get; set; }
        private GalsatecShare? GalsatecShare { get; set; }
        private GalsatecFile? GalsatecFile { get; set; }
        
        /// <summary>
        /// Reads through GalsatecFile, which the constructor always sets.
        /// </summary>
        private string? Path => GalsatecFile.ItemFullLocalPath;
        
        private string UserDataFolder
        {
            get
            {
                if (_UserDataFolder == null)
                {
                    // Resolved once per window: the callback caches the path and writes the end
                    // index back into the shared NumberOfWindows.
                    WebUtils.PathForUserDataSubfolderWithName(DataFolderName, NumberOfWindows, (path, endIndex) =>
                    {
                        NumberOfWindows = endIndex;
                        _UserDataFolder = path;
                    });
                }
                return _UserDataFolder;
            }
        }
        #endregion Utils
    }
}
