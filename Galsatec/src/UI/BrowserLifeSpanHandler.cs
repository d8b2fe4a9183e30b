/*
 * Handles CefSharp browser lifetime events. Popup requests never open a new browser window: an
 * absolute http or https target is handed to the operating system to open instead. Close and
 * creation events keep their default behaviour.
 */
using System;
using System.Diagnostics;

using CefSharp;
using CefSharp.Internals;

using Galsatec.Logging;

namespace Galsatec.UI
{
    internal class BrowserLifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Returning true with newBrowser set to null tells CefSharp to cancel the popup, so the
        /// external launch is the only effect.
        /// </summary>
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            Logger.d1("WebSignIn: Allowing popup: " + targetUrl);
            Uri popupUri;
            if (Uri.TryCreate(targetUrl, UriKind.Absolute, out popupUri)
                && (popupUri.Scheme == Uri.UriSchemeHttp || popupUri.Scheme == Uri.UriSchemeHttps))
                Process.Start(targetUrl);
            newBrowser = null;
            return true;
        }
        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            return false;
        }
        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // empty implementation
        }
        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // empty implementation
        }
    }
}
