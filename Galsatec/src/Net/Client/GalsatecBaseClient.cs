/*
 * Carries every request the app sends to the server, using two HttpClients per instance: a plain
 * one, and one that adds Windows credentials for Kerberos sign-in. Both are created on first use
 * and dropped by Invalidate. Get, Post, Delete and Checkout wrap their arguments in a Request and
 * pass it to SendAndReportAsync. That method runs SendAsync and turns the Result into either the
 * success or the error callback. SendAsync builds the address from ServerUri, adds headers and the
 * Authorization value, and on an expired-token answer calls RefreshTokens, which shares one
 * refresh task among concurrent callers. Uploads go through SendAsync directly, while mashlet runs
 * and stream reads build their own messages but keep the same rule of one refresh, then one retry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Security;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net.Proxy;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Net.Client
{
    /// <summary>
    /// One connection to the server: its address, the login and its tokens, and the requests sent
    /// with them. A request answered 401 TOKEN_EXPIRED renews the tokens with the refresh token and
    /// is sent once more; a request that cannot reach the server reports the app offline.
    /// </summary>
    internal class GalsatecBaseClient
    {
        //
        // Shared by every client
        //

        /// <summary>
        /// The certificate the server presented on the last connection, shown from Settings.
        /// </summary>
        public static X509Certificate2 LastConnectCertificate { get; protected set; }

        /// <summary>
        /// Set by the certificate callback in NewHttpClient on each validation; true only when
        /// NetUtils accepted the certificate and chain.
        /// </summary>
        public static bool IsTrustedCertificate { get; private set; }

        /// <summary>
        /// Told when a signed-in request cannot reach the server.
        /// </summary>
        public static cbOnOffline OfflineListener { get; set; }

        /// <summary>
        /// Logs the message, then notifies the listener if one is set; ErrorForException calls it
        /// for socket errors on authenticated requests.
        /// </summary>
        public static void GoneOffline(string message)
        {
            Logger.w("GalsatecClient: Gone offline. " + message);
            OfflineListener?.Invoke(message);
        }

        /// <summary>
        /// True when the stored sign-in can no longer be renewed, so the user must sign in again.
        /// With single sign-on, a refused Windows sign-in counts too, as there is nothing to retype.
        /// </summary>
        public static bool DoesUserNeedsToSignInAgainForError(GalsatecError error, bool isUsingSSO)
        {
            // A null error or exception matches none of the checks below, so the answer is false.
            var exception = error?.Exception;
            if (exception is GalsatecRevokedException || exception is GalsatecRefreshTokenExpired || exception is GalsatecUpdateCredentialsException)
            {
                return true;
            }

            // A refused Kerberos sign-in, for example, gives true with single sign-on and false
            // without, where the user can retype credentials.
            return isUsingSSO && (exception is GalsatecKRBCredentialsException || exception is GalsatecInvalidCredentialsException);
        }

        //
        // This client
        //

        public GalsatecLogin LoginDetails { get; set; }

        /// <summary>
        /// The Authorization header value, null until a token is known.
        /// </summary>
        public string AuthenticationValue { get; private set; }

        /// <summary>
        /// Created on first read of HttpClient and created again after Invalidate disposes it.
        /// </summary>
        private HttpClient _httpClient;
        public HttpClient HttpClient => _httpClient ??= NewHttpClient(false);

        private HttpClient _kerberosClient;
        /// <summary>
        /// Kept apart because the handler's default-credentials setting is fixed when the client is
        /// built; only requests with UseWindowsCredentials go through it.
        /// </summary>
        private HttpClient KerberosClient => _kerberosClient ??= NewHttpClient(true);

        private Uri ServerUri { get; set; }

        /// <summary>
        /// Guards refreshTask, which concurrent requests read and write.
        /// </summary>
        private readonly object refreshLock = new();
        private Task<GalsatecError> refreshTask;

        /// <summary>
        /// After this, authenticated requests send no Authorization header until new tokens arrive,
        /// and GetServerUri throws until SetServerUri is called again; the next send builds fresh
        /// clients with the proxy settings current at that time.
        /// </summary>
        public void Invalidate()
        {
            _httpClient?.Dispose();
            _httpClient = null;
            _kerberosClient?.Dispose();
            _kerberosClient = null;
            LoginDetails = null;
            AuthenticationValue = null;
            ServerUri = null;
        }

        public void SetServerUri(string serverAddress)
        {
            // A null or whitespace address clears the server; otherwise the trimmed text is
            // parsed, and a malformed address throws from the Uri constructor here.
            ServerUri = string.IsNullOrWhiteSpace(serverAddress) ? null : new Uri(serverAddress.Trim());
        }

        public void SetAuthentication(GalsatecLogin login)
        {
            // Sets only the header value; LoginDetails and the stored login are left as they are.
            AuthenticationValue = string.IsNullOrEmpty(login?.AuthToken) ? null : "Bearer " + login.AuthToken;
        }

        /// <summary>
        /// Takes the tokens into the login, the request headers, the signing key and the stored
        /// login. Invalid tokens change nothing.
        /// </summary>
        public bool UpdateAuthTokens(bool reportFailure, GalsatecTokens tokens)
        {
            // Null or invalid tokens return false before anything is changed; the log line is
            // written only when reportFailure is set.
            if (tokens == null || !tokens.IsValid)
            {
                if (reportFailure)
                {
                    Logger.e("GalsatecClient: No valid tokens in " + tokens);
                }
                return false;
            }

            LoginDetails ??= new GalsatecLogin(ServerUri?.GetLeftPart(UriPartial.Authority), null, null);
            LoginDetails.AuthToken = tokens.AuthToken;
            // A refresh answer may leave out the refresh token, in which case the previous one is
            // kept.
            if (!string.IsNullOrEmpty(tokens.RefreshToken))
            {
                LoginDetails.RefreshToken = tokens.RefreshToken;
            }
            AuthenticationValue = "Bearer " + tokens.AuthToken;

            if (!string.IsNullOrEmpty(tokens.TrustedDevice))
            {
                Configuration.TrustedCode = tokens.TrustedDevice;
            }

            NetUtils.LogDetailsForTokens(tokens);
            // The signing key and the saved login are updated only after the header value, so both
            // reflect the new auth token.
            GalsatecRequestSigner.SetupSigningKeyForAuthToken(tokens);
            LoginConfiguration.SaveLogin(LoginDetails);
            return true;
        }

        public bool ExtractAuthTokens(bool reportFailure, string json)
        {
            return UpdateAuthTokens(reportFailure, new GalsatecTokens(json));
        }

        public Uri GetServerUri(string relativePath, NameValueCollection queryParams = null)
        {
            if (ServerUri == null)
            {
                throw new InvalidOperationException("No server address");
            }

            var builder = new UriBuilder(ServerUri)
            {
                Path = ServerUri.AbsolutePath.TrimEnd('/') + relativePath,
                Query = queryParams == null ? string.Empty : GalsatecClientUtils.ToQueryString(queryParams)
            };
            return builder.Uri;
        }

        public async Task WaitForRefreshTokenToComplete()
        {
            // The task is read under the lock but awaited outside it, so the lock is never held
            // across an await; with no refresh running this returns at once and the refresh's
            // result is ignored.
            Task<GalsatecError> refreshing;
            lock (refreshLock)
            {
                refreshing = refreshTask;
            }

            if (refreshing != null)
            {
                await refreshing;
            }
        }

        /// <summary>
        /// The returned token is new and is not passed to the refresh. On success
        /// CheckUserCredentials receives the tokens from the last successful refresh.
        /// </summary>
        public async Task<GalsatecCancelToken> RefreshTokenRequest(bool isSignInRequest, cbOnDelegation successCallback, cbOnServerError errorCallback)
        {
            var cancelToken = new GalsatecCancelToken();
            var error = await RefreshTokens();
            if (error != null)
            {
                errorCallback?.Invoke(error);
                return cancelToken;
            }

            GalsatecClientUtils.CheckUserCredentials(isSignInRequest, LastRefreshedTokens, successCallback);
            return cancelToken;
        }

        /// <summary>
        /// The default timeout of zero means SendAndReportAsync waits for the request to finish;
        /// GET is the only method here that accepts a timeout.
        /// </summary>
        public Task GetAsync(GalsatecCancelToken cancelToken, string endpoint, NameValueCollection queryParams, bool authenticate, TimeSpan timeout = default, bool throw2FAExceptions = false, cbOnSuccess success = null, cbOnServerError serverError = null)
        {
            var request = new Request(HttpMethod.Get, endpoint, queryParams) { Authenticate = authenticate, Throw2FAExceptions = throw2FAExceptions };
            return SendAndReportAsync(cancelToken, request, success, serverError, timeout);
        }

        public Task PostAsync(GalsatecCancelToken cancelToken, string endpoint, PostData postData, bool authenticate, bool overwrite = false, bool throw2FAExceptions = false, bool refreshTokenRetry = true, bool krbRefreshTokenFormat = false, cbOnSuccess success = null, cbOnServerError serverError = null)
        {
            // Content is a factory because the request message, and with it its content, is
            // disposed after each attempt, so a retry after a token refresh needs freshly built
            // content.
            var request = new Request(HttpMethod.Post, endpoint, null)
            {
                Content = () => postData?.GetEncodedContent(),
                Authenticate = authenticate,
                Overwrite = overwrite,
                Throw2FAExceptions = throw2FAExceptions,
                RefreshTokenRetry = refreshTokenRetry,
                // Kerberos sign-in answers the server's Negotiate challenge with the Windows
                // credentials, whatever proxy is configured.
                UseWindowsCredentials = krbRefreshTokenFormat
            };
            return SendAndReportAsync(cancelToken, request, success, serverError);
        }

        public Task DeleteAsync(GalsatecCancelToken cancelToken, string endpoint, NameValueCollection queryParams, bool authenticate, cbOnSuccess success = null, cbOnServerError serverError = null)
        {
            var request = new Request(HttpMethod.Delete, endpoint, queryParams) { Authenticate = authenticate };
            return SendAndReportAsync(cancelToken, request, success, serverError);
        }

        /// <summary>
        /// Checks the file out (CHECKOUT) or back in (CHECKIN) at its /files endpoint.
        /// </summary>
        public Task CheckoutAsync(GalsatecCancelToken cancelToken, string endpoint, bool checkout, cbOnSuccess success = null, cbOnServerError serverError = null)
        {
            // CHECKOUT and CHECKIN are custom HTTP method names, built from strings.
            var request = new Request(new HttpMethod(checkout ? "CHECKOUT" : "CHECKIN"), endpoint, null) { Authenticate = true };
            return SendAndReportAsync(cancelToken, request, success, serverError);
        }

        /// <summary>
        /// Uploads the local file to the share path, reporting progress as it goes. A cancelled
        /// upload (by the token or the progress handler) throws GalsatecCancelException; any other
        /// failure goes to errorCallback.
        /// </summary>
        public async Task PutAsync(GalsatecCancelToken cancelToken, GalsatecShare share, string serverPath, bool overwrite, string localFileName, DateTime modifiedDate, cbUploadProgress progressHandler, cbOnUploadFile successCallback, cbOnServerError errorCallback)
        {
            // A serverPath of docs/a.txt becomes /files/ID/docs/a.txt, while /docs/a.txt already
            // starts with the separator and gets no extra slash.
            string slash = serverPath.StartsWith(SystemSettings.FileSystem.RemotePathSeparatorString) ? "" : SystemSettings.FileSystem.RemotePathSeparatorString;
            // The modified time is sent in UTC in the round-trip ISO 8601 format.
            var queryParams = new NameValueCollection
            {
                { "modified", modifiedDate.ToUniversalTime().ToString("o") }
            };
            var request = new Request(HttpMethod.Put, "/files/" + share.ShareId + slash + serverPath, queryParams)
            {
                Content = () =>
                {
                    // The file is opened each time the factory runs, so a retry reopens it, and
                    // its length gives the progress total.
                    var stream = File.OpenRead(localFileName);
                    return new ProgressHttpContent(stream, stream.Length, cancelToken, progressHandler);
                },
                Authenticate = true,
                Overwrite = overwrite,
                Timeout = Timeout.InfiniteTimeSpan
            };

            var result = await SendAsync(cancelToken, request);
            // Cancellation is thrown to the caller instead of going to errorCallback;
            // ErrorForException keeps the OperationCanceledException as the error's exception for
            // this check.
            if (result.Error?.Exception is OperationCanceledException)
            {
                throw new GalsatecCancelException("Cancelled");
            }
            if (result.Error != null)
            {
                errorCallback?.Invoke(result.Error);
                return;
            }

            // The metadata is parsed with the path that has the leading separator.
            successCallback?.Invoke(GalsatecFile.ParseMetadata(share, slash + serverPath, result.Body));
        }

        /// <summary>
        /// Runs the mashlet on the server against the file, handing each piece of the streamed
        /// answer to chunkParser as it arrives, then the finished response to successCallback.
        /// </summary>
        public async Task ExecuteMashletAsync(GalsatecCancelToken cancelToken, Mashlet mashlet, List<MashletInput> inputAnswers, GalsatecShare share, GalsatecFile file, bool isRetry, Action<string> chunkParser, Action<HttpResponseMessage> successCallback, cbOnServerError errorCallback)
        {
            var postData = new PostData();
            // A missing share or file is sent as an empty string, and each input answer goes out
            // as inputs[name].
            postData.Add("share", share?.ShareId ?? string.Empty);
            postData.Add("path", file?.ServerPath ?? string.Empty);
            foreach (var input in inputAnswers ?? new List<MashletInput>())
            {
                postData.Add($"inputs[{input.Name}]", input.Value ?? string.Empty);
            }

            HttpResponseMessage response = null;
            try
            {
                using var request = NewRequestMessage(HttpMethod.Post, GetServerUri("/mashlets/" + mashlet.Id + "/execute"), true, false);
                request.Content = postData.GetEncodedContent();
                Logger.net($"POST[{cancelToken.Identifier}]: {request.RequestUri} {postData}");

                // ResponseHeadersRead returns once headers arrive, so the body can be read and
                // handed on piece by piece instead of being buffered whole.
                response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken.Token);
                if (!response.IsSuccessStatusCode)
                {
                    var error = new GalsatecError(response.StatusCode, await response.Content.ReadAsStringAsync());
                    // The second call passes isRetry as true, so the mashlet is sent at most
                    // twice; if the refresh fails, the original error is reported.
                    if (!isRetry && error.Exception is GalsatecRefreshTokenExpired && await RefreshTokens() == null)
                    {
                        response.Dispose();
                        await ExecuteMashletAsync(cancelToken, mashlet, inputAnswers, share, file, true, chunkParser, successCallback, errorCallback);
                        return;
                    }
                    errorCallback?.Invoke(error);
                    return;
                }

                using var stream = await response.Content.ReadAsStreamAsync(cancelToken.Token);
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buffer, cancelToken.Token)) > 0)
                {
                    chunkParser?.Invoke(Encoding.UTF8.GetString(buffer, 0, read));
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including cancellation, goes to errorCallback, and since
                // authenticate is true a socket error also reports the app offline.
                errorCallback?.Invoke(ErrorForException(ex, true));
                return;
            }

            // The response reaches the callback only after its streamed body has been read to the
            // end.
            successCallback?.Invoke(response);
        }

        /// <summary>
        /// Opens the body of a GET as a stream, for downloads and the event stream. Throws when the
        /// server refuses; a 401 renews the tokens and asks once more.
        /// </summary>
        public async Task<Stream> GetReadStreamForUri(Uri uri, KeyValuePair<string, string>? customHeader = null, bool isRetry = false)
        {
            // Stream reads are always authenticated.
            var request = NewRequestMessage(HttpMethod.Get, uri, true, false);
            if (customHeader != null)
            {
                request.Headers.TryAddWithoutValidation(customHeader.Value.Key, customHeader.Value.Value);
            }
            Logger.net($"{(isRetry ? "RETRY " : "")}GET[stream]: {uri}");

            HttpResponseMessage response;
            try
            {
                response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is converted, which also reports the app offline for a
                // socket error.
                throw ErrorForException(ex, true).Exception;
            }
            if (response.IsSuccessStatusCode)
            {
                // The response is not disposed on success, since disposing it would close the
                // stream handed to the caller.
                return await response.Content.ReadAsStreamAsync();
            }

            var error = new GalsatecError(response.StatusCode, await response.Content.ReadAsStringAsync());
            response.Dispose();
            // Retries once, with isRetry set so a second expiry throws instead of looping.
            if (!isRetry && error.Exception is GalsatecRefreshTokenExpired && await RefreshTokens() == null)
            {
                return await GetReadStreamForUri(uri, customHeader, true);
            }

            throw error.Exception;
        }

        //
        // Sending
        //

        private class Request(HttpMethod method, string endpoint, NameValueCollection queryParams)
        {
            /// <summary>
            /// Holds everything needed to rebuild the message, so SendAsync can send it again after
            /// a token refresh.
            /// </summary>
            public HttpMethod Method { get; } = method;
            public string Endpoint { get; } = endpoint;
            public NameValueCollection QueryParams { get; } = queryParams;
            public Func<HttpContent> Content { get; init; }
            public bool Authenticate { get; init; }
            public bool Overwrite { get; init; }
            public bool Throw2FAExceptions { get; init; }
            /// <summary>
            /// The refresh request turns this off, so a refresh never starts another refresh.
            /// </summary>
            public bool RefreshTokenRetry { get; init; } = true;
            public bool UseWindowsCredentials { get; init; }
            /// <summary>
            /// Zero means no per-request timeout is attached to the message.
            /// </summary>
            public TimeSpan Timeout { get; init; }
        }

        /// <summary>
        /// Headers and Body are null when no usable response came back, after an exception or a
        /// failed refresh.
        /// </summary>
        private record Result(HttpResponseHeaders Headers, string Body, GalsatecError Error);

        /// <summary>
        /// Set only after a successful refresh and read by RefreshTokenRequest.
        /// </summary>
        private GalsatecTokens LastRefreshedTokens { get; set; }

        /// <summary>
        /// With a timeout, a request still running when it passes is reported as timed out and
        /// goes on in the background, reporting its own outcome when it completes.
        /// </summary>
        private async Task SendAndReportAsync(GalsatecCancelToken cancelToken, Request request, cbOnSuccess success, cbOnServerError serverError, TimeSpan timeout = default)
        {
            var sending = SendAsync(cancelToken, request);
            // With a 10 s timeout and an answer after 15 s, serverError gets the timeout at 10 s,
            // and at 15 s Report runs with the real outcome, so a caller may hear of both.
            if (timeout > TimeSpan.Zero && await Task.WhenAny(sending, Task.Delay(timeout)) != sending)
            {
                Logger.net($"{request.Method}[{cancelToken.Identifier}]: Timed out after {timeout}, completing in the background");
                serverError?.Invoke(new GalsatecError(new GalsatecTimeoutException(), "Timed out"));
                // SendAsync returns failures as a Result instead of throwing, so reading
                // late.Result hands the late outcome to Report.
                _ = sending.ContinueWith(late => Report(late.Result, success, serverError), TaskScheduler.Default);
                return;
            }

            Report(await sending, success, serverError);
        }

        private static void Report(Result result, cbOnSuccess success, cbOnServerError serverError)
        {
            if (result.Error == null)
            {
                success?.Invoke(result.Headers, result.Body);
            }
            else
            {
                serverError?.Invoke(result.Error);
            }
        }

        /// <summary>
        /// isRetry marks the single second attempt made after a token refresh.
        /// </summary>
        private async Task<Result> SendAsync(GalsatecCancelToken cancelToken, Request request, bool isRetry = false)
        {
            string logPrefix = $"{(isRetry ? "RETRY " : "")}{request.Method}[{cancelToken.Identifier}]:";
            try
            {
                var uri = GetServerUri(request.Endpoint, request.QueryParams);
                using var message = NewRequestMessage(request.Method, uri, request.Authenticate, request.Overwrite);
                // The content factory runs on every attempt, giving each message its own content.
                message.Content = request.Content?.Invoke();
                if (request.Timeout != TimeSpan.Zero)
                {
                    // The option key name ties this value to the TimeoutHandler that NewHttpClient
                    // puts in front of the handler.
                    message.Options.Set(new HttpRequestOptionsKey<TimeSpan?>("RequestTimeout"), request.Timeout);
                }
                Logger.net($"{logPrefix} {uri}");

                // Only Kerberos sign-in posts set UseWindowsCredentials; everything else uses the
                // plain client.
                var client = request.UseWindowsCredentials ? KerberosClient : HttpClient;
                using var response = await client.SendAsync(message, cancelToken.Token);
                string body = await response.Content.ReadAsStringAsync(cancelToken.Token);
                if (response.IsSuccessStatusCode)
                {
                    Logger.net($"{logPrefix} Completed ({(int)response.StatusCode})");
                    return new Result(response.Headers, body, null);
                }

                var error = new GalsatecError(response.StatusCode, body);
                Logger.net($"{logPrefix} Failed ({(int)response.StatusCode}) {error.Exception?.GetType().Name}");

                // An expired auth token is renewed once, then the request goes again.
                if (error.Exception is GalsatecRefreshTokenExpired && request.Authenticate && request.RefreshTokenRetry && !isRetry)
                {
                    // If the refresh fails, its error is returned in place of the original
                    // expired-token error.
                    var refreshError = await RefreshTokens();
                    if (refreshError != null)
                    {
                        return new Result(null, null, refreshError);
                    }
                    return await SendAsync(cancelToken, request, true);
                }

                // Any two-factor or device-approval handling happens before the error is returned
                // to the caller.
                HandleSignInChallenges(error, body, request.Throw2FAExceptions);
                return new Result(response.Headers, body, error);
            }
            catch (Exception ex)
            {
                // The authenticate flag decides whether a socket error also reports the app
                // offline.
                var error = ErrorForException(ex, request.Authenticate);
                Logger.net($"{logPrefix} Failed. {error.Exception?.GetType().Name}: {error.Reason}");
                return new Result(null, null, error);
            }
        }

        /// <summary>
        /// Two-factor and device-approval answers start their own flows unless the caller takes
        /// them itself. A two-factor answer may carry a token that authorises the follow-up.
        /// </summary>
        private void HandleSignInChallenges(GalsatecError error, string body, bool throw2FAExceptions)
        {
            // Device approval starts its flow whatever throw2FAExceptions says.
            if (error.Exception is GalsatecDeviceNotApprovedException deviceNotApproved)
            {
                ThreadUtils.RunActionInBackground(() => LoginManager.DeviceNotApproved(deviceNotApproved));
                return;
            }

            if (error.Exception is not Galsatec2FAChallengeException && error.Exception is not Galsatec2FASetupException)
            {
                return;
            }

            // A token carried by a two-factor answer changes only the header value, not
            // LoginDetails or the saved login.
            var pendingToken = new GalsatecTokens(body);
            if (pendingToken.IsValid)
            {
                AuthenticationValue = "Bearer " + pendingToken.AuthToken;
            }

            if (throw2FAExceptions)
            {
                return;
            }

            if (error.Exception is Galsatec2FAChallengeException)
            {
                ThreadUtils.RunActionInBackground(() => TwoFactorManager.ProcessTwoFactorChallenge(new Galsatec2FAChallenge(body)));
            }
            else
            {
                ThreadUtils.RunActionInBackground(() => TwoFactorManager.ProcessTwoFactorSetupRequired(new Galsatec2FARequired(body)));
            }
        }

        private GalsatecError ErrorForException(Exception ex, bool authenticate)
        {
            // HttpClient's own timeout surfaces as a cancellation that wraps a TimeoutException,
            // so both the outer and innermost exceptions are checked, and timeout is tested before
            // cancellation.
            var innermost = ExceptionUtils.InnermostExceptionForException(ex);
            if (ex is TimeoutException || innermost is TimeoutException)
            {
                return new GalsatecError(new GalsatecTimeoutException(), "Timed out");
            }
            if (ex is OperationCanceledException || innermost is OperationCanceledException)
            {
                return new GalsatecError(innermost as OperationCanceledException ?? ex, "Cancelled");
            }

            // Other failures keep the innermost exception and its message, then map it to the
            // app's own exception type.
            var error = new GalsatecError(innermost, innermost.Message);
            error.UpdateException(GalsatecError.MapToException(error));

            if (authenticate && innermost is SocketException)
            {
                GoneOffline("Unable to contact the Galsatec server. Your internet connection appears to have failed.");
            }
            return error;
        }

        /// <summary>
        /// One refresh at a time: callers arriving while one runs share its outcome. Null means the
        /// tokens were renewed.
        /// </summary>
        private Task<GalsatecError> RefreshTokens()
        {
            lock (refreshLock)
            {
                // The first caller starts the refresh under the lock, and later callers get the
                // same task until it clears itself.
                refreshTask ??= Task.Run(SendRefreshTokenRequest);
                return refreshTask;
            }
        }

        /// <summary>
        /// Runs through Task.Run, so it does not run on the calling thread.
        /// </summary>
        private async Task<GalsatecError> SendRefreshTokenRequest()
        {
            try
            {
                var postData = new PostData();
                // With no login, an empty refresh token is sent.
                postData.Add("refresh_token", LoginDetails?.RefreshToken ?? string.Empty);
                postData.Add("device_id", Configuration.DeviceID());
                // Sent without authentication; Throw2FAExceptions keeps a two-factor answer from
                // starting any flow, and RefreshTokenRetry off stops recursion.
                var request = new Request(HttpMethod.Post, "/token/refresh", null) { Content = () => postData.GetEncodedContent(), Throw2FAExceptions = true, RefreshTokenRetry = false };
                // A fresh cancel token, so no caller can cancel a refresh that others are waiting
                // on.
                var result = await SendAsync(new GalsatecCancelToken(), request);
                if (result.Error != null)
                {
                    Logger.w("GalsatecClient: Refresh token failed. " + result.Error);
                    return result.Error;
                }

                var tokens = new GalsatecTokens(result.Body);
                if (!UpdateAuthTokens(true, tokens))
                {
                    return new GalsatecError(new GalsatecRefreshTokenExpired(), "Failed to extract tokens from refresh response");
                }
                // Stored only after UpdateAuthTokens has accepted the tokens.
                LastRefreshedTokens = tokens;
                return null;
            }
            finally
            {
                lock (refreshLock)
                {
                    // Cleared in finally so the next expiry starts a new refresh; callers already
                    // awaiting still get this result.
                    refreshTask = null;
                }
            }
        }

        private HttpRequestMessage NewRequestMessage(HttpMethod method, Uri uri, bool authenticate, bool overwrite)
        {
            var request = new HttpRequestMessage(method, uri);
            foreach (var header in NetUtils.StandardHeaders())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // Standard headers go first, then the Authorization value, sent only when authenticate
            // is set and a token is known, and the overwrite header.
            GalsatecClientUtils.AddRequestHeaders(request, authenticate ? AuthenticationValue : null, overwrite);
            return request;
        }

        private static HttpClient NewHttpClient(bool useWindowsCredentials)
        {
            // The handler comes from the proxy manager, so proxy settings are read when the client
            // is built; the |= only adds Windows credentials, never removes them.
            var handler = GalsatecProxyManager.HttpClientHandler();
            handler.UseDefaultCredentials |= useWindowsCredentials;
            handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
            {
                // Records a copy of the certificate made from its raw bytes, shown later in
                // Settings.
                LastConnectCertificate = certificate == null ? null : X509CertificateLoader.LoadCertificate(certificate.RawData);
                IsTrustedCertificate = certificate != null && NetUtils.ValidateCertificate(message, certificate, chain, errors);
                // An untrusted certificate is still accepted when insecure connections are allowed
                // for the session.
                return IsTrustedCertificate || LoginManager.AllowInsecureForSession;
            };

            // Each request's own timeout, else the default, is kept by the TimeoutHandler.
            return new HttpClient(new TimeoutHandler { InnerHandler = handler })
            {
                // The client's own timeout is switched off so only the TimeoutHandler limits how
                // long a request runs.
                Timeout = Timeout.InfiniteTimeSpan
            };
        }
    }
}
