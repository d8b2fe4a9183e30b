/*
 * Holds the registry paths for the Galsatec Explorer context-menu commands and device settings,
 * plus the helpers that write and read them. Each Update method maps one command to its key. It
 * writes either menu text into the key's default value or a query string into its AppliesTo value,
 * through HKLMSetValue, or HKRootSetValue for the top menu. The write helpers log failures and
 * return false, and the Update methods discard that result. The read helper throws instead,
 * wrapping any error with the key path.
 */
using System;
using Microsoft.Win32;

namespace WelriNia
{
    class WindowsRegistry
    {
        internal class Keys
        {
            /// <summary>
            /// An empty value name addresses the key's default value; the write helpers show it as
            /// (Default) in their log lines.
            /// </summary>
            public static readonly string DefaultKey = @"";
            /// <summary>
            /// Value name written by every AQS method, each time with the caller's query string.
            /// </summary>
            public static readonly string AppliesToKey = "AppliesTo";

            /// <summary>
            /// Relative to HKLM, like every key below except GalsatecMenu.RegistryKey.
            /// </summary>
            private static readonly string CommandStoreKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\CommandStore\shell";
            /// <summary>
            /// Written through HKRootSetValue, with both its MUIVerb and its AppliesTo values.
            /// </summary>
            public class GalsatecMenu
            {
                public static readonly string RegistryKey = @"AllFileSystemObjects\shell\Galsatec";
            }
            public class Directory
            {
                /// <summary>
                /// Each command key is CommandStoreKey plus a backslash and the command's name, so
                /// this one resolves to ...\CommandStore\shell\Galsatec.RefreshDirectory under
                /// HKLM.
                /// </summary>
                public static readonly string RefreshKey = CommandStoreKey + @"\Galsatec.RefreshDirectory";
            }
            public class CustomFields
            {
                public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.CustomFields";
            }
            public class Bookmarks
            {
                public static readonly string AddRegistryKey = CommandStoreKey + @"\Galsatec.BookmarkAdd";
                public static readonly string DeleteRegistryKey = CommandStoreKey + @"\Galsatec.BookmarkDelete";
            }
            public class VersionControl
            {
                public static readonly string CheckInRegistryKey = CommandStoreKey + @"\Galsatec.CheckIn";
                public static readonly string CheckOutRegistryKey = CommandStoreKey + @"\Galsatec.CheckOut";
                public static readonly string DetailsRegistryKey = CommandStoreKey + @"\Galsatec.Details";
            }
            public class OpenOfficeCloudDocumentWithBrowser
            {
                public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.EditOfficeWithBrowser";
            }
            public class OpenOfficeCloudDocumentWithLocalApp
            {
                public static readonly string RegistryKey = CommandStoreKey + @"\Galsatec.EditOfficeWithLocal";
            }
            public class Duplicate
            {
                public static readonly string ItemRegistryKey = CommandStoreKey + @"\Galsatec.Duplicate";
                public static readonly string InRegistryKey = CommandStoreKey + @"\Galsatec.DuplicateIn";
            }
            public class OfflineFiles
            {
                public static readonly string AddRegistryKey = CommandStoreKey + @"\Galsatec.OfflineAdd";
                public static readonly string RemoveRegistryKey = CommandStoreKey + @"\Galsatec.OfflineRemove";
                public static readonly string UpdateRegistryKey = CommandStoreKey + @"\Galsatec.OfflineUpdate";
                public static readonly string UpdateAllRegistryKey = CommandStoreKey + @"\Galsatec.OfflineUpdateAll";
            }
            public class SoftwareGalsatec
            {
                /// <summary>
                /// Relative to HKLM; it holds the Drive and DeviceID values, and its
                /// ShellIconOverlayIdentifiers subkey is what IconOverlays reads.
                /// </summary>
                public static readonly string RegistryKey = @"Software\Galsatec";
            }
        }

