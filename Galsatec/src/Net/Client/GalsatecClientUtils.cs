/*
 * Shared helpers for the HTTP client: they read named response headers, check responses and dump
 * them for logs, add the headers requests carry, handle the server's request for new credentials
 * during sign-in, and build query strings. The named header lookups all go through
 * ValueForHeaderNameInHeaders. The three AddRequestHeaders overloads add the same authorization,
 * overwrite and trusted-device headers to different request types. The WebRequest and
 * HttpRequestMessage overloads also add the drive-mode header and end by calling
 * GalsatecRequestSigner.SignRequest. CheckUserCredentials passes control on through its callback,
 * either at once or after the SSO password window's check.
 */
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.UI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Galsatec.Net.Client
{
    class GalsatecClientUtils
    {
        /// <summary>
        /// Returns the value for the 'Galsatec-Server-Cache' header, null otherwise
        /// </summary>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static string ValueForGalsatecServerCacheInHeaders(HttpResponseHeaders headers)
        {
            return ValueForHeaderNameInHeaders(headers, "Galsatec-Server-Cache");
        }

        public static string ValueForGalsatecContentHashInHeaders(HttpResponseHeaders headers)
        {
            return ValueForHeaderNameInHeaders(headers, "Galsatec-Content-Hash");
        }

        /// <summary>
        /// A null header collection or a missing name yields null. When a header repeats, only its
        /// first value is returned.
        /// </summary>
        public static string ValueForHeaderNameInHeaders(HttpResponseHeaders headers, string headerName)
        {
            IEnumerable<string> values;
            if (headers?.TryGetValues(headerName, out values) == true)
            {
                foreach (string value in values)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares only the lowercased media type of the Content-Type, so parameters such as a
        /// charset do not cause a rejection.
        /// </summary>
        public static void ThrowExceptionOnInvalidContentTypeForResponse(HttpResponseMessage response)
        {
            // Make sure it really is a json response (might be a 404 or something)
            if (!(response?.Content?.Headers?.ContentType?.MediaType?.ToLower() == "application/json"))
            {
                Task<string> headers = HeadersAndTruncatedContentForResponse(response);
                Logger.e($"NetUtils: Non jSON response:\n{headers}");
                // Callers get an InvalidDataException for any response whose media type isn't
                // application/json, including a null response, missing content or a missing
                // Content-Type.
                throw new System.IO.InvalidDataException("Non jSON response");
            }
        }

        /// <summary>
        /// Builds a log dump: content headers first, then response headers, one '  • name=value'
        /// line per value, then at most 1024 body characters followed by '...'. For example, a
        /// 3000-character body contributes only its first 1024 characters. It never throws: a null
        /// response gives a placeholder, and a failure while reading gives a message string
        /// instead.
        /// </summary>
        public static async Task<string> HeadersAndTruncatedContentForResponse(HttpResponseMessage response)
        {
            try
            {
                if (response == null)
                {
                    return "<empty response>";
                }

                StringBuilder content = new StringBuilder("Headers:\n");
                var httpContentHeaders = response.Content.Headers;
                if (httpContentHeaders != null)
                {
                    foreach (var header in httpContentHeaders)
                    {
                        var headerKey = header.Key.ToString();
                        foreach (var headerValue in header.Value)
                        {
                            content.Append($"  • {headerKey}={headerValue}\n");
                        }
                    }
                }

                if (response.Headers != null)
                {
                    foreach (var header in response.Headers)
                    {
                        var headerKey = header.Key.ToString();
                        foreach (var headerValue in header.Value)
                        {
                            content.Append($"  • {headerKey}={headerValue}\n");
                        }
                    }
                }

                string body = await response.Content.ReadAsStringAsync() ?? null;
                if (body != null)
                {
                    content.Append($"Content (truncated at 1024 characters):\n");
                    int length = Math.Min(body.Length, 1024);
                    content.Append(body.Substring(0, length)).Append("...");
                }

                return content.ToString();
            }
            catch (Exception e)
            {
                return "Failed to parse response. Reason: " + e.Message;
            }
        }

        /// <summary>
        /// The drive-mode header comes from the removable-drive setting. The authorization and
        /// trusted-device headers are added only when their values are non-empty.
        /// </summary>
        public static void AddRequestHeaders(WebRequest request, string authenticationValue, bool overwrite)
        {
            string locationType = Settings.Configuration.IsUseRemovableDrive ? "removable" : "network";
            request.Headers.Add("GALSATEC-DEVICE-DRIVE-MODE", locationType);

            if (!string.IsNullOrEmpty(authenticationValue))
            {
                request.Headers.Add("Authorization", authenticationValue);
            }

            if (overwrite)
            {
                request.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }

            string trustedCode = Settings.Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                request.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }

            // Signing runs after all the headers above have been added.
            GalsatecRequestSigner.SignRequest(request);
        }

        /// <summary>
        /// Same headers as the WebRequest overload, for HttpRequestMessage, except that
        /// authorization is added whenever the value is non-null.
        /// </summary>
        public static void AddRequestHeaders(HttpRequestMessage request, string authenticationValue, bool overwrite)
        {
            string locationType = Settings.Configuration.IsUseRemovableDrive ? "removable" : "network";
            request.Headers.Add("GALSATEC-DEVICE-DRIVE-MODE", locationType);

            if (authenticationValue != null)
            {
                request.Headers.Add("Authorization", authenticationValue);
            }

            if (overwrite)
            {
                request.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }

            string trustedCode = Settings.Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                request.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }

            GalsatecRequestSigner.SignRequest(request);
        }

        /// <summary>
        /// Adds only the authorization, overwrite and trusted-device headers; this overload sets no
        /// drive-mode header and does not sign.
        /// </summary>
        public static void AddRequestHeaders(WebClient webClient, string authenticationValue, bool overwrite)
        {
            if (!string.IsNullOrEmpty(authenticationValue))
            {
                webClient.Headers.Add("Authorization", authenticationValue);
            }

            if (overwrite)
            {
                webClient.Headers.Add("GALSATEC-FILE-OVERWRITE", "TRUE");
            }

            string trustedCode = Settings.Configuration.TrustedCode;
            if (!string.IsNullOrEmpty(trustedCode))
            {
                webClient.Headers.Add("GALSATEC-OTP-TRUSTED-DEVICE", trustedCode);
            }
        }

        /// <summary>
        /// We need to check if this is a sign in request, and if OTP tokens indicate that the user should log back in
        /// </summary>
        /// <param name="isSignInRequest"></param>
        /// <param name="tokens"></param>
        /// <param name="successCallback"></param>
        public static void CheckUserCredentials(bool isSignInRequest, GalsatecTokens tokens, cbOnDelegation successCallback)
        {
            // Not a sign-in request continue as usual
            if (!isSignInRequest)
            {
                // Outside sign-in, tokens is never read, so a null value is accepted on this path.
                successCallback?.Invoke();
                return;
            }

            // If this is a sign-in request, we need to check if we got a QR code indicating the user should log in before going further
            if (!string.Equals(tokens.Code, "UPDATE_CREDENTIALS"))
            {
                // Any code other than UPDATE_CREDENTIALS continues at once. Because tokens.Code is
                // read on this path, a sign-in caller must pass non-null tokens.
                successCallback?.Invoke();
                return;
            }

            Logger.net("GalsatecClient: Delegation - server wants updated credentials");

            // Show the authenticator login window
            SSOPasswordWindow.CheckUserWantsToEnterSSOPassword(() => {
                // The callback runs only once the SSO password check hands control back, so the
                // caller's flow waits until then.
                Logger.net("GalsatecClient: Delegation - continuing after checking credentials");
                successCallback?.Invoke();
            });
        }

        /// <summary>
        /// Escapes keys and values with Uri.EscapeDataString and repeats a key once for each value,
        /// with no leading '?'. For example, a=[1,2] and b='x y' give 'a=1&amp;a=2&amp;b=x%20y'. An
        /// empty collection gives an empty string, and null keys are skipped.
        /// </summary>
        public static String ToQueryString(NameValueCollection nvc)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;

            foreach (string key in nvc.AllKeys)
            {
                var values = nvc.GetValues(key);
                if (key != null && values != null)
                {
                    foreach (string value in values)
                    {
                        // The flag, not the loop position, decides where '&' goes, because skipped
                        // null keys mean the first pair written need not come from the first key.
                        if (!first)
                        {
                            sb.Append('&');
                        }
                        sb.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                        first = false;
                    }
                }
            }

            return sb.ToString();
        }
    }
}
