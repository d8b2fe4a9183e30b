/*
 * Schedules the MSI cache folder, and each file directly inside it, for removal at shutdown rather
 * than deleting them now. The folder path comes from GalsatecCacheMSIAction's shared static
 * property, so both actions agree on the location. Every failure is logged and the action still
 * returns success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    class GalsatecDeleteCachedMSIAction : GalsatecBaseAction
    {
        public GalsatecDeleteCachedMSIAction() : base(GalsatecAction.DeleteCachedMSI)
        {
          
        }

        public override int Execute()
        {
            try
            {
                Logger.LogDebug("DeleteCachedMSI: deleting cached MSI.");

                // A missing folder means nothing was cached; the action just logs and succeeds.
                if (Directory.Exists(GalsatecCacheMSIAction.DestinationDirectory))
                {
                    var files = ContentsOfDirectory(GalsatecCacheMSIAction.DestinationDirectory);

                    // The files are marked before the folder, since a folder must be empty before
                    // it can be removed.
                    foreach (var file in files)
                    {
                        Logger.LogDebug($"DeleteCachedMSI: marking file for deletion '{file}'.");
                        NativeMethods.DeleteFileAtShutdown(file);
                    }

                    Logger.LogDebug($"DeleteCachedMSI: marking cache directory for deletion.");
                    NativeMethods.DeleteFileAtShutdown(GalsatecCacheMSIAction.DestinationDirectory);
                }

                Logger.LogDebug( "DeleteCachedMSI: finished deleting cached MSI.");
                return (int)Win32ErrorCode.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Logger.LogError("DeleteCachedMSI: Failed to delete cached MSI. Reason=" + e.Message);
                return (int) Win32ErrorCode.ERROR_SUCCESS;
            }
        }

        public override string ToString()
        {
            return "GalsatecDeleteCachedMSIAction{MSICacheDirectory='" + GalsatecCacheMSIAction.DestinationDirectory +"'}";
        }

        /// <summary>
        /// Lists only files at the top level of the folder, not subfolders or their contents. On a
        /// scan error it returns whatever was gathered so far, possibly an empty list.
        /// </summary>
        private List<string> ContentsOfDirectory(string directoryPath)
        {
            var files = new List<string>();

            try
            {
                Logger.LogDebug($"DeleteCachedMSI: scanning directory '{directoryPath}'.");

                var directory = new DirectoryInfo(directoryPath);
                foreach (var file in directory.EnumerateFiles())
                {
                    Logger.LogDebug($"DeleteCachedMSI: found '{file.FullName}'.");
                    files.Add(file.FullName);
                }

                Logger.LogDebug($"DeleteCachedMSI: returning a list of {files.Count} files.");
                return files;
            }
            catch (Exception e)
            {
                Logger.LogError($"DeleteCachedMSI: could not scan content of cached directory. Reason={e.Message}");
                return files;
            }

        }
    }
}
