/*
 * Compares eight values in the local machine registry with what the Dokan driver and network
 * provider need. Each row of Checks pairs a key and value name with an expected text, which is
 * used only in reports, and a predicate that does the actual test.
 * RegistrySettingsMatchExpectedValues collapses the rows into one boolean and treats any read
 * failure as a mismatch. WriteInfoToSupportBundleStream reads each row on its own and writes OK or
 * MISMATCH with the found and expected values. A row added to Checks is therefore used by both.
 */
using Galsatec.Logging;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Galsatec.Managers.Dokany
{
    /// <summary>
    /// Checks the registry entries of the Dokan driver and its network provider against the values
    /// the installer writes for them.
    /// </summary>
    internal static class DokanyManager
    {
        /// <summary>
        /// The paths are relative to HKLM, which both methods read through RegistryUtils.HKLM.
        /// </summary>
        private const string ServiceKey = "SYSTEM\\CurrentControlSet\\Services\\Dokan2";
        private const string NetworkProviderKey = ServiceKey + "\\NetworkProvider";
        /// <summary>
        /// ProviderOrder is a comma-separated list of providers. Its row passes if any trimmed item
        /// is exactly Dokan2, so both "LanmanWorkstation, Dokan2" and "Dokan2,X" match.
        /// </summary>
        private const string ProviderOrderKey = "SYSTEM\\CurrentControlSet\\Control\\NetworkProvider\\Order";

        /// <summary>
        /// Each check is a key, a value name and a test of what is found there.
        /// </summary>
        private static readonly (string Key, string Name, string Expected, Func<object?, bool> Matches)[] Checks =
        {
            (ServiceKey, "Type", "2", value => value is int i && i == 2),
            (ServiceKey, "Start", "1", value => value is int i && i == 1),
            (ServiceKey, "ErrorControl", "1", value => value is int i && i == 1),
            (ServiceKey, "ImagePath", "...\\dokan2.sys", value => value is string s && s.EndsWith("dokan2.sys", StringComparison.OrdinalIgnoreCase)),
            (NetworkProviderKey, "Name", "Dokan2", value => value is string s && s == "Dokan2"),
            (NetworkProviderKey, "DeviceName", "\\Device\\DokanRedirector2", value => value is string s && s == "\\Device\\DokanRedirector2"),
            (NetworkProviderKey, "ProviderPath", "...\\dokannp2.dll", value => value is string s && s.EndsWith("dokannp2.dll", StringComparison.OrdinalIgnoreCase)),
            (ProviderOrderKey, "ProviderOrder", "... Dokan2", value => value is string s && s.Split(',').Any(provider => provider.Trim() == "Dokan2")),
        };

        public static bool RegistrySettingsMatchExpectedValues()
        {
            try
            {
                // All stops at the first failing row, so later values are not read. DWORD rows
                // need a boxed int, so a null or a value of another type, such as the string "2",
                // fails.
                return Checks.All(check => check.Matches(RegistryUtils.HKLM.ReadObject(check.Key, check.Name, false)));
            }
            catch (Exception e)
            {
                // The caller cannot tell a read error from a wrong value. Both give false, and
                // only the log keeps the reason.
                Logger.w($"Dokany: Failed to read the registry settings. Reason: {e.Message}");
                return false;
            }
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter writer)
        {
            await writer.WriteLineAsync("Dokany Registry Settings:");
            foreach (var check in Checks)
            {
                // Each value is read separately, so one failure does not hide the other rows.
                object? value = null;
                try
                {
                    value = RegistryUtils.HKLM.ReadObject(check.Key, check.Name, false);
                }
                catch (Exception e)
                {
                    // The error text takes the value's place and is then tested like a value. For
                    // the int rows this can only give MISMATCH.
                    value = $"(unreadable: {e.Message})";
                }
                await writer.WriteLineAsync($"  - {check.Key}\\{check.Name}");
                // A null value prints as empty quotes, and an int prints as its number, for
                // example 'Start' found as '3' against expected '1'.
                await writer.WriteLineAsync($"      {(check.Matches(value) ? "OK" : "MISMATCH")}: '{value}' (expected '{check.Expected}')");
            }
            await writer.WriteLineAsync();
        }
    }
}
