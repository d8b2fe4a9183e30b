using Microsoft.Win32;
using PreInstallerActions.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;


namespace PreInstallerActions.Actions
{
    /// <summary>
    /// Installer custom actions; each returns an ExitCode instead of throwing, so every failure
    /// path below is caught and turned into a code.
    /// </summary>
    public static class CustomActions
    {
        /// <summary>
        /// Force closes Galsatec.exe if it is running.
        /// </summary>
        public static ExitCode ForceQuitGalsatecSilent(bool force)
        {
            try
            {
                // First check if Galsatec is running at all
                if (Process.GetProcessesByName("Galsatec").Length == 0)
                {
                    Logger.Info("ForceQuit: No Galsatec.exe processes are running. Continuing installation");
                    return ExitCode.Success;
                }

                // Without force, a running app is turned into an exception so it takes the same
                // Retry path as a failed close.
                if (force)
                {
                    Logger.Info("ForceQuit: Forcing Galsatec to close");
                    
                    // Try to gracefully quit it first
                    QuitGalsatec();

                    // Wait for Electron to close, since closing it is not the same as sending a quit request
                    try
                    { System.Threading.Thread.Sleep(4000); }
                    catch { }

                    // Force kill any remaining Galsatec.exe processes
                    Utilities.KillProcessesByName("Galsatec", TimeSpan.FromSeconds(1));

                    return ExitCode.Success;
                }
                else
                {
                    throw new Exception("Galsatec is running and must be closed for the installation to continue");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"ForceQuit: Failing installation. Reason:" + e.Message);
                // Any failure here, including the not-forced case, reports Retry rather than a
                // fatal error.
                return ExitCode.Retry;
            }
        }

        public static ExitCode ForceQuitService()
        {
            try
            {
                if (Process.GetProcessesByName("WelriNia").Length == 0)
                {
                    Logger.Info("ForceQuitService: No WelriNia.exe processes are running. Continuing installation");
                }
                else
                {
                    // Force kill any remaining WelriNia.exe processes
                    Logger.Info("ForceQuitService: Killing WelriNia process");
                    // The service gets a longer kill wait (5 seconds) than the app (1 second) and
                    // no graceful quit attempt first.
                    Utilities.KillProcessesByName("WelriNia", TimeSpan.FromSeconds(5));
                }

                return ExitCode.Success;
            }
            catch (Exception e)
            {
                Logger.Error($"ForceQuitService: Failed to kill WelriNia. Reason:" + e.Message);
                // A kill failure is reported as Retry, same as the app, so the installer may run
                // this action again.
                return ExitCode.Retry;
            }
        }

        /// <summary>
        /// Prompts the user to close the process, until they do or cancel.
        /// </summary>
        public static ExitCode PromptUserToCloseProcess(string processName)
        {
            // The check runs again on every Retry, so the prompt repeats until the process is gone
            // or the user cancels.
            if (Process.GetProcessesByName(processName).Length != 0)
            {
                Logger.Info($"PromptQuit: Prompting user - '{processName}' is running");
                var result = Utilities.ShowAlert(Strings.INSTALLER_CLOSE_GALSATEC, "Galsatec", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Retry)
                {
                    // Each Retry recurses one level deeper; a user who keeps pressing Retry while
                    // the process stays open grows the stack.
                    return PromptUserToCloseProcess(processName);
                }
                else
                {
                    Logger.Info("PromptQuit: User cancelled the prompt");
                    return ExitCode.UserCancelled;
                }
            }
            else
            {
                Logger.Info($"PromptQuit: Process '{processName}' is not running");
                return ExitCode.Success;
            }
        }

