/*
 * Reads and writes values under HKEY_LOCAL_MACHINE and rearranges product-code characters. Each
 * registry method opens the local-machine base key in the view chosen by RegistryView and opens
 * the named subkey. It then makes one change or read and disposes both keys before returning. Any
 * failure is rethrown as an Exception that names the key and value and wraps the original; for the
 * writing methods this includes a missing key. CompressProductCode instead logs and returns null.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace Condition
{
    class WindowsRegistry
    {
        /// <summary>
        /// When OSVersion.is32Bit is false, the 64-bit view is used. Even a 32-bit process then
        /// reads and writes the native keys instead of being redirected to Wow6432Node.
        /// </summary>
        private static RegistryView RegistryView
        {
            get
            {
                if (OSVersion.is32Bit)
                {
                    return RegistryView.Registry32;
                }
                return RegistryView.Registry64;
            }
        }

        /// <summary>
        /// Treats the value as a comma-separated list and removes every item equal to removeValue
        /// except the first item, which is always kept. "a,b,c,b" minus b gives "a,c", while "a,b"
        /// minus a stays unchanged. Matching is exact with no trimming, so in "a, b" the second
        /// item is " b". Nothing is written when the value is missing, is not a string, or has no
        /// match after the first item.
        /// </summary>
        public static void LocalMachineRemoveString(String keyName, String valueKeyName, String removeValue)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName, true))
                    {
                        var currentValue = key.GetValue(valueKeyName) as String;
                        if (currentValue != null)
                        {
                            var parts = currentValue.Split(',');
                            if (parts.Skip(1).Contains(removeValue))
                            {
                                string newValue = String.Join(",", parts.Where((p, i) => i == 0 || p != removeValue));
                                key.SetValue(valueKeyName, newValue);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to update key '{0}\\{1}'.  Error: {2}", keyName, valueKeyName, e.Message), e);
            }
        }

        /// <summary>
        /// Adds appendValue as a new comma-separated item only when no item already equals it.
        /// "a,b" plus c gives "a,b,c", while plus b leaves it alone. A missing or non-string value
        /// is not created. An empty string counts as one empty item, so appending c to "" gives
        /// ",c".
        /// </summary>
        public static void LocalMachineAppendString(String keyName, String valueKeyName, String appendValue)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName, true))
                    {
                        var currentValue = key.GetValue(valueKeyName) as String;
                        if (currentValue != null)
                        {
                            if (!currentValue.Split(',').Contains(appendValue))
                            {
                                var newValue = new System.Text.StringBuilder(currentValue).Append(",").Append(appendValue).ToString();
                                key.SetValue(valueKeyName, newValue);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to update key '{0}\\{1}'.  Error: {2}", keyName, valueKeyName, e.Message), e);
            }
        }

        /// <summary>
        /// Creates subKeyName under keyName only when it is not already listed. keyName itself must
        /// exist, or the null key throws and the error is wrapped.
        /// </summary>
        public static void LocalMachineAddSubkey(String keyName, String subKeyName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName, true))
                    {
                        var subKeyNames = key.GetSubKeyNames();
                        // Contains compares exact case. A name that differs only in case still
                        // reaches CreateSubKey, which opens the existing key rather than failing.
                        if (subKeyNames == null || subKeyNames.Contains(subKeyName) == false)
                        {
                            key.CreateSubKey(subKeyName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to add subkey '{0}\\{1}'.  Error: {2}", keyName, subKeyName, e.Message), e);
            }
        }
        /// <summary>
        /// Removes subKeyName with every key beneath it; a name not listed under keyName is a
        /// no-op.
        /// </summary>
        public static void LocalMachineDeleteSubkey(String keyName, String subKeyName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName, true))
                    {
                        var subKeyNames = key.GetSubKeyNames();
                        if (subKeyNames != null && subKeyNames.Contains(subKeyName))
                        {
                            key.DeleteSubKeyTree(subKeyName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to delete subkey '{0}\\{1}'.  Error: {2}", keyName, subKeyName, e.Message), e);
            }
        }

        /// <summary>
        /// The stored kind follows the runtime type of setValue: a string becomes REG_SZ and an int
        /// becomes REG_DWORD. An existing value is overwritten, and keyName must already exist.
        /// </summary>
        public static void LocalMachineSetValue(String keyName, String valueKeyName, Object setValue)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName, true))
                    {
                        key.SetValue(valueKeyName, setValue);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to set key '{0}\\{1}'.  Error: {2}", keyName, valueKeyName, e.Message), e);
            }
        }

        /// <summary>
        /// Opens the key read-only. It returns null when the key is missing, or when the value is
        /// absent or not a string, such as a DWORD.
        /// </summary>
        public static String LocalMachineReadValue(String keyName, String valueKeyName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView))
                {
                    using (var key = baseKey.OpenSubKey(keyName))
                    {
                        if (key == null) return null;

                        return key.GetValue(valueKeyName) as String;
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to read key '{0}\\{1}'.  Error: {2}", keyName, valueKeyName, e.Message), e);
            }
        }

        /// <summary>
        /// Removes dashes and braces, then reverses segments of the remaining characters.
        /// {12345678-ABCD-EF01-2345-6789ABCDEF01} gives 87654321DCBA10FE32547698BADCFE10. Letter
        /// case is kept and characters past the 32nd are ignored. Shorter or null input throws
        /// inside, is logged and returns null.
        /// </summary>
        public static String CompressProductCode(String productCode)
        {
            try
            {
                // The first three groups of 8, 4 and 4 characters are reversed whole; the last 16
                // characters are reversed two at a time.
                var segmentInformation = new[] {new { Start=0, Length=8 },
                                                new { Start=8, Length=4 },
                                                new { Start=12, Length=4 },
                                                new { Start=16, Length=2 },
                                                new { Start=18, Length=2 },
                                                new { Start=20, Length=2 },
                                                new { Start=22, Length=2 },
                                                new { Start=24, Length=2 },
                                                new { Start=26, Length=2 },
                                                new { Start=28, Length=2 },
                                                new { Start=30, Length=2 } };

                var compressedKey = "";

                var noBrackets = productCode.Replace("-", "").Replace("{", "").Replace("}", "");
                foreach (var s in segmentInformation)
                {
                    char[] reversedChars = noBrackets.Substring(s.Start, s.Length).ToCharArray().Reverse().ToArray();
                    // Segments are joined in their original order; only the characters inside each
                    // segment are reversed.
                    compressedKey += new string(reversedChars);
                }

                return compressedKey;
            }
            catch (Exception e)
            {
                Logger.e("WindowsRegistry: Failed to compress product code '" + productCode + "'. Error=" + e.Message);
                return null;
            }
        }
    }
}
