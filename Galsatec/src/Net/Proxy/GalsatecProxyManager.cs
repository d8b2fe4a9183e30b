/*
 * Builds the network settings for the app's outbound traffic from one configured proxy string.
 * HTTP callers get a new handler on each call, using either the system proxy with default
 * credentials or an explicit WebProxy. The embedded browser gets the same proxy through process
 * environment variables. Which path was taken is logged once, and Invalidate re-arms that log.
 */
using System.Net;
using System.Net.Http;

namespace Galsatec.Net.Proxy
{
    internal class GalsatecProxyManager
    {
        /// <summary>
        /// Shared by all calls. Once set, later handlers are built without logging until Invalidate
        /// clears it.
        /// </summary>
        private static bool LoggedProxy { get; set; } = false;

        public static void Invalidate()
        {
            LoggedProxy = false;
        }

        public static HttpClientHandler HttpClientHandler()
        {
            string proxy = Settings.Configuration.Proxy;
            if (string.IsNullOrWhiteSpace(proxy))
            {
                LogHttpProxyUsed("Using default system proxy");
                return new()
                {
                    UseDefaultCredentials = true,
                    UseProxy = true,
                    Proxy = null, // Use default system proxy
                };
            }
            else
            {
                LogHttpProxyUsed($"Using proxy: '{proxy}'");
                // Credentials are not sent to the explicit proxy. WebProxy parses the string as an
                // address and throws if it is malformed, and that exception reaches the caller.
                return new()
                {
                    UseDefaultCredentials = false,
                    UseProxy = true,
                    Proxy = new WebProxy(proxy)
                };
            }
        }

        public static bool ConfigureProxyForWebView2(bool allowSingleSignOnForPrimaryAccount, string userDataFolder)
        {
            try
            {
                string flags = "";

                // Explicit Proxy
                string proxy = Settings.Configuration.Proxy;
                if (!string.IsNullOrWhiteSpace(proxy))
                {
                    flags += $"--proxy-server=\"{proxy.Replace("\"", string.Empty)}\" ";
                }
                
                // Required for Azure authentication with server-side single-sign-on.
                if (allowSingleSignOnForPrimaryAccount)
                {
                    flags += "--enable-features=\"msSingleSignOnOSForPrimaryAccountIsShared\" ";
                }
                
                // Decreases initial loading time by ~100ms.
                flags += "--disable-features=\"msSmartScreenProtection\" ";

                // Reduce startup / page-load time.
                // NOTE: "The value is currently in bytes although this might change to be in KB in the future"
                // So currently the value "1" means "1 byte".
                flags += "--disk-cache-size=\"1\" ";

                // Both variables are process-wide and are read when WebView2 creates its
                // environment, so this must run before that. The folder variable is set only for a
                // non-blank folder; otherwise any earlier value stays.
                System.Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", flags);
                if (!string.IsNullOrWhiteSpace(userDataFolder))
                {
                    System.Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Logging.Logger.e($"ProxyManager: Failed to set proxy for WebView. Reason: {ex}");
                // Any variable set before the failure stays set.
                return false;
            }
        }

        /// <summary>
        /// Only the first message after start or Invalidate is written; later ones are dropped even
        /// if the proxy differs.
        /// </summary>
        private static void LogHttpProxyUsed(string message)
        {
            if (!LoggedProxy)
            {
                LoggedProxy = true;
                Logging.Logger.w($"ProxyManager: {message}");
            }
        }
    }
}
