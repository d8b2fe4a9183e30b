/*
 * Offers, once, to register this executable as an extra "Open with" handler for .docx, .xlsx and
 * .pptx files when some office apps are not installed, and keeps those registrations in place on
 * later starts. Start reads two persisted Configuration flags to choose between skipping,
 * re-checking the registrations and prompting. PromptUser stores the user's answer in those same
 * flags. ConfigureWebOfficeAssistFileAssociations then writes per-user registry keys for each app
 * that is missing and has no ProgID key yet. It finally tells Explorer that associations changed.
 */
using Galsatec.Logging;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace Galsatec.Managers.Office
{
    internal class OfficeAssistManager
    {
        /// <summary>
        /// Runs on every start. If the prompt was already answered, the answer alone decides the
        /// outcome: a decline returns at once, and an acceptance repeats the registration check
        /// without asking again. Only a first run reaches the prompt.
        /// </summary>
        public static void Start()
        {
            if (OfficeUtils.IsAllOfficeAppsInstalled)
            {
                Logger.i("OfficeAssist[Web] Skipping feature as all Office apps are installed");
                return;
            }

            if (Galsatec.Settings.Configuration.WebOfficeAssistInitialised)
            {
                if (!Galsatec.Settings.Configuration.WebOfficeAssistFileAssociationsConfigured)
                {
                    Logger.i("OfficeAssist[Web] User previously declined feature");
                    return;
                }

                Logger.i("OfficeAssist[Web] The feature is enabled - checking file associations");
                ConfigureWebOfficeAssistFileAssociations();
                return;
            }

            // The prompt is a modal dialog, so it is queued from a background task onto the UI
            // thread, and Start returns without waiting for the user's answer.
            ThreadUtils.RunActionInBackground(() => { ThreadUtils.RunActionOnUIThread(PromptUser); });
        }

        /// <summary>
        /// Both flags are written before anything else happens, so a "No" is remembered and the
        /// dialog is not shown on later starts. Any result other than Yes, such as closing the
        /// dialog, counts as a decline.
        /// </summary>
        private static void PromptUser()
        {
            Logger.i("OfficeAssist[Web] Asking the user if they'd like to enable the feature");
            var resp = AlertWindow.ShowYN(null, Strings.USE_OFFICE_ASSIST, Strings.MESSAGE_WEB_OFFICE_ASSIST, MessageBoxImage.Question, Strings.YES, Strings.NO,
                SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber);

            // Persist
            Galsatec.Settings.Configuration.WebOfficeAssistInitialised = true;
            Galsatec.Settings.Configuration.WebOfficeAssistFileAssociationsConfigured = resp == MessageBoxResult.Yes;

            if (!Galsatec.Settings.Configuration.WebOfficeAssistFileAssociationsConfigured)
            {
                Logger.i("OfficeAssist[Web] User declined feature");
                return;
            }

            Logger.i("OfficeAssist[Web] User accepted feature - adding file associations");
            ConfigureWebOfficeAssistFileAssociations();
        }

        /// <summary>
        /// An app gets a registration only when it is not installed locally and its ProgID key is
        /// absent under HKCU. For example, with Word installed and no Excel key present, only .xlsx
        /// is registered. Explorer is notified even when nothing was written.
        /// </summary>
        private static void ConfigureWebOfficeAssistFileAssociations()
        {
            ConfigureWordFileAssociation(!OfficeUtils.IsWordInstalled && IsFileAssociationMissing(SystemSettings.FileAssociations.Word.ProgID));
            ConfigureExcelFileAssociation(!OfficeUtils.IsExcelInstalled && IsFileAssociationMissing(SystemSettings.FileAssociations.Excel.ProgID));
            ConfigurePowerPointFileAssociation(!OfficeUtils.IsPowerpointInstalled && IsFileAssociationMissing(SystemSettings.FileAssociations.PowerPoint.ProgID));
            NotifyExplorer();
        }

        private static void ConfigureWordFileAssociation(bool enable)
        {
            ConfigureFileAssociation(".docx", SystemSettings.FileAssociations.Word.ProgID, SystemSettings.FileAssociations.Word.Description, SystemSettings.FileAssociations.Word.DefaultIcon, enable);
        }
        private static void ConfigureExcelFileAssociation(bool enable)
        {
            ConfigureFileAssociation(".xlsx", SystemSettings.FileAssociations.Excel.ProgID, SystemSettings.FileAssociations.Excel.Description, SystemSettings.FileAssociations.Excel.DefaultIcon, enable);
        }
        private static void ConfigurePowerPointFileAssociation(bool enable)
        {
            ConfigureFileAssociation(".pptx", SystemSettings.FileAssociations.PowerPoint.ProgID, SystemSettings.FileAssociations.PowerPoint.Description, SystemSettings.FileAssociations.PowerPoint.DefaultIcon, enable);
        }

        /// <summary>
        /// Writes the ProgID with its description, an optional icon and an open command that
        /// launches this executable with the file path. It then lists the ProgID in the extension's
        /// OpenWithProgids. Any failure is logged and not rethrown, so one extension failing does
        /// not stop the others.
        /// </summary>
        private static void ConfigureFileAssociation(string ext, string progId, string progDescription, string iconName, bool shouldEnable)
        {
            if (!shouldEnable)
            {
                Logger.i($"OfficeAssist[Web] File association for {ext} is not required");
                return;
            }

            try
            {
                Logger.i($"OfficeAssist[Web] Registering file association for {ext}");
                // The executable path goes into the shell open command, so registration cannot
                // continue without it; throwing here sends control to the catch below.
                string? galsatecExePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(galsatecExePath))
                {
                    throw new Exception("Failed to get Galsatec's executable path.");
                }

                // 1) Define ProgID: HKCU\Software\Classes\<ProgID>
                using (var progKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
                {
                    progKey.SetValue("", progDescription); // Default value is the friendly name

                    // Optional: Set a friendly DefaultIcon
                    var iconPath = IconPathForIconName(iconName, galsatecExePath);
                    // When no icon file sits next to the executable, the DefaultIcon subkey is
                    // simply not created.
                    if (iconPath != null)
                    {
                        progKey.CreateSubKey("DefaultIcon").SetValue("", $"\"{iconPath}\"");
                    }

                    // 2) Command: what happens when the user opens the file
                    using (var cmd = progKey.CreateSubKey(@"shell\open\command"))
                    {
                        // %1 is the full path to the opened file
                        cmd.SetValue("", $"\"{galsatecExePath}\" \"%1\"");
                    }
                }

                // 3) Extension association (per-user)
                string openWithProgidsPath = $@"Software\Classes\{ext}\OpenWithProgids";
                // The ProgID is stored as a named value with empty binary data, which is enough to
                // add it to the Open with list.
                using (RegistryKey? openWithKey = Registry.CurrentUser.CreateSubKey(openWithProgidsPath))
                {
                    // Not setting the value as default so that it doesn't become
                    // the user's actual default app
                    openWithKey?.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.Binary);
                }
            }
            catch (Exception e)
            {
                Logger.e($"OfficeAssist[Web] Failed to register file association for '{ext}'. Reason:\n{e}");
            }
        }

        /// <summary>
        /// Only the presence of the ProgID key is checked, not its values, so a key left over from
        /// an earlier run counts as present and is not rewritten.
        /// </summary>
        private static bool IsFileAssociationMissing(string progId)
        {
            string softwarePath = $@"Software\Classes\{progId}";
            try
            {
                return Registry.CurrentUser.OpenSubKey(softwarePath) == null;
            }
            catch (Exception e)
            {
                Logger.e($"OfficeAssist[Web] Failed to check registry entry for HKCU:{softwarePath}. Reason:\n{e}");
                return true; // Assume it's missing so that we add it
            }
        }

        private static void NotifyExplorer()
        {
            // SHCNE_ASSOCCHANGED = 0x08000000
            // SHCNF_IDLIST       = 0x00000000
            try
            {
                // This is the Windows shell notification that makes Explorer reload file
                // associations without a restart. A failure is only logged, because the registry
                // writes have already been made.
                NativeMethods.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e)
            {
                Logger.e($"OfficeAssist[Web] Failed to notify Explorer of changes. Reason:\n{e}");
            }
        }

        /// <summary>
        /// Looks for the icon file next to the running executable. It returns null when the
        /// directory can't be derived or the file is missing.
        /// </summary>
        private static string? IconPathForIconName(String iconName, string galsatecExePath)
        {
            string? exeDir = Path.GetDirectoryName(galsatecExePath);
            if (exeDir != null)
            {
                string icoPath = Path.Combine(exeDir, iconName);
                if (File.Exists(icoPath))
                {
                    return icoPath;
                }
            }
            return null;
        }
    }
}
