/*
 * Reads a culture name from the configured language file and applies it as the current thread's UI
 * culture; a missing file, no usable line or an unknown name leaves the culture unchanged and is
 * at most logged as a warning.
 */
using Galsatec.Logging;
using Galsatec.Settings;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Galsatec.Managers.i18n
{
    internal class LanguageManager
    {
        /// <summary>
        /// Only the calling thread's CurrentUICulture changes; other threads keep their own.
        /// </summary>
        public static void SwitchCultureFromFile()
        {
            string? regionCode = ReadRegionCodeFromFile();
            if (string.IsNullOrWhiteSpace(regionCode))
            {
                return;
            }

            try
            {
                // An unrecognised name throws here and is logged below instead of propagating.
                var newCulture = new CultureInfo(regionCode);
                Thread.CurrentThread.CurrentUICulture = newCulture;
                Logger.i("LANG[SWITCH] Changed to " + regionCode + " - " + newCulture.DisplayName);
            }
            catch (Exception e)
            {
                Logger.w("LANG[SWITCH] Failed to change to region code '" + regionCode + "'. Reason: " + e.Message);
            }
        }

        private static string? ReadRegionCodeFromFile()
        {
            try
            {
                if (!File.Exists(SystemSettings.Diagnostics.LanguageFilename))
                {
                    return null;
                }

                string[] lines = File.ReadAllLines(SystemSettings.Diagnostics.LanguageFilename);

                int lineNumber = 0;
                foreach (string rawLine in lines)
                {
                    lineNumber += 1;
                    // Lines are trimmed, blank lines and lines starting with # are skipped, and
                    // the first remaining line is returned whole, so "  fr-FR " gives "fr-FR".
                    string line = rawLine.Trim();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    if (line.StartsWith('#'))
                    {
                        continue;
                    }

                    return line;
                }
                Logger.w("LANG[READ] No region code found in language file");
                return null;
            }
            catch (Exception e)
            {
                Logger.w("LANG[READ] Failed to read language file. Reason: " + e.Message);
                return null;
            }
        }
    }
}
