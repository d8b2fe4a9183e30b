/*
 * Records which original file name ended up at a .tmp path when a file is moved there, so later
 * lookups on that .tmp path can report the original name. MovedFileAtPath stores an entry keyed by
 * the full temp path, and FilenameForFileAtPath reads it back and can drop it. Both accept a path
 * only when KeyForTempFileAtPath finds that its extension is exactly ".tmp". The map is one static
 * dictionary shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galsatec.Logging;

namespace Galsatec.Managers.Trash
{
    /// <summary>
    /// Maps a temporary (.tmp) file path to the name of the file that was moved to it
    /// </summary>
    internal class TempFileMapper
    {
        #region Private: Static: Properties

        /// <summary>
        /// Keyed by the full .tmp path exactly as passed in, with no normalisation, and valued by
        /// the original file name only, without its directory.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new();

        #endregion


        #region Public: Static: Methods

        /// <summary>
        /// Returns the stored name for a mapped .tmp path, and otherwise returns the input path
        /// unchanged. With remove set, the entry is consumed, so a second call for the same path
        /// returns the path itself.
        /// </summary>
        public static string FilenameForFileAtPath(string path, bool remove)
        {
            // Check: Path == temp path
            if (KeyForTempFileAtPath(path) is not string key)
            {
                return path;
            }

            // Check: Mapping
            if (Map.TryGetValue(key, out string? filename))
            {
                // Cleanup
                if (remove)
                {
                    try
                    {
                        Map.Remove(key);
                    }
                    catch (Exception e)
                    {
                        Logger.w($"TempFileMapper: Failed to remove mapping('{key}'). Reason: {e.Message}");
                    }
                }

                // Return
                Logger.i($"TempFileMapper: Mapped '{path}' -> '{filename}' (remove:{remove})");
                return filename;
            }

            return path;
        }

        /// <summary>
        /// Returns true only when a new entry was added. A second move onto the same .tmp path
        /// makes Dictionary.Add throw, which lands in the catch, returns false and keeps the first
        /// name.
        /// </summary>
        public static bool MovedFileAtPath(string path, string? destination)
        {
            // Check: Path exists
            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.w($"TempFileMapper: Ignoring move - null path for destination: '{destination}'");
                return false;
            }

            // Check: Destination is temp path
            if (KeyForTempFileAtPath(destination) is not string key)
            {
                return false;
            }

            // Add
            try
            {
                // For example, path C:\a\report.docx with destination C:\a\~x.tmp stores the key
                // C:\a\~x.tmp mapped to report.docx.
                string filename = Path.GetFileName(path);

                Map.Add(key, filename);
                Logger.i($"TempFileMapper: Added - '{key}' -> '{filename}'");

                return true;
            }
            catch (Exception e)
            {
                Logger.w($"TempFileMapper: Failed to GetFileName('{path}'). Reason: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so 'file.TMP' gives null. A null path has
        /// a null extension and also gives null.
        /// </summary>
        private static string? KeyForTempFileAtPath(string? path)
        {
            try
            {
                if (string.Equals(Path.GetExtension(path), ".tmp"))
                {
                    return path;
                }

                return null;
            }
            catch (Exception e)
            {
                Logger.w($"TempFileMapper: Failed to GetExtension('{path}'). Reason: {e.Message}");
                return null;
            }
        }

        #endregion
    }

}
