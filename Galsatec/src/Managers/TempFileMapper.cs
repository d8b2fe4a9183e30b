/*
 * Remembers, for each move onto a path with a ".tmp" extension, the file name the move came from,
 * keyed by that full temporary path in one static dictionary. MovedFileAtPath records the pair.
 * FilenameForFileAtPath later returns the remembered name, optionally dropping it, and hands back
 * any other path unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Galsatec.Logging;

namespace Galsatec.Managers
{
    class TempFileMapper
    {
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>();

        //  Public statics
        public static string FilenameForFileAtPath(string path, bool remove)
        {
            string key = KeyForTempFileAtPath(path);

            // A hit returns only the original file name, not a path: moving "C:\d\a.docx" to
            // "C:\d\x1.tmp" and then looking up "C:\d\x1.tmp" gives "a.docx".
            if (key is not null && Map.TryGetValue(key, out string filename))
            {
                if (remove)
                {
                    try
                    {
                        Map.Remove(key);
                    }
                    catch (System.Exception exception)
                    {
                        Logger.w("TempFileMapper: Failed to remove mapping('" + key + "'). Reason: " + exception.Message);
                    }
                }

                Logger.i($"TempFileMapper: Mapped '{path}' -> '{filename}' (remove:{remove})");

                return filename;
            }
            else
            {
                return path;
            }
        }

        public static bool MovedFileAtPath(string path, string destination)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.w("TempFileMapper: Ignoring move - null path for destination: '" + destination + "'");
                return false;
            }

            // The key comes from the destination, so only moves onto .tmp paths are recorded.
            string key = KeyForTempFileAtPath(destination);

            if (key is null)
            {
                return false;
            }

            try
            {
                string filename = Path.GetFileName(path);
                // Add throws when the destination is already mapped; the catch returns false and
                // keeps the earlier name.
                Map.Add(key, filename);
                Logger.i($"TempFileMapper: Added - '{key}' -> '{filename}'");
                return true;
            }
            catch (System.Exception exception)
            {
                Logger.w("TempFileMapper: Failed to GetFileName('" + path + "'). Reason: " + exception.Message);
                return false;
            }
        }

        // Private statics

        private static string KeyForTempFileAtPath(string path)
        {
            try
            {
                // Ordinal, case-sensitive compare: ".TMP" does not match, and a null path gives a
                // null extension and so no key.
                if (string.Equals(Path.GetExtension(path), ".tmp"))
                {
                    return path;
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception exception)
            {
                Logger.w("TempFileMapper: Failed to GetExtension('" + path + "'). Reason: " + exception.Message);
                return null;
            }
        }
    }
}
