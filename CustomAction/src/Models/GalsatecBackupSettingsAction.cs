/*
 * Moves the product's local data folders into a sibling backup folder one at a time, and reports a
 * failure through the log, a message box and a result of -1.
 */
using CustomAction.Actions;
using CustomAction.Utils;

namespace CustomAction.Models {
    /// <summary>
    /// Moves %LOCALAPPDATA%\Galsatec\database and %LOCALAPPDATA%\Galsatec\cache to
    /// %LOCALAPPDATA%\GalsatecBackup, replacing an earlier backup of each. A folder that is not
    /// there is skipped.
    /// </summary>
    internal class GalsatecBackupSettingsAction : GalsatecBaseAction {
        private static readonly string[] Folders = { "database", "cache" };

        public GalsatecBackupSettingsAction() : base(GalsatecAction.BackupSettings) {
        }

        public override int Execute() {
            // ExpandEnvironmentVariables leaves the text unchanged if the variable is not defined.
            var localAppData = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%");
            var source = Path.Combine(localAppData, "Galsatec");
            var backup = Path.Combine(localAppData, "GalsatecBackup");

            try {
                foreach (var folder in Folders) {
                    var from = Path.Combine(source, folder);
                    var to = Path.Combine(backup, folder);
                    if (!Directory.Exists(from)) {
                        Logger.LogDebug($"BackupSettings: nothing to back up at {from}");
                        continue;
                    }

                    // The backup folder is created only once a source folder exists, so a run with
                    // nothing to back up leaves no empty backup folder.
                    Directory.CreateDirectory(backup);
                    // Directory.Move throws if the target already exists, so an older backup is
                    // removed first.
                    if (Directory.Exists(to)) {
                        Directory.Delete(to, true);
                    }

                    Logger.LogDebug($"BackupSettings: moving {from} to {to}");
                    Directory.Move(from, to);
                }
            } catch (Exception ex) {
                // If a later folder fails after an earlier one has moved, the earlier move stays
                // in place; only the rest is skipped.
                Logger.LogError($"Failed to back up settings. Error={ex.Message}");
                Helpers.MessageBox("Error: Backup of the settings failed. Reason: " + ex.Message, false);
                return -1;
            }

            return 0;
        }

        public override string ToString() {
            return "GalsatecBackupSettingsAction{}";
        }
    }
}
