/*
 * Static helpers that convert between drive-letter paths and share-relative paths, choose and
 * check drive letters, create or delete directories, and turn server names into legal share and
 * drive names. The drive-letter helpers draw their candidates from
 * SystemSettings.Drive.Mount.SupportedDriveLetters and compare them with DriveInfo names, so an
 * entry counts as taken only when it has exactly the same text. Path mapping in both directions
 * depends on Configuration.DriveLetter. Many methods catch exceptions, log them through Logger,
 * and report failure as null, false or a callback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galsatec.Logging;
using Galsatec.Settings;

namespace Galsatec.Utils
{
    class DriveUtils
    {
        /// <summary>
        /// Maps a drive path to a share path. Returns null for blank input, input under three
        /// characters, a path off the configured drive when allowGalsatecDriveOnly is set, or a
        /// path with neither a drive letter nor a UNC prefix.
        /// </summary>
        public static string PathForDrivePath(string drivePath, bool allowGalsatecDriveOnly)
        {
            if (string.IsNullOrWhiteSpace(drivePath))
            {
                Logger.w("DriveUtils: Cannot parse empty path");
                return null;
            }

            // Trimming happens before the length check, so "  G:  " counts as two characters and
            // is rejected.
            drivePath = drivePath.Trim();
            if (drivePath.Length < 3)
            {
                Logger.w("DriveUtils: Cannot parse path without drive letter (" + drivePath + ")");
                return null;
            }

            if (allowGalsatecDriveOnly)
            {
                string driveLetter = Configuration.DriveLetter;
                if (string.IsNullOrEmpty(driveLetter))
                {
                    Logger.w("DriveUtils: Path does not include Galsatec drive letter (" + drivePath + ")");
                    return null;
                }

                // This is a case-insensitive prefix test. For example, with a configured letter of
                // "G:", both "g:\x" and "G:\x" pass.
                if (!drivePath.ToLower().StartsWith(driveLetter.ToLower()))
                {
                    Logger.w("DriveUtils: Path does not exist on Galsatec drive (" + drivePath + ")");
                    return null;
                }
            }


            // Reading index 1 is in range because the length is at least 3. The drive letter and
            // colon are dropped and the rest is kept, so "G:\Docs\a.txt" becomes "\Docs\a.txt".
            if (drivePath[1] == ':')  // Local drive with drive letter
                return drivePath.Substring(2, drivePath.Length - 2);
            else if (drivePath.StartsWith(@"\\")) // Unc path, network share
                return drivePath;

            Logger.w("DriveUtils: Path does is not a UNC path, and does not include a drive letter (" + drivePath + ")");
            return null;

        }

        /// <summary>
        /// This is the reverse of PathForDrivePath. It strips at most one leading separator
        /// character and then joins the result directly to Configuration.DriveLetter without adding
        /// any separator.
        /// </summary>
        public static string DrivePathForPath(string path)
        {
            if (path.StartsWith(SystemSettings.FileSystem.LocalPathSeparatorString))
                path = path.Substring(1, path.Length - 1);

            return Configuration.DriveLetter + path;
        }

        /// <summary>
        /// Passes the label to RegistryUtils.HKCU.SetValue under Explorer's MountPoints2 key with
        /// the value name _LabelFromReg. Any exception is logged as a warning and not rethrown, so
        /// callers get no failure signal.
        /// </summary>
        public static void SetVolumeLabel(string volumeLabel)
        {
            try
            {
                RegistryUtils.HKCU.SetValue("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\", "_LabelFromReg", volumeLabel);
            }
            catch (Exception e)
            {
                Logger.w("DriveUtils: Failed to update drive label. Reason=" + e.Message);
            }
        }


        /// <summary>
        /// Returns true only when creation and the permission change both succeed. An exception
        /// from any step is logged and turned into false.
        /// </summary>
        public static bool CreateDirectoryWithAttributes(string directory, FileAttributes attributes, bool deleteFirst = false)
        {
            try
            {
                // With deleteFirst set, the whole existing tree is removed before it is recreated.
                // If a later step throws, the method returns false and the old contents are
                // already gone.
                if (deleteFirst && Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }

                FileSystemUtils.CreateApplicationDirectory(directory, attributes);
                
                GalsatecUtils.SetFullAccessPermissionsForEveryone(directory);
                return true;
            }
            catch (Exception e)
            {
                Logger.e("Failed to create directory '" + directory + "'. Error=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns at once without waiting. The outcome arrives only through the optional callback,
        /// which is invoked exactly once on every path.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive, TimeSpan? delay = null, DeleteDirectoryCallback callback = null)
        {
            // For a null or missing path, the callback runs synchronously on the caller's thread
            // with true, before any background work is scheduled.
            if (path == null || !Directory.Exists(path))
            {
                Logger.i("DriveUtils: Folder is already deleted (" + path + ")");
                callback?.Invoke(true);
                return;
            }

            ThreadUtils.RunActionInBackground(() =>
            {
                // A null delay means the folder is deleted without waiting.
                TimeSpan delayTs = delay ?? TimeSpan.Zero;
                Logger.i($"DriveUtils: Deleting folder {path} after delay {delayTs}");
                // The delete and the callback run in the continuation after the delay ends. The
                // callback gets true on success and false for any exception from Directory.Delete,
                // for example when recursive is false and the folder is not empty.
                Task.Delay(delayTs).ContinueWith(thread =>
                {
                    try
                    {
                        Directory.Delete(path, recursive);
                        Logger.i("DriveUtils: Deleted folder " + path);
                       callback?.Invoke(true);
                    }
                    catch (Exception e)
                    {
                        Logger.w("DriveUtils: Failed to deleting stale folder " + path + ". Reason: " + e.Message);
                       callback?.Invoke(false);
                      
                    }

                });
            });
        }


        /// <summary>
        /// Returns false for null input and when the drive query fails, so an error is treated the
        /// same as a taken letter.
        /// </summary>
        public static bool IsDriveLetterAvailable(string driveLetter)
        {
            try
            {
                if (driveLetter == null)
                    return false;

                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    // This is an exact, case-sensitive comparison with DriveInfo.Name, for example
                    // "C:\". Input in another form, such as "C:" or "c:\", never matches and is
                    // reported as available.
                    if (drive.Name == driveLetter)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.e("IsDriveOnline:: failed to query drives. Error=" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Normalises user input to the supported entry's own text. The first character after
        /// trimming is compared, case-sensitively, with the first character of each supported
        /// entry, so " Z " returns the entry that starts with 'Z'. If nothing matches, the method
        /// returns null.
        /// </summary>
        public static string SanitiseDriveLetter(string driveLetter)
        {
            if (string.IsNullOrWhiteSpace(driveLetter))
                return null;

            char letter = driveLetter.Trim()[0];

            foreach (string supportedDriveLetter in SystemSettings.Drive.Mount.SupportedDriveLetters)
            {
                if (letter == supportedDriveLetter[0])
                    return supportedDriveLetter;
            }

            Logger.e("DriveUtils:: Unsupported drive letter: '" + driveLetter + "'");
            return null;
        }

        public static string GetFirstAvailableDriveLetter()
        {
            List<string> letters = AvailableDriveLetters();
            if (letters?.Count > 0)
            {
                // After reversing, the last entry in the supported list that is still free is
                // returned.
                letters.Reverse();  // Prefer Z:, then Y: etc
                return letters[0];
            }
            return null;
        }

        /// <summary>
        /// An invalid name makes the DriveInfo constructor throw, which is caught and reported as
        /// offline.
        /// </summary>
        public static bool IsDriveOnline(string driveLetter)
        {
            try
            {
                DriveInfo drive = new DriveInfo(driveLetter);
                return drive.IsReady;
            }
            catch (Exception e)
            {
                Logger.e("IsDriveOnline:: failed to query drives. Error=" + e.Message);
                return false;
            }
        }



        public static List<string> AvailableDriveLetters()
        {
            // Copying the supported list keeps the Remove calls below from altering the settings
            // collection.
            List<string> letters = new List<string>(SystemSettings.Drive.Mount.SupportedDriveLetters);
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    letters.Remove(drive.Name);
                }
            }
            catch (Exception e)
            {
                // On failure, the method returns whatever is left after the removals that already
                // ran, which may be the full supported list.
                Logger.e("AvailableDriveLetters:: Failed to retrieve drive list: " + e.Message);
            }
            return letters;
        }

        /// <summary>
        /// Swaps each of nine characters for a similar-looking Unicode character, so the name looks
        /// the same but no longer contains them. Other characters are left as they are, and blank
        /// input returns null.
        /// </summary>
        public static string LegaliseShareName(string sharename)
        {
            if (string.IsNullOrWhiteSpace(sharename))
                return null;

            return sharename
                .Replace(":", "：") 	 // U+FF1A
                .Replace("<", "˂")  	 // U+02C2
                .Replace(">", "˃")		 // U+02C3
                .Replace("\"", "＂")     // U+FF02
                .Replace("/", "⁄")	  	 // U+2044
                .Replace("\\", "⧵")   	 // U+29F5
                .Replace("|", "¦")	  	 // U+00A6
                .Replace("?", "？")     // U+FF1F
                .Replace("*", "✳");   	 // U+2733
        }

        /// <summary>
        /// Legalises the server name first, then passes it to MimeUtils.NameForFile only when a
        /// MIME type is given.
        /// </summary>
        public static string GetDriveNameForServerName(string serverName, string mimeType)
        {
            string driveName = LegaliseServerNameForDriveName(serverName);
            if (mimeType != null)
            {
                driveName = MimeUtils.NameForFile(driveName, mimeType);
            }
            return driveName;
        }


        private static string LegaliseServerNameForDriveName(string fileName)
        {
            if (fileName == null || string.IsNullOrWhiteSpace(fileName))
            {
                return SystemSettings.FileSystem.Reserved.InvalidNamesReplacement;
            }

            // The order matters: reserved characters and reserved suffixes and postfixes are
            // replaced first, so the reserved-name test below checks the cleaned name.
            fileName = SystemSettings.FileSystem.Reserved.Characters.Replace(fileName, SystemSettings.FileSystem.Reserved.CharactersReplacement);
            fileName = SystemSettings.FileSystem.Reserved.Suffixes.Replace(fileName, SystemSettings.FileSystem.Reserved.PostAndSuffixesReplacement);
            fileName = SystemSettings.FileSystem.Reserved.Postfixes.Replace(fileName, SystemSettings.FileSystem.Reserved.PostAndSuffixesReplacement);
            
            if (SystemSettings.FileSystem.Reserved.Names.IsMatch(fileName))
            {
                fileName = SystemSettings.FileSystem.Reserved.NamesPrefix + fileName;  // Can't be exact match to reserved file, but we shouldn't replace everything with prefix
            }

            fileName = SystemSettings.FileSystem.Reserved.InvalidNames.Replace(fileName, SystemSettings.FileSystem.Reserved.InvalidNamesReplacement);

            // This covers the case where the earlier replacements leave an empty string.
            if (fileName.Length == 0)
            {
                fileName = SystemSettings.FileSystem.Reserved.InvalidNamesReplacement;
            }

            return fileName;
        }

    }
}
