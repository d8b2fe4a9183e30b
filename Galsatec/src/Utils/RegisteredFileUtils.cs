/*
 * Turns a registered file into an http or https address and opens it in the system browser,
 * returning true only when the browser is started. Open picks one of three routes. A .webloc file
 * is read for its first <string> value, and a file with no FileItem or no Google Suite link is
 * read as a local shortcut for its first absolute URL. Otherwise the link is requested through
 * GalsatecClient. Every route passes its address through IsWebUrl, and a missing, unreadable or
 * non-web address gives false rather than an exception.
 */
using System;
using System.IO;

using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.UI;
using Galsatec.Settings;

namespace Galsatec.Utils
{
    internal class RegisteredFileUtils
    {
        public static bool Open(string path, FileItem file)
        {
            if (path == null)
            {
                Logger.e("OpenRegisteredFile:: Ignoring null path"); // shouldn't really happen
                return false;
            }

            // get the extension for the file ... this should always be defined 
            // as it's the item type that we're actually checking ..
            string extension = Path.GetExtension(path);
            // GetExtension gives an empty string, not null, for a path with no extension, so such
            // files still reach the Google Suite branches below.
            if (extension == null)
                return false;

            // Check for local '.webloc' file first and open its URL in the browser
            if (string.Equals(extension, ".webloc", StringComparison.OrdinalIgnoreCase))
                return OpenWebLocationFile(path);
            
            // Next, check for local Google Suite files
            else if (file == null || file.ItemGoogleSuiteLink == null)
                return OpenGoogleSuiteFile(path); 

            // Otherwise we should get a link to the online Google Suite version of the file and open it using google over HTTP
            return OpenGoogleSuiteFile(path, file);
        }
        private static bool OpenWebLocationFile(string path)
        {
            string url = ExtractUrlFromWebLocation(path);
            if (url == null)
                return false;
            if (!IsWebUrl(url))
            {
                Logger.w("OpenWebLocationFile:: Ignoring non-web URL: " + url);
                return false;
            }

            Logger.i("OpenWebLocationFile:: Opening URL: " + url);
            return ProcessUtils.StartBrowserWithUrl(url);
        }
        private static bool OpenGoogleSuiteFile(string path)
        {
            string url = ExtractUrlFromLocalGoogleSuiteFile(path);
            if (url == null)
                return false;
            if (!IsWebUrl(url))
            {
                Logger.w("OpenGoogleSuiteFile:: Ignoring non-web URL: " + url);
                return false;
            }

            Logger.i("OpenGoogleSuiteFile:: Opening URL: " + url);
            return ProcessUtils.StartBrowserWithUrl(url);
        }
        private static bool OpenGoogleSuiteFile(string path, FileItem file)
        {
            if (file == null)
                return false;

            // The callbacks write to this captured local, which is read right after
            // GetGoogleSuitePath returns. The link is opened only if the success callback has run
            // by then; the failure callback only logs, leaving the local null and the result
            // false.
            GoogleSuiteLink googleLink = null;
            GalsatecClient.GetGoogleSuitePath(file
                , (GoogleSuiteLink link) => // the Success Callback
                {
                    googleLink = link;
                }
                , (GalsatecError error) => // the Failure Callback
                {
                    Logger.e("OpenGoogleSuiteFile:: Failed to retrieve link for: " + file.ItemName + ", error=" + error);
                });

            if (googleLink != null && googleLink.IsValid && IsWebUrl(googleLink.Url))
            {
                Logger.i("OpenGoogleSuiteFile:: Opening URL: " + googleLink.Url);
                return ProcessUtils.StartBrowserWithUrl(googleLink.Url);
            }
            return false;
        }

        /// <summary>
        /// Only absolute URIs with an http or https scheme pass; a relative path or a file or
        /// mailto URI returns false.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Scans line by line and returns the text between the first &lt;string&gt; on a line and
        /// the next &lt;/string&gt; on that same line, so '&lt;string&gt;abc&lt;/string&gt;' yields
        /// 'abc'. A tag split across lines is skipped, no match gives null, and read errors are
        /// logged and give null.
        /// </summary>
        private static string ExtractUrlFromWebLocation(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        int startIndex = line.IndexOf("<string>");
                        if (startIndex != -1)
                        {
                            line = line.Substring(startIndex + "<string>".Length);
                            int endIndex = line.IndexOf("</string>");
                            if (endIndex != -1)
                                return line.Substring(0, endIndex);
                        }
                        line = sr.ReadLine();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.e("ExtractUrlFromWebLocation:: Failed to parse: " + path + ", error=" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// A leading URL= prefix is removed from each line, ignoring case, and the rest is tried as
        /// a URI. The first absolute one is returned even if it is not http or https, which then
        /// makes Open return false. Lines that don't parse are logged and skipped.
        /// </summary>
        private static string ExtractUrlFromLocalGoogleSuiteFile(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                            line = line.Substring("URL=".Length);
                        try
                        {
                            // use a try because the creation of the Uri may throw an exception ...
                            Uri result = new Uri(line);
                            if (result != null && result.IsAbsoluteUri)
                                return result.AbsoluteUri;
                        }
                        catch (Exception ex)
                        {
                            Logger.w("ExtractUrlFromLocalGoogleSuiteFile: Invalid URL: '" + line + "', error=" + ex.Message);
                        }
                        line = sr.ReadLine();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.e("ExtractUrlFromLocalGoogleSuiteFile:: Failed to parse: " + path + ", error=" + ex.Message);
                return null;
            }
        }
    }
}
