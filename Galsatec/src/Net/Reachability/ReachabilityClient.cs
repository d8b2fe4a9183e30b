using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Threading.Tasks;
using Galsatec.Logging;
using Galsatec.Managers.Notifications;
using Galsatec.Net.Proxy;
using Galsatec.Settings;
using Galsatec.Utils;
using static Galsatec.Utils.NativeMethods;

namespace Galsatec.Net.Reachability
{
    /// <summary>
    /// Checks whether the server answers and waits for it with polling and backoff. All state is
    /// static and shared across callers.
    /// </summary>
    internal class ReachabilityClient
    {
        private static HttpClient _Client;
        private static HttpClient Client
        {
            get
            {
                // Created lazily, so setting Client to null makes the next use build a fresh
                // client with the current proxy settings and new connections.
                _Client ??= InitialiseClient();
                return _Client;
            }
            set
            {
                _Client = value;
            }
        }

        // State
        public static bool CurrentlyWaitingForServer { get; private set; } = false;
        private static System.DateTime WaitForServerStartTime { get; set; }
        private static bool CancelWaitingForServer { get; set; }

        /// <summary>
        /// Makes a single GET to /login over HTTPS on the given host and port. The callback gets
        /// false for an invalid address or any failure, and may run on a background thread.
        /// </summary>
        public static void OneShotCheck(string serverAddress, ReachabilityCallback callback)
        {
            if (!NetUtils.ValidateServerAddress(serverAddress, out string validAddress))
            {
                callback?.Invoke(false);
                return;
            }

            ThreadUtils.RunActionInBackground(async () =>
            {
                Logger.i($"ReachabilityClient: Checking connection to server: {serverAddress}");
                // The check has its own client, so it neither changes nor drops the shared client
                // that a wait for the server may be using.
                HttpClient oneShotClient = null;
                try
                {
                    oneShotClient = InitialiseClient();
                    // The timeout must be set before the client sends its first request;
                    // HttpClient throws if it is changed afterwards.
                    oneShotClient.Timeout = SystemSettings.ReachabilitySettings.OneShot.ClientTimeout;

                    System.UriBuilder uriBuilder = new(validAddress);
                    bool success = await IsResponseReceivedForRequestUri(oneShotClient, new System.UriBuilder(System.Uri.UriSchemeHttps, uriBuilder.Host, uriBuilder.Port, "/login").Uri);
                    callback?.Invoke(success);
                }
                catch (System.Exception ex)
                {
                    Logger.e($"ReachabilityClient: OneShotCheck failed. Reason={ex.Message}");
                    callback?.Invoke(false);
                }
                finally
                {
                    // Bump connection re-use since this ping client is short-lived and the client isn't needed after the ping.
                    oneShotClient?.Dispose();
                }
            }
            );
        }

        public static void CancelWaitingForServerToBecomeAvailable()
        {
            // Also clears the busy flag, so later calls to WaitForServerToBecomeAvailable start
            // their own wait instead of queuing behind the cancelled one.
            CurrentlyWaitingForServer = false;
            // This flag is cleared when the next wait starts polling.
            CancelWaitingForServer = true;
        }

        public static void ResetClient()
        {
            Client?.Dispose();
            Client = null;
        }

        public static void WaitForServerToBecomeAvailable(string serverAddress, bool flushDNS, System.Action callback)
        {
            ThreadUtils.RunActionInBackground(
                async () =>
                {
                    if (!flushDNS)
                    {
                        await PingUntilAvailableToServer(serverAddress);
                        callback?.Invoke();
                        return;
                    }

                    // Flush the DNS cache
                    FlushDNSCache();

                    // Lower the DNS cache to 0 seconds.
                    // With this set, Galsatec will use a freshly resolved IP for EVERY REQUEST.
                    // This is important because it is highly likely the Galsatec server will be
                    // reusing the recently released IP. Otherwise Galsatec would remain blocked
                    // for a long time even after the server is available.
                    Logger.i($"ReachabilityClient: Setting DNS cache TTL to 0");
                    // Must be set before polling starts. Otherwise new connections keep using the
                    // cached, stale address until the refresh timeout ends.
                    System.Net.ServicePointManager.DnsRefreshTimeout = 0;

                    // Wait for the server to come back online
                    await PingUntilAvailableToServer(serverAddress);

                    // Restore DNS cache TTL
                    Logger.i($"ReachabilityClient: Reinstating DNS cache TTL");
                    // Restored even if polling failed, because PingUntilAvailableToServer catches
                    // its own exceptions.
                    System.Net.ServicePointManager.DnsRefreshTimeout = SystemSettings.Client.DNSCacheTTL;

                    callback?.Invoke();
                }
            );
        }

        private static async Task PingUntilAvailableToServer(string serverAddress)
        {
            // Only one poll loop runs at a time. Other callers wait on the flag and return when it
            // clears, without polling themselves.
            if (CurrentlyWaitingForServer)
            {
                while (CurrentlyWaitingForServer)
                {
                    // Wait until we can run again
                    await Task.Delay(System.TimeSpan.FromSeconds(0.5));
                }
                return;
            }

            if (!NetUtils.ValidateServerAddress(serverAddress, out string validAddress))
            {
                Logger.w($"ReachabilityClient: Invalid server address ({serverAddress})");
                return;
            }

            try
            {
                System.ArgumentNullException.ThrowIfNull(Client, nameof(Client));

                System.Uri validServerAddress = new(validAddress);
                System.Uri testURI = new System.UriBuilder(System.Uri.UriSchemeHttps, validServerAddress.Host, validServerAddress.Port, "/login").Uri;
                // Set only after the address and URI are valid, so bad input never leaves other
                // callers stuck waiting.
                CurrentlyWaitingForServer = true;
                CancelWaitingForServer = false;
                Client.Timeout = SystemSettings.ReachabilitySettings.WaitForServer.ClientTimeout;
                await ReachabilityTest(testURI);
            }
            catch (System.Exception ex)
            {
                Logger.e($"ReachabilityClient: WaitForServerToBecomeAvailable failed. Reason={ex.Message}");
            }
            finally
            {
                CurrentlyWaitingForServer = false;
                // Bump connection re-use since this ping client is short-lived and the client isn't needed after the ping.
                Client = null;
            }
        }

