using System.Runtime.InteropServices;

namespace CustomAction.Native {
    /// <summary>Win32 error codes returned by the native calls below.</summary>
    internal enum Win32ErrorCode : uint {
        ERROR_SUCCESS = 0,
    }

    internal static class NativeMethods {
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, uint dwFlags);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiSourceListAddSource(string szProduct, string szUserName, uint dwReserved, string szSource);

        /// <summary>
        /// Registers the file, or the empty folder, to be deleted by the system at the next restart.
        /// </summary>
        public static bool DeleteFileAtShutdown(string path) {
            return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        /// <summary>
        /// Adds a folder to the product's list of network sources, so Windows Installer finds the
        /// package there for repair and uninstall. An empty user name is a per-machine install.
        /// </summary>
        public static Win32ErrorCode AddPathToMSISourceList(string productCode, string userName, string path) {
            return (Win32ErrorCode)MsiSourceListAddSource(productCode, userName, 0, path);
        }
    }
}
