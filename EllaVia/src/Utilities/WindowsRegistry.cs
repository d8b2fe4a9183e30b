using Microsoft.Win32;

namespace EllaVia.Utilities
{
    /// <summary>
    /// Reads and writes values under HKEY_CURRENT_USER, storing bools, numbers and timestamps as
    /// strings.
    /// </summary>
    class WindowsRegistry
    {
        /** <summary>Retrieve registry view differently on 32-bit and 64-bit.</summary>
        <remarks>Retrieve registry view differently on 32-bit and 64-bit. 32-bit retrieves registry view from 32-bit. 64-bit retrieves registry view from 64-bit.</remarks> */
        static RegistryView RegistryView
        {
            get
            {
                // An 8-byte pointer means a 64-bit process, so the view follows the process
                // bitness.
                return (IntPtr.Size == 8) ? RegistryView.Registry64 : RegistryView.Registry32;
            }
        }

        /** <summary>Registry CurrentUser hive relevant helpers.</summary> */
        public static class CurrentUser
        {
            /**
             * <summary>Test whether a registry node is null or an empty string.</summary>
             * <param name="key">Registry path to a node.</param>
             * <param name="subkey">Registry subkey to a node.</param>
             * <returns>True if null or empty string, false otherwise.</returns>
             */
            public static bool IsKeyNullOrEmpty(string key, string subkey)
            {
                // Missing key, missing value and a non-string value all count as empty.
                return (string.IsNullOrEmpty(ReadString(key, subkey, null)));
            }

