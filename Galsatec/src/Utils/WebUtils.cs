/*
 * Helpers shared by the app's WebView2 hosts. They choose and create user data folders under the
 * configured WebView2 root, build a WebView2 control with the caller's event handlers, and finish
 * setup once the core reports initialisation. NewWebView2 attaches the caller's initialisation
 * handler, and InitWebView2Core takes that handler's event arguments, then clears cookies, sets
 * the user agent and attaches certificate, message and title handlers on the UI thread.
 * Certificate errors pass from HandleServerCertificateError to ShowCertificateError.
 * ShowCertificateError prompts the user and records accepted hosts in a static set that every
 * instance shares for the life of the process. The remaining members format navigation failures,
 * run scripts, and log URLs with sensitive query values masked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Windows;
using System.IO;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using Galsatec.Logging;

namespace Galsatec.Utils;

public class WebUtils
{
    public static string? StringForWebMessage(CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Returns null instead of throwing when the message is not a plain string, so handlers can
        // simply test for null.
        try { return args.TryGetWebMessageAsString(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Subfolders are named "name.N" under the WebView2 user data root. The caller's index is the
    /// last one tried, so scanning resumes after it.
    /// </summary>
    public static void PathForUserDataSubfolderWithName(string? name, int index, PathForUserDataSubfolderCallback? callback)
    {
        // We setup the default userDataFolder for WebView2...
        //
        if(name == null)
            name = "default";

        var path = "";
        // Increments before the first check, so a starting index of 0 tries "default.1" first. If
        // "default.1" exists and "default.2" does not, the callback receives the "default.2" path
        // and index 2.
        do {
            index++;
            path = Path.Combine(Settings.SystemSettings.WebView2.UserDataFolder, $"{name}.{index}");
        }
        while(Directory.Exists(path));

        // The path is only reported through the callback. Nothing is created here, and no result
        // is returned.
        if(callback != null)
            callback(path,index);
    }

    /// <summary>
    /// Deletes every "name.N" subfolder for N from 1 up to, but not including, the limit.
    /// </summary>
    public static void DeleteStaleUserDataSubfoldersWithName(string? name, int maxIndex)
    {
        // We cleanup all our temporary userDataFolder instances...
        //
        var max = maxIndex; // safe-guard ...

        // The limit never drops below 10. With maxIndex 3, folders .1 to .9 are checked. With
        // maxIndex 15, folders .1 to .14 are checked, but .15 is not.
        if(max<10)
            max = 10;

        if(name == null)
            name = "default";

        for(var i=1; i<max; i++)
        {
            var path = Path.Combine(Settings.SystemSettings.WebView2.UserDataFolder, $"{name}.{i}");

            if(Directory.Exists(path))
                DriveUtils.DeleteDirectory(path,true);
        }
    }

    public static void CreateUserDataFolderWithSubfolder(string? subfolder, CreateUserDataFolderCallback? callback)
    {
        // The directory work runs off the calling thread. Each branch invokes the callback at most
        // once, with true only when both directories were created, and the callback runs inside
        // the background action.
        ThreadUtils.RunActionInBackground(
            delegate()
            {
                // Here subfolder is a full path, as the later Path.GetFileName call in the log
                // shows, not a bare name.
                if(subfolder == null)
                {
                    Logger.e($"WebUtils: Subfolder name is null");
                    callback?.Invoke(false);
                } else {
                    // Ensure UserDataFolder exists...
                    //
                    Logger.d1($"WebUtils: Creating UserDataFolder...");

                    var attributes = Settings.SystemSettings.WebView2.DirectoryAttributes;
                    // The root folder is created before the subfolder, and both use the same
                    // configured attributes. If creating the root fails, the subfolder is never
                    // attempted.
                    var result = DriveUtils.CreateDirectoryWithAttributes(Settings.SystemSettings.WebView2.UserDataFolder,attributes);
                    
                    if(!result)
                    {
                        Logger.e($"WebUtils: Failed to create UserDataFolder.");
                        callback?.Invoke(false);
                    } else {
                        // Create the expected subfolder name...
                        //
                        Logger.d1($"WebUtils: Creating UserDataFolder subfolder {subfolder}...");
                        result = DriveUtils.CreateDirectoryWithAttributes(subfolder,attributes,true);

                        if(!result)
                        {
                            Logger.e($"WebUtils: Failed to create UserDataFolder subfolder {Path.GetFileName(subfolder)}");
                            callback?.Invoke(false);
                        } else 
                            callback?.Invoke(true);
                    }
                }
            }
        );
    }

    /// <summary>
    /// If insecure access has already been allowed for this session, the callback fires at once
    /// without a prompt. Otherwise the user is asked on the UI thread, and answering Yes remembers
    /// that host for the session, so later certificate errors for the same host are accepted silently.
    /// </summary>
    public static void ShowCertificateError(string requestUrl, InvalidCertificateCallback? callback)
    {
        // If the URL does not parse as absolute, the localised "unknown" string becomes the host
        // name. It is then both shown to the user and used as the key in the allowed set.
        string hostName = Properties.Strings.UNKNOWN;

        if(Uri.TryCreate(requestUrl,UriKind.Absolute, out Uri? webUrl) && webUrl.Host != null)
            hostName = webUrl.Host;

        bool hostAllowed;
        // The set is read here on the caller's thread and written on the UI thread after a Yes
        // answer, so both accesses lock it.
        lock(allowedInsecureHosts)
            hostAllowed = allowedInsecureHosts.Contains(hostName);

        if(Managers.Startup.LoginManager.AllowInsecureForSession || hostAllowed)
        {
            // In this path the callback runs synchronously on the caller's thread, with no prompt
            // shown.
            callback?.Invoke(hostName,true);
        } else {
            ThreadUtils.RunActionOnUIThread(
                delegate()
                {
                    var message = Managers.i18n.LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.MESSAGE_CERT_FAILURE_SERVER,"server",hostName,Managers.i18n.LocaliseOptions.AppendAreYouSure);
                    var result = UIUtils.Alert(null,message,MessageBoxButton.YesNo,MessageBoxImage.Question,HorizontalAlignment.Center);

                    if(result == MessageBoxResult.Yes)
                    {
                        lock(allowedInsecureHosts)
                            allowedInsecureHosts.Add(hostName);
                        callback?.Invoke(hostName,true);
                    } else
                        callback?.Invoke(hostName,false);
                }
            );
        }
    }

    /// <summary>
    /// This set is static and nothing shown removes entries from it. A host accepted once stays
    /// accepted for every WebView until the process ends.
    /// </summary>
    private static readonly HashSet<string> allowedInsecureHosts = new();

    public static string HttpStatusDescription(int statusCode)
    {
        // Unlisted codes map to "Unknown". For example, 418 gives "Unknown" and 404 gives "Not
        // Found".
        return statusCode switch
        {
            100 => "Continue",
            101 => "Switching Protocols",
            200 => "OK",
            201 => "Created",
            202 => "Accepted",
            204 => "No Content",
            301 => "Moved Permanently",
            302 => "Found",
            303 => "See Other",
            304 => "Not Modified",
            307 => "Temporary Redirect",
            400 => "Bad Request",
            401 => "Unauthorized",
            402 => "Payment Required",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            406 => "Not Acceptable",
            408 => "Request Timeout",
            409 => "Conflict",
            410 => "Gone",
            411 => "Length Required",
            413 => "Payload Too Large",
            415 => "Unsupported Media Type",
            422 => "Unprocessable Entity",
            429 => "Too Many Requests",
            500 => "Internal Server Error",
            501 => "Not Implemented",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            504 => "Gateway Timeout",
            _   => "Unknown"
        };
    }

    public static string NavigationFailureReason(CoreWebView2NavigationCompletedEventArgs e)
    {
        string httpStatus = $"HTTP {e.HttpStatusCode} {WebUtils.HttpStatusDescription(e.HttpStatusCode)}";

        // The web error status is included only when it carries information. For example, Unknown
        // with HTTP 404 yields "Navigation Failed (HTTP 404 Not Found)".
        if(e.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown)
            return $"Navigation Failed (Error: {e.WebErrorStatus}, {httpStatus})";
        else
            return $"Navigation Failed ({httpStatus})";
    }

    public static async Task<string?> ExecuteJavascript(WebView2? webView, string javascript)
    {
        try
        {
            // Throwing when the core is not ready sends that case through the same warning and
            // null result as a failing script. Callers therefore see null for both.
            if(webView?.CoreWebView2 is CoreWebView2 wv)
                return await wv.ExecuteScriptAsync(javascript);
            else
                throw new Exception("webview isn't ready");
        }
        catch (Exception ex) {
            Logger.w($"CustomFields[SCRIPT] Failed to execute javascript. Reason: {ex.Message}");
            return null;
        }
    }

    public static WebView2? NewWebView2(
        string userDataFolder, 
        Action<WebView2> addToParent,
        EventHandler<CoreWebView2InitializationCompletedEventArgs> onInitCompleted,
        EventHandler<CoreWebView2NavigationStartingEventArgs>? onNavStarting  = null,
        EventHandler<CoreWebView2NavigationCompletedEventArgs>? onNavCompleted = null
    ) {
        try
        {
            // (Re)Create the Browser...
            //
            if(string.IsNullOrEmpty(userDataFolder))
            {
                Logger.e("WebUtils: Cannot create WebView2 - UserDataFolder is null or empty");

            } else {
                // Handlers are attached before the control is handed to addToParent, so they are
                // in place before the parent can act on it.
                var result = new WebView2();

                // Setup the initialisation delegate
                //
                result.CoreWebView2InitializationCompleted += onInitCompleted;

                // Setup optional delegates...
                if(onNavStarting != null)
                    result.NavigationStarting += onNavStarting;

                if(onNavCompleted != null)
                    result.NavigationCompleted += onNavCompleted;

                // Proxy configuration runs after the handlers are attached and before the control
                // joins the UI.
                Net.Proxy.GalsatecProxyManager.ConfigureProxyForWebView2(true, userDataFolder); // One-time per-folder setup method ...

                // Add the browser to the UI...
                //
                addToParent(result);

                return result;
            }
        }
        catch (Exception ex) {
            Logger.e($"WebUtils: Failed to create WebView2. Reason: {ex.Message}");
        }

        // Reached on an empty folder path or on any exception, so callers must handle a null
        // control.
        return null;
    }

    public static void InitWebView2Core(
        WebView2? webView, 
        CoreWebView2InitializationCompletedEventArgs e, 
        string logPrefix, 
        Action<string?> onFailure,
        EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? onCertificateError  = null,
        EventHandler<CoreWebView2WebMessageReceivedEventArgs>? onWebMessageReceived = null,
        EventHandler<object>? onDocumentTitleChanged = null
    ) {
        // An initialisation exception and a null control both fail at once on the caller's thread.
        // Both report the same generic message through onFailure.
        if(e.InitializationException != null)
        {
            Logger.e($"{logPrefix}[Initialised] Failed with exception:\n{e.InitializationException.ToString()}");
            onFailure("Failed to initialise the browser");

        } else if (webView == null) {
            Logger.e($"{logPrefix}[Initialised] WebView is null");
            onFailure("Failed to initialise the browser");

        } else {
            
            ThreadUtils.RunActionOnUIThread(
                delegate()
                {        
                    try {
                        // Ensure the user isn't automatically signed in!?!?
                        //
                        Logger.i($"{logPrefix}[Initialised] Clearing cookies");
                        
                        // If the core is still null, nothing is configured and onFailure is not
                        // called, so this case ends silently.
                        if(webView.CoreWebView2 != null)
                        {
                            // Setup WebView2 to appear as generic browser (not WebView2) in request headers,
                            // complete with current OS details (also including Architecture, which shouldn't be used i.e. ambiguous)
                            //
                            webView.CoreWebView2.Settings.UserAgent = Settings.Configuration.WebUserAgent();

                            // Cookies and stored certificate-error decisions are cleared before
                            // the handlers are attached, so each new browser begins without a
                            // carried-over sign-in or earlier allow decisions.
                            webView.CoreWebView2.CookieManager.DeleteAllCookies();
                            webView.CoreWebView2.ClearServerCertificateErrorActionsAsync();

                            if(onCertificateError != null)
                                webView.CoreWebView2.ServerCertificateErrorDetected += onCertificateError;

                            if(onWebMessageReceived != null)
                                webView.CoreWebView2.WebMessageReceived += onWebMessageReceived;

                            if(onDocumentTitleChanged != null)
                                webView.CoreWebView2.DocumentTitleChanged += onDocumentTitleChanged;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown inside the UI-thread delegate are caught here and
                        // reported through the same onFailure path as the earlier checks.
                        Logger.e($"{logPrefix}[Initialised] Failed: {ex}");
                        onFailure("Failed to initialise the browser");
                    }
                }
            );
        }
    }

    /// <summary>
    /// Used whenever a caller passes no list. Only the "token" query parameter is masked by
    /// default.
    /// </summary>
    static readonly List<String> DefaultSensitiveParams = new()
    {
        "token"
    };

    public static void LogNavigationStarting(WebView2? webView, string logPrefix, List<string>? sensitiveParams = null)
    {
        try
        {
            // Nothing is logged when the control, its Source or the URL is null. Errors from
            // reading or masking the URL become warnings rather than exceptions.
            var url = webView?.Source?.AbsoluteUri;

            if (url != null)
            {
                var safeUrl = StringUtils.SensitiseURL(url,sensitiveParams ?? DefaultSensitiveParams);

                Logger.i($"{logPrefix}[NavStarted] {safeUrl}");
            }
        }
        catch (Exception ex)
        {
            Logger.w($"{logPrefix}[NavStarted] Failed to get URL. Reason: {ex.Message}");
        }
    }

    public static void LogNavigationStarting(string url, string logPrefix, List<string>? sensitiveParams = null)
    {
        try
        {
            // Same as the control-based overload, but the caller supplies the URL, such as one
            // taken from navigation-starting event arguments.
            var safeUrl = StringUtils.SensitiseURL(url,sensitiveParams ?? DefaultSensitiveParams);
            Logger.i($"{logPrefix}[NavStarted] {safeUrl}");
        }
        catch (Exception ex)
        {
            Logger.w($"{logPrefix}[NavStarted] Failed to get URL. Reason: {ex.Message}");
        }
    }

    public static void HandleServerCertificateError(
        CoreWebView2ServerCertificateErrorDetectedEventArgs e, 
        string logPrefix, 
        Action<string> onDeny,
        Func<bool>? isPreAllowed=null
    ) {
        Logger.w($"{logPrefix}[CertificateError] Certificate Error: {e.ErrorStatus}");

        // A pre-allowed result skips the prompt and the per-host set entirely, and every
        // certificate error is allowed for this request.
        if(isPreAllowed != null && isPreAllowed())
        {
            Logger.i($"{logPrefix}[CertificateError] Trusting invalid certificates");
            e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        } else {
            // Whether the decision is synchronous or asynchronous follows ShowCertificateError. It
            // is immediate when the host is already allowed, and otherwise arrives after the user
            // answers on the UI thread.
            ShowCertificateError(e.RequestUri, 
                delegate(string hostName, bool allow)
                {
                    if(allow)
                    {
                        Logger.w($"{logPrefix}[CertificateError] Untrusted host ({hostName}) - Allowed");
                        e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    } else {
                        Logger.w($"{logPrefix}[CertificateError] Untrusted host ({hostName}) - Denied");
                        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;

                        // The status text is read into a local before it is posted, so the
                        // UI-thread delegate passes that captured string to onDeny.
                        var errorStatus = e.ErrorStatus.ToString();

                        ThreadUtils.RunActionOnUIThread(
                            delegate()
                            {
                                onDeny(errorStatus);
                            }
                        );
                    }
                }
            );
        }
    }
}
