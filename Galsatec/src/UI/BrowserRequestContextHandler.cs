/*
 * Gives a CefSharp request context its own cookie store and sets authentication whitelist
 * preferences for the configured server's hostname once the context is initialized. The cookie
 * manager is created lazily and released by Dispose.
 */
using CefSharp;
using Galsatec.Logging;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Galsatec.UI {
	class BrowserRequestContextHandler : IRequestContextHandler, IDisposable {
		private ICookieManager _customCookieManager;

		private string ServerAddress { get; set; }

		public BrowserRequestContextHandler(string serverAddress) {
			this.ServerAddress = serverAddress;
		}

		/// <summary>
		/// Builds the manager on first access and clears its cookies before the first return, so
		/// the handler starts from an empty store.
		/// </summary>
		private ICookieManager CustomCookieManager {
			get {
				if(_customCookieManager == null) {
					_customCookieManager = new CookieManager(null, false, null);
					_customCookieManager.DeleteCookies("", "", null);
				}
				return _customCookieManager;
			}
		}

		public ICookieManager GetCookieManager() {
			return this.CustomCookieManager;
		}

		public bool OnBeforePluginLoad(string mimeType, string url, bool isMainFrame, string topOriginUrl, WebPluginInfo pluginInfo, ref PluginPolicy pluginPolicy) {
			return false;
		}

		public void OnRequestContextInitialized(IRequestContext requestContext) {
			Logger.i("WebSignIn: Whitelisting " + ServerAddress + " for authentication");
			string serverHostname = NetUtils.NiceHostname(ServerAddress);

			// If no hostname can be derived, no preferences are set and only a warning is logged.
			if(String.IsNullOrWhiteSpace(serverHostname)) {
				Logger.w("WebSignIn: Failed to whitelist " + ServerAddress);
				return;
			}

			Dictionary<string, string> whitelist = new Dictionary<string, string>();
			whitelist["auth.server_whitelist"] = serverHostname;
			whitelist["auth.negotiate_delegate_whitelist"] = serverHostname;

			// Each preference is set on its own; a rejected entry is logged and the loop continues
			// with the other.
			foreach(KeyValuePair<string, string> entry in whitelist) {
				string error;
				if(!requestContext.SetPreference(entry.Key, entry.Value, out error)) {
					Logger.w("WebSignIn: Failed to whitelist entry: " + entry.Key + "=" + entry.Value + ". Error=" + error);
				}
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The cookie manager is disposed only if it was ever created.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if(disposing) {
				if(_customCookieManager != null) {
					((IDisposable)_customCookieManager).Dispose();
				}
			}
		}
	}
}
