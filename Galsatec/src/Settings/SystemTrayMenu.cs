/*
 * Holds fixed string identifiers for the system tray menu entries as static read-only fields, so
 * other code can name each entry by field instead of repeating its text.
 */
namespace Galsatec.Settings {
    /// <summary>
    /// Since the fields are static readonly rather than const, code in other assemblies reads each
    /// value at run time instead of copying it in when compiled.
    /// </summary>
    public static class SystemTrayMenu {
        public static readonly string ShowSearchWindow = "ContextShowSearchWindow";
        public static readonly string ShowSettings = "ContextMenuSettings";
        public static readonly string ShowRecentNotifications = "ContextMenuShowRecentNotifications";
        public static readonly string ShowApplianceWebsite = "ContextMenuShowApplianceWebsite";
        public static readonly string DownloadActivity = "ContextMenuDownloadActivity";
        public static readonly string WorkingFileRecovery = "ContextWorkingFileRecovery";
        public static readonly string ShowUploads = "ContextMenuShowUploads";
        public static readonly string Import = "ContextMenuImport";
        public static readonly string CheckForUpdate = "ContextMenuCheckForUpdate";
        public static readonly string RefreshMyFiles = "ContextMenuRefreshMyFiles";
        public static readonly string UpdatePassword = "ContextMenuUpdatePassword";
        public static readonly string SignOut = "ContextMenuSignOut";
        public static readonly string Exit = "ContextMenuExit";
    }
}
