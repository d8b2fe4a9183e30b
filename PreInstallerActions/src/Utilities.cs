/*
 * Shared static helpers for the console actions: logging exit codes, parsing flag values into
 * booleans, locating the installed executable under the native Program Files folder, killing
 * processes by name, and showing a message box that stays above other windows. No state is kept
 * between calls. KillProcessesByName logs each failure and keeps going, while GalsatecPath throws
 * when no Program Files folder can be found.
 */
using PreInstallerActions.Actions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PreInstallerActions
{
    class Utilities
    {
        public static void LogExitCode(ExitCode exitCode)
        {
            int exitCodeAsInt = (int)exitCode;
            // X2 pads to at least two hex digits, so a code of 10 is logged as '(10, 0x0A)'.
            Logger.Info($"Exiting with code: {exitCode} ({exitCodeAsInt}, 0x{exitCodeAsInt:X2})");
        }

        public static bool StringToBoolean(string arg)
        {
            var truthy = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "true","t","yes","y","1","on"
            };

            // Trims, then matches without regard to case: ' Yes ' gives true, while '2', an empty
            // string or null gives false.
            return !string.IsNullOrWhiteSpace(arg) && truthy.Contains(arg.Trim());
        }

        public static string ProgramFilesPath()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // ProgramW6432 names the 64-bit Program Files folder even when this process runs
                // as 32-bit, where SpecialFolder.ProgramFiles would give the x86 folder; the
                // folder lookup is the fallback when the variable is absent.
                return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        public static string GalsatecPath()
        {
            string pf = ProgramFilesPath();
            if (string.IsNullOrEmpty(pf))
            {
                throw new Exception("Could not determine program files path");
            }
            // Builds the path only; whether the file exists is not checked.
            return Path.Combine(pf, "Example Vendor", "Galsatec", "Galsatec.exe");
        }

        public static void KillProcessesByName(string processName, TimeSpan timeout)
        {
            // The name is given without the .exe extension, and an empty array means there is
            // nothing to kill, so the method returns quietly.
            Process[] processList = Process.GetProcessesByName(processName);
            foreach (Process process in processList)
            {
                try
                {
                    process.Kill();
                    // Kill only requests termination, so the wait confirms the exit; a timeout is
                    // treated like any other failure, logged, and the loop moves on to the next
                    // process.
                    if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        throw new Exception("Timed out");
                    }

                    Logger.Info($"KillProcess: Killed process {process.ProcessName} (pid: {process.Id})");
                }
                catch (Exception ex)
                {
                    Logger.Error($"KillProcess: Failed to kill process " + process.ProcessName + ". Reason:" + ex.Message);
                }
            }
        }

        public static DialogResult ShowAlert(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Create a topmost, hidden form
            var topmostForm = new Form()
            {
                TopMost = true,
                ShowInTaskbar = false,
                WindowState = FormWindowState.Minimized,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
            };

            try
            {
                // Ensure the window handle is created
                topmostForm.Load += (s, e) => topmostForm.Hide();
                // Showing the form creates the handle that owns the message box, and the Load
                // handler then hides the form so only the dialog is visible.
                topmostForm.Show();

                // Show the MessageBox parented to our topmost hidden form
                return MessageBox.Show(topmostForm, message, title, buttons, icon);
            }
            finally
            {
                // Disposed after the dialog closes, on both the return path and the exception
                // path.
                topmostForm?.Dispose();
            }
        }
    }
}
