/*
 * Holds the string tags that identify context menu entries, so code comparing tags can refer to
 * one shared set of values.
 */
namespace Galsatec.Settings
{
    class UITags
    {
        /// <summary>
        /// The value differs from the field name, so matching must go through the field rather than
        /// its name text.
        /// </summary>
        public static readonly string ContextMenuShowSettings = "ContextMenuSettings";
        public static readonly string ContextMenuShowRecentNotifications = "ContextMenuShowRecentNotifications";
        public static readonly string ContextMenuShowApplianceWebsite = "ContextMenuShowApplianceWebsite";
        public static readonly string ContextMenuShowUploads = "ContextMenuShowUploads";
        public static readonly string ContextMenuImport = "ContextMenuImport";
        public static readonly string ContextMenuCheckForUpdate = "ContextMenuCheckForUpdate";
        public static readonly string ContextMenuRefreshMyFiles = "ContextMenuRefreshMyFiles";
        public static readonly string ContextMenuUpdatePassword = "ContextMenuUpdatePassword";
        public static readonly string ContextMenuSignOut = "ContextMenuSignOut";
        public static readonly string ContextMenuExit = "ContextMenuExit";     
    }
}