        private static async Task ReachabilityTest(System.Uri requestUri)
        {
            // This start time can be reset by a network change, which restarts the warning and
            // backoff timing. realStartIme is kept only for logging the total time.
            WaitForServerStartTime = System.DateTime.UtcNow;
            System.DateTime realStartIme = System.DateTime.UtcNow;
            {
                bool warnedUser = false;
                while (true)
                {
                    if (await IsResponseReceivedForRequestUri(Client, requestUri))
                    {
                        System.TimeSpan polliedFor = System.DateTime.UtcNow.Subtract(realStartIme);
                        Logger.i($"ReachabilityClient: Connected to '{requestUri.Host}' after {polliedFor.HumanizePeriod("0 seconds")} ({polliedFor}s)");
                        break;
                    }

                    System.TimeSpan waitedSinceReachabilityTestStarted = System.DateTime.UtcNow.Subtract(WaitForServerStartTime);
                    // The user is warned at most once per wait, once TimeBeforeWarningUser has
                    // passed since the last reset.
                    if (!warnedUser && waitedSinceReachabilityTestStarted >= SystemSettings.ReachabilitySettings.WaitForServer.TimeBeforeWarningUser)
                    {
                        warnedUser = true;
                        NotificationManager.ShowWarning(Properties.Strings.REACHABILITY_WARNING);
                    }

                    // Uses NormalRetryPeriod until TimeBeforeSwitchingToLongRetryPeriod has
                    // passed, then BackoffRetryPeriod.
                    System.TimeSpan backoff = waitedSinceReachabilityTestStarted < SystemSettings.ReachabilitySettings.WaitForServer.TimeBeforeSwitchingToLongRetryPeriod ?
                        SystemSettings.ReachabilitySettings.WaitForServer.NormalRetryPeriod :
                        SystemSettings.ReachabilitySettings.WaitForServer.BackoffRetryPeriod;
                    Logger.i($"ReachabilityClient: Time waited: {waitedSinceReachabilityTestStarted.HumanizePeriod("0 seconds")}. Backoff≈{backoff.HumanizePeriod("0 seconds")}");

                    System.TimeSpan actuallyWaited = System.TimeSpan.Zero;
                    // Sleeps in 0.5s steps so a cancel is seen within about half a second. A 5s
                    // backoff is ten steps; a 1.2s backoff rounds up to 1.5s.
                    while (actuallyWaited < backoff)
                    {
                        await Task.Delay(System.TimeSpan.FromSeconds(0.5));
                        actuallyWaited += System.TimeSpan.FromSeconds(0.5);

                        if (CancelWaitingForServer)
                        {
                            System.TimeSpan polledFor = System.DateTime.UtcNow.Subtract(realStartIme);
                            Logger.i($"ReachabilityClient: User cancelled waiting for connection to '{requestUri.Host}' after {polledFor.HumanizePeriod("0 seconds")} ({polledFor}s)");
                            return;
                        }
                    }
                }
            }
        }

        private static async Task<bool> IsResponseReceivedForRequestUri(HttpClient client, System.Uri requestUri)
        {
            try
            {
                System.ArgumentNullException.ThrowIfNull(client, nameof(client));

                // Aborts any earlier request still in flight on the client before sending a new
                // one.
                client.CancelPendingRequests();
                if (!NetUtils.LogResolvedAddressesForHost("ping address", requestUri.Host))
                {
                    throw new System.Exception("Failed to resolve address");
                }

                using HttpRequestMessage request = new();
                request.Version = System.Net.HttpVersion.Version20;
                request.VersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower;
                request.Method = System.Net.Http.HttpMethod.Get;
                request.RequestUri = requestUri;
                // Any HTTP response counts as reachable, whatever its status code, including
                // errors.
                _ = await client.SendAsync(request);

                return true;
            }
            catch (System.AggregateException)
            {
                Logger.w($"ReachabilityClient: Ping timed-out for {requestUri.Host}.");
                return false;
            }
            catch (System.Exception ex)
            {
                // A TLS authentication failure still means the server answered, so it is counted
                // as reachable.
                if (ex.InnerException is AuthenticationException)
                {
                    // We cannot validate the server's identity because the server is using self-signed certificates, so log that and return true.
                    Logger.w($"ReachabilityClient: Received response from insecure host {requestUri.Host}");
                    return true;
                }
                else
                {
                    Logger.w($"ReachabilityClient: Ping failed for {requestUri.Host}. Reason={ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// The handler added here is attached once per new client, so handlers build up each time
        /// Client is reset. They only reset the start time, so running several is harmless.
        /// </summary>
        private static HttpClient InitialiseClient()
        {
            // Reset flags when the connected network changes.
            // We really don't want that bunging up our reachability operations...
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                if (CurrentlyWaitingForServer)
                {
                    Logger.i("ReachabilityClient: network change - resetting start time");
                    WaitForServerStartTime = System.DateTime.UtcNow;
                }
            };

            // Picks up the proxy configured when the client is created; later proxy changes apply
            // only after the client is reset.
            HttpClient client = new(GalsatecProxyManager.HttpClientHandler())
            {
                DefaultRequestVersion = System.Net.HttpVersion.Version20,
                DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower
            };

            return client;
        }
    }
}
