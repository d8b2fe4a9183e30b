/*
 * Decides how the embedded Chromium browser responds to certificate errors, authentication
 * challenges and renderer crashes. A certificate error is answered asynchronously:
 * showCertificateError resolves the host, then either allows it at once or asks the user on the UI
 * thread, and the answer is passed back to Chromium from a background thread. Hosts the user
 * approves are remembered in a static set shared by every handler instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Web;

using CefSharp;
using CefSharp.Internals;
using CefSharp.Handler;

using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Utils;

namespace Galsatec.UI
{
    internal class BrowserRequestHandler : DefaultRequestHandler
    {
        private delegate void invalidCertificateCallback(string hostName, bool allow);

        private BrowserHandlerFatalErrorCallback FatalErrorCallback { get; set; }

        /// <summary>
        /// Static and case-insensitive, so an approval for "Example.com" also covers "example.com"
        /// in any handler for the rest of the process; it is locked on each access because it is
        /// read and written from different threads.
        /// </summary>
        private static readonly HashSet<string> allowedInsecureHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public BrowserRequestHandler(BrowserHandlerFatalErrorCallback fatalErrorCallback)
        {
            FatalErrorCallback = fatalErrorCallback;
        }

        public override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            Logger.d1(String.Format("Browser:OnCertificateError() error={0}", errorCode));
            showCertificateError(requestUrl, delegate (string hostName, bool allow) {
                ThreadUtils.RunActionInBackground(delegate {
                    Logger.i(String.Format("Browser:OnCertificateError() Unstrusted host ({0}) allowed={1}", hostName, allow));
                    callback.Continue(allow);
                });
            });
            // Returning true tells CefSharp the callback will be continued later, so the request
            // waits for the user's answer.
            return true; // We're handling the error asynchronously
        }
        public override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status) 
        {
            FatalErrorCallback?.Invoke(String.Format("WebSignIn:OnRenderProcessTerminated: status={0}", status));
        }
        public override bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            // Disposing the callback and returning false cancels the challenge, so no credentials
            // are ever supplied.
            callback?.Dispose();
            Logger.w("WebSignIn: Failing auth challenge for '" + host + "'");
            return false;
        }

        private void showCertificateError(string requestUrl, invalidCertificateCallback callback)
        {
            // An unparseable URL keeps the placeholder host name, so approvals for such URLs all
            // share that one entry.
            string hostName = Strings.UNKNOWN;
            if (Uri.TryCreate(requestUrl, UriKind.Absolute, out Uri uri))
                hostName = uri.Host;

            bool hostAllowed;
            lock (allowedInsecureHosts)
                hostAllowed = allowedInsecureHosts.Contains(hostName);

            // The session-wide flag skips the prompt for every host.
            if (LoginManager.AllowInsecureForSession || hostAllowed)
            { 
                callback?.Invoke(hostName, true);
                return;
            }

            ThreadUtils.RunActionOnUIThread(delegate {
                string message = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_CERT_FAILURE_SERVER, "server", hostName, Managers.LocaliseOptions.None);
                if (UIUtils.Alert(null, message, MessageBoxButton.YesNo, MessageBoxImage.Question, HorizontalAlignment.Center) == MessageBoxResult.Yes)
                { 
                    lock (allowedInsecureHosts)
                        allowedInsecureHosts.Add(hostName);

                    callback?.Invoke(hostName, true);
                }
                else
                {
                    // A refusal is not recorded, so the same host prompts again on its next error.
                    callback?.Invoke(hostName, false);
                }
            });
        }
    }
}