        /// <summary>
        /// Writes the query to AppliesTo under the browser command's key; HKLMSetValue's result is
        /// discarded, so a failure shows only in the event log.
        /// </summary>
        internal static void UpdateOfficeOnlineAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OpenOfficeCloudDocumentWithBrowser.RegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateOffice365AQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OpenOfficeCloudDocumentWithLocalApp.RegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        /// <summary>
        /// Applies one query to all three version-control commands; each write is independent, so
        /// one failing does not stop the others.
        /// </summary>
        internal static void UpdateVersionControlAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.CheckInRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.CheckOutRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.DetailsRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        /// <summary>
        /// Both bookmark commands get the same query, written one after the other whatever the
        /// first write's outcome.
        /// </summary>
        internal static void UpdateBookmarksAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.Bookmarks.AddRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
            HKLMSetValue(WindowsRegistry.Keys.Bookmarks.DeleteRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateDuplicateItemAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.Duplicate.ItemRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateDuplicateInAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.Duplicate.InRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateRefreshDirectoryAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.Directory.RefreshKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateCustomFieldsAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.CustomFields.RegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateOfflineAddAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.AddRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateOfflineRemoveAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.RemoveRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateOfflineUpdateAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.UpdateRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        internal static void UpdateOfflineUpdateAllAQS(string advancedQuerySyntax)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.UpdateAllRegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        /// <summary>
        /// The top menu lives under HKCR, so this uses HKRootSetValue and writes MUIVerb instead of
        /// the default value.
        /// </summary>
        internal static void UpdateGalsatecMenuText(string text)
        {
            HKRootSetValue(WindowsRegistry.Keys.GalsatecMenu.RegistryKey, "MUIVerb", text);
        }

        internal static void UpdateOpenOfficeCloudDocumentWithBrowserMenuText(string text)
        {
            // Menu text goes into the default value of the same key whose AppliesTo value
            // UpdateOfficeOnlineAQS sets.
            HKLMSetValue(WindowsRegistry.Keys.OpenOfficeCloudDocumentWithBrowser.RegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateOpenOfficeCloudDocumentWithLocalAppMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.OpenOfficeCloudDocumentWithLocalApp.RegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateBookmarkAddMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.Bookmarks.AddRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateDuplicateInMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.Duplicate.InRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateDuplicateItemMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.Duplicate.ItemRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateBookmarkDeleteMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.Bookmarks.DeleteRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        /// <summary>
        /// Writes the Details command's key, not the CheckOut key.
        /// </summary>
        internal static void UpdateCheckOutDetailsMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.DetailsRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateCheckOutMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.CheckOutRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateCheckInMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.VersionControl.CheckInRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        /// <summary>
        /// The offline-files text methods share this pattern, each targeting its own key under
        /// CommandStoreKey.
        /// </summary>
        internal static void UpdateOfflineAddText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.AddRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateOfflineRemoveText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.RemoveRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateOfflineUpdateText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.UpdateRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateOfflineUpdateAllText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.OfflineFiles.UpdateAllRegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateRefreshDirectoryText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.Directory.RefreshKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        internal static void UpdateCustomFieldsMenuText(string text)
        {
            HKLMSetValue(WindowsRegistry.Keys.CustomFields.RegistryKey, WindowsRegistry.Keys.DefaultKey, text);
        }

        /// <summary>
        /// Pairs with UpdateGalsatecMenuText: same HKCR key, but the AppliesTo value instead of
        /// MUIVerb.
        /// </summary>
        internal static void UpdateGalsatecMenuAQS(string advancedQuerySyntax)
        {
            HKRootSetValue(WindowsRegistry.Keys.GalsatecMenu.RegistryKey, WindowsRegistry.Keys.AppliesToKey, advancedQuerySyntax);
        }

        /// <summary>
        /// A null or whitespace drive letter is refused by HKLMSetValue and only logged; nothing
        /// reaches the registry.
        /// </summary>
        internal static void UpdateGalsatecDrive(string driveLetter)
        {
            HKLMSetValue(WindowsRegistry.Keys.SoftwareGalsatec.RegistryKey, "Drive", driveLetter);
        }

        /// <summary>
        /// Returns null when the Galsatec key is missing, the read fails, the value is absent or
        /// the value is not a string; HKLMReadStringValue throws only for the first two.
        /// </summary>
        internal static string ReadDeviceID()
        {
            try
            {
                return HKLMReadStringValue(WindowsRegistry.Keys.SoftwareGalsatec.RegistryKey, "DeviceID");
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the Update methods, this passes HKLMSetValue's success flag back to the caller,
        /// so a blank deviceID gives false.
        /// </summary>
        internal static bool SaveDeviceID(string deviceID)
        {
            return HKLMSetValue(WindowsRegistry.Keys.SoftwareGalsatec.RegistryKey, "DeviceID", deviceID);
        }

        public static bool HKLMSetValue(string keyName, string valueKeyName, string value, bool allowEmptyValue = false)
        {
            try
            {
                // Blank values are refused unless allowEmptyValue is set. With it, an empty string
                // is stored, but null still fails because RegistryKey.SetValue does not accept a
                // null value.
                if (!allowEmptyValue && string.IsNullOrWhiteSpace(value))
                {
                    throw new Exception("Empty value");
                }

                // CreateSubKey opens the key for writing and creates it and any missing parents
                // first, so the path need not exist beforehand.
                using (var key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    if (key == null)
                    {
                        throw new Exception($"Failed to open key: '{keyName}'");
                    }
                    key.SetValue(valueKeyName, value);
                }
                return true;
            }
            catch(Exception e)
            {
                // Only the name in the log line is rewritten; the attempted value also appears in
                // that message.
                valueKeyName = string.IsNullOrWhiteSpace(valueKeyName) ? "(Default)" : valueKeyName;
                Logger.Error($"WindowsRegistry: Failed to set 'HKLM: {keyName}\\{valueKeyName}='{value}'. Reason=" + e.Message);
                return false;
            }
        }

        public static bool HKRootSetValue(string keyName, string valueKeyName, string value, bool allowEmptyValue = false)
        {
            try
            {
                if (!allowEmptyValue && string.IsNullOrWhiteSpace(value))
                {
                    throw new Exception("Empty value");
                }

                // Same steps as HKLMSetValue, but rooted at HKEY_CLASSES_ROOT.
                using (var key = Registry.ClassesRoot.CreateSubKey(keyName))
                {
                    if (key == null)
                    {
                        throw new Exception($"Failed to open key: '{keyName}'");
                    }
                    key.SetValue(valueKeyName, value);
                }
                return true;
            }
            catch (Exception e)
            {
                valueKeyName = string.IsNullOrWhiteSpace(valueKeyName) ? "(Default)" : valueKeyName;
                Logger.Error($"WindowsRegistry: Failed to set 'HKRoot: {keyName}\\{valueKeyName}='{value}'. Reason=" + e.Message);
                return false;
            }
        }

        static public string HKLMReadStringValue(string keyName, string valueKeyName)
        {
            try
            {
                // OpenSubKey opens read-only and returns null for a missing key; that null is
                // turned into an exception so callers can tell a missing key from a missing value.
                using (var key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        throw new Exception($"Failed to open key: '{keyName}'");
                    }
                    // The "as string" cast yields null both for an absent value and for a
                    // non-string value such as a DWORD.
                    return key.GetValue(valueKeyName) as string;
                }
            }
            catch(Exception e)
            {
                // Every failure, including the missing-key case above, comes out as one exception
                // carrying the path, with the original as its inner exception.
                throw new Exception($"Failed to read key 'HKLM: {keyName}\\{valueKeyName}'.  Error: {e.Message}", e);
            }
        }
    }
}
