/*
 * Helpers shared by the network client: they read single values from response headers, reject and
 * log responses whose media type is not JSON, add drive-mode, authorization, overwrite and
 * trusted-device headers to outgoing requests, hold back sign-in continuation for a possible
 * credential prompt, and build escaped query strings. All members are static and keep no state of
 * their own. The header-adding overloads read Configuration on each call. The WebRequest and
 * HttpRequestMessage overloads end by passing the request to GalsatecRequestSigner, so every
 * header is in place before signing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Configuration;
using System.Text;
using System.Net.Http.Headers;
using Galsatec.Logging;
using Galsatec.Models;
using System.Security.Cryptography;
using Galsatec.Settings;
using System.Net.Http;
using System.Collections.Specialized;
using Galsatec.Managers;
using Microsoft.Win32.SafeHandles;
using Galsatec.Utils;
using System.Linq;
using System.Windows;
using Galsatec.UI;

namespace Galsatec.Net
{
    class GalsatecClientUtils
    {
        // --------------------------------------------------------------------------------
        // Mark:- JSON Headers
        // --------------------------------------------------------------------------------

        static public string ValueForGalsatecServerCacheInHeaders(HttpResponseHeaders headers)
        {
            return ValueForHeaderNameInHeaders(headers, "Galsatec-Server-Cache");
        }

        static public string ValueForGalsatecContentHashInHeaders(HttpResponseHeaders headers)
        {
            return ValueForHeaderNameInHeaders(headers, "Galsatec-Content-Hash");
        }

        /// <summary>
        /// Returns only the first value of the named header, or null when the header collection is
        /// null or lacks the name; for example, values "a" and "b" give "a". Comparing with true
        /// makes the null-conditional call count as false when headers is null.
        /// </summary>
        static public string ValueForHeaderNameInHeaders(HttpResponseHeaders headers, string headerName)
        {
            IEnumerable<string> values = null;
            if (headers?.TryGetValues(headerName, out values) == true)
            {
                foreach (var value in values)
                {
                    return value;
                }
            }
            return null;
        }

        // --------------------------------------------------------------------------------
        // Mark:- Helper Methods
        // --------------------------------------------------------------------------------

        static public void ThrowExceptionOnInvalidContentTypeForResponse(HttpResponseMessage response)
        {
            // Only the media type is compared, so parameters such as charset are ignored:
            // "application/json; charset=utf-8" is accepted as "application/json".
            var contentType = response?.Content?.Headers?.ContentType?.MediaType?.ToLower();
            // Lowercasing first makes the comparison case-insensitive, so "Application/JSON"
            // passes; a missing Content-Type header counts as invalid. The response is logged
            // before the throw so the body that caused it is kept.
            if (contentType == null || !String.Equals(contentType, "application/json")) {
                String logHeaders = HeadersAndTruncatedContentForResponse(response);
                Logger.e("NetUtils: Non jSON response:\n" + logHeaders);
                throw new InvalidDataException("Non jSON response");
            }
        }

        /// <summary>
        /// Builds a log dump of content headers, then response headers, then up to 1024 characters
        /// of the body; for example, a 3000-character body contributes its first 1024 characters
        /// followed by "...". Any exception, including one from reading the body, becomes a
        /// one-line message instead of propagating, so this can be called from error paths.
        /// </summary>
        static public string HeadersAndTruncatedContentForResponse(HttpResponseMessage response) {
            try {
                if (response == null) {
                    return "<empty response>";
                }

                StringBuilder logInfo = new StringBuilder("Headers:\n");
                if (response.Content?.Headers != null) {
                    foreach (var header in response.Content?.Headers) {
                        string name = header.Key.ToString();
                        foreach (var value in header.Value) {
                            logInfo.Append("  • " + name + "=" + value +  "\n");
                        }
                    }
                }
                if (response.Headers != null) {
                    foreach (var header in response.Headers) {
                        string name = header.Key.ToString();
                        foreach (var value in header.Value) {
                            logInfo.Append("  • " + name + "=" + value +  "\n");
                        }
                    }
                }
                // Taking Result blocks the calling thread until the asynchronous body read
                // completes.
                var content = response?.Content.ReadAsStringAsync()?.Result;
                if (content != null) {
                    logInfo.Append("Content (truncated at 1024 characters):\n");
                    int length = Math.Min(content.Length, 1024);
                    logInfo.Append(content.Substring(0, length)).Append("...");
                }

                return logInfo.ToString();
            }
            catch (Exception e) {
                return "Failed to parse response. Reason: " + e.Message;
            }
        }
        
        static public void AddRequestHeaders(WebRequest request, string authenticationValue, bool overwrite)
        {
            // Headers follow fixed rules: drive mode is always added, Authorization only for a
            // non-empty value, overwrite only when requested, and the trusted-device code only
            // when one is configured. Signing comes last so it sees every header already added.
            string driveMode = Configuration.IsUseRemovableDrive ? "removable" : "network";
            request.Headers.Add("GALSATEC-DEVICE-DRIVE-MODE", driveMode);
        
            if (!String.IsNullOrEmpty(authenticationValue))
            {
                request.Headers.Add("Authorization", authenticationValue );
            }
            
            if (overwrite)
            {
                request.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }

            // Add one time password if set
            var trustedCode = Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                request.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }
            
            GalsatecRequestSigner.SignRequest(request);
        }
        
        static public void AddRequestHeaders(HttpRequestMessage request, string authenticationValue, bool overwrite)
        {
            string driveMode = Configuration.IsUseRemovableDrive ? "removable" : "network";
            request.Headers.Add("GALSATEC-DEVICE-DRIVE-MODE", driveMode);
        
            // Unlike the WebRequest overload, only null skips Authorization here, so an empty
            // string is still sent as the header value.
            if (authenticationValue != null)
            {
                request.Headers.Add("Authorization", authenticationValue );
            }
            
            if (overwrite)
            {
                request.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }

            // Add one time password if set
            var trustedCode = Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                request.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }
            
            GalsatecRequestSigner.SignRequest(request);
        }

        /// <summary>
        /// This overload adds neither the drive-mode header nor a signature; it only sets the
        /// Authorization, overwrite and trusted-device headers on the WebClient.
        /// </summary>
        static public void AddRequestHeaders(WebClient webClient, string authenticationValue, bool overwrite)
        {
            if (!String.IsNullOrEmpty(authenticationValue)) {
                webClient.Headers.Add("Authorization", authenticationValue);
            }
            if (overwrite) {
                webClient.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }
            // Add one time password if set
            var trustedCode = Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                webClient.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }
       }

        /// <summary>
        /// Runs successCallback straight away unless this is a sign-in request whose token code is
        /// exactly "UPDATE_CREDENTIALS" (case-sensitive). In that case the callback waits until
        /// SSOPasswordWindow finishes its check. tokens must be non-null for sign-in requests,
        /// since its Code is read.
        /// </summary>
        static public void CheckUserCredentials(bool isSignInRequest, GalsatecTokens tokens, cbOnDelegation successCallback)
        {
            if (!isSignInRequest) {
                successCallback?.Invoke();
                return;
            }
            if (!tokens.Code.Equals("UPDATE_CREDENTIALS")) {
                successCallback?.Invoke();
                return;
            }
            Logger.net("GalsatecClient: Delegation - server wants updated credentials");
            
            // Give the user the chance to update their credentials
            SSOPasswordWindow.CheckUserWantsToEnterSSOPassword(() => {
                Logger.net("GalsatecClient: Delegation - continuing after checking credentials");
                successCallback?.Invoke();
            });
        }

        /// <summary>
        /// Builds a query string from a NameValueCollection.
        /// </summary>
        /// <param name="nvc">The collection to build the query string from.</param>
        /// <returns>A query string representation of the collection.</returns>
        static public string ToQueryString(NameValueCollection nvc)
        {
            var sb = new StringBuilder();
            bool first = true;

            // Emits one key=value pair per value, so a key with several values repeats. For
            // example, "a b" with values 1 and 2, plus "c" with "x&y", gives
            // a%20b=1&a%20b=2&c=x%26y. No leading question mark is added, and an empty collection
            // gives an empty string.
            foreach (string key in nvc.AllKeys)
            {
                foreach (string value in nvc.GetValues(key)) 
                {
                    if (!first)
                    {
                        sb.Append("&");
                    }
                    sb.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                    first = false;
                }
            }

            return sb.ToString();
        }
    }
}
