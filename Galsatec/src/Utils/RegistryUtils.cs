/*
 * Reads and writes Windows registry keys and values, and registers or removes Office add-ins
 * through them. HKCU and HKLM are thin fronts that fix the hive and forward to Helper. Each Helper
 * method that touches the registry opens the base key in the view matching the process bitness,
 * does its work, and turns failures into a null, false, empty result or default, mostly with a
 * warning log. Merged tries the user hive first and falls back to the machine hive.
 * UpdateOfficeAddIn builds on the HKCU front, while SetRegistryKeyWithUAC writes a .reg script and
 * hands it to regedit.exe instead.
 */
using Galsatec.Logging;
using Galsatec.Managers.Trash;
using Galsatec.Settings;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsatec.Utils
{
    internal class RegistryUtils
    {
        /// <summary>
        /// The view follows the process pointer size: 8 bytes means a 64-bit process and the 64-bit
        /// view, anything else the 32-bit view. Every Helper method that opens a base key passes
        /// this view, so reads and writes land in the view that matches the running process.
        /// </summary>
        static RegistryView RegistryView
        { get { return (IntPtr.Size == 8 ? RegistryView.Registry64 : RegistryView.Registry32); } }
    
        /// <summary>
        /// Registers or unregisters an Office add-in for the current user by creating or deleting
        /// the subkey named addIn under the application's Addins key, in both the normal and the
        /// Wow6432Node locations. It only touches a location whose Addins parent key already
        /// exists, so when neither exists nothing is written and a warning is logged. Exceptions
        /// raised inside the try are caught and logged rather than passed to the caller.
        /// </summary>
        public static void UpdateOfficeAddIn(string officeApp, bool enabled, string vstoPath, string addIn, string friendlyName)
        {
            // Under a debugger the registry is left untouched and only a debug line is logged, so
            // a debug session does not change the user's add-in registration.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Logger.LogImmediately(LogLevel.Debug, $"OfficeAddIn[Register] Ignoring registration/deregistration of {officeApp} add-in when debugging (enabled={enabled}).");
                return;
            }
                
            try
            {
                var didChange = false;

                if (enabled)
                {
                    Uri uri = new(vstoPath);

                    if (RegistryUtils.HKCU.KeyExists($"Software\\Microsoft\\Office\\{officeApp}\\Addins"))
                    {
                        Logger.i($"OfficeAddIn[Register] Enabling {officeApp} add-in");

                        // AddSubkey leaves an existing subkey in place, so re-enabling rewrites
                        // the four values below on the same key. The boolean results of these
                        // calls are not checked, so didChange only records that the parent Addins
                        // key was found.
                        RegistryUtils.HKCU.AddSubkey($"Software\\Microsoft\\Office\\{officeApp}\\Addins", $"{addIn}");
                        RegistryUtils.HKCU.SetValue($"Software\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "FriendlyName", friendlyName);
                        RegistryUtils.HKCU.SetValue($"Software\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "Description", friendlyName);
                        RegistryUtils.HKCU.SetValue($"Software\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "Manifest", uri.AbsoluteUri + "|vstolocal");
                        // Passed as an int, so RegistryKey.SetValue stores a DWORD 3 rather than a
                        // string.
                        RegistryUtils.HKCU.SetValue($"Software\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "LoadBehavior", 3);

                        didChange = true;
                    }

                    // The non-short-circuit & evaluates KeyExists even on a 32-bit OS. The block
                    // runs only when the OS is 64-bit and the Wow6432Node Addins key exists. When
                    // both locations exist, the add-in is registered in each.
                    if (Environment.Is64BitOperatingSystem & RegistryUtils.HKCU.KeyExists($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins"))
                    {
                        Logger.i($"OfficeAddIn[Register] Enabling (Wow6432Node) {officeApp} add-in");

                        RegistryUtils.HKCU.AddSubkey($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins", $"{addIn}");
                        RegistryUtils.HKCU.SetValue($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "FriendlyName", friendlyName);
                        RegistryUtils.HKCU.SetValue($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "Description", friendlyName);
                        RegistryUtils.HKCU.SetValue($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "Manifest", uri.AbsoluteUri + "|vstolocal");
                        RegistryUtils.HKCU.SetValue($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins\\{addIn}", "LoadBehavior", 3);

                        didChange = true;
                    }
                }
                else
                {
                    // Disabling deletes the whole addIn subkey tree, values included, rather than
                    // changing LoadBehavior.
                    if (RegistryUtils.HKCU.KeyExists($"Software\\Microsoft\\Office\\{officeApp}\\Addins"))
                    {
                        Logger.LogImmediately(LogLevel.Info, $"OfficeAddIn[Register] Disabling {officeApp} add-in");
                        // RemoveSubkey tolerates an addIn subkey that is already gone, so
                        // disabling twice still counts as a change and logs no warning.
                        RegistryUtils.HKCU.RemoveSubkey($"Software\\Microsoft\\Office\\{officeApp}\\Addins", $"{addIn}");
                        didChange = true;
                    }

                    if (Environment.Is64BitOperatingSystem & RegistryUtils.HKCU.KeyExists($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins"))
                    {
                        Logger.LogImmediately(LogLevel.Info, $"OfficeAddIn[Register] Disabling (Wow6432Node) {officeApp} add-in");
                        RegistryUtils.HKCU.RemoveSubkey($"Software\\Wow6432Node\\Microsoft\\Office\\{officeApp}\\Addins", $"{addIn}");
                        didChange = true;
                    }
                }

                // Reached when neither Addins parent key for officeApp exists in the checked
                // locations, whether enabling or disabling.
                if (!didChange)
                {
                    Logger.w($"OfficeAddIn[Register] *** Could not find registry entry for the {officeApp} add-in ***");
                }
            }
            catch (Exception ex)
            {
                Logger.w($"OfficeAddIn[Register] Failed to {(enabled ? "enable" : "disable")} {friendlyName}. Reason:\n{ex}");
            }
        }

        /// <summary>
        /// Current-user front. Each member forwards to the Helper method of the same purpose with
        /// RegistryHive.CurrentUser fixed. The UAC write passes the HKEY_CURRENT_USER name instead,
        /// because the .reg script header needs the hive as text.
        /// </summary>
        public static class HKCU
        {
            public static bool KeyExists(string keyName)
            {
                return RegistryUtils.Helper.KeyExists(Microsoft.Win32.RegistryHive.CurrentUser, keyName);
            }

            public static void SetRegistryKeyWithUAC(string key, string subKey, string value, Action successCallback)
            {
                RegistryUtils.Helper.SetRegistryKeyWithUAC("HKEY_CURRENT_USER", key, subKey, value, successCallback);
            }

            public static bool SetValue(string parentKeyName, string subkeyName, object setValue)
            {
                return RegistryUtils.Helper.SetValue(Microsoft.Win32.RegistryHive.CurrentUser, parentKeyName, subkeyName, setValue);
            }

            public static bool AddSubkey(string parentKeyName, string subkeyName)
            {
                return RegistryUtils.Helper.AddSubKey(Microsoft.Win32.RegistryHive.CurrentUser, parentKeyName, subkeyName);
            }

            public static bool RemoveSubkey(string parentKeyName, string subkeyName)
            {
                return RegistryUtils.Helper.RemoveSubkey(Microsoft.Win32.RegistryHive.CurrentUser, parentKeyName, subkeyName);
            }

            public static bool RemoveValue(string parentKeyName, string valueName, bool reportError)
            {
                return RegistryUtils.Helper.RemoveValue(Microsoft.Win32.RegistryHive.CurrentUser, parentKeyName, valueName, reportError);
            }

            /// <summary>
            /// reportError defaults to true here. Merged passes false for its first, per-user
            /// attempt.
            /// </summary>
            public static object? ReadObject(string keyName, string valueKeyName, bool reportError = true)
            {
                return RegistryUtils.Helper.ReadObject(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, reportError);
            }

            public static string? ReadString(string keyName, string valueKeyName, bool reportError = true)
            {
                return RegistryUtils.Helper.ReadString(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, reportError);
            }
        
            public static bool ReadStringBool(string keyName, string valueKeyName, bool defaultValue)
            {
                return RegistryUtils.Helper.ReadStringBool(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, defaultValue);
            }

            public static TimeSpan ReadStringTimespanDays(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanDays(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, defaultValue);
            }
        
            public static TimeSpan ReadStringTimespanSeconds(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanSeconds(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, defaultValue);
            }

            public static TimeSpan ReadStringTimespanMinutes(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanMinutes(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, defaultValue);
            }

            public static int ReadStringInt(string keyName, string valueKeyName, int defaultValue)
            {
                return RegistryUtils.Helper.ReadStringInt(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName, defaultValue);
            }

            public static List<string> ReadStringList(string keyName, string valueKeyName)
            {
                return RegistryUtils.Helper.ReadStringList(Microsoft.Win32.RegistryHive.CurrentUser, keyName, valueKeyName);
            }

            public static bool IsKeyNull(string path, string valueKey)
            {
                return RegistryUtils.Helper.IsKeyNull(Microsoft.Win32.RegistryHive.CurrentUser, path, valueKey);
            }

            public static bool IsKeyNullOrEmpty(string path, string valueKey)
            {
                return RegistryUtils.Helper.IsKeyNullOrEmpty(Microsoft.Win32.RegistryHive.CurrentUser, path, valueKey);
            }

            public static List<string> SubkeysUnderKey(string keyName, bool reportError)
            {
                return Helper.SubkeysUnderKey(Microsoft.Win32.RegistryHive.CurrentUser, keyName, reportError);
            }

            public static Dictionary<string, object?> ValuesUnderKey(string keyName)
            {
                return Helper.ValuesUnderKey(Microsoft.Win32.RegistryHive.CurrentUser, keyName);
            }

        }

        /// <summary>
        /// Local-machine front. It mirrors HKCU for reads and adds StringValuesUnderKey, but offers
        /// no SetValue, AddSubkey, RemoveSubkey or RemoveValue. Its only write path is
        /// SetRegistryKeyWithUAC, which goes through regedit.
        /// </summary>
        public static class HKLM
        {
            public static bool KeyExists(string keyName)
            {
                return RegistryUtils.Helper.KeyExists(Microsoft.Win32.RegistryHive.LocalMachine, keyName);
            }

            public static void SetRegistryKeyWithUAC(string key, string subKey, string value, Action successCallback)
            {
                RegistryUtils.Helper.SetRegistryKeyWithUAC("HKEY_LOCAL_MACHINE", key, subKey, value, successCallback);
            }

            public static object? ReadObject(string keyName, string valueKeyName, bool reportError = true)
            {
                return RegistryUtils.Helper.ReadObject(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, reportError);
            }

            public static string? ReadString(string keyName, string valueKeyName, bool reportError = true)
            {
                return RegistryUtils.Helper.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, reportError);
            }

            public static bool ReadStringBool(string keyName, string valueKeyName, bool defaultValue)
            {
                return RegistryUtils.Helper.ReadStringBool(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, defaultValue);
            }

            public static TimeSpan ReadStringTimespanDays(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanDays(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, defaultValue);
            }

            public static TimeSpan ReadStringTimespanSeconds(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanSeconds(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, defaultValue);
            }

            public static TimeSpan ReadStringTimespanMinutes(string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                return RegistryUtils.Helper.ReadStringTimespanMinutes(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, defaultValue);
            }

            public static int ReadStringInt(string keyName, string valueKeyName, int defaultValue)
            {
                return RegistryUtils.Helper.ReadStringInt(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName, defaultValue);
            }

            public static List<string> ReadStringList(string keyName, string valueKeyName)
            {
                return RegistryUtils.Helper.ReadStringList(Microsoft.Win32.RegistryHive.LocalMachine, keyName, valueKeyName);
            }

            public static bool IsKeyNull(string path, string valueKey)
            {
                return RegistryUtils.Helper.IsKeyNull(Microsoft.Win32.RegistryHive.LocalMachine, path, valueKey);
            }

            public static bool IsKeyNullOrEmpty(string path, string valueKey)
            {
                return RegistryUtils.Helper.IsKeyNullOrEmpty(Microsoft.Win32.RegistryHive.LocalMachine, path, valueKey);
            }

            public static List<string> SubkeysUnderKey(string keyName, bool reportError)
            {
                return Helper.SubkeysUnderKey(Microsoft.Win32.RegistryHive.LocalMachine, keyName, reportError);
            }

            public static Dictionary<string, object?> ValuesUnderKey(string keyName)
            {
                return Helper.ValuesUnderKey(Microsoft.Win32.RegistryHive.LocalMachine, keyName);
            }

            public static Dictionary<string, string?> StringValuesUnderKey(string keyName)
            {
                return Helper.StringValuesUnderKey(Microsoft.Win32.RegistryHive.LocalMachine, keyName);
            }
        }

        /// <summary>
        /// Per-user values take precedence over machine-wide ones. Each read tries HKCU first
        /// without logging and consults HKLM only when that yields nothing.
        /// </summary>
        public static class Merged
        {
            public static string? ReadString(string keyName, string valueKeyName, bool reportError = true)
            {
                // ReadString yields null only when the key cannot be opened or the read fails. An
                // existing key with the value missing yields an empty string, which stops the
                // fallback to HKLM.
                string? value = HKCU.ReadString(keyName, valueKeyName, false);
                if (value == null)
                {
                    // Only this second read honours reportError, so a logged warning means both
                    // hives failed to give a value.
                    value = HKLM.ReadString(keyName, valueKeyName, reportError);
                }
                return value;
            }

            public static List<string> SubkeysUnderKey(string keyName, bool reportError)
            {
                var keys = HKCU.SubkeysUnderKey(keyName, false);
                // An HKCU key with no subkeys is treated like a missing one, and the two lists are
                // never combined: the result holds either all user subkeys or all machine subkeys.
                // The shown Helper returns an empty list on failure, not null.
                if (keys == null || keys.Count == 0)
                    keys = HKLM.SubkeysUnderKey(keyName, reportError);
                return keys;
            }
        }

        /// <summary>
        /// Hive-parameterised implementations behind HKCU, HKLM and Merged. Each method that opens
        /// a base key uses RegistryKey.OpenBaseKey with RegistryUtils.RegistryView, disposes it
        /// through using, and catches its own exceptions.
        /// </summary>
        public static class Helper
        {
            /// <summary>
            /// Writes one string value by importing a generated .reg file with regedit.exe. The
            /// temporary script is deleted in three places: in the completion callback, when
            /// Execute returns false, and in the catch once the path has been assigned.
            /// </summary>
            public static void SetRegistryKeyWithUAC(string hive, string key, string subKey, string value, Action successCallback)
            {
                string? regscript = null;
                try
                {
                    regscript = FileSystemUtils.TemporaryPathWithFilename("regscript.reg");
                    // Registry Editor 5.00 format: a header line, a blank line, the key in
                    // brackets and one "name" = "data" line, which regedit imports as a string
                    // value. Example: hive HKEY_CURRENT_USER, key Software\App, subKey Mode and
                    // value on give [HKEY_CURRENT_USER\Software\App] followed by "Mode" = "on".
                    var script = $"Windows Registry Editor Version 5.00\r\n\r\n[{hive}\\{key}]\r\n\"{subKey}\" = \"{value}\"\r\n";
                    System.IO.File.WriteAllText(regscript, script);

                    // /S runs the import without regedit's confirmation prompt. The callback calls
                    // WindowsRegistrySettings.Invalidate, deletes the script, and then runs
                    // successCallback if one was given.
                    var success = ProcessUtils.Execute("regedit.exe", "/S " + regscript, new Action(() =>
                    {
                        WindowsRegistrySettings.Invalidate();
                        TrashManager.DeletePermanently(regscript, regscript);
                        successCallback?.Invoke();
                    }));

                    // A false result is logged as the user declining UAC. successCallback is not
                    // called from here, and the script is deleted in this branch instead.
                    if (!success)
                    {
                        Logger.w("WinReg[SetKey] User cancelled UAC");
                        TrashManager.DeletePermanently(regscript, regscript);
                    }
                }
                catch (Exception ex)
                {
                    Logger.e($"WinReg[Setkey] Failed to update '{key}\\{subKey}'='{value}'. Reason:{ex.Message}");
                    // regscript is still null if building the temporary path threw, and then there
                    // is no file to delete.
                    if (regscript != null)
                    {
                        TrashManager.DeletePermanently(regscript, regscript);
                    }
                }
            }

            /// <summary>
            /// Opens keyName read-only and returns the named value formatted as text, so the object
            /// result is always a string or null. Example: a DWORD 3 comes back as "3", a missing
            /// value in an existing key as "", and a missing key as null.
            /// </summary>
            public static object? ReadObject(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, bool reportError)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    {
                        if (localMachine == null)
                        {
                            return null;
                        }

                        // A missing subkey is turned into KeyNotFoundException so it takes the
                        // same logged-null path as any other failure.
                        var key = localMachine.OpenSubKey(keyName);
                        if (key == null)
                        {
                            throw new KeyNotFoundException($"SubKey '{keyName}' Not Found");
                        }

                        var unTyped = key.GetValue(valueKeyName);
                        // Interpolation formats any value kind as text. A multi-string or binary
                        // value formats as its array type name, not its contents.
                        var value = $"{unTyped}";
        
                        return value;
                    }
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Logger.w($"WinReg[{registryHive}] Read '{keyName}\\{valueKeyName}' failed. Reason: {ex}");
                    }
                    return null;
                }
            }

            /// <summary>
            /// Opens the key read-only just to test that it is present. An exception, such as
            /// denied access, is always logged and reported as absent.
            /// </summary>
            public static bool KeyExists(Microsoft.Win32.RegistryHive registryHive, string keyName)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(keyName, false))
                    {
                        return key != null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] Failed KeyExists({keyName}). Reason: {ex}");
                    return false;
                }
            }

            /// <summary>
            /// Reads without logging and treats null, empty and whitespace-only text alike, so a
            /// missing key, a missing value and a value of spaces all return true.
            /// </summary>
            public static bool IsKeyNullOrEmpty(Microsoft.Win32.RegistryHive registryHive, string path, string valueKey)
            {
                return String.IsNullOrWhiteSpace(ReadString(registryHive, path, valueKey, false));
            }
            
            /// <summary>
            /// Same test as IsKeyNullOrEmpty, so whitespace-only text also counts as null here.
            /// </summary>
            public static bool IsKeyNull(Microsoft.Win32.RegistryHive registryHive, string path, string valueKey)
            {
                return String.IsNullOrWhiteSpace(ReadString(registryHive, path, valueKey, false));
            }

            public static string? ReadString(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, bool reportError)
            {
                // ReadObject only returns a string or null, so the as-cast never discards a value.
                return ReadObject(registryHive, keyName, valueKeyName, reportError) as string;
            }

            /// <summary>
            /// Parses a textual flag. A missing, empty or unrecognised value returns defaultValue.
            /// Example: "YES" is lowered to "yes" and returns true, "0" returns false, and "on"
            /// returns defaultValue. A DWORD 1 also reads as true, since ReadObject formats it as
            /// "1".
            /// </summary>
            public static bool ReadStringBool(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, bool defaultValue)
            {
                var strBool = ReadString(registryHive, keyName, valueKeyName, false);
                if (String.IsNullOrEmpty(strBool))
                {
                    return defaultValue;
                }

                strBool = strBool.ToLower();
                if (new string[] { "1", "true", "yes" }.Contains(strBool))
                {
                    return true;
                }

                if (new string[] { "0", "false", "no" }.Contains(strBool))
                {
                    return false;
                }

                return defaultValue;
            }

            /// <summary>
            /// Sets a value under an existing key opened for writing, and does not create the
            /// parent key. RegistryKey.SetValue picks the kind from the object: an int becomes a
            /// DWORD and a string a REG_SZ. Returns false and logs when the parent is missing (via
            /// ThrowIfNull), access is denied or the write fails.
            /// </summary>
            public static bool SetValue(Microsoft.Win32.RegistryHive registryHive, string parentKeyName, string subkeyName, object setValue)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(parentKeyName, true))
                    {
                        ArgumentNullException.ThrowIfNull(key, "key");
                        key.SetValue(subkeyName, setValue);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] Failed SetValue({parentKeyName}\\{subkeyName} = '{setValue}'). Reason: {ex}");
                    return false;
                }
            }

            /// <summary>
            /// Creates subkeyName under an existing parent, or does nothing when that exact name is
            /// already listed. Returns false and logs if the parent is missing or cannot be opened
            /// for writing.
            /// </summary>
            public static bool AddSubKey(Microsoft.Win32.RegistryHive registryHive, string parentKeyname, string subkeyName)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(parentKeyname, true))
                    {
                        ArgumentNullException.ThrowIfNull(key, "key");
                        // Contains compares names exactly, while registry names are
                        // case-insensitive. A name that differs only in case falls through to
                        // CreateSubKey, which opens the existing key rather than adding a second
                        // one.
                        if (key.GetSubKeyNames().Contains(subkeyName) == false)
                        {
                            key.CreateSubKey(subkeyName);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] Failed AddSubKey({parentKeyname}\\{subkeyName}). Reason: {ex}");
                    return false;
                }
            }

            public static bool RemoveSubkey(Microsoft.Win32.RegistryHive registryHive, string parentKeyname, string subkeyName)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(parentKeyname, true))
                    {
                        ArgumentNullException.ThrowIfNull(key, "key");
                        // DeleteSubKeyTree removes the subkey with all its descendants and values.
                        // Passing false makes a missing subkey a silent no-op, so the result is
                        // true whenever the parent opens for writing.
                        key.DeleteSubKeyTree(subkeyName, false);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] Failed RemoveSubkey({parentKeyname}\\{subkeyName}). Reason: {ex}");
                    return false;
                }
            }

            public static bool RemoveValue(Microsoft.Win32.RegistryHive registryHive, string parentKeyname, string valueName, bool reportError)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(parentKeyname, true))
                    {
                        ArgumentNullException.ThrowIfNull(key, "key");
                        // DeleteValue without a throw flag raises an exception when the value does
                        // not exist. Removing an absent value therefore returns false, and logs
                        // only when reportError is set.
                        key.DeleteValue(valueName);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Logger.w($"WinReg[{registryHive}] Failed RemoveValue({parentKeyname}\\{valueName}). Reason: {ex}");
                    }
                    return false;
                }
            }

            public static TimeSpan ReadStringTimespanDays(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                // The three TimeSpan readers share ReadStringInt with -1 as the not-found marker,
                // so a stored "-1" also yields defaultValue. Example: "7" gives 7 days here, while
                // "abc" or a missing value gives defaultValue.
                var value = ReadStringInt(registryHive, keyName, valueKeyName, -1);
                if (value != -1) return TimeSpan.FromDays(value);
                return defaultValue;
            }

            public static TimeSpan ReadStringTimespanSeconds(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                var value = ReadStringInt(registryHive, keyName, valueKeyName, -1);
                // Same -1 rule, with the integer taken as seconds: "90" gives 1 minute 30 seconds.
                if (value != -1) return TimeSpan.FromSeconds(value);
                return defaultValue;
            }

            public static TimeSpan ReadStringTimespanMinutes(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, TimeSpan defaultValue)
            {
                var value = ReadStringInt(registryHive, keyName, valueKeyName, -1);
                // Same -1 rule, with the integer taken as minutes: "90" gives 1 hour 30 minutes.
                if (value != -1) return TimeSpan.FromMinutes(value);
                return defaultValue;
            }

            /// <summary>
            /// Returns defaultValue for a missing or empty value and for any text int.Parse
            /// rejects. That includes out-of-range numbers such as "3000000000" and decimals such
            /// as "1.5". Surrounding whitespace and a leading sign are accepted.
            /// </summary>
            public static int ReadStringInt(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName, int defaultValue)
            {
                try
                {
                    var str = ReadString(registryHive, keyName, valueKeyName, false);
                    if (String.IsNullOrEmpty(str))
                    {
                        return defaultValue;
                    }

                    return int.Parse(str);
                }
                catch (Exception)
                { return defaultValue; }

            }

            public static List<string> ReadStringList(Microsoft.Win32.RegistryHive registryHive, string keyName, string valueKeyName)
            {
                var list = new List<string>();
                var str = ReadString(registryHive, keyName, valueKeyName, false);
                if (String.IsNullOrEmpty(str))
                {
                    return list;
                }

                try
                {
                    var separators = new char[] { ',', ' ' };
                    // Splits on commas and spaces and drops empty pieces, so "a, b,,c" becomes a,
                    // b and c. A missing or empty value has already returned an empty list, so the
                    // result is never null.
                    var split = str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    if (split == null) { return list; }
                    foreach (var item in split)
                    {
                        list.Add(item);
                    }
                }
                catch (Exception ex)
                { Logger.w($"WinReg[{registryHive}] Failed to parse shares: {str}, error={ex.Message}"); }

                return list;
            }

            /// <summary>
            /// Lists the immediate subkey names of keyName. A missing key is turned into an
            /// exception so that it, like an access error, yields an empty list, logged only when
            /// reportError is set. Callers therefore cannot tell a missing key from one with no
            /// subkeys.
            /// </summary>
            public static List<string> SubkeysUnderKey(Microsoft.Win32.RegistryHive registryHive, string keyName, bool reportError)
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(keyName))
                    {
                        if (key == null)
                        {
                            throw new KeyNotFoundException($"SubKey '{keyName}' Not Found");
                        }

                        var list = new List<string>(key.GetSubKeyNames());
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    if (reportError)
                    {
                        Logger.w($"WinReg[{registryHive}] SubkeysUnderKey(\"{keyName}\") failed. reason={ex.Message}");
                    }
                    return new List<string>();
                }
            }

            /// <summary>
            /// Collects each value under keyName with its typed registry data, e.g. an int for a
            /// DWORD and a string[] for a multi-string. A missing key returns an empty dictionary
            /// without any log; only exceptions are logged.
            /// </summary>
            public static Dictionary<string, object?> ValuesUnderKey(Microsoft.Win32.RegistryHive registryHive, string keyName)
            {
                var dict = new Dictionary<string, object?>();

                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(keyName))
                    {
                        if (key != null)
                        {
                            foreach (var name in key.GetValueNames())
                            {
                                var val = key.GetValue(name);
                                // Values that read back as null are left out. Value names are
                                // unique within one key, so Add does not meet a duplicate.
                                if (val != null) dict.Add(name, val);
                            }
                        }
                    }
                    return dict;
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] ValuesUnderKey(\"{keyName}\") failed. reason={ex.Message}");
                    return dict;
                }

            }

            /// <summary>
            /// Like ValuesUnderKey, but each value is kept and formatted as text by interpolation,
            /// so a value that reads back as null appears as an empty string.
            /// </summary>
            public static Dictionary<string, string?> StringValuesUnderKey(Microsoft.Win32.RegistryHive registryHive, string keyName)
            {
                var dict = new Dictionary<string, string?>();

                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(registryHive, RegistryUtils.RegistryView))
                    using (var key = localMachine.OpenSubKey(keyName))
                    {
                        if (key != null)
                        {
                            foreach (var name in key.GetValueNames())
                            {
                                var val = key.GetValue(name);
                                dict.Add(name, $"{val}");
                            }
                        }
                    }
                    return dict;
                }
                catch (Exception ex)
                {
                    Logger.w($"WinReg[{registryHive}] StringValuesUnderKey(\"{keyName}\") failed. reason={ex.Message}");
                    return dict;
                }

            }

        }
    }//class
}
