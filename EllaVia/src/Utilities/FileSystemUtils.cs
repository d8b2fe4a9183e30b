/*
 * Builds a unique temporary file path from a URL's file name, deletes a file, and reads a file's
 * size. Each method catches its own exceptions: the path builder rethrows them as a general
 * Exception carrying the URL and the cause, while the other two return a sentinel instead of
 * failing.
 */
using System.IO;

namespace EllaVia.Utilities
{
    class FileSystemUtils
    {
        public static string TemporaryPathForUrl(string url)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(url, nameof(url));

                // A relative or malformed URL throws here, and the error is rewrapped below.
                Uri uri = new Uri(url);

                // Get the path and query part of the url, ignore the protocol, host, listening port, etc.
                string pq = uri.PathAndQuery;

                // Remove all url arguments, ex: remove ?arg=1&arg=2
                int indexOfQuestionMark = pq.IndexOf("?");
                if (indexOfQuestionMark >= 0)
                {
                    pq = pq.Remove(indexOfQuestionMark);
                }

                // Remove all the folders in the path, leave only the file name
                string fileName = Path.GetFileName(pq);
                string appTempDirectoryPath = Path.GetTempPath();
                return appTempDirectoryPath + Guid.NewGuid().ToString() + "." + fileName;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create temp path for '{url}. Error:{ex.Message}");
            }
        }


        public static bool DeleteFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return false;
            }
            try
            {
                // File.Delete does not throw for a missing file, so that case still returns true.
                File.Delete(filename);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static long FileSize(string filename)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(filename, nameof(filename));
                FileInfo fileInfo = new FileInfo(filename);
                return fileInfo.Length;
            }
            catch(Exception ex)
            {
                Logger.Debug($"EllaVia: Failed to determine file size of '{filename}'. Reason: {ex.Message}");
                // -1 separates failure, such as a missing file, from a real empty file of length
                // 0.
                return -1;
            }
        }
    }
}
