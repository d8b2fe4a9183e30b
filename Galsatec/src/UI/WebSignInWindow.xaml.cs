using Galsatec.Exceptions;
using Galsatec.Interfaces;
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Uploads;
using Galsatec.Managers.i18n;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galsatec.UI
{
    public partial class WebSignInWindow : Window, ISignInInterface
    {
        //
        // MARK: - Private readonly instance fields
        //

        readonly OnceFlag _setupWebPage = new OnceFlag();


        //
        // MARK: - Private static properties
        //

        static int NumberOfWindows { get; set; }


        //
        // MARK: - Public static methods
        //

        public static void DeleteStaleUserData()
        {
            WebUtils.DeleteStaleUserDataSubfoldersWithName("WSI", NumberOfWindows);
        }


        //
        // MARK: - Public instance properties
        //

        public bool Cancelled{ get; set; }


        //
        // MARK: - Private instance properties
        //

        BusyWindow _BusyWindow;
        BusyWindow BusyWindow => _BusyWindow ??= new BusyWindow(this, 300d);
        
        WebView2? WebView { get; set; }

        string? _UserDataFolder;
        string? UserDataFolder
        {
            get
            {
                if (_UserDataFolder == null)
                {
                    WebUtils.PathForUserDataSubfolderWithName("WSI", NumberOfWindows, (path, endIndex) => {
                        NumberOfWindows = endIndex;
                        _UserDataFolder = path;
                    });
                }

                return _UserDataFolder;
            }
        }

        GalsatecLogin? LoginDetails { get; set; }

        bool AllowInsecureCertificate { get; set; }


        //
        // MARK: - Public constructors
        //

        public WebSignInWindow(GalsatecLogin loginDetails)
        {
            LoginDetails = loginDetails;

            InitializeComponent();

            Closing += WebSignInWindow_Closing;
            Closed += WebSignInWindow_Closed;
        }


        //
        // MARK: - Callbacks
        //

        //
        // Note: the Window already exists.
        //
        void WebSignInWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            ThreadUtils.RunActionOnUIThread(() => {
                WebView?.Dispose();
            });
        }

        void WebSignInWindow_Closed(object? sender, EventArgs e)
        {
            DriveUtils.DeleteDirectory(UserDataFolder!, true, TimeSpan.FromSeconds(10), success => {
                NumberOfWindows--;
            });
        }

        //
        // Callback when the WebView2 Core is fully initialized.
        //
        void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            WebUtils.InitWebView2Core(WebView!, e, "WSI", msg => {
                LoginFailedWithReason(msg);
            }, WebView_ServerCertificateErrorDetected, null, null);
        }

        //
        // Callback when WebView2 detects an error with the TLS/SSL certificate of the URI we're loading.
        // See: https://learn.microsoft.com/en-us/microsoft-edge/webview2/how-to/ssl-errors.
        //
        void WebView_ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            WebUtils.HandleServerCertificateError(e, "WSI", errorStatus => {
                LoginFailedWithReason($"WSI[CertificateError] Reason: {errorStatus}");
            }, () => AllowInsecureCertificate);
        }

        //
        // Callback before the WebView2 control starts navigation to a new URI.
        //
        void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
        }

        //
        // Callback when the WebView2 control has completed navigation to a new URI.
        //
        void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            ThreadUtils.RunActionOnUIThread(() => {
                WebView?.Focus();
                BusyWindow?.Show(false, "");
                if (!e.IsSuccess)
                {
                    LoginFailedWithReason(WebUtils.NavigationFailureReason(e));
                    return;
                }
                var uri = WebView?.Source;
                if (uri != null)
                {
                    // This can be time consuming: move off UI thread.
                    ThreadUtils.RunActionInBackground(() => {
                        var urlParamsDict = ParseUpdatedUrl(uri);
                        if (urlParamsDict.ContainsKey("result"))
                        {
                            _ = ProcessUpdatedResult(uri, urlParamsDict);
                        }
                    });
                }
            });
        }

        //
        // MARK: - Override methods
        //


        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            if (_setupWebPage.TrySet())
            {
                WebUtils.CreateUserDataFolderWithSubfolder(UserDataFolder!, success => {
                    if (!success)
                    {
                        LoginFailedWithReason("Failed to create UserDataFolder for WSI.");
                        return;
                    }
                    
                    ThreadUtils.RunActionOnUIThread(() => {
                        Logger.d1("WebSignIn: Starting up browser...");
                        BusyWindow?.Show(true, Strings.CONNECTING_TO_SERVER);
                        LoginManager.SigningInUsingWeb();
                        if (!InitBrowser())
                        {
                            Cancelled = true;
                            return;
                        }
                        ShowLogin();
                    });
                });
            }
        }


        //
        // MARK: - Private instance methods
        //

        bool InitBrowser()
        {
            if (WebView != null)
            {
                return true;
            }
            WebView = WebUtils.NewWebView2(UserDataFolder!, wv => {
                MainGrid.Children.Add(wv);
            }, WebView_CoreWebView2InitializationCompleted, WebView_NavigationStarting, WebView_NavigationCompleted);
            if (WebView == null)
            {
                LoginFailedWithReason("WSI: Failed to initialise the browser");
                return false;
            }
            return true;
        }

        void ShowLogin()
        {
            var url = UrlForLoginDetails(LoginDetails!);
            if (url == null)
            {
                LoginFailedWithReason("Unable to compile sign-in url");
                return;
            }
            if (WebView == null)
            {
                LoginFailedWithReason("Failed to initialise WebView");
                return;
            }
            Logger.d1($"WebSignIn: {url}");
            WebView.Source = new Uri(url);
        }

        //
        // Loginpath: $LOGIN_SERVER/external/signin?device_signing=1[&username=XXX][&no_krb5=1][&galsatec_custom_xxx=yyy].
        //
        static string? UrlForLoginDetails(GalsatecLogin loginDetails)
        {
            //
            // Only send the username and include the no_krb5 param if specified. 
            //
            var signinUrl = NetUtils.StandardURIForWebRequestWithPath($"{loginDetails.ServerAddress}/external/signin");
            signinUrl = signinUrl.QueryParam("device_signing", "1");
            if (!string.IsNullOrWhiteSpace(LoginManager.LoginDetails?.Username))
            {
                signinUrl = signinUrl.QueryParam("username", LoginManager.LoginDetails.Username);
            }
            if (LoginManager.DisableWebSSO || !Configuration.IsSSOAvailable)
            {
                signinUrl = signinUrl.QueryParam("no_krb5", "1");
            }
            var customHeaders = WindowsRegistrySettings.CustomHeaders;
            if (customHeaders != null)
            {
                foreach (var header in customHeaders)
                {
                    signinUrl = signinUrl.QueryParam($"galsatec_custom_{header.Key}", header.Value);
                }
            }
            return signinUrl.ToString();
        }

        //
        // URLParams result: http://XXX/galsatec-callback?result=success
        //                                             &access_token=XXX
        //                                             &refresh_token=XXX
        //                                             &clid=XXX
        //                                             &userid=XXX
        //                                             &username=XXX
        //                                             &expiry_time=XXX
        //                                             &tier_type=XXX
        //
        async Task ProcessUpdatedResult(Uri uri, Dictionary<string, object> resultParams)
        {
            var result = DictUtils.GetString(resultParams, "result");
            if (string.Equals(result, "success"))
            {
                var tokens = new GalsatecTokens(resultParams);
                if (!tokens.IsValid)
                {
                    Logger.e($"WebSignIn: Invalid sign-in tokens: {uri.GetLeftPart(UriPartial.Path)}");
                    LoginFailedWithReason("Invalid sign-in tokens");
                    return;
                }
                CloseWindow();
                await LoginManager.SignedInUsingWeb(LoginDetails!, tokens, AllowInsecureCertificate);
            }
            else if (string.Equals(result, "cancelled"))
            {
                LoginCancelled();
            }
            else if (string.Equals(result, "error"))
            {
                var status = DictUtils.GetLong(resultParams, "status");
                var code = DictUtils.GetString(resultParams, "code");
                var json = $"{{code:\"{code}\"}}";
                var error = new GalsatecError((System.Net.HttpStatusCode)(int)status, json);
                Logger.e($"WebSignIn: Login Error: {error}");
                CloseWindow();
                LoginManager.LoginResult(false, error);
            }
            else
            {
                Logger.w($"WebSignIn: Ignoring unknown result: {uri.AbsoluteUri}");
            }
        }

        void CloseWindow()
        {
            ThreadUtils.RunActionOnUIThread(() => {
                Close();
            });
        }

        void LoginFailedWithReason(string errorMessage)
        {
            Logger.e($"WebSignIn: Login Failed: {errorMessage}");
            CloseWindow();
            LoginManager.LoginResult(false, new GalsatecError(new GalsatecWebSignInException(), errorMessage));
        }

        void LoginCancelled()
        {
            Logger.w("WebSignIn: Cancelled");
            Cancelled = true;
            StartupManager.UpdateState(StartupState.AbortManualSignIn, true);
            CloseWindow();
            var signedInUsername = Configuration.SignedInUsername;
            if (string.IsNullOrWhiteSpace(signedInUsername))
            {
                LoginManager.LoginResult(false, GalsatecError.CancelledError("Cancelled (web sign-in)"));
            }
            else
            {
                CheckWhetherToSignOutUser(signedInUsername!, signOutUser => {
                    if (signOutUser)
                    {
                        StartupManager.UpdateState(StartupState.SignedOut, true);
                    }
                    LoginManager.LoginResult(false, GalsatecError.CancelledError("Cancelled (web sign-in) and signed-out"));
                });
            }
        }


        //
        // MARK: - Private class methods
        //

        //
        // Extract parameters from a query string.
        //
        static Dictionary<string, object> ParseUpdatedUrl(Uri? resultUri)
        {
            var resultParams = new Dictionary<string, object>();
            if (resultUri == null)
            {
                return resultParams;
            }
            var query = resultUri.Query;
            if (query.StartsWith('?'))
            {
                query = query[1..];
            }
            var parts = query.Split('&');
            foreach (var part in parts)
            {
                var nameValues = part.Split('=');
                if (nameValues.Length == 2)
                {
                    resultParams.Add(Uri.UnescapeDataString(nameValues[0]), Uri.UnescapeDataString(nameValues[1]));
                }
            }
            return resultParams;
        }

        delegate void CheckSignOutUserHandler(bool signOutUser);
        static void CheckWhetherToSignOutUser(string signedInUsername, CheckSignOutUserHandler callback)
        {
            ThreadUtils.RunActionOnUIThread(() => {
                if (UIUtils.AlertYN(null, Strings.SIGN_OUT, Strings.MESSAGE_ARE_YOU_SURE_CONTINUE,
                    MessageBoxImage.Question, Strings.YES, Strings.NO, SystemSettings.Styles.CButtonAmber, SystemSettings.Styles.CButtonDefault) != MessageBoxResult.Yes)
                {
                    callback?.Invoke(false);
                    return;
                }
                Logger.w($"WebSignIn: User elected to sign-out {signedInUsername}");
                if (UploadManager.UploadCount == 0)
                {
                    callback?.Invoke(true);
                    return;
                }
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOADS_PENDING_WARNING, "user", signedInUsername, LocaliseOptions.AppendAreYouSure);
                if (UIUtils.AlertYN(null, message,
                    MessageBoxImage.Question, Strings.YES, Strings.NO, SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault) != MessageBoxResult.Yes)
                {
                    callback?.Invoke(false);
                    return;
                }
                Logger.w($"Web SignIn: *** User elected to clear pending uploads for {signedInUsername} ***");
                callback?.Invoke(true);
            });
        }
    }
}
