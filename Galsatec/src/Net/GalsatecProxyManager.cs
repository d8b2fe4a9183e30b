/*
 * Derives proxy settings from Configuration.Proxy for three kinds of traffic: a WebProxy for
 * upload PUT requests, an HttpClientHandler for HttpClient traffic, and process environment
 * variables read by WebView2. A blank or whitespace setting means no explicit proxy in each case.
 * The static LoggedProxy flag makes HttpClientHandler log its choice once, until Invalidate clears
 * the flag so that the next handler logs again.
 */
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Net;
using Galsatec.Properties;
using Microsoft.Web.WebView2.Core;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Policy;
using System.Windows.Interop;
using System.Windows;

namespace Galsatec.Net
{
    /// <summary>
    /// Manager to configure the proxy (if any) to use for network requests.
    /// </summary>
    class GalsatecProxyManager
    {
        private static bool LoggedProxy { get; set; }

        public static void Invalidate()
        {
            // Force log next time
            LoggedProxy = false;
        }

        /// <summary>
        /// Returns null when no proxy is configured, leaving the caller to decide what a missing
        /// proxy means.
        /// </summary>
        public static System.Net.WebProxy ProxyForUploadPutRequest()
        {
            var proxyAddress = Configuration.Proxy;

            if (String.IsNullOrWhiteSpace(proxyAddress))
                return null;

            return new System.Net.WebProxy(proxyAddress);
        }

        public static System.Net.Http.HttpClientHandler HttpClientHandler()
        {
            var proxyAddress = Configuration.Proxy;

            // With UseProxy on and Proxy null, HttpClientHandler uses the system default proxy and
            // sends default credentials; an explicit proxy is given no default credentials.
            if (string.IsNullOrWhiteSpace(proxyAddress))
            {
                LogHttpProxyUsed("Using default system proxy");
                return new System.Net.Http.HttpClientHandler
                {
                    UseDefaultCredentials = true,
                    UseProxy = true,
                    Proxy = null
                };
            }
            else
            {
                LogHttpProxyUsed("Using proxy: '" + proxyAddress + "'");
                return new System.Net.Http.HttpClientHandler
                {
                    UseDefaultCredentials = false,
                    UseProxy = true,
                    Proxy = new System.Net.WebProxy(proxyAddress)
                };
            }
        }

        /// <summary>
        /// WebView2 reads these environment variables when it creates its browser environment, so
        /// this must run before that point to take effect. With a proxy set and single sign-on off,
        /// the arguments become --proxy-server="&lt;proxy&gt;"
        /// --disable-features="msSmartScreenProtection" --disk-cache-size="1", with a trailing
        /// space. Returns false, after logging, only if setting a variable throws.
        /// </summary>
        public static bool ConfigureProxyForWebView2(bool allowSingleSignOnForPrimaryAccount, string userDataFolder)
        {
            try
            {
                var proxyArgs = "";

                var proxyAddress = Configuration.Proxy;
                if (!string.IsNullOrWhiteSpace(proxyAddress))
                {
                    proxyArgs = proxyArgs + "--proxy-server=\"" + proxyAddress + "\" ";
                }

                if (allowSingleSignOnForPrimaryAccount)
                {
                    proxyArgs += "--enable-features=\"msSingleSignOnOSForPrimaryAccountIsShared\" ";
                }

                // Try and address black/screen white regression by supressing feature..
                // Unfortunately doesn't seem to work, but leaving in in the hope it has 
                // some affect on more recent versions of webview2
                proxyArgs += "--disable-features=\"msSmartScreenProtection\" ";

                // Supress warning about unable to create WebView disk cache
                proxyArgs += "--disk-cache-size=\"1\" ";

                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", proxyArgs);

                // The user data folder variable is left untouched when no folder is given.
                if (!String.IsNullOrWhiteSpace(userDataFolder))
                {
                    Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.e(String.Format("ProxyManager: Failed to set proxy for WebView. Reason: {0}", e));
                return false;
            }
        } 

        private static void LogHttpProxyUsed(string message)
        {
            // Avoid spamming the log
            if (!LoggedProxy)
            {
                LoggedProxy = true;
                Logger.w("ProxyManager: " + message);
            }
        }
    }
}
