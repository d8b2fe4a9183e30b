/*
 * Downloads files over HTTP for the updater: the appcast, and the update installer, which is then
 * checked by UpdateVerifier against the configured public key. The public methods block the
 * calling thread and report failure by returning an Exception instead of throwing; null means
 * success. All requests share one lazily built HttpClient whose proxy comes from
 * Updater.Manager.Proxy. InvalidateProxy drops that client so the next request rebuilds it with
 * the current proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace EllaVia
{
    class NetClient
    {
        
        public static void InvalidateProxy()
        {
            Logger.Debug("EllaVia: Invalidated Proxy");
            // Clearing both makes the HttpClient getter rebuild on the next request; Updater's
            // Proxy setter calls this on every change.
            CachedWebProxy = null;
            CachedHttpClient = null;
        }

        public static Exception DownloadAppcast(string appcastUrl,
            string destination)
        {
            try
            {
                Logger.Debug($"EllaVia: Downloading appcast '{appcastUrl}'");
                
                // The async download runs on the thread pool while this thread waits for it.
                // DownloadFileAsync returns false instead of throwing, so the exact cause appears
                // only in its debug log.
                bool didDownload = Task.Run(() =>
                        DownloadFileAsync(appcastUrl, destination))
                    .GetAwaiter().GetResult();
                if (!didDownload)
                {
                    throw new Exception($"Failed to download appcast from '{appcastUrl}'");
                }
                Logger.Debug($"EllaVia: Successfully downloaded appcast '{destination}'");
                
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        public static Exception DownloadUpdateInAppcast(Appcast appcast,
            string destination)
        {

            string downloadUrl;
            try
            {
                if (appcast == null)
                {
                    throw new InvalidDataException("Null appcast");
                }
                downloadUrl = appcast?.UpdateItem?.DownloadUrl;
                if (downloadUrl == null)
                {
                    throw new InvalidDataException("Null appcast.UpdateItem.DownloadUrl");
                }
                
                Logger.Debug($"EllaVia: Downloading update '{downloadUrl}'");
                
                bool didDownload = Task.Run(() =>
                        DownloadFileAsync(downloadUrl, destination))
                    .GetAwaiter().GetResult();
                if (!didDownload)
                {
                    throw new FileNotFoundException($"Failed to download update from '{downloadUrl}'");
                }
                
                Logger.Debug($"EllaVia: Checking update '{downloadUrl}'");
                // Verification reads the file already written to destination, so a failed check
                // leaves the file there; UpdateChecker deletes it afterwards.
                Exception error = UpdateVerifier.Manager.Verify(destination,
                    appcast, Configuration.Manager.PublicRSAKey);
                if (error != null)
                {
                    // Keeps the verifier's message, wrapped as InvalidDataException, so callers
                    // see e.g. "Invalid update file: Wrong file size".
                    throw new InvalidDataException("Invalid update file: " +
                                                   error.Message);
                }
                
                Logger.Debug($"EllaVia: Successfully downloaded update '{destination}'");
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        
        
        // Private
        
        private static WebProxy CachedWebProxy { get; set; }
        /// <summary>
        /// Shared by every download until InvalidateProxy clears it.
        /// </summary>
        private static HttpClient CachedHttpClient { get; set; }

        // Built on first use after each InvalidateProxy, with Updater.Manager.Proxy (none: the system proxy).
        private static HttpClient HttpClient
        {
            get
            {
                if (CachedHttpClient == null)
                {
                    string proxy = Updater.Manager.Proxy;
                    CachedWebProxy = proxy == null ? null : new WebProxy(proxy);
                    CachedHttpClient = new HttpClient(new HttpClientHandler { Proxy = CachedWebProxy });
                }
                return CachedHttpClient;
            }
        }
        
        private static async Task<bool> DownloadFileAsync(string url,
            string destination)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(url, nameof(url));
                ArgumentNullException.ThrowIfNull(destination,
                    nameof(destination));
            
                // Set on the shared client's default headers, so it applies to this and every
                // later request, asking caches not to serve a stored copy.
                HttpClient.DefaultRequestHeaders.CacheControl =
                    new CacheControlHeaderValue { NoCache = true };
                // ResponseHeadersRead returns once the headers arrive, so the body streams
                // straight into the file instead of being buffered in memory first.
                using (HttpResponseMessage response =
                       await HttpClient.GetAsync(url,
                           HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            $"Web responded with: {response.StatusCode}");
                    }
                
                    // GetDirectoryName gives an empty string for a bare file name; then the file
                    // is written relative to the working directory and no directory is created.
                    string directory = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(directory) &&
                        !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                
                    using (FileStream fileStream = File.OpenWrite(destination))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure ends here and becomes false, including a null argument, a
                // non-success status, or a file error.
                Logger.Debug($"EllaVia: Failed to download file from '{url}'. Reason: {ex.Message}");
                return false;
            }
        }
        
    }
}
