using WelriNia.Utils;

namespace WelriNia.IconOverlays;

internal class WelriNiaIconOverlays
{
    private const string LogTag = "IconOverlays";

    /// <summary>
    /// Leading spaces sort before letters and digits, and Explorer reads the overlay identifiers in name
    /// order, using only the first ones.
    /// </summary>
    private const string SystemIconOverlayPrefix = "     ";
    private const string SystemIconOverlayKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
    private const string GalsatecIconOverlayKey = @"Software\Galsatec\ShellIconOverlayIdentifiers";

    /// <summary>
    /// Copies Galsatec's overlay handlers (HKLM Software\Galsatec\ShellIconOverlayIdentifiers, values
    /// GalsatecIconGreen/Amber/Red) to the system's icon overlay keys.
    /// </summary>
    internal static void UpdateRegistry()
    {
        try
        {
            Logger.Debug(LogTag, "Updating Icon Overlays");

            foreach (IconOverlayType overlayType in Enum.GetValues<IconOverlayType>())
            {
                string name = $"GalsatecIcon{overlayType}";
                string value = WindowsRegistry.HKLMReadStringValue(GalsatecIconOverlayKey, name)
                               ?? throw new Exception($"No value for icon type: {name}");

                WindowsRegistry.HKLMSetValue($@"{SystemIconOverlayKey}\{SystemIconOverlayPrefix}{name}", string.Empty, value);
            }
        }
        catch (Exception e)
        {
            Logger.Error(LogTag, $"Failed to update icons in registry. Reason: {e.Message}");
        }
    }
}
