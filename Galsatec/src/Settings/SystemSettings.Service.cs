namespace Galsatec.Settings;

public static partial class SystemSettings
{
    /// <summary>
    /// The pipe between the app and its Windows service (WelriNia). The service's project compiles this file
    /// too, so both ends agree on the pipe and on the message ids.
    /// </summary>
    public static class Service
    {
        public static class Pipe
        {
            public const string Name = "Galsatec.WelriNia";

            /// <summary>Starts a reply that carries an error message instead of a result.</summary>
            public const string ErrorToken = "#ERROR#";

            /// <summary>How long the app waits for the service's reply to a request.</summary>
            public static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(10);
        }

        public static class Updater
        {
            /// <summary>The app's reply when the update image the service holds passed its checks.</summary>
            public const string VerifySuccess = "VerifySuccess";
        }

        /// <summary>Messages the app sends to the service.</summary>
        public enum ServerMessageId
        {
            // Explorer context menu: which items each entry applies to (AQS)
            VersionControlAQS,
            GalsatecMenuAQS,
            BookmarksAQS,
            DuplicateItemAQS,
            DuplicateInAQS,
            OfficeOnlineAQS,
            Office365AQS,
            RefreshDirectoryAQS,
            CustomFieldsAQS,
            MashletsAQS,
            OfflineAddAQS,
            OfflineRemoveAQS,
            OfflineUpdateAQS,
            OfflineUpdateAllAQS,

            // Explorer context menu: texts
            GalsatecMenuText,
            BookmarkAddMenuText,
            BookmarkDeleteMenuText,
            CheckInMenuText,
            CheckOutMenuText,
            CheckOutDetailsMenuText,
            DuplicateItemMenuText,
            DuplicateInMenuText,
            RefreshDirectoryText,
            CustomFieldsText,
            OfflineAddText,
            OfflineRemoveText,
            OfflineUpdateText,
            OfflineUpdateAllText,
            MashletsText,
            OpenOfficeCloudDocumentWithLocalApp,
            OpenOfficeCloudDocumentWithBrowser,

            MountedDrive,
            StopService,

            // Requests answered by a ClientMessageId
            IsBitLockerEnabledRequest,
            RetrieveDeviceIDRequest,
            PathForPidRequest,

            // Update install
            PathForUpdateImage,
            VerifyUpdateImageResult,
        }

        /// <summary>Messages the service sends to the app.</summary>
        public enum ClientMessageId
        {
            ConnectionEstablished,
            IsBitLockerEnabled,
            RetrieveDeviceIDResponse,
            PathForPidResponse,
            VerifyUpdateImageAtPath,
            UpdateInstallerStartResult,
        }
    }
}
