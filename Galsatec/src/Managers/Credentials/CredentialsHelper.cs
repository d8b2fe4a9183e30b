/*
 * Strips stored token entries from every user.config file found under the base directory, except
 * the one belonging to the running version. RemoveTokensFromUserConfigFiles enumerates the files
 * and hands each to RemoveTokensFromUserConfigFile. That method reads all lines, truncates the
 * file and writes back only the lines outside token entries. IsCurrentUserConfigFile decides which
 * file is left untouched.
 */
using Galsatec.Logging;
using Galsatec.Settings;
using System;
using System.IO;
using System.Text;

namespace Galsatec.Managers.Credentials
{
    class CredentialsHelper
    {
        public static void RemoveTokensFromUserConfigFiles()
        {
            try
            {
                // Loop over all user.config files and remove tokens using UserConfigFiles class.

                Logger.i("Credentials[Migratev2]: Removing tokens from user.config files.");

                var userFilesDir = new DirectoryInfo(SystemSettings.BaseDirectory);
                // Searches every subdirectory recursively, so the config files of all installed
                // versions are found; an error during enumeration ends the whole pass in the outer
                // catch.
                var userConfigFiles = userFilesDir.EnumerateFiles("user.config", SearchOption.AllDirectories);

                foreach (var userConfigFile in userConfigFiles)
                {
                    // Each file has its own try/catch, so one unreadable file is logged and the
                    // loop moves on to the next.
                    RemoveTokensFromUserConfigFile(userConfigFile);
                }
            }
            catch (Exception ex)
            {
                Logger.e("Credentials[Migratev2]: Failed to remove tokens from user.config. Reason: " + ex.Message);
            }
        }

        private static void RemoveTokensFromUserConfigFile(FileInfo file)
        {
            try
            {
                // Relative path used only in log messages; if the path does not start with
                // BaseDirectory plus a backslash, the full path is logged instead.
                var shortPath = file.FullName.Replace(SystemSettings.BaseDirectory + "\\", "");

                if (IsCurrentUserConfigFile(file))
                {
                    Logger.i("Credentials[Migratev2]:   • Skipping current config: '" + shortPath + "'");
                    return;
                }

                Logger.i("Credentials[Migratev2]:   • Processing '" + shortPath + "'");

                // All lines are read into memory first because the FileMode.Create stream below
                // truncates the file to zero length.
                var currentLines = File.ReadAllLines(file.FullName);

                using var fileStream = new FileStream(file.FullName, FileMode.Create);

                // Zero means lines are being copied; a non-zero value counts lines inside a token
                // entry that is being dropped.
                int currentValueIndex = 0;
                foreach (var line in currentLines)
                {
                    if (line.Contains("name=\"AuthToken\"") || line.Contains("name=\"RefreshToken\""))
                    {
                        // Worked example: the key line sets 1 and is bumped to 2, the next line
                        // makes 3, the one after reaches 4 and resets to 0, so the key line and
                        // the two lines after it are all dropped.
                        currentValueIndex = 1; // line is the key, skip that line, assuming value is the next one
                    }

                    if (currentValueIndex > 0)
                    {
                        currentValueIndex++;
                        if (currentValueIndex == 4)
                        {
                            currentValueIndex = 0; // last line of the value, stop skipping
                        }
                    }
                    else
                    {
                        // Every kept line is rewritten as UTF-8 with a bare \n ending, whatever
                        // line endings the file had before.
                        var bytes = Encoding.UTF8.GetBytes(line + "\n");
                        fileStream.Write(bytes, 0, bytes.Length);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.e("Credentials[Migratev2]: Failed to remove tokens from " + file.FullName + ". Reason: " + ex.Message);
            }
        }

        private static bool IsCurrentUserConfigFile(FileInfo file)
        {
            var appVersion = Configuration.GetAppVersion();
            return file.FullName.EndsWith(@$"\{appVersion}.0\user.config");
        }
    }
}
