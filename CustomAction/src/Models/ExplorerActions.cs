using CustomAction.Actions;
using CustomAction.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CustomAction.Models
{
    /// <summary>
    /// Action for removing Galsatec file associations for Office documents
    /// </summary>
    internal class GalsatecRemoveFileAssociationsAction : GalsatecBaseAction
    {
        public GalsatecRemoveFileAssociationsAction() : base(GalsatecAction.RemoveFileAssociations)
        {

        }

        /// <summary>
        /// Execute the file association removal action
        /// </summary>
        /// <returns>0 for success, 1 for failure</returns>
        public override int Execute()
        {
            try
            {
                Logger.LogDebug("Removing Galsatec file associations for Office documents");

                // Remove associations for the current user (per-user installations)
                // Note: In per-machine installations, MSI custom actions typically run with admin privileges
                // but HKCU refers to the admin user, not the actual end user
                RemoveAssociationsForCurrentUser();

                // Notify Explorer of changes (non-critical operation)
                try
                {
                    // Runs after the registry edits so the shell refreshes against the removed
                    // associations; a failure here is logged but still returns 0.
                    NotifyExplorer();
                }
                catch (Exception explorerEx)
                {
                    Logger.LogDebug($"Explorer notification failed (non-critical): {explorerEx.Message}");
                    // This is non-critical, so we don't fail the entire operation
                }

                Logger.LogDebug("File association removal process completed for current user");
                Logger.LogDebug("Note: In multi-user per-machine installations, other users may need to manually remove associations");
                // Returns 1 only if logging itself throws, since every registry and shell step
                // catches its own exceptions.
                return 0; // Success
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to remove file associations: {e.Message}");
                return 1; // Failure
            }
        }

        /// <summary>
        /// Remove file associations for the current user
        /// </summary>
        private void RemoveAssociationsForCurrentUser()
        {
            try
            {
                Logger.LogDebug($"Removing file associations for current user");

                // Remove associations for all supported Office extensions for current user
                RemoveFileAssociation(".docx", "Galsatec.docx.v1");
                RemoveFileAssociation(".xlsx", "Galsatec.xlsx.v1");
                RemoveFileAssociation(".pptx", "Galsatec.pptx.v1");

                Logger.LogDebug($"Current user file association removal completed");
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Current user cleanup failed: {ex.Message}");
                // Don't fail the overall operation - non-critical cleanup failure
            }
        }

        /// <summary>
        /// Remove Galsatec file associations for a specific extension
        /// </summary>
        /// <param name="extension">File extension (e.g., .docx)</param>
        /// <param name="progId">Programmatic identifier (e.g., Galsatec.docx.v1)</param>
        private void RemoveFileAssociation(string extension, string progId)
        {
            try
            {
                Logger.LogDebug($"Removing file association for {extension} (ProgID: {progId})");

                // Remove ProgID registry key
                string progIdKeyPath = $@"Software\Classes\{progId}";
                try
                {
                    // With throwOnMissingSubKey false, a missing ProgID key is not an error; the
                    // catch only sees access or I/O failures.
                    Registry.CurrentUser.DeleteSubKeyTree(progIdKeyPath, false);
                    Logger.LogDebug($"Deleted registry key: HKCU\\{progIdKeyPath}");
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Could not delete ProgID key (may not exist): HKCU\\{progIdKeyPath}. Error: {ex.Message}");
                }

                // Remove extension association to ProgID
                string extensionKeyPath = $@"Software\Classes\{extension}\OpenWithProgids";
                try
                {
                    // Only the ProgID value under OpenWithProgids is removed; the extension key
                    // and other applications' ProgIDs stay in place.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(extensionKeyPath, true))
                    {
                        if (key != null)
                        {
                            // Check if the value exists before trying to delete it
                            object currentValue = key.GetValue(progId);
                            if (currentValue != null)
                            {
                                key.DeleteValue(progId, false);
                                Logger.LogDebug($"Deleted ProgID value from: HKCU\\{extensionKeyPath}");
                            }
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Could not delete extension association (may not exist): HKCU\\{extensionKeyPath}. Error: {ex.Message}");
                }

                Logger.LogDebug($"Successfully processed file association for {extension}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to remove file association for {extension}: {ex.Message}");
                // Continue with other extensions even if one fails
            }
        }

        /// <summary>
        /// Notify Windows Explorer of file association changes
        /// </summary>
        private void NotifyExplorer()
        {
            try
            {
                // SHChangeNotify with SHCNE_ASSOCCHANGED to notify Explorer of file association changes
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                Logger.LogDebug("Notified Explorer of file association changes");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to notify Explorer of changes: {ex.Message}");
            }
        }



        /// <summary>
        /// Import the SHChangeNotify function from shell32.dll
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);


    }

    internal class GalsatecRestartExplorerAction : GalsatecBaseAction
    {

        public GalsatecRestartExplorerAction() : base(GalsatecAction.RestartExplorer)
        {
        }

        public override int Execute()
        {
            // Restart Windows Explorer to force recognition of new file associations
            Helpers.RestartExplorer();

            // Additional delay to allow Explorer to fully initialize before continuing
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));

            return 0;
        }

        public override string ToString()
        {
            const string extra = $"";
            return $"GalsatecRestartExplorer{{{extra}}}";
        }
    }

    #region Server OS Actions

    /// <summary>
    /// Applies basic settings for Server OSs
    /// </summary>
    internal class GalsatecServerOS : GalsatecBaseAction
    {
        public string DriveLetter { get; private set; }
        public List<GalsatecAdminAction> AdminActions { get; private set; }

        public GalsatecServerOS(string driveLetter) : base(GalsatecAction.ServerOS)
        {
            DriveLetter = driveLetter;
            var adminActions = new List<GalsatecAdminAction>(4);
            // SetCount makes the list report four null entries so the span below can fill them in
            // place; the count must match the number of assignments or AsSpan indexing throws or
            // leaves null actions that Execute would call.
            CollectionsMarshal.SetCount(adminActions, 4);
            Span<GalsatecAdminAction> s_adminActions = CollectionsMarshal.AsSpan(adminActions);

            int index = 0;
            s_adminActions[index++] = new GalsatecAdminAction("GalsatecDrive", DriveLetter);
            s_adminActions[index++] = new GalsatecAdminAction("UserCanChangeDriveLetter", "0");
            s_adminActions[index++] = new GalsatecAdminAction("DriveTypeRemovable", "0");
            s_adminActions[index++] = new GalsatecAdminAction("UserCanChangeDriveType", "0");

            AdminActions = adminActions;
        }

        public override int Execute()
        {

            // A blank drive letter skips every admin setting, including the three fixed "0"
            // values, and still reports success.
            if (string.IsNullOrWhiteSpace(DriveLetter))
            {
                Logger.LogDebug($"Server OS Action: skipping as it has an empty value.");
                return 0; // Success
            }

            foreach (var action in AdminActions)
            {
                int actionResult = action.Execute();
                // Only -1 counts as failure; any other non-zero result from an admin action lets
                // the loop continue. The first failure stops the remaining settings, so earlier
                // ones stay applied.
                if (actionResult == -1)
                {
                    string msg = $"Server OS Action: Failed to execute";
                    Logger.LogError(msg);
                    // The false argument is passed through unchanged to Helpers.MessageBox
                    // alongside the failure text.
                    Helpers.MessageBox(msg, false);
                    return -1;
                }
            }

            return 0; // Success
        }

        public override string ToString()
        {
            string extra = $"DriveLetter={DriveLetter}";
            return $"GalsatecServerOS{{ {extra} }}";
        }
    }

    #endregion Server OS Actions

    #region GalsatecUILevel

    /// <summary>Wether to show a dialog during install or not.</summary>
    public enum UILevelMode
    {
        /// <summary>
        /// Values match the Windows Installer UILevel numbers so the stored integer maps straight
        /// onto this enum; 2 and 3 are treated as silent by IsSilentInstall.
        /// </summary>
        TotallySilent = 2, // /qn
        BasicSilent = 3, // /qb
        BasicDialog = 4, // /qr
        FullDialog = 5, // /qf
    }

    internal class GalsatecUILevelAction : GalsatecBaseAction
    {
        public static readonly string UILevelFilename = "uilevel";
        public static readonly UILevelMode DefaultUILevel = UILevelMode.FullDialog;

        public GalsatecUILevelAction(string uiLevel) : base(GalsatecAction.UILevel)
        {
            UILevel = uiLevel;
        }

        public string UILevel { get; }

        public override int Execute()
        {
            try
            {
                // The value must parse as an integer or the file is left untouched and -1 is
                // returned; the number is not checked against UILevelMode here, so an undefined
                // value such as 7 is written and only rejected when read back.
                int val = int.Parse(UILevel);

                // The relative file name resolves against the current working directory, so the
                // writer and GetCurrentGlobalUILevel must run with the same directory to see the
                // same file. The false argument overwrites any earlier level.
                using var file = new StreamWriter(UILevelFilename, false);
                file.WriteLine(val);
                _IsSilentInstall = null;
                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to set uilevel. Error={ex.Message}");
                return -1;
            }
        }

        public override string ToString()
        {
            string extra = $"UILevel={UILevel}";
            return $"GalsatecSetUILevelAction{{\r\n  {extra}\r\n}}";
        }

        public static UILevelMode GetCurrentGlobalUILevel()
        {
            try
            {
                string? line;
                int val = 0;

                using (var file = new StreamReader(UILevelFilename))
                {
                    while ((line = file.ReadLine()) != null)
                    {
                        // The first line that parses as an integer wins; later lines are ignored,
                        // and non-numeric lines before it are skipped.
                        if (int.TryParse(line, out val))
                            break;
                    }
                }

                // An unreadable, empty or non-numeric file leaves val at 0, which is not a defined
                // level, so the exception below sends the caller to the FullDialog default.
                UILevelMode mode = (UILevelMode)val;
                if (!Enum.IsDefined(typeof(UILevelMode), mode))
                    throw new Exception($"Invalid UILevel: '{line}'");

                return mode;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to read UILevel: {ex.Message}. Continuing with the default UILevel.");
                return DefaultUILevel;
            }
        }

        public static bool IsSilentInstall
        {
            get
            {
                // The level is read from disk once and cached until the next -uilevel action
                // writes the file.
                if (!_IsSilentInstall.HasValue)
                {
                    UILevelMode mode = GetCurrentGlobalUILevel();
                    _IsSilentInstall = mode == UILevelMode.TotallySilent || mode == UILevelMode.BasicSilent;
                }
                return _IsSilentInstall.Value;
            }
        }

        /// <summary>
        /// Public and writable, so code can preset the cached result and bypass the file read
        /// entirely.
        /// </summary>
        public static bool? _IsSilentInstall = null;

    }
    #endregion

    #region GalsatecAction
    public enum GalsatecAction
    {
        None,
        UILevel,
        Execute,
        Help,
        Info,
        Copy,
        Delete,
        DeleteOnReboot,
        Message,
        Reboot,
        PendingReboot,
        Kill,
        SetDefault,
        DokanyRegistry,
        RestartExplorer,
        AdminAction,
        ServerOS,
        CacheMSI,
        DeleteCachedMSI,
        CustomHeaders,
        BackupSettings,
        /// <summary>Remove Galsatec file associations for Office documents.</summary>
        RemoveFileAssociations
    }
    #endregion
}
