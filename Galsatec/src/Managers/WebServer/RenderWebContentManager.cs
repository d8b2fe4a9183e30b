/*
 * Produces the placeholder page written to the drive for an HTML file, and works out where that
 * page should send the browser. PopulateCache writes a small page, padded to a fixed size, whose
 * script redirects to the local Kestrel server's /render/html endpoint with the file name in the
 * query. KestrelServer then calls RedirectToAppliance, which looks up the file and its share, asks
 * GalsatecClient for a token-bearing appliance URL and maps each kind of failure to an HTTP
 * status. IsRenderWebContentFile and CalculateContentSizeForFile decide which files get this
 * treatment and what size they report.
 */
using DokanNet;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Galsatec.Managers.WebServer
{
    class RenderWebContentManager
    {
        /// <summary>
        /// Given a path on the drive, return a redirect URL for its Galsatec appliance page ('/files/[driveid]/[filepath]')
        /// that can be used to open it in a browser.
        /// </summary>
        public static async Task<RedirectResult> RedirectToAppliance(string drivePath)
        {
            try
            {
                // ArgumentNullException is an ArgumentException, so a blank path, like the
                // non-HTML check below, ends in the 415 branch.
                if (string.IsNullOrWhiteSpace(drivePath)) throw new ArgumentNullException(drivePath);

                // Ensure Galsatec knows about this drive
                GalsatecFile file = FileSystemCache.GetFile(drivePath) as GalsatecFile ?? throw new FileNotFoundException("Could not find file");
                if (!file.IsRenderWebContent) throw new ArgumentException("Not an html file");
                GalsatecShare share = FileSystemManager.ShareForId(file.ShareId) ?? throw new DriveNotFoundException("Share not found");

                // One day in minutes, 1440, sent to the server as the ttl form field.
                int ttl = (int)TimeSpan.FromDays(1).TotalMinutes;
                Logger.i($"HTMLRender[Open] Opening {drivePath}");
                string url = GalsatecClient.GetServerUriForPath($"/files/{share.ShareId}{file.ServerPath}", null).ToString();
                PostData formParams = new PostData();
                formParams.Add("ttl", $"{ttl}");

                // GalsatecClient.WebRedirectWithAuthTokenForUrl creates a redirect URL to our web appliance
                var tcs = new TaskCompletionSource<RedirectResult>();
                // The client reports through callbacks rather than a return value, so a
                // TaskCompletionSource turns whichever callback fires into the awaited result. A
                // token failure becomes a 503 carrying the server's reason.
                await GalsatecClient.WebRedirectWithAuthTokenForUrl(url, formParams,
                    redirectUrl =>
                    {
                        Logger.i($@"HTMLRender[Open] Redirecting {StringUtils.SensitiseURL(redirectUrl, ["token"])}");
                        tcs.SetResult(RedirectResult.Success(redirectUrl));
                    },
                    error =>
                    {
                        Logger.e($@"HTMLRender[Open] Failed to get web token for '{file.ServerPath}'. Reason:
{error.Reason}");
                        tcs.SetResult(RedirectResult.Failure(HttpStatusCode.ServiceUnavailable, error.Reason));
                    }
                );
                return await tcs.Task;
            }
            catch (ArgumentException e)
            {
                // Catch order matters here. ArgumentException covers the blank-path and non-HTML
                // cases and maps to 415, the two not-found types map to 404, and anything else
                // thrown in the try falls through to 400.
                Logger.w($"HTMLRender[Open] Failed to open '{drivePath}'. Reason: {e.Message}");
                return RedirectResult.Failure(HttpStatusCode.UnsupportedMediaType, e.Message);
            }
            catch (DriveNotFoundException e)
            {
                Logger.w($"HTMLRender[Open] Failed to open '{drivePath}'. Reason: {e.Message}");
                return RedirectResult.Failure(HttpStatusCode.NotFound, e.Message);
            }
            catch (FileNotFoundException e)
            {
                Logger.w($"HTMLRender[Open] Failed to open '{drivePath}'. Reason: {e.Message}");
                return RedirectResult.Failure(HttpStatusCode.NotFound, e.Message);
            }
            catch (Exception e)
            {
                Logger.e($"HTMLRender[Open] Failed to open '{drivePath}'. Reason: {e.Message}");
                return RedirectResult.Failure(HttpStatusCode.BadRequest, e.Message);
            }
        }

        /// <summary>
        /// Writes the placeholder page for fileName to cachePath unless a copy written within the
        /// last minute exists, and returns true in both cases. Any failure is logged and rethrown,
        /// so false is never returned.
        /// </summary>
        public static bool PopulateCache(GalsatecShare share, string serverPath, string fileName, string cachePath)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(share, nameof(share));
                ArgumentNullException.ThrowIfNull(serverPath, nameof(serverPath));
                
                // Reuse the cached content if it was written within the last minute
                if (File.Exists(cachePath)) {
                    FileInfo fileInfo = new FileInfo(cachePath);
                    TimeSpan elapsed = DateTime.UtcNow.Subtract(fileInfo.LastWriteTimeUtc);
                    // For example, a file last written 45 seconds ago is reused, while one written
                    // 90 seconds ago is rewritten with a fresh page.
                    if (elapsed <= TimeSpan.FromMinutes(1))
                    {
                        Logger.w($"HTMLRender[Access] Using cache ({(int)elapsed.TotalSeconds} seconds old): {fileName}");
                        return true;
                    }
                    else
                    {
                        Logger.w($"HTMLRender[Access] Cache expired ({(int)elapsed.TotalSeconds} seconds old): {fileName}");
                    }
                }

                // Create the cached content
                int port = KestrelServer.Manager.PortNumber;
                // -1 is the value KestrelServer sets when its startup fails, so no page is written
                // that would point at a dead address.
                if (port == -1)
                {
                    throw new Exception($"Our local kestrel server is not available");
                }

                // URL-encode the path to avoid issues with spaces or special characters
                string encodedPath = WebUtility.UrlEncode(fileName);
                string redirectUrl = $"http://localhost:{port}/render/html?path={encodedPath}";

                string content = GetContentForFile(fileName, redirectUrl);
                File.WriteAllText(cachePath, content);
                Logger.w($"HTMLRender[Access] Created: {fileName}");
                return true;
            }
            catch (Exception e)
            {
                Logger.e($"HTMLRender[Access] Failed to create {fileName}. Reason:\n{e}");
                throw;
            }
        }

        /// <summary>
        /// A null share fails the property pattern and returns false, and so does a null extension.
        /// The extension is matched with its leading dot and without regard to case, so '.HTM'
        /// qualifies but 'html' does not.
        /// </summary>
        public static bool IsRenderWebContentFile(GalsatecShare share, string? filenameExtension)
        {
            if (share is { IsRenderWebContent: true })
            {
                switch (filenameExtension?.ToLower())
                {
                    case ".html":
                    case ".htm":
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the same fixed size that GetContentForFile pads every page to, whatever the
        /// arguments.
        /// </summary>
        public static long CalculateContentSizeForFile(string filename, string serverPath)
        {
            return SystemSettings.RenderWebContent.MaxContentSize;
        }

        // Private

        private static string GetContentForFile(string filename, string redirectUrl)
        {
            // Only the last path segment appears in the page title, where it is HTML-encoded.
            string? htmlFilename = Path.GetFileName(filename) ?? Strings.FILE;
            // The page tries the redirect as soon as it loads. If the browser is still on the page
            // after 2000 ms, it swaps the loading text for a manual link to the same URL.
            string content =
                $@"<!DOCTYPE html>
<html>
<head>
  <title>Galsatec - {WebUtility.HtmlEncode(htmlFilename)}</title>
  <style>
    #loading {{
      font-family: sans-serif;
      font-size: 16px;
      color: #333;
    }}
    #fallback {{
      display: none;
      font-family: sans-serif;
      font-size: 16px;
      color: #333;
    }}
  </style>
  <script>
    window.onload = function () {{
      const redirectUrl = ""{redirectUrl}"";

      // Try redirecting immediately
      try {{
        window.location = redirectUrl;
      }} catch (e) {{
        console.warn(""Redirection failed:"", e);
      }}

      // If redirection hasn't happened in 2 seconds, show fallback message
      setTimeout(function () {{
        document.getElementById(""loading"").style.display = ""none"";
        document.getElementById(""fallback"").style.display = ""block"";
      }}, 2000);
    }};
  </script>
</head>
<body>
  <div id=""loading"">Loading, please wait...</div>
  <div id=""fallback"">
    If you are not redirected automatically, <a href=""{redirectUrl}"">click here</a>.
  </div>
</body>
</html>";
            // Newline padding brings the page to at least MaxContentSize characters, which matches
            // the size CalculateContentSizeForFile reports; a longer page is left as it is.
            return content.PadRight(SystemSettings.RenderWebContent.MaxContentSize, '\n');
        }
    }
}