        /// <summary>
        /// isSpecified tells whether shouldStartup is a real user choice; when false, shouldStartup
        /// is ignored and the startup*Existed flags decide.
        /// </summary>
        public static ExitCode AllUsersStartupGalsatec(bool shouldStartup, bool isSpecified, bool startupExisted, bool startupExistedNew)
        {
            const string runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Both branches write under HKLM, so this needs an elevated process; a denied write
            // lands in the catch and returns FatalError.
            try
            {
                string galsatecExe = Utilities.GalsatecPath();
                if (String.IsNullOrEmpty(galsatecExe))
                {
                    throw new Exception("Could not determine Galsatec path");
                }

                // The 64-bit view is opened explicitly so a 32-bit process writes the real Run key
                // instead of the WOW6432Node copy.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var runKey = hklm.OpenSubKey(runKeyPath, writable: true))
                {
                    if (runKey == null)
                        throw new InvalidOperationException($"Registry key '{runKeyPath}' not found.");

                    // Log detection results to file (don't touch user-visible MSI properties)
                    Logger.Info($"AllUsersStartup: Bundle registry search result - Old key 'Galsatec': {(startupExisted ? "existed" : "did not exist")}, New key 'Galsatec.exe': {(startupExistedNew ? "existed" : "did not exist")} before MSI installation");
                    Logger.Info($"AllUsersStartup: User preference: {(isSpecified ? (shouldStartup ? "Enabled (1)" : "Disabled (0)") : "Not specified (use bundle registry search)")}");

                    // If user didn't explicitly specify PROP_STARTUP, preserve/restore wisely
                    if (!isSpecified)
                    {
                        // "Galsatec.exe" is the current value name; "Galsatec" is the legacy one
                        // and is only ever deleted, never written.
                        var galsatecExeExists = runKey.GetValue("Galsatec.exe") as string;
                        var galsatecExists = runKey.GetValue("Galsatec") as string;
                        // A value that is present but empty, whitespace or not a string counts as
                        // absent.
                        bool startupNewExistsNow = !string.IsNullOrWhiteSpace(galsatecExeExists);
                        bool startupOldExistsNow = !string.IsNullOrWhiteSpace(galsatecExists);

                        // CASE: The bundle search found any startup key and we can restore it to the new key.
                        if ((startupExisted || startupExistedNew) && !startupNewExistsNow)
                        {
                            // Old key or new key existed (user explicitly had startup enabled), but MSI removed the new key
                            // Restore it since user wanted it enabled
                            runKey.SetValue("Galsatec.exe", galsatecExe, RegistryValueKind.String);
                            Logger.Info($"AllUsersStartup: Restored startup to new key (MSI had removed it): Galsatec.exe='{galsatecExe}'");

                            // Clean up legacy key
                            if (startupOldExistsNow)
                            {
                                // DeleteValue without the throw flag would throw if the value
                                // vanished after the read above; that would end in FatalError.
                                runKey.DeleteValue("Galsatec");
                                Logger.Info("AllUsersStartup: Cleaned up old key 'Galsatec'");
                            }
                        }
                        // CASE: New key already exists (don't touch)
                        else if (startupNewExistsNow)
                        {
                            // New key still exists (MSI didn't remove it, something else added it)
                            // Don't touch it - user had it before and MSI didn't remove it
                            Logger.Info($"AllUsersStartup: Preserving existing startup: {galsatecExeExists}");

                            // Still clean up legacy key
                            if (startupOldExistsNow)
                            {
                                runKey.DeleteValue("Galsatec");
                                Logger.Info("AllUsersStartup: Cleaned up old key 'Galsatec'");
                            }
                        }
                        // CASE: No startup exists and user didn't have it before
                        else
                        {
                            // No startup exists and user didn't have it before - do nothing
                            Logger.Info("AllUsersStartup: No startup to restore (bundle's registry search showed none existed)");
                        }
                        // Every preserve/restore outcome returns Success, including when nothing
                        // was changed.
                        return ExitCode.Success;
                    }

                    // User explicitly specified PROP_STARTUP - respect their choice
                    // Disable: remove the value
                    if (!shouldStartup)
                    {
                        var galsatecExeExists = runKey.GetValue("Galsatec.exe") as string;
                        if (!String.IsNullOrWhiteSpace(galsatecExeExists))
                        {
                            runKey.DeleteValue("Galsatec.exe");
                            Logger.Info("AllUsersStartup: Removed Galsatec.exe (user preference: disabled)");
                        }
                        else
                        {
                            Logger.Info("AllUsersStartup: No startup to remove (user preference: disabled)");
                        }
                        if (runKey.GetValue("Galsatec") != null)
                        {
                            runKey.DeleteValue("Galsatec", false);
                            Logger.Info("AllUsersStartup: Removed old key 'Galsatec' (user preference: disabled)");
                        }
                        return ExitCode.Success;
                    }

                    // Enable: set Galsatec.exe
                    if (shouldStartup)
                    {
                        // SetValue overwrites any existing value, so enabling also refreshes a
                        // stale path.
                        runKey.SetValue("Galsatec.exe", galsatecExe, RegistryValueKind.String);
                        Logger.Info($"AllUsersStartup: Added Galsatec.exe='{galsatecExe}' (user preference: enabled)");
                        return ExitCode.Success;
                    }
                }

                // Not reached, because shouldStartup is either true or false above; it is there
                // only so every path returns.
                return ExitCode.Success;
            }
            catch (Exception e)
            {
                Logger.Error($"AllUsersStartup: Failed to update 'HKLM:{runKeyPath}'. Reason:\n{e}");
                return ExitCode.FatalError;
            }
        }

        /// <summary>
        /// The -1 failure result of RunInstalledGalsatec is ignored here; the caller relies on the
        /// sleep and kill that follow.
        /// </summary>
        private static int QuitGalsatec()
        {
            return RunInstalledGalsatec("-quit", TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Runs Galsatec.exe's CLI, with an optional timeout.
        /// </summary>
        /// <param name="arg">The argument to pass to Galsatec.exe.</param>
        /// <param name="timeout">The duration to wait for the process to exit before giving up.</param>
        /// <returns>The process exit code. -1 if there was a problem running the installed Galsatec.exe, or if it timed out.</returns>
        private static int RunInstalledGalsatec(string arg, TimeSpan timeout)
        {
            try
            {
                string galsatecExe = Utilities.GalsatecPath();
                if (String.IsNullOrEmpty(galsatecExe))
                {
                    throw new Exception("Could not determine Galsatec path");
                }

                // Checked up front so a missing exe gives a clear log message instead of a
                // Process.Start error.
                if (!File.Exists(galsatecExe))
                {
                    throw new Exception("Galsatec not found at path: " + galsatecExe);
                }

                Logger.Info($"RunGalsatec: Executing: {galsatecExe} {arg}");

                using (var p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = galsatecExe,
                        Arguments = arg,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    p.Start();
                    // On timeout the started process keeps running; disposing p does not end it.
                    if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                        throw new Exception("Timed out");

                    Logger.Info($"RunGalsatec: Exited with code: {p.ExitCode}");
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"RunGalsatec: Failed to run Galsatec.exe with arg {arg}. Reason:\n{e}");
                return -1;
            }
        }
    }
}
