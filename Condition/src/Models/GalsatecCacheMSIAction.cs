/*
 * Copies an installer database into a shared folder under the common program files directory and
 * registers that folder as an extra source for the product. Execute checks the opt-out flag,
 * confirms the source file exists, then copies and updates the source list in that order. Any
 * failure is logged and shown as a warning but still returns success, so a caching problem does
 * not fail the run. The destination folder is resolved once per process and shared with
 * GalsatecDeleteCachedMSIAction.
 */
using System;
using System.Linq;
using System.IO;
using Condition;
using System.Security.Principal;


namespace Condition.Models
{
    class GalsatecCacheMSIAction : GalsatecBaseAction
    {
        /// <summary>
        /// Built lazily from DestinationDirectory and the source file name; see DestinationPath.
        /// </summary>
        private string _DestinationPath = null;

        /// <summary>
        /// This is static so that GalsatecDeleteCachedMSIAction resolves the same folder as the
        /// caching step.
        /// </summary>
        private static string _DestinationDirectory = null;

        public string ProductCode { get; }

        public string OriginalDatabase { get; }

        /// <summary>
        /// Fallback user name, used only if the current Windows identity cannot be read.
        /// </summary>
        public string Username { get; }

        /// <summary>
        /// When true, the source list entry is added with an empty user name instead of the current
        /// user's.
        /// </summary>
        public bool AllUsers { get; }

        public bool NoCacheMSI { get; }

        public GalsatecCacheMSIAction(
            string productCode,
            string originalDatabase,
            string username,
            bool allUsers,
            bool noCacheMSI)
            : base(GalsatecAction.CacheMSI)
        {
            ProductCode = productCode;
            OriginalDatabase = originalDatabase;
            Username = username;
            AllUsers = allUsers;
            NoCacheMSI = noCacheMSI;
        }

        public override int Execute()
        {
            if (NoCacheMSI)
            {
                Logger.LogDebug($"CacheMSI: Skipping because NO_CACHE_MSI is set.");
                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }

            Logger.LogDebug($"CacheMSI: Caching MSI");

            try
            {
                // Checked before any folder is created, so a missing source leaves nothing behind.
                if (!File.Exists(OriginalDatabase))
                {
                    throw new Exception($"Failed to access msi at: '{OriginalDatabase}'");
                }

                Logger.LogDebug($"CacheMSI: Copying MSI");
                // The copy runs before the registry update, so if the copy throws, the source list
                // is not changed.
                CopyMSIToCachedDestination();

                Logger.LogDebug($"CacheMSI: Updating Windows Registry");
                UpdateWindowsRegistry();

                Logger.LogDebug($"CacheMSI: Successfully cached MSI");
                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to cache msi. Error={e.Message}");

                Helpers.MessageBox(
                    $"Warning: Failed to save a cached copy of the MSI. Error={e.Message}", false);

                // Returns success even on failure, so a caching problem only warns instead of
                // failing the run.
                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }
        }

        public override string ToString()
        {
            return $"GalsatecCacheMSIAction{{\r\n" +
                   $"  ProductCode='{ProductCode}'\r\n" +
                   $"  OriginalDatabase='{OriginalDatabase}'\r\n" +
                   $"  Username='{Username}'\r\n" +
                   $"  AllUsers='{AllUsers}'\r\n" +
                   $"  NoCacheMSI='{NoCacheMSI}'\r\n" +
                   $"}}";
        }

        private void UpdateWindowsRegistry()
        {
            var username = RetrieveUsername();
            Logger.LogDebug($"AddPathToMSISourceList('{ProductCode}', '{username}', '{DestinationDirectory}')");

            // A non-success code is turned into an exception so that Execute's catch reports it as
            // a warning.
            var errorCode = NativeMethods.AddPathToMSISourceList(ProductCode, username, DestinationDirectory);

            if (errorCode != Win32ErrorCode.ERROR_SUCCESS)
            {
                throw new Exception($"Failed to update MSI sourcelist. Error={errorCode}");
            }
        }

        private string RetrieveUsername()
        {
            // An empty user name is passed for all-users installs.
            if (AllUsers)
            {
                return "";
            }

            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception e)
            {
                Logger.LogError($"GalsatecCacheAction: Failed to get username using '{Username}' instead. Error={e.Message}");
                return Username;
            }
        }

        private void CopyMSIToCachedDestination()
        {
            Logger.LogDebug($"CacheMSI: Creating destination directory: '{DestinationDirectory}'");
            Directory.CreateDirectory(DestinationDirectory);

            // Compares full paths case-insensitively, as Windows paths are. If the MSI already
            // runs from the cache folder, the delete below would remove the source itself, so the
            // copy is skipped.
            if (string.Equals(Path.GetFullPath(OriginalDatabase), Path.GetFullPath(DestinationPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogDebug($"CacheMSI: MSI is already cached at '{DestinationPath}'");
                return;
            }

            if (File.Exists(DestinationPath))
            {
                Logger.LogDebug($"CacheMSI: Deleting existing MSI at '{DestinationPath}'");
                // File.Copy without overwrite throws if the target exists, so any older copy is
                // removed first.
                File.Delete(DestinationPath);
            }

            Logger.LogDebug($"CacheMSI: Copying MSI from '{OriginalDatabase}' to '{DestinationPath}'");
            File.Copy(OriginalDatabase, DestinationPath);
        }

        private string DestinationPath {
            get {
                if (_DestinationPath == null)
                {
                    // Keeps the source file name; for example, C:\Temp\setup.msi becomes setup.msi
                    // inside the cache folder.
                    var filename = Path.GetFileName(OriginalDatabase);
                    _DestinationPath = System.IO.Path.Combine(DestinationDirectory, filename);
                }

                return _DestinationPath;
            }
        }

        /// <summary>
        /// Resolved once from ${COMMONPROGRAMFILES}\Galsatec and reused for the rest of the process.
        /// </summary>
        public static string DestinationDirectory
        {
            get
            {
                if (_DestinationDirectory == null)
                {
                    _DestinationDirectory =
                        Substitute.Process(@"${COMMONPROGRAMFILES}\Galsatec", true, true);
                }

                return _DestinationDirectory;
            }
        }
    }
}
