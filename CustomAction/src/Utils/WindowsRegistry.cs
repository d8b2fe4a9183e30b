/*
 * Wraps reads and edits of HKLM values and subkeys, always through the registry view that matches
 * the OS bitness. Each method opens the base key and the named key afresh, disposes both, and
 * rethrows any failure wrapped with the key and value names. A missing key is treated as a failure
 * everywhere except ReadString, which returns null for it. RemoveString and AppendString treat a
 * string value as a comma-separated list of items.
 */
using System;
using System.Text;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Linq;

namespace CustomAction.Utils
{
    [SupportedOSPlatform("windows")]
    class WindowsRegistry
    {
        //
        // Some registry operations are 32/64-bit sensitive. The registry view used here follows
        // the bitness of the operating system, and .NET's RegistryKey.OpenBaseKey lets us apply
        // that view directly inside the RegistryKey object.
        //
        private static RegistryView RegistryView
        {
            get
            {
                // Choosing the view explicitly means a 32-bit process on 64-bit Windows reads and
                // writes the 64-bit hive, rather than the redirected WOW6432Node one.
                return OSVersion.Is32Bit ? RegistryView.Registry32 : RegistryView.Registry64;
            }
        }

        public static class HKLM
        {
            public static void RemoveString(string keyName, string valueName, string removeValue)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        // The key is opened writable and is never created, so a missing keyName
                        // becomes an exception that the catch wraps.
                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }

                        // Missing values and non-string values such as DWORDs read as null, so
                        // nothing is changed.
                        string existing = rk.GetValue(valueName) as string;
                        // Whole items after the first are removed, e.g. "a,b,bc" with "b" becomes
                        // "a,bc"; the first item is left unchanged.
                        string[] items = existing?.Split(',');
                        if (items != null && items.Skip(1).Contains(removeValue))
                        {
                            // Every later copy of removeValue is dropped, e.g. a,b,b becomes a.
                            // Matching is exact and case-sensitive.
                            string updated = string.Join(",", items.Where((item, i) => i == 0 || item != removeValue));
                            rk.SetValue(valueName, updated);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to update key '{keyName}\\{valueName}'.  Error: {ex.Message}", ex);
                }
            }

            public static void AppendString(string keyName, string valueName, string appendValue)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }
                        
                        // Missing values and non-string values read as null.
                        string existing = rk.GetValue(valueName) as string;
                        // A missing value is never created, nor an item that is already listed.
                        if (existing != null && !existing.Split(',').Contains(appendValue))
                        {
                            // For example, a,b plus c becomes a,b,c, while an existing empty
                            // string becomes ,c.
                            StringBuilder sb = new StringBuilder(existing);
                            sb.Append(",").Append(appendValue);
                            string updated = sb.ToString();
                            rk.SetValue(valueName, updated);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to update key '{keyName}\\{valueName}'.  Error: {ex.Message}", ex);
                }
            }

            public static void AddSubkey(string keyName, string subKeyName)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }

                        var subKeyNames = rk.GetSubKeyNames();
                        // Only an exact name match counts as existing; otherwise CreateSubKey adds
                        // the subkey under keyName.
                        if (subKeyNames == null || !subKeyNames.Contains(subKeyName))
                        {
                            rk.CreateSubKey(subKeyName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to add subkey '{keyName}\\{subKeyName}'.  Error: {ex.Message}", ex);
                }
            }

            public static void DeleteValue(string keyName, string valueName, bool throwOnMissingValue = false)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }

                        // With throwOnMissingValue false, the default, a missing value is ignored.
                        // With true, the resulting exception is wrapped by the catch.
                        rk.DeleteValue(valueName, throwOnMissingValue);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to add delete '{keyName}\\{valueName}'.  Reason:\n{ex}", ex);
                }
            }

            public static void DeleteSubkey(string keyName, string subKeyName)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }

                        var subKeyNames = rk.GetSubKeyNames();
                        if (subKeyNames != null && subKeyNames.Contains(subKeyName))
                        {
                            Logger.WriteLine($"HKLM.Delete({keyName}\\{subKeyName})");
                            // DeleteSubKeyTree removes the subkey and everything beneath it. A
                            // subkey that is not listed is skipped without error.
                            rk.DeleteSubKeyTree(subKeyName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to delete subkey '{keyName}\\{subKeyName}'.  Error: {ex.Message}", ex);
                }
            }

            public static void SetValue(string keyName, string valueName, object setValue)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, true))
                    {

                        if (rk == null)
                        {
                            throw new Exception("Failed to open " + keyName);
                        }

                        // The value's full text is logged before it is written.
                        Logger.WriteLine($"HKLM.{nameof(SetValue)}({keyName}\\{valueName})={setValue}");
                        // SetValue picks the registry type from the .NET type, e.g. an int becomes
                        // a DWORD and a string becomes REG_SZ.
                        rk.SetValue(valueName, setValue);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to set key '{keyName}\\{valueName}'.  Error: {ex.Message}", ex);
                }
            }

            public static string ReadString(string keyName, string valueName)
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                    using (RegistryKey rk = key.OpenSubKey(keyName, false))
                    {
                        if (rk == null)
                        {
                            return null;
                        }

                        // Missing values and non-string values both come back as null.
                        return rk.GetValue(valueName) as string;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to read key '{keyName}\\{valueName}'.  Error: {ex.Message}", ex);
                }
            }

            public static bool IsNullOrEmpty(string keyName, string valueName)
            {
                // True for a missing key, a missing value, a non-string value or an empty string.
                // Other read errors still throw from ReadString.
                return string.IsNullOrEmpty(ReadString(keyName, valueName));
            }
        }
    }
}
