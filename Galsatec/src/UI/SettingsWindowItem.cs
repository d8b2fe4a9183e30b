/*
 * Enumerates the settings window tabs plus a download activity view.
 */
namespace Galsatec.UI
{
    public enum SettingsWindowItem
    {
        AccountTab,
        DriveInfoTab,
        OfficeTab,
        SecurityTab,
        AdvancedTab,
        DownloadActivity
    }
}
