/*
 * Signs outgoing HttpClient, WebRequest and WebView2 requests with one signing key per subscriber
 * and server, held in static state. SetupSigningKeyForAuthToken reads the subscriber and issuer
 * from the auth token, then either stores a newly issued key or loads a saved one. Until that
 * runs, or after Invalidate, SigningKey is null and every SignRequest overload returns false
 * without touching the request. SignatureForUri builds each signature from the method, the
 * unescaped host, path and query, the device id, a fresh nonce, the realm, the version and a
 * timestamp. The same timestamp is also sent in its own header. UrlForWebRequestWithEndpoint adds
 * device_signing=1 to a URL only while a key is loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using Galsatec.Settings;
using Galsatec.Logging;
using Galsatec.Utils;
using Microsoft.Web.WebView2.Core;

namespace Galsatec.Net {
    /// <summary>
    /// All members are static, so one signing key and one subscriber/server pair are shared by
    /// every caller in the process.
    /// </summary>
    internal class GalsatecRequestSigner {
        
        //
        // Interface
        //
        
        public static void Invalidate() {
            // Clearing the three fields makes every SignRequest overload return false and drops
            // device_signing from new URLs. The key saved through SigningKeySettings is not
            // touched here, so a later SetupSigningKeyForAuthToken call can look it up again.
            Logger.d1("RequestSigner: Invalidate (clearing cached signing key)");
            SigningKey = null;
            CurrentSubscriber = null;
            CurrentServerAddress = null;
        }

        /// <summary>
        /// Returns null instead of throwing when the URI cannot be built, and logs the reason.
        /// Example: the endpoint "docs/a#1.txt" is passed on as "docs/a%231.txt", so the fragment
        /// marker cannot cut off the query parameters added below.
        /// </summary>
        public static string? UrlForWebRequestWithEndpoint(string endpoint, Dictionary<string, string>? queryParams = null) {
            try {
                // @NOTE: Some filenames contain # - needs escaping or the query truncates the URI!
                UriBuilder builder = NetUtils.StandardURIForWebRequestWithPath(endpoint.Replace("#", "%23"));
                // When a key is present, the URL carries device_signing=1 as a query parameter,
                // ahead of any caller parameters.
                if(!string.IsNullOrWhiteSpace(SigningKey)) {
                    builder = builder.QueryParam("device_signing", "1");
                }
                if(queryParams != null) {
                    foreach(KeyValuePair<string, string> pair in queryParams) {
                        builder = builder.QueryParam(pair.Key, pair.Value);
                    }
                }
                return builder.ToString();
            }
            catch(Exception e) {
                Logger.e($"RequestSigner: Failed to build web request url for '{endpoint}'. Reason: {e.Message}");
                return null;
            }
        }

        public static void DeleteSigningKey() {
            Logger.i($"RequestSigning: Deleting signing key for {CurrentSubscriber}@{CurrentServerAddress}");
            // The subscriber and server address must be read before Invalidate clears them, so
            // this delete has to stay ahead of the Invalidate call.
            SigningKeySettings.DeleteSigningKey(CurrentSubscriber, CurrentServerAddress);
            Invalidate();
        }

        /// <summary>
        /// Runs with the tokens received at login. Any failure is logged as a warning and
        /// swallowed: an unparsable token, a missing sub or iss, or an issuer that gives no host.
        /// </summary>
        public static void SetupSigningKeyForAuthToken(GalsatecTokens tokens) {
            try {
                // Parse auth token - get subscriber & issuer
                Dictionary<string, object?>? authTokenDictionary = CryptUtils.ParseAuthToken(tokens.AuthToken!) ?? throw new Exception("Null dictionary");
                CurrentSubscriber = DictUtils.GetString(authTokenDictionary, "sub");
                if(string.IsNullOrEmpty(CurrentSubscriber)) { throw new Exception("invalid subscriber in authToken"); }
                string? issuer = DictUtils.GetString(authTokenDictionary, "iss");
                if(string.IsNullOrEmpty(issuer)) { throw new Exception("invalid issuer in authToken"); }
                // CurrentSubscriber and CurrentServerAddress together are the lookup key passed to
                // SigningKeySettings for every get, set and delete.
                CurrentServerAddress = NetUtils.SanitisedHostnameWithPortNumber(issuer) ?? throw new Exception("corrupt issuer in authToken");
                
                string? signingKey;
                if(string.IsNullOrEmpty(tokens.SigningKey)) {
                    // Regular login - no key supplied - load existing key (if it exists)
                    Logger.i("RequestSigner: Retrieving existing signing key");
                    signingKey = SigningKeySettings.GetSigningKey(CurrentSubscriber, CurrentServerAddress);
                }
                else {
                    // New login - key received from server - save for future usage
                    Logger.i("RequestSigner: Checking auth token for a new signing key");
                    SigningKeySettings.SetSigningKey(CurrentSubscriber, CurrentServerAddress, tokens.SigningKey);
                    signingKey = tokens.SigningKey;
                }
                if(string.IsNullOrEmpty(signingKey)) {
                    Logger.i($"RequestSigning: NOT signing requests for {CurrentSubscriber}@{CurrentServerAddress} as there is no signing key available");
                }
                else {
                    Logger.i($"RequestSigning: Signing requests for {CurrentSubscriber}@{CurrentServerAddress}=<** hidden **>");
                }
                // SigningKey is assigned last. If any earlier step throws, the previous key stays
                // in effect, even though the subscriber or server fields may already hold new
                // values.
                SigningKey = signingKey;
            }
            catch(Exception e) {
                Logger.w($"RequestSigner: Failed to setup signing key. Reason: {e.Message}");
            }
        }

        /// <summary>
        /// Adds the Authorization-Signature and Authorization-Timestamp headers. Returns false
        /// without changing the request when no key is loaded. Returns false after logging when the
        /// request, its URI or the signature step fails.
        /// </summary>
        public static bool SignRequest(HttpRequestMessage request) {
            if(SigningKey == null) { return false; }
            try {
                if(request == null) { throw new Exception("null request"); }
                // The timestamp is read once, so the value inside the signature matches the header
                // exactly. Reading Timestamp twice could cross a second boundary and give two
                // different values.
                string timestamp = Timestamp;
                string? signature = SignatureForUri(request.Method.Method, request.RequestUri!, timestamp) ?? throw new Exception("null signature header");
                request.Headers.Add("Authorization-Signature", signature);
                request.Headers.Add("Authorization-Timestamp", timestamp);
                return true;
            }
            catch(Exception e) {
                Logger.w($"RequestSigner: Cannot sign HttpRequestMessaget. Error={e.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Same steps as the HttpRequestMessage overload, using WebRequest's string Method.
        /// </summary>
        public static bool SignRequest(WebRequest request) {
            if(SigningKey == null) { return false; }
            try {
                if(request == null) { throw new Exception("null request"); }
                string timestamp = Timestamp;
                string? signature = SignatureForUri(request.Method, request.RequestUri!, timestamp) ?? throw new Exception("null signature header");
                request.Headers.Add("Authorization-Signature", signature);
                request.Headers.Add("Authorization-Timestamp", timestamp);
                return true;
            }
            catch(Exception e) {
                Logger.w($"RequestSigner: Cannot sign WebRequest. Error={e.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// WebView2 supplies the URI as a string. new Uri throws on a malformed value, and the
        /// catch below turns that into false. Headers are written with SetHeader instead of Add.
        /// </summary>
        public static bool SignRequest(CoreWebView2WebResourceRequest request) {
            if(SigningKey == null) { return false; }
            try {
                if(request == null!) { throw new Exception("null request"); }
                string timestamp = Timestamp;
                string? signature = SignatureForUri(request.Method, new Uri(request.Uri), timestamp) ?? throw new Exception("null signature header");
                request.Headers.SetHeader("Authorization-Signature", signature);
                request.Headers.SetHeader("Authorization-Timestamp", timestamp);
                return true;
            }
            catch(Exception e) {
                Logger.w($"RequestSigner: Cannot sign CoreWebView2WebResourceRequest. Error={e.Message}");
                return false;
            }
        }

        //
        // Implementation
        //
        
        private static string? SignatureForUri(string method, Uri uri, string timestamp) {
            // Builds the text to sign as six newline-separated lines: method, host, path, query,
            // the id/nonce/realm/version parameters, and the timestamp. Host, path and query are
            // unescaped first, so an endpoint escaped as %23 is signed with a literal #. Errors
            // are logged and rethrown, and the calling SignRequest overload turns them into false.
            try {
                if(uri == null!) { throw new Exception("null uri"); }
                string? host = Uri.UnescapeDataString(uri.Host);
                string? path = Uri.UnescapeDataString(uri.AbsolutePath);
                string? query = Uri.UnescapeDataString(SignatureQueryForUri(uri));
                string id = DeviceId;
                // Nonce is a new GUID on every read, so it is captured once here. The same value
                // then goes into both the signed text and the header.
                string nonce = Nonce;
                string realm = Realm;
                int version = Version;
                string raw = $"{method}\n{host}\n{path}\n{query}\nid={id}&nonce={nonce}&realm={realm}&version={version}\n{timestamp}";
                string? signature = CryptUtils.Base64HMac(raw, SigningKey!);
                if(string.IsNullOrEmpty(signature)) { throw new Exception("Failed to encode signature"); }
                // The header repeats realm, id, nonce and version in clear text next to the
                // signature. headers is sent empty, and no request header enters the signed text.
                string result = $"\"galsatec-http-hmac\" realm=\"{realm}\",id=\"{id}\",nonce=\"{nonce}\",version=\"{version}\",headers=\"\",signature=\"{signature}\"";
                return result;
            }
            catch(Exception e) {
                Logger.w($"RequestSigner: Cannot generate signature for Uri: '{uri}'. Error={e.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Uri.Query starts with '?', which is dropped: "?a=1&amp;b=2" becomes "a=1&amp;b=2". A URI
        /// without a query gives "".
        /// </summary>
        private static string SignatureQueryForUri(Uri? uri) {
            if(uri == null!) { return ""; }
            string? query = uri.Query;
            if(string.IsNullOrEmpty(query)) { return ""; }
            return query.Remove(0, 1);
        }
        
        /// <summary>
        /// Null means requests are not signed. Only SetupSigningKeyForAuthToken sets it, and
        /// Invalidate clears it.
        /// </summary>
        private static string? SigningKey { get; set; }
        private static string? CurrentSubscriber { get; set; }
        private static string? CurrentServerAddress { get; set; }

        private static DateTime ReferenceDate => _referenceDate;
        
        /// <summary>
        /// DeviceId, Realm and Version are read again for every signature, so a changed setting
        /// applies from the next signed request.
        /// </summary>
        private static string DeviceId => Configuration.DeviceID();
        private static string Realm => SystemSettings.RequestSigning.Realm;
        private static int Version => SystemSettings.RequestSigning.Version;
        private static string Timestamp {
            get {
                // Whole seconds since the Unix epoch, taken from UtcNow and truncated toward zero:
                // a span of 12.9 seconds gives "12".
                TimeSpan span = DateTime.UtcNow.Subtract(ReferenceDate);
                return $"{(long)span.TotalSeconds}";
            }
        }
        private static string Nonce => Guid.NewGuid().ToString();

        private static readonly DateTime _referenceDate = new DateTime(1970, 1, 1, 0, 0, 0);
    }
}
