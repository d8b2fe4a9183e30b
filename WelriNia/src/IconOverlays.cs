/*
 * Copies three shell icon overlay identifiers from the Galsatec registry key into the system's
 * overlay identifier list under HKLM. UpdateRegistry handles Green, Amber and Red in that order.
 * For each one, the enum maps to a value name. That name selects the string read from the Galsatec
 * key and, with a space prefix, also names the new subkey under the system list whose default
 * value receives the string. The first throw ends the pass, so later overlay types are skipped,
 * and the error is logged rather than passed to the caller.
 */
using System;

namespace WelriNia
{
    class IconOverlays
    {
        /// <summary>
        /// Five spaces placed before every generated subkey name; nothing here deletes subkeys, so
        /// changing it adds subkeys under new names and leaves the old ones in place.
        /// </summary>
        private static readonly string SystemIconOverlayPrefix = "     ";
        private static readonly string SystemIconOverlayKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
        private static readonly string GalsatecIconOverlayKey = @"Software\Galsatec\ShellIconOverlayIdentifiers";

        /// <summary>
        /// Reads Galsatec's overlay strings from the registry and writes them to the system's icon overlay registry locations
        /// </summary>
        internal static void UpdateRegistry()
        {
            // Every failure below surfaces as an exception that is caught here, so
            // WelriNia.OnStart goes on to start its comms even when no overlay is written.
            try
            {
                Logger.Debug("WelriNia: Updating Icon Overlays");
                UpdateOverlayIcon(IconOverlayType.Green);
                UpdateOverlayIcon(IconOverlayType.Amber);
                UpdateOverlayIcon(IconOverlayType.Red);
            }
            catch (Exception e)
            {
                Logger.Error("WelriNia: Failed to update icons in registry. Error=" + e.Message);
            }
        }

        private static void UpdateOverlayIcon(IconOverlayType overlayType)
        {
            var galsatecOverlayPath = ReadGalsatecIconOverlay(overlayType);
            if(galsatecOverlayPath == null)
            {
                throw new Exception($"WelriNia: Failed to read value for Galsatec Icon Type: {overlayType})");
            }

            var keyValue = KeyForSystemIconOverlay(overlayType);
            if (keyValue == null)
            {
                throw new Exception($"WelriNia: Failed to generate system key Icon Type: {overlayType})");
            }

            // An empty value name targets the key's default value. HKLMSetValue logs a failed
            // write and returns false instead of throwing, so a failed write does not stop the
            // remaining overlay types.
            WindowsRegistry.HKLMSetValue(keyValue, string.Empty, galsatecOverlayPath);
        }

        private static string ReadGalsatecIconOverlay(IconOverlayType overlayType)
        {
            var valueKey = ValueKeyForGalsatecIconOverlay(overlayType);
            if(valueKey == null)
            {
                throw new Exception($"WelriNia: Failed to generate Galsatec key for icon type: {overlayType}");
            }

            // Throws if the Galsatec key is missing. Yields null if the value is absent or not a
            // string.
            var value = WindowsRegistry.HKLMReadStringValue(GalsatecIconOverlayKey, valueKey);
            if(value == null)
            {
                throw new Exception($"WelriNia: Failed to value for icon type: {valueKey}");
            }

            return value;
        }

        private static string KeyForSystemIconOverlay(IconOverlayType overlayType)
        {
            var valueKey = ValueKeyForGalsatecIconOverlay(overlayType);
            if (valueKey != null)
            {
                // Example: Green gives "Software\...\ShellIconOverlayIdentifiers\
                // GalsatecIconGreen".
                valueKey = SystemIconOverlayKey + @"\" + SystemIconOverlayPrefix + valueKey;
            }
            return valueKey;
        }

        private static string ValueKeyForGalsatecIconOverlay(IconOverlayType overlayType)
        {
            // Any other value, such as an int cast outside the enum, falls through to null, which
            // both callers turn into an exception.
            switch(overlayType)
            {
                case IconOverlayType.Green:
                    return "GalsatecIconGreen";
                case IconOverlayType.Amber:
                    return "GalsatecIconAmber";
                case IconOverlayType.Red:
                    return "GalsatecIconRed";
            }
            return null;
        }
    }
}
