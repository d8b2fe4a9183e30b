/*
 * Wraps one shared client instance in static methods that call the Galsatec server for sign-in,
 * two-factor checks, shares, file metadata, file operations, bookmarks, offline files, linked
 * services and byte-range reads. Most request methods first await WaitForRefresh, then create a
 * GalsatecCancelToken and build an endpoint, query string or form body. They pass success and
 * serverError lambdas to the inherited GetAsync, PostAsync, DeleteAsync or CheckoutAsync, and
 * those lambdas check the response before calling the caller's callbacks. Login details, server
 * URI, authentication and tokens all live on SharedClient, so SetLoginDetails, or the
 * RetrieveSignInMechanisms overload that takes a server address, must run before the calls that
 * depend on them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsatec.Models;
using DokanNet;
using Galsatec.Exceptions;
using System.IO;
using Galsatec.Managers;
using System.Configuration;
using System.Collections.Specialized;
using System.Web;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using Galsatec.Logging;
using Galsatec.Net.Client;


namespace Galsatec.Net.Client
{
    /// <summary>
    /// Has only static members that forward to SharedClient, so callers never hold an instance.
    /// Errors reach callers through the error callbacks rather than as exceptions, except in
    /// ReadBlock, GetReadStreamForSSE, ExecuteMashletAsync and WaitForRefresh.
    /// </summary>
    internal class GalsatecClient : GalsatecBaseClient
    {
        /// <summary>
        /// The single instance that every static method here works on. The private constructor
        /// below stops other classes from creating more, so state set by SetLoginDetails is seen by
        /// all later requests.
        /// </summary>
        private static readonly GalsatecClient SharedClient = new GalsatecClient();
        private GalsatecClient() { }

        /// <summary>
        /// Clears the remembered certificate from the last connection, then invalidates the shared
        /// client so the next session has to set login details again.
        /// </summary>
        public static void Logout()
        {
            Logger.net("GalsatecClient: Logout()");
            LastConnectCertificate = null;
            ResetClient();
        }

        public static void ResetClient()
        {
            SharedClient.Invalidate();
        }

        /// <summary>
        /// Resets first, so nothing from an earlier session survives. Then it stores the login,
        /// server address and authentication, and applies tokens last, only when they are given. A
        /// null login is accepted: the server URI is then set from null through the
        /// null-conditional access.
        /// </summary>
        public static void SetLoginDetails(GalsatecLogin login, GalsatecTokens tokens = null)
        {
            ResetClient();
            SharedClient.LoginDetails = login;
            SharedClient.SetServerUri(login?.ServerAddress);
            SharedClient.SetAuthentication(login);
            if (tokens != null)
            {
                SharedClient.UpdateAuthTokens(reportFailure: true, tokens);
            }
        }

        /// <summary>
        /// Only builds a URI from the current server address. It neither waits for a token refresh
        /// nor sends a request.
        /// </summary>
        public static Uri GetServerUriForPath(string relativePath, NameValueCollection? queryParams = null) =>
            SharedClient.GetServerUri(relativePath, queryParams);

        /// <summary>
        /// Resets the client and points it at serverAddress before querying. This discards any
        /// earlier login state, so the query runs against the new server with no credentials.
        /// </summary>
        public static GalsatecCancelToken RetrieveSignInMechanisms(
            string serverAddress,
            cbOnListSignInMechanisms successCallback,
            cbOnError errorCallback,
            cbOnError invalidCertificateCallback)
        {
            ResetClient();
            SharedClient.SetServerUri(serverAddress);
            return RetrieveSignInMechanisms(successCallback, errorCallback, invalidCertificateCallback);
        }

        /// <summary>
        /// Sends an unauthenticated GET, which is why it does not wait for a token refresh. The
        /// call is not awaited, so the cancel token comes back while the request may still be
        /// running. Each callback may be null, and each outcome reaches at most one of them.
        /// </summary>
        public static GalsatecCancelToken RetrieveSignInMechanisms(
            cbOnListSignInMechanisms successCallback,
            cbOnError errorCallback,
            cbOnError invalidCertificateCallback)
        {
            var cancelToken = new GalsatecCancelToken();
            SharedClient.GetAsync(cancelToken, "/auth/mechanisms", null, false, success: (headers, result) =>
           {
               Logger.net("Sign-in Mechanisms=" + result);
               // Parsing and the success or error callback run on a background thread, not on the
               // thread that delivered the response.
               Galsatec.Utils.ThreadUtils.RunActionInBackground(() =>
               {
                   var mechanisms = GalsatecSignInMechanism.ParseMechanisms(result);
                   if (mechanisms == null)
                   {
                       var error = new GalsatecError(new GalsatecNotFoundException(), "Null mechanisms");
                       errorCallback?.Invoke(error);
                       return;
                   }
                   successCallback?.Invoke(mechanisms);
               });
           }, serverError: (error) =>
           {
               Logger.w($"RetrieveSignInMechanisms: failed with error=" + error.Reason);
               // Certificate failures go only to invalidCertificateCallback. Every other server
               // error goes to errorCallback.
               if (error.Exception is GalsatecInvalidCertificateException)
               {
                   invalidCertificateCallback?.Invoke(error);
                   return;
               }

               errorCallback?.Invoke(error);
           });

            return cancelToken;
        }

        /// <summary>
        /// Treats any server error as "not supported", whatever its cause, and success as
        /// "supported". The response body is ignored. The request is authenticated, so an auth
        /// failure also gives false.
        /// </summary>
        public static async Task<GalsatecCancelToken> CheckEndpointIsSupportedByAppliance(string endpoint, cbCheckEndpointIsSupportedByAppliance completion)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();

            await SharedClient.GetAsync(cancelToken, endpoint, null, true, success: (headers, result) =>
           {
               Logger.net($"GalsatecClient: Appliance supports endpoint ({endpoint})");
               completion?.Invoke(true);
           }, serverError: (error) =>
           {
               Logger.net($"GalsatecClient: Appliance does not support endpoint ({endpoint}). Reason: {error}");
               completion?.Invoke(false);
           });

            return cancelToken;
        }

        /// <summary>
        /// The sign-in request itself. It is sent unauthenticated and with refreshTokenRetry false,
        /// and it relies on SetLoginDetails having stored the credentials. Both callbacks are
        /// invoked without null checks, so they must be non-null.
        /// </summary>
        public static async Task<GalsatecCancelToken> Login(bool singleSignOn, bool scopeOffline, cbOnLogin successCallback, cbOnError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();

            string loginEndpoint;
            bool useKRBStructure;

            // Device id, device name and scope go into every login form. With scopeOffline true
            // the scope is "offline", otherwise "online".
            var postData = new PostData();
            postData.Add("device_id", Galsatec.Settings.Configuration.DeviceID());
            postData.Add("device_name", Galsatec.Settings.Configuration.GetDeviceName());
            postData.Add("scope", scopeOffline ? "offline" : "online");

            // Password login sends the stored username and password, or empty strings when none
            // are stored. Single sign-on sends neither and posts to the Kerberos endpoint instead.
            if (!singleSignOn)
            {
                postData.Add("username", SharedClient.LoginDetails?.Username ?? string.Empty);
                postData.Add("password", SharedClient.LoginDetails?.Password ?? string.Empty);
                loginEndpoint = $"/login";
                useKRBStructure = false;
            }
            else
            {
                loginEndpoint = "/sso/krb5";
                // Passed to PostAsync as krbRefreshTokenFormat, so the base client treats the SSO
                // response in its Kerberos token format.
                useKRBStructure = true;
            }

            var customHeaders = Galsatec.Settings.WindowsRegistrySettings.CustomHeaders;
            if (customHeaders != null)
            {
                // Registry custom headers are sent as form fields named galsatec_custom[name], not
                // as HTTP headers.
                foreach (var customHeader in customHeaders)
                {
                    // For example, a registry entry with key "Team" and value "Ops" becomes the
                    // form field galsatec_custom[Team]=Ops.
                    postData.Add($"galsatec_custom[{customHeader.Key}]", customHeader.Value);
                }
            }

            await SharedClient.PostAsync(cancelToken, loginEndpoint, postData, authenticate: false, refreshTokenRetry: false, throw2FAExceptions: false, krbRefreshTokenFormat: useKRBStructure, success: (headers, result) =>
            {
                // A successful HTTP response still counts as a failure when no tokens can be
                // pulled from the body. Only after extraction succeeds does the caller receive the
                // stored login details.
                if (!SharedClient.ExtractAuthTokens(true, result))
                {
                    var exception = new Exception("Failed to extract login tokens from response: " + result);
                    errorCallback.Invoke(new GalsatecError(exception, "Failed to extract login tokens from response"));
                    return;
                }
                successCallback.Invoke(SharedClient.LoginDetails);
            }, serverError: (error) =>
            {
                errorCallback.Invoke(error);
            });

            return cancelToken;
        }

        /// <summary>
        /// Passes straight to the base client's refresh request and, unlike the other request
        /// methods, does not wait for a refresh already in progress.
        /// </summary>
        public static async Task<GalsatecCancelToken> SendRefreshTokenRequest(bool isSignInRequest, cbOnDelegation successCallback, cbOnServerError errorCallback) =>
            await SharedClient.RefreshTokenRequest(isSignInRequest, successCallback, errorCallback);


        /// <summary>
        /// With refreshing true the query is ?refresh=1. Otherwise no query string is sent.
        /// </summary>
        public static async Task<GalsatecCancelToken> GetShares(bool refreshing, cbOnListShares successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            NameValueCollection? queryParams = null;
            if (refreshing)
            {
                queryParams = new NameValueCollection
                {
                    {"refresh", "1"}
                };
            }
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.GetAsync(cancelToken, "/shares", queryParams, true, success: (headers, result) =>
           {
               // The share list is parsed and handed to successCallback on a background thread.
               Galsatec.Utils.ThreadUtils.RunActionInBackground(() =>
               {
                   successCallback.Invoke(GalsatecShare.ParseShares(result));
               });
           }, serverError: errorCallback);
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> GetUserData(bool quiet, cbOnUserData successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.GetAsync(cancelToken, "/user/profile", null, true, success: (headers, result) =>
           {
               // The response headers are checked against the local clock before the profile is
               // built. The quiet flag goes unchanged to the GalsatecUserProfile constructor.
               Galsatec.Utils.NetUtils.CheckSystemTimeWithServerHeaders(headers);
               successCallback.Invoke(new GalsatecUserProfile(result, quiet));
           }, serverError: errorCallback);
            return cancelToken;
        }

        /// <summary>
        /// Two-factor setup and challenge errors reach the caller unchanged, so the caller can
        /// start the 2FA flow. Every other failure has its exception replaced by
        /// GalsatecKRBCredentialsException on the same error object, so callers see one
        /// Kerberos-credentials error type.
        /// </summary>
        public static async Task<GalsatecCancelToken> GetSSOUseCredentials(cbOnSuccess successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.GetAsync(cancelToken, "/sso/credentials", null, true, TimeSpan.Zero, true, success: (headers, result) =>
            {
                successCallback.Invoke(headers, result);
            }, serverError: (error) =>
            {
                if (error.Exception is Galsatec2FASetupException || error.Exception is Galsatec2FAChallengeException)
                {
                    errorCallback.Invoke(error);
                }
                else
                {
                    error.UpdateException(new GalsatecKRBCredentialsException());
                    errorCallback.Invoke(error);
                }
            });
            return cancelToken;
        }

        /// <summary>
        /// Posts the password as the only form field to the same endpoint that GetSSOUseCredentials
        /// reads, and forwards the raw headers and body on success.
        /// </summary>
        public static async Task<GalsatecCancelToken> SendSSOCredentials(string password, cbOnSuccess successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var postData = new PostData();
            postData.Add("password", password);
            await SharedClient.PostAsync(cancelToken, "/sso/credentials", postData, true, false, false, success: (headers, result) =>
            {
                successCallback.Invoke(headers, result);
            }, serverError: errorCallback);
            return cancelToken;
        }

        /// <summary>
        /// Asks for a short-lived web token using the caller's form data. A body that is not a JSON
        /// object, or one without a "token" string, is reported as an error with a
        /// NullReferenceException. On success the callback gets the endpoint path and the token.
        /// </summary>
        public static async Task<GalsatecCancelToken> GetWebAuthToken(PostData postData, cbOnGetWebAuthToken successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            string webTokenEndpoint = "/user/web-token";
            await SharedClient.PostAsync(cancelToken, webTokenEndpoint, postData, true, false, false, success: (headers, response) =>
           {
               var _ = SharedClient.GetServerUri(webTokenEndpoint);
               var json = Galsatec.Utils.JSONUtils.DictionaryForJSON(response);
               if (json == null)
               {
                   var error = new GalsatecError(new NullReferenceException(), "Null json");
                   Logger.e($"GalsatecClient: Failed to parse web-token. Reason: {error}");
                   errorCallback.Invoke(error);
                   return;
               }

               string? token = Galsatec.Utils.DictUtils.GetString(json, "token");
               if (token == null)
               {
                   var error = new GalsatecError(new NullReferenceException(), "Null token");
                   Logger.e($"GalsatecClient: Failed to extract web-token. Reason: {error}");
                   errorCallback.Invoke(error);
                   return;
               }

               successCallback?.Invoke(webTokenEndpoint, token);
           }, serverError: (error) =>
           {
               Logger.e($"GalsatecClient: Failed to retrieve web-token. Reason: {error}");
               errorCallback.Invoke(error);
           });
            return cancelToken;
        }

        /// <summary>
        /// Like GetWebAuthToken, but it returns a ready-made redirect URL instead of the bare
        /// token. A null or empty uri is rejected before any request is sent, and the unused cancel
        /// token is still returned.
        /// </summary>
        public static async Task<GalsatecCancelToken> WebRedirectWithAuthTokenForUrl(string? uri, PostData postData, cbOnGetWebRedirect successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            string webTokenEndpoint = "/user/web-token";

            if (String.IsNullOrEmpty(uri))
            {
                var error = new GalsatecError(new ArgumentNullException("uri"), "Null or empty uri");
                Logger.e($"GalsatecClient: Failed to retrieve web-token. Reason: {error}");
                errorCallback.Invoke(error);
                return cancelToken;
            }

            await SharedClient.PostAsync(cancelToken, webTokenEndpoint, postData, true, false, false, success: (headers, response) =>
            {
                Uri serverUri = SharedClient.GetServerUri(webTokenEndpoint);
                var json = Galsatec.Utils.JSONUtils.DictionaryForJSON(response);
                if (json == null)
                {
                    var error = new GalsatecError(new GalsatecNotFoundException(), "Null json");
                    errorCallback?.Invoke(error);
                    return;
                }

                string? token = Galsatec.Utils.DictUtils.GetString(json, "token");
                if (token == null)
                {
                    var error = new GalsatecError(new GalsatecNotFoundException(), "Null token");
                    errorCallback?.Invoke(error);
                    return;
                }

                // Only the redirect target is URL-encoded, the token is inserted as received. For
                // example, uri "/app/page?x=1" becomes redirect_uri=%2fapp%2fpage%3fx%3d1 after
                // the web-token endpoint's full URI and ?token=.
                var returnURL = $"{serverUri}?token={token}&redirect_uri={HttpUtility.UrlEncode(uri)}";
                successCallback?.Invoke(returnURL);
            }, serverError: (error) =>
            {
                Logger.e($"GalsatecClient: Failed to retrieve web-token. Reason: {error}");
                errorCallback.Invoke(error);
            });
            return cancelToken;
        }

        /// <summary>
        /// Fetches one directory's metadata and reports whether it matches the listing the caller
        /// already holds. The process name, an optional freshness flag and the caller's timeout are
        /// all sent with the request.
        /// </summary>
        public static async Task<GalsatecCancelToken> ListDirectoryContents(GalsatecShare share, string directoryPath, string? previousServerHash, TimeSpan shortTimeout, bool expireRemote, IDokanFileInfo info, cbOnListDirectoryContents onListDirectoryContents, cbOnServerError onServerError)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            // The name of the process asking for the listing comes from the Dokan request and is
            // sent to the server. It falls back to "Galsatec" when no process is known.
            var processName = Managers.Process.ProcessInfoManager.ProcessNameOrNullForInfo(info) ?? "Galsatec";
            NameValueCollection queryParams = new NameValueCollection
            {
                {"process", processName},
            };
            if (expireRemote)
            {
                queryParams.Add("fresh", "1");
            }

            // The path is appended without adding a separator, so directoryPath needs its own
            // leading separator. Share "abc" with "/docs" gives "/metadata/abc/docs".
            string listEndPoint = "/metadata/" + share.ShareId + directoryPath;
            await SharedClient.GetAsync(cancelToken, listEndPoint, queryParams, true, shortTimeout, false, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   onServerError.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }

               //Optimisation. Indicate that if the server indicates indentical content using HEADERS_KEY_GALSATEC_FOR_CONTENT_HASH we can skip processing the directory hash
               string? serverHash = GalsatecClientUtils.ValueForGalsatecContentHashInHeaders(headers);
               // True only when the server sent a hash and it equals previousServerHash. With
               // server hash "h1" and previous "h1" it is true. With a previous value of null, or
               // no hash header, it is false.
               bool metadataIdenticalToPrevious = (serverHash != null && string.Equals(serverHash, previousServerHash));
               string? cacheResponse = GalsatecClientUtils.ValueForGalsatecServerCacheInHeaders(headers);

               // The raw body is always passed on, even when it matches the previous listing, so
               // the caller decides whether to skip processing it.
               onListDirectoryContents.Invoke(result, serverHash, metadataIdenticalToPrevious, cacheResponse);
           }, serverError: onServerError);
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> GetFileMetadata(GalsatecFile galsatecFile, cbOnGetFileMetadata successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            // Builds the same "/metadata/{share}{path}" form as ListDirectoryContents, taking both
            // parts from the file. It sends no process, freshness or timeout options.
            string listEndPoint = "/metadata/" + galsatecFile.ShareId + galsatecFile.ServerPath;
            await SharedClient.GetAsync(cancelToken, listEndPoint, null, true, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }

               successCallback.Invoke(result);
           }, serverError: errorCallback);
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> Checkout(GalsatecShare share, string filePath, bool checkout, cbOnCheckout successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            // A separator is inserted only when filePath lacks a leading one. With a "/"
            // separator, both "a.txt" and "/a.txt" become "/files/{share}/a.txt".
            string slash = filePath.StartsWith(Settings.SystemSettings.FileSystem.RemotePathSeparatorString) ? "" : Settings.SystemSettings.FileSystem.RemotePathSeparatorString;
            string checkoutEndPoint = "/files/" + share.ShareId + slash + filePath;
            // The checkout flag goes to the base client's dedicated checkout request. The response
            // body is ignored and success carries no data.
            await SharedClient.CheckoutAsync(cancelToken, checkoutEndPoint, checkout, success: (headers, result) =>
            {
                successCallback.Invoke();
            }, serverError: errorCallback);
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> Delete(GalsatecShare fileInfo, string path, bool ghostSource, cbOnDelete successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            // One leading character is dropped when the path starts with the separator, so the
            // server gets a share-relative path: "/dir/f.txt" is sent as "dir/f.txt".
            if (path.StartsWith(Settings.SystemSettings.FileSystem.RemotePathSeparatorString))
            {
                path = path.Substring(1, path.Length - 1);
            }

            var postData = new PostData();
            postData.Add("share", fileInfo.ShareId);
            postData.Add("path", path);
            await SharedClient.PostAsync(cancelToken, "/fileops/delete", postData, true, false, ghostSource, success: (headers, result) =>
           {
               Logger.net("Delete File Success: " + path);
               successCallback.Invoke();
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });

            return cancelToken;
        }
        /// <summary>
        /// Unlike Delete, the path is sent as given, with no leading separator stripped. The reply
        /// is parsed into a GalsatecFile tied to the same share and path.
        /// </summary>
        public static async Task<GalsatecCancelToken> CreateFolder(GalsatecShare fileInfo, string path, bool ghostSource, cbOnCreateFolder successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var postData = new PostData();
            postData.Add("share", fileInfo.ShareId);
            postData.Add("path", path);
            await SharedClient.PostAsync(cancelToken, "/fileops/create_folder", postData, true, false, ghostSource, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               var file = GalsatecFile.ParseMetadata(fileInfo, path, result);
               successCallback.Invoke(file);
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });
            return cancelToken;
        }

        /// <summary>
        /// The move can cross shares. newFileName is sent as the destination path and is also the
        /// path the returned GalsatecFile is parsed against, so it should be the full path within
        /// the new share, not just a name.
        /// </summary>
        public static async Task<GalsatecCancelToken> MoveFile(GalsatecShare oldFileInfo, string oldPath, GalsatecShare newFileInfo, string newFileName, cbOnMoveFile successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var postData = new PostData();
            postData.Add("share", oldFileInfo.ShareId);
            postData.Add("path", oldPath);
            postData.Add("to_share", newFileInfo.ShareId);
            postData.Add("to_path", newFileName);
            await SharedClient.PostAsync(cancelToken, "/fileops/move", postData, true, false, true, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               Logger.net("Moved " + oldPath + " -> " + newFileName);
               var file = GalsatecFile.ParseMetadata(newFileInfo, newFileName, result);
               successCallback.Invoke(file);
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });
            return cancelToken;
        }

        /// <summary>
        /// The overwrite flag is sent in the form as "1" or "0". It is also passed to PostAsync.
        /// </summary>
        public static async Task<GalsatecCancelToken> CopyFile(GalsatecShare oldShare, string fromPath, GalsatecShare newShare, string toPath, bool overwrite, cbOnCopyFile successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var postData = new PostData();
            postData.Add("share", oldShare.ShareId);
            postData.Add("path", fromPath);
            postData.Add("to_share", newShare.ShareId);
            postData.Add("to_path", toPath);
            postData.Add("overwrite", overwrite ? "1" : "0");
            await SharedClient.PostAsync(cancelToken, "/fileops/copy", postData, true, overwrite, false, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               // Metadata in the reply is parsed against the destination share and path, not the
               // source.
               var file = GalsatecFile.ParseMetadata(newShare, toPath, result);
               successCallback.Invoke(file);
           }, serverError: (error) =>
           {
               Logger.e("Copy File Error: " + error);
               errorCallback.Invoke(error);
           });
            return cancelToken;
        }

        /// <summary>
        /// Fails before any request unless a username is stored from SetLoginDetails. The new
        /// password is sent twice, as both the value and its confirmation, so the server's
        /// confirmation check always passes.
        /// </summary>
        public static async Task<GalsatecCancelToken> ChangePassword(string oldPassword, string newPassword, cbOnChangePassword successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            string? username = SharedClient.LoginDetails?.Username;
            if (username == null)
            {
                var exception = new Exception("Null login details");
                errorCallback.Invoke(new GalsatecError(exception, "Null login details"));
                return cancelToken;
            }
            var postData = new PostData();
            postData.Add("username", username);
            postData.Add("password", oldPassword);
            postData.Add("new_password", newPassword);
            postData.Add("new_password_confirmation", newPassword);
            await SharedClient.PostAsync(cancelToken, "/user/password/reset", postData, true, false, false, success: (headers, result) =>
           {
               successCallback.Invoke();
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });

            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> GetGoogleSuitePath(FileItem file, cbOnGetGoogleSuitePath successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();

            // Drops one leading separator from the server path. The result is used both in the
            // endpoint and in the form data built below.
            var modifiedFilename = (!file.ItemServerPath.StartsWith(Settings.SystemSettings.FileSystem.RemotePathSeparatorString)) ?
                file.ItemServerPath : file.ItemServerPath.Substring(1, file.ItemServerPath.Length - 1);

            string path = modifiedFilename;

            var postData = new PostData();
            postData.Add("share", file.ItemShareId);
            postData.Add("path", path);

            // For example, share "S" with path "docs/a.gdoc" and a "/" separator gives
            // "/services/gdrive/files/edit/S/docs/a.gdoc".
            string editEndpoint = $"/services/gdrive/files/edit/" + file.ItemShareId + Settings.SystemSettings.FileSystem.RemotePathSeparatorString + path;
            // The request is posted with a null body. Share and path reach the server only through
            // the endpoint.
            await SharedClient.PostAsync(cancelToken, editEndpoint, (PostData)null, true, false, false, success: (headers, result) =>
            {
                if (result == null)
                {
                    var exception = new Exception("Null metadata");
                    errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                    return;
                }
                successCallback.Invoke(new GoogleSuiteLink(result));
            }, serverError: (error) =>
            {
                errorCallback.Invoke(error);
            });

            return cancelToken;
        }


        /// <summary>
        /// Progress, success and server errors are reported by PutAsync through the callbacks
        /// passed in. Exceptions thrown out of PutAsync are caught here and sent to errorCallback
        /// instead, with cancellation labelled separately from other failures.
        /// </summary>
        public static async Task<GalsatecCancelToken> UploadFile(GalsatecShare serverShare, string serverPath, bool overwrite, string localFileName, DateTime modifiedDate, cbUploadProgress progressHandler, cbOnUploadFile successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            try
            {
                await SharedClient.PutAsync(cancelToken, serverShare, serverPath, overwrite, localFileName, modifiedDate, progressHandler, successCallback, errorCallback);
            }
            catch (GalsatecCancelException cancelException)
            {
                var error = new GalsatecError(cancelException, "Upload Canceled");
                errorCallback.Invoke(error);
            }
            catch (Exception ex)
            {
                Logger.e($"Put Request Failed: {ex.Message}");
                var error = new GalsatecError(ex, "Upload Failed");
                errorCallback.Invoke(error);
            }
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> SendTwoFactorSetupChallengeResponse(Galsatec2FARequiredAnswer answer, cbOnTwoFactorSetupSuccess successCallback, cbOnServerError errorCallback)
        {
            var cancelToken = new GalsatecCancelToken();
            // The one-time password is checked before WaitForRefresh, so malformed input fails at
            // once without waiting on a refresh or contacting the server.
            var oneTimePassword = Galsatec.Utils.NetUtils.PreparedTwofactorOneTimePassword(answer.OneTimePassword);
            if (oneTimePassword == null)
            {
                var error = new GalsatecError(new Exception("Invalid One Time Password supplied: " + answer.OneTimePassword), "Two-Factor setup failed");
                errorCallback.Invoke(error);
                return cancelToken;
            }

            await WaitForRefresh();
            var postData = new PostData();
            postData.Add("otp", oneTimePassword);
            postData.Add("trust_device", answer.TrustDevice ? "1" : "0");
            postData.Add("payload", answer.Payload);
            await SharedClient.PostAsync(cancelToken, "/two-factor/setup", postData, true, false, false, success: (headers, result) =>
           {
               // A successful setup reply must carry login tokens, which are stored on the shared
               // client. A reply without them is reported as a setup failure.
               if (!SharedClient.ExtractAuthTokens(true, result))
               {
                   var error = new GalsatecError(new Exception("Failed to extract login tokens from response: " + result), "Two-Factor setup failed");
                   errorCallback.Invoke(error);
                   return;
               }
               successCallback.Invoke();
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });

            return cancelToken;
        }

        /// <summary>
        /// Accepts either a one-time password or a backup code. The one-time password wins when it
        /// is valid. The backup code is used only when it is not, and when both are invalid the
        /// error is reported before any request is sent.
        /// </summary>
        public static async Task<GalsatecCancelToken> SendTwoFactorAuthenticationChallengeResponse(Galsatec2FAChallengeAnswer answer, cbOnTwoFactorAuthenticationSuccess successCallback, cbOnServerError errorCallback)
        {
            var cancelToken = new GalsatecCancelToken();
            string? oneTimePassword = null;
            string? backupCode = String.Empty;
            oneTimePassword = Galsatec.Utils.NetUtils.PreparedTwofactorOneTimePassword(answer.OneTimePassword);
            if (oneTimePassword == null)
            {
                var preparedBackupCode = Galsatec.Utils.NetUtils.PreparedTwoFactorBackupCode(answer.BackupCode);
                if (preparedBackupCode == null)
                {
                    var error = new GalsatecError(new Exception("Invalid One Time Password (" + answer.OneTimePassword + ") and backup code (" + answer.BackupCode + ") supplied"), "Two-Factor authentication failed");
                    errorCallback.Invoke(error);
                    return cancelToken;
                }
                backupCode = preparedBackupCode;
            }

            await WaitForRefresh();
            var postData = new PostData();
            // trust_device is only sent with a one-time password. A backup code is sent alone.
            if (oneTimePassword != null)
            {
                postData.Add("otp", oneTimePassword);
                postData.Add("trust_device", answer.TrustDevice ? "1" : "0");
            }
            else
            {
                postData.Add("backup", backupCode);
            }
            await SharedClient.PostAsync(cancelToken, "/two-factor/authenticate", postData, true, false, false, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               // A null oneTimePassword here means the backup code was sent. In that case the
               // reply is a new setup challenge rather than tokens, so no tokens are extracted.
               if (oneTimePassword == null)
               {
                   // Backup code success gives another 2FA setup challenge
                   var galsatecAuthChallengeWithBackupCode = new Galsatec2FARequired(result);
                   if (!galsatecAuthChallengeWithBackupCode.IsValid)
                   {
                       var error = new GalsatecError(new Exception("Failed to extract setup required from response: " + result), "Two-Factor backup code failed");
                       errorCallback.Invoke(error);
                       return;
                   }
                   successCallback.Invoke(galsatecAuthChallengeWithBackupCode);
                   return;
               }
               else if (!SharedClient.ExtractAuthTokens(true, result))
               {
                   var error = new GalsatecError(new Exception("Failed to extract login tokens from response: " + result), "Two-Factor authentication failed");
                   errorCallback.Invoke(error);
                   return;
               }
               // After a one-time password succeeds, the callback gets null, which tells the
               // caller no further setup challenge follows.
               successCallback.Invoke(null);
           }, serverError: (error) =>
           {
               errorCallback.Invoke(error);
           });

            return cancelToken;
        }

        /// <summary>
        /// Opens a download stream for a file. Any exception while building the URI or opening the
        /// stream is logged and turned into a null return, so callers must handle null.
        /// </summary>
        public static async Task<Stream?> GetReadStreamForFilePath(GalsatecShare share, string path, bool offlineFile)
        {
            await WaitForRefresh();
            try
            {
                NameValueCollection? queryParams = null;
                if (share.DirectDownloads)
                {
                    queryParams = new NameValueCollection
                    {
                        {"direct", "1"}
                    };
                }
                // The path must start with "/" because it is joined straight onto the share or
                // offline prefix. Share "S" with "a.txt" gives "/files/S/a.txt".
                if (!path.StartsWith('/'))
                {
                    path = "/" + path;
                }

                Uri? uri = null;
                if (offlineFile)
                {
                    // Offline files are addressed by path under "/offline/files" with no share id,
                    // but still carry direct=1 when the share asks for direct downloads.
                    uri = SharedClient.GetServerUri("/offline/files" + path, queryParams);
                }
                else
                {
                    uri = SharedClient.GetServerUri($"/files/{share.ShareId}" + path, queryParams);
                }

                return await SharedClient.GetReadStreamForUri(uri);
            }
            catch (Exception ex)
            {
                Logger.w($"Client[ReadStream] Failed for {path} (offline={offlineFile}). Reason: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Opens the server event stream. When a last event id is stored, it is sent as the
        /// Last-Event-ID header so the stream can continue from there. Exceptions are not caught
        /// here and reach the caller.
        /// </summary>
        public static async Task<Stream?> GetReadStreamForSSE()
        {
            await WaitForRefresh();
            Uri? uri = SharedClient.GetServerUri("/events/sse");
            KeyValuePair<string, string>? customHeader = null;
            string? lastEventIdHeader = Settings.Configuration.LastSSEEventID;
            if (!String.IsNullOrEmpty(lastEventIdHeader))
            {
                customHeader = new KeyValuePair<string, string>("Last-Event-ID", lastEventIdHeader);
            }
            return await SharedClient.GetReadStreamForUri(uri, customHeader);
        }


        /// <summary>
        /// A file without a server path is rejected before any request is sent. Otherwise one
        /// leading separator is stripped, as in Delete.
        /// </summary>
        public static async Task<GalsatecCancelToken> CreateBookmark(GalsatecShare share, GalsatecFile file, bool availableOffline, cbOnCreateBookmark onBookmarkCreated, cbOnServerError onServerError)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var serverPath = file.ServerPath;
            if (serverPath == null)
            {
                var exception = new Exception("Null path for bookmark");
                onServerError.Invoke(new GalsatecError(exception, "Null path for bookmark"));
                return cancelToken;
            }
            if (serverPath.StartsWith(Settings.SystemSettings.FileSystem.RemotePathSeparatorString))
            {
                serverPath = serverPath.Substring(1, serverPath.Length - 1);
            }

            var postData = new PostData();
            postData.Add("share", share.ShareId);
            postData.Add("path", serverPath);
            // The offline flag is sent only when true. Leaving it out, rather than sending "0", is
            // how "not offline" is expressed on creation.
            if (availableOffline)
            {
                postData.Add("available_offline", "1");
            }
            await SharedClient.PostAsync(cancelToken, "/bookmarks", postData, true, false, false, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   onServerError.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               var bookmark = new GalsatecBookmark(result);
               onBookmarkCreated.Invoke(bookmark);
           }, serverError: (error) =>
           {
               onServerError.Invoke(error);
           });

            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> UpdateBookmarkOfflineStatus(string bookmarkId, bool makeAvailableOffline, cbOnUpdatedBookmarkStatus onUpdatedBookmarkStatus, cbOnServerError onServerError)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            var postData = new PostData();
            // Here the flag is always sent, "1" or "0", because the bookmark already exists and
            // may need switching off.
            postData.Add("available_offline", makeAvailableOffline ? "1" : "0");
            string endPoint = "/bookmarks/" + bookmarkId;
            await SharedClient.PostAsync(cancelToken, endPoint, postData, true, false, false, success: (headers, result) =>
           {
               onUpdatedBookmarkStatus?.Invoke();
           }, serverError: (error) =>
           {
               onServerError.Invoke(error);
           });
            return cancelToken;
        }

        public static async Task<GalsatecCancelToken> DeleteBookmark(string bookmarkId, cbOnSuccess onSuccess, cbOnServerError onServerError)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.DeleteAsync(cancelToken, "/bookmarks/" + bookmarkId, null, true, success: (headers, result) =>
           {
               onSuccess.Invoke(headers, result);
           }, serverError: (error) =>
           {
               onServerError.Invoke(error);
           });

            return cancelToken;
        }

        /// <summary>
        /// Starts paging at page 1. Later pages are fetched by ListBookmarksForPage, so
        /// successCallback may run several times, once per page.
        /// </summary>
        public static async Task<GalsatecCancelToken> ListBookmarks(cbOnListBookmarks onBookmarks, cbOnServerError onServerError)
        {
            return await ListBookmarksForPage(1, onBookmarks, onServerError);
        }
        /// <summary>
        /// Each page is requested sorted by filename, descending. Only the cancel token for the
        /// page requested by this call is returned. Later pages are started in the background with
        /// their own tokens, so cancelling the first token does not stop them.
        /// </summary>
        private static async Task<GalsatecCancelToken> ListBookmarksForPage(long pageNumber, cbOnListBookmarks successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            NameValueCollection queryParams = new NameValueCollection
            {
                {"page", pageNumber.ToString()},
                {"order", "filename"},
                {"sort", "desc"},
            };
            await SharedClient.GetAsync(cancelToken, "/bookmarks", queryParams, true, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               GalsatecBookmark.BookmarksFromServerResponse(result, (bookmarks, nextPage) =>
               {
                   // The second argument tells the caller whether more pages follow. nextPage is
                   // -1 on the last page, so for a three-page list the callback sees true, true,
                   // false.
                   successCallback?.Invoke(bookmarks, (nextPage != -1));
                   if (nextPage != -1)
                   {
                       // The next page is started without being awaited, so pages arrive one after
                       // another in order, and an error on any page goes to the same
                       // errorCallback.
                       Utils.ThreadUtils.FireAsync(() => { return ListBookmarksForPage(nextPage, successCallback, errorCallback); }, $"Bookmark.ListNextPage");
                   }
               });

               return;
           }, serverError: errorCallback);

            return cancelToken;
        }

        /// <summary>
        /// The caller supplies and keeps the cancel token, and the response is passed to
        /// successCallback whole, along with chunks as chunkParser receives them. The false
        /// argument is fixed by this wrapper and cannot be set by callers.
        /// </summary>
        public static async Task ExecuteMashletAsync(GalsatecCancelToken cancelToken, Managers.MaSH.Mashlet mashlet, List<Managers.MaSH.MashletInput> inputAnswers, GalsatecShare? share, GalsatecFile? file, Action<string> chunkParser, Action<HttpResponseMessage> successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();

            await SharedClient.ExecuteMashletAsync(cancelToken, mashlet, inputAnswers, share, file, false, chunkParser, successCallback, errorCallback);
        }


        public static async Task<GalsatecCancelToken> ListOffline(cbOnListOfflineFiles successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.GetAsync(cancelToken, "/offline", null, true, success: (headers, result) =>
           {
               if (result == null)
               {
                   var exception = new Exception("Null metadata");
                   errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                   return;
               }
               successCallback.Invoke(result);
           }, serverError: errorCallback);
            return cancelToken;
        }

        /// <summary>
        /// The path is appended only when it has non-whitespace text, so offlineId "7" with path
        /// "/a" gives "/offline/metadata/7/a", and with a blank path "/offline/metadata/7".
        /// </summary>
        public static async Task<GalsatecCancelToken> MetadataForOfflineFile(string offlineId, string? path, cbOnGetFileMetadata successCallback, cbOnServerError errorCallback)
        {
            await WaitForRefresh();
            string endPoint = "/offline/metadata/" + offlineId + (string.IsNullOrWhiteSpace(path) ? "" : path);
            var cancelToken = new GalsatecCancelToken();

            // The request runs on a background action that is not awaited, so the token is
            // returned before the request starts or finishes, and the callbacks fire later.
            Utils.ThreadUtils.RunActionInBackground(async delegate
            {
                //retrieve new metadata
                await SharedClient.GetAsync(cancelToken, endPoint, null, true, success: (headers, result) =>
                {
                    if (result == null)
                    {
                        var exception = new Exception("Null metadata");
                        errorCallback.Invoke(new GalsatecError(exception, "Null metadata"));
                        return;
                    }
                    successCallback.Invoke(result);
                }, serverError: errorCallback);
            });

            return cancelToken;
        }

        /// <summary>
        /// Both callbacks are handed to GetAsync as they are, so the caller receives the raw
        /// headers and body without any checks here.
        /// </summary>
        public static async Task<GalsatecCancelToken> RetrieveLinkServiceMetadataForService(Models.WelriNia service, cbOnSuccess successCallback, cbOnServerError errorCallback)
        {
            string endpoint = "/services/" + service.ServiceId + "/link";
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();

            await SharedClient.GetAsync(cancelToken, endpoint, null, true, success: successCallback, serverError: errorCallback);
            return cancelToken;
        }

        /// <summary>
        /// Sends a DELETE to the same "/services/{id}/link" endpoint that
        /// RetrieveLinkServiceMetadataForService reads. The success callback may be null.
        /// </summary>
        public static async Task<GalsatecCancelToken> UnlinkService(Models.WelriNia service, cbOnDelete successCallback, cbOnServerError errorCallback)
        {
            string endpoint = "/services/" + service.ServiceId + "/link";
            await WaitForRefresh();
            var cancelToken = new GalsatecCancelToken();
            await SharedClient.DeleteAsync(cancelToken, endpoint, null, true, success: (headers, result) =>
           {
               successCallback?.Invoke();
           }, serverError: errorCallback);

            return cancelToken;
        }

        /// <summary>
        /// Reads one byte range of a file into the start of buffer and returns how many bytes were
        /// copied. Reads at or past max, and zero-length reads, return 0 without any request. A 401
        /// on the first attempt is retried once, a second failure becomes an IOException, and other
        /// errors are logged and rethrown.
        /// </summary>
        public static async Task<int> ReadBlock(string uri, bool directDownload, byte[] buffer, long offset, int count, long max, bool isRetry=false)
        {
            var client = SharedClient.HttpClient ?? throw new ArgumentNullException("HttpClient");
            GalsatecCancelToken cancelToken = new();
            NameValueCollection? queryParams = null;
            // This first URI, built without query parameters, is only used in the early-exit log
            // messages below. The request URI is rebuilt after the refresh wait.
            Uri requestUri = SharedClient.GetServerUri(uri, queryParams);
            string logPrefix = $"{(isRetry ? "RETRY " : "")}GET[{cancelToken.Identifier}]:";
            if (offset >= max)
            {
                Logger.net($"{logPrefix} {requestUri} - Bailing-out. Attempting to read beyond extent of file (offset={offset}, length={max})");
                return 0;
            }
            if (count == 0)
            {
                Logger.net($"{logPrefix} {requestUri} - Bailing out. Attempting zero-byte read. Read({offset}, {count}). Length={max})");
                return 0; //return, we would hit the exception anyway (Range header validation).
            }

            HttpRequestMessage request = new HttpRequestMessage();
            // The end of the range is capped at the last byte of the file. For offset 100, count
            // 50 and max 120: min(149, 119) = 119, so the header is "bytes=100-119".
            long lastCharToRead = Math.Min(offset + count - 1, max - 1);
            string range = string.Format("bytes={0}-{1}", offset, lastCharToRead);
            try
            {
                await WaitForRefresh();
                if (directDownload)
                {
                    queryParams = new NameValueCollection
                    {
                        {"direct", "1"}
                    };
                }
                requestUri = SharedClient.GetServerUri(uri, queryParams);
                request.RequestUri = requestUri;
                request.Method = HttpMethod.Get;
                Logger.net($"{logPrefix} {request.RequestUri} [{range}]");
                // Auth headers are added by hand because the request goes straight through the
                // shared HttpClient, bypassing the base client's request helpers.
                GalsatecClientUtils.AddRequestHeaders(request, SharedClient.AuthenticationValue, false);
                request.Headers.Add("Range", range);

                var response = (await client.SendAsync(request));
                if (response.IsSuccessStatusCode)
                {
                    Logger.net($"{logPrefix} Completed");

                    var chunk = await response.Content.ReadAsByteArrayAsync();
                    // The copy is capped at the buffer's length, so a body larger than the buffer
                    // is cut short, and the return value is the number of bytes actually copied.
                    var resultSize = Math.Min(chunk.Length, buffer.Length);
                    System.Buffer.BlockCopy(chunk, 0, buffer, 0, resultSize);
                    return resultSize;
                }
                else
                {
                    if (!isRetry && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // The retry calls this method again with isRetry true. That waits for any
                        // refresh again before resending, and it stops a second 401 from recursing
                        // further.
                        return await ReadBlock(uri, directDownload, buffer, offset, count, max, isRetry: true);
                    }
                    throw new IOException($"Server Response Code: " + response.StatusCode.ToString());
                }
            }
            catch (AggregateException asyncOperationEx)
            {
                // Async failures are unwrapped to their innermost exception before being rethrown.
                // Server protocol violations are rethrown without being logged.
                var ex = Galsatec.Utils.ExceptionUtils.InnermostExceptionForException(asyncOperationEx);
                if ((ex as System.Net.WebException)?.Status != System.Net.WebExceptionStatus.ServerProtocolViolation)
                {
                    Logger.e($"{logPrefix} Failed to ReadBlock. Error=" + ex.Message);
                }
                throw ex;
            }
            catch (Exception goofed)
            {
                Logger.e($"{logPrefix} Failed to ReadBlock. Error=" + goofed.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns null for an empty share id before any wait or request, and also when opening the
        /// icon stream throws.
        /// </summary>
        public static async Task<Stream?> DownloadCustomIconForShareId(string shareId)
        {
            try
            {
                if (String.IsNullOrEmpty(shareId))
                {
                    return null;
                }
                await WaitForRefresh();
                Uri uri = GetServerUriForPath("/shares/" + shareId + "/icon");
                return await SharedClient.GetReadStreamForUri(uri);
            }
            catch (Exception ex)
            {
                Logger.w($"GalsatecClient[DownloadIcon] Failed to download icon for share ID '{shareId}'. Reason:\n{ex}");
                return null;
            }
        }

        /// <summary>
        /// Run at the start of most request methods, so requests wait for a token refresh that is
        /// already under way. If the shared client is missing, it calls GoneOffline with a message
        /// for the user and throws, so the calling method sends nothing.
        /// </summary>
        private static async Task WaitForRefresh()
        {
            if (SharedClient == null)
            {
                Logger.e("Connection failed - null client");
                GoneOffline("Unable to contact the Galsatec server. Your internet connection appears to have failed.");
                throw (new Exception("Connection failed"));
            }

            await SharedClient.WaitForRefreshTokenToComplete();
        }
    }
}