            /**
             * <summary>Convert and write a DateTime to its seconds representation (since 1970) as a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to write what's in value to.</param>
             * <param name="value">Value to write.</param>
             * <returns>True if successful, false otherwise.</returns>
             */
            public static bool SetStringDateTimeSecondsSince1970(string key, string subkey, DateTime value)
            {
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Dates before 1970 give negative seconds and are clamped to 0 below.
                double secondsSince1970 = ((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - origin).TotalSeconds;
                // Truncates fractional seconds, e.g. 1970-01-01 00:01:30.7 UTC is stored as "90".
                secondsSince1970 = (long)Math.Max(0, secondsSince1970);
                // A stored 0 is read back by ReadStringDateTimeSecondsSince1970 as "no value" and
                // yields its default.
                return SetString(key, subkey, secondsSince1970.ToString(""));
            }

            /**
             * <summary>Convert and write a bool to its 1 or 0 representation as a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to write what's in value to.</param>
             * <param name="value">Value to write.</param>
             * <returns>True if successful, false otherwise.</returns>
             */
            public static bool SetStringBool(string key, string subkey, bool value)
            {
                return SetString(key, subkey, value ? "1" : "0");
            }

            /**
             * <summary>Write a string to a registry node.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to write what's in value to.</param>
             * <param name="value">Value to write.</param>
             * <returns>True if successful, false otherwise.</returns>
             */
            public static bool SetString(string key, string subkey, string? value)
            {
                try
                {
                    // Despite the variable name, this opens the CurrentUser hive.
                    using (var localMachineHive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, WindowsRegistry.RegistryView))
                    {
                        // The key must already exist; SetString never creates it, so call
                        // AddSubKey first.
                        using (RegistryKey? currentUserKey = localMachineHive.OpenSubKey(key, true))
                        {
                            if (currentUserKey == null)
                            {
                                throw new Exception("Could not access node: " + key);
                            }

                            // Passing a null value makes SetValue throw, which is caught and
                            // reported as false.
                            currentUserKey.SetValue(subkey, value!);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Debug($"EllaVia: Failed to set {key}/{subkey} = '{value}'. Reason:{ex.Message}");
                    return false;
                }
            }

            /**
             * <summary>Attempt to add a registry subkey.</summary>
             * <param name="key">Registry path to the parent node.</param>
             * <param name="subkey">Registry subkey to attempt to create at the parent node.</param>
             * <param name="createParentKeys">Whether to create any missing suffix of "key" path or to do nothing about them.</param>
             * <returns>True if the registry subkey was successfully either found or created, false otherwise.</returns>
             */
            public static bool AddSubKey(string key, string subkey, bool createParentKeys)
            {
                // A leading backslash is stripped because OpenSubKey takes paths relative to the
                // hive root.
                if (key.StartsWith("\\"))
                {
                    key = key.Remove(0, "\\".Length);
                }

                // Recursion walks up the path so each ancestor is ensured before its child, e.g.
                // "A\B" with subkey "C" first ensures "B" under "A".
                if (createParentKeys)
                {
                    // Try to add missing parent keys as well.
                    string? parentKey = Path.GetDirectoryName(key);
                    string parentSubKey = Path.GetFileName(key);
                    if (!string.IsNullOrEmpty(parentKey))
                    {
                        // The parent's result is ignored; a failure shows up as the
                        // KeyNotFoundException below.
                        AddSubKey(parentKey, parentSubKey, true);
                    }
                }

                // An empty subkey means only the parent chain was wanted, so this reports success.
                if (string.IsNullOrEmpty(subkey))
                {
                    return true;
                }

                try
                {
                    using (var localMachineHive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, WindowsRegistry.RegistryView))
                    {
                        using (RegistryKey? currentUserKey = localMachineHive.OpenSubKey(key, true))
                        {
                            if (currentUserKey == null)
                            {
                                throw new KeyNotFoundException("Could not find " + key);
                            }

                            string[] subkeys = currentUserKey.GetSubKeyNames();
                            // Existing subkeys are left alone, making repeated calls harmless.
                            if (!subkeys.Contains(subkey))
                            {
                                currentUserKey.CreateSubKey(subkey);
                            }
                        }
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /**
             * <summary>Read a DateTime from its seconds representation (since 1970) from a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to read value from.</param>
             * <param name="defaultValue">Value to return on failure.</param>
             * <returns>Parsed DateTime.</returns>
             */
            public static DateTime ReadStringDateTimeSecondsSince1970(string key, string subkey, DateTime defaultValue)
            {
                try
                {
                    TimeSpan secondsSince1970 = ReadStringSeconds(key, subkey, TimeSpan.Zero);
                    // A stored 0, a missing value and an unparsable value all fall back to the
                    // default.
                    if (secondsSince1970 == TimeSpan.Zero)
                    {
                        return defaultValue;
                    }

                    DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The result has Kind Utc; convert it before comparing with local times.
                    return origin + secondsSince1970;
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            }

            /**
             * <summary>Read a bool from its 1 or 0 representation from a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to read value from.</param>
             * <returns>Parsed bool.</returns>
             */
            public static bool? ReadStringBool(string key, string subkey)
            {
                // Any value other than "0" or "1", including a missing one, yields null.
                int i = ReadStringInt(key, subkey, -1);
                switch (i)
                {
                    case 0:
                        return false;
                    case 1:
                        return true;
                    default:
                        return null;
                }
            }

            /**
             * <summary>Read a C# TimeSpan from its seconds representation from a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to read value from.</param>
             * <param name="defaultValue">Value to return on failure.</param>
             * <returns>Parsed C# TimeSpan.</returns>
             */
            public static TimeSpan ReadStringSeconds(string key, string subkey, TimeSpan defaultValue)
            {
                // A stored "-1" is indistinguishable from a missing value and returns the default.
                long numSeconds = ReadStringLong(key, subkey, -1);
                if (numSeconds == -1)
                {
                    return defaultValue;
                }
                return TimeSpan.FromSeconds(numSeconds);
            }

            /**
             * <summary>Read an int from its string representation from a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to read value from.</param>
             * <param name="defaultValue">Value to return on failure.</param>
             * <returns>Parsed int.</returns>
             */
            public static int ReadStringInt(string key, string subkey, int defaultValue)
            {
                // Values outside int range wrap on the cast instead of falling back to the
                // default.
                return (int)ReadStringLong(key, subkey, defaultValue);
            }

            /**
             * <summary>Read a long from its string representation from a string.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Name of the registry subkey to read value from.</param>
             * <param name="defaultValue">Value to return on failure.</param>
             * <returns>Parsed long.</returns>
             */
            public static long ReadStringLong(string key, string subkey, long defaultValue)
            {
                try
                {
                    string? value = ReadString(key, subkey, null);
                    if (value == null)
                    {
                        return defaultValue;
                    }
                    // Uses the current culture; non-numeric text is caught and gives the default.
                    return long.Parse(value);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            }

            /**
             * <summary>Read a string from a registry node.</summary>
             * <param name="key">Registry path to the parent key.</param>
             * <param name="subkey">Registry subkey name.</param>
             * <param name="defaultValue">Value to return on failure.</param>
             * <returns>Retrieved string.</returns>
             */
            public static string ReadString(string key, string subkey, string? defaultValue)
            {
                string? answer = ReadObject(RegistryHive.CurrentUser, key, subkey) as string;
                if (answer == null)
                {
                    // The result is null when defaultValue is null, despite the non-nullable
                    // return type.
                    return defaultValue!;
                }
                return answer;
            }

            /// <summary>
            /// Returns null on any failure or missing key; values stored as non-strings come back
            /// typed and are dropped by ReadString.
            /// </summary>
            static object? ReadObject(RegistryHive registryHive, string keyName, string valueKeyName)
            {
                try
                {
                    using (var localMachineHive = RegistryKey.OpenBaseKey(registryHive, WindowsRegistry.RegistryView))
                    {
                        if (localMachineHive == null)
                        {
                            return null;
                        }
                        // This key is opened read-only and is not disposed here.
                        RegistryKey? key = localMachineHive.OpenSubKey(keyName);
                        if (key == null)
                        {
                            return null;
                        }
                        return key.GetValue(valueKeyName);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
