/*
 * Static helpers behind the command-line actions: flag parsing, file copy and delete, starting and
 * killing processes, message display, reboot prompting and the usage text. Paths and messages are
 * expanded with Substitute.Process before use. The UI helpers check
 * GalsatecUILevelAction.IsSilentInstall first and, when it is true, only log. The file and process
 * helpers catch their own exceptions, log them and return -1 instead of 0. CopyFile, DeleteFile,
 * DeleteFolder and StartProcess also show the error through MessageBox, which itself only logs on
 * a silent install. CopyFile relies on deleteDestinationFile to clear or move aside an old
 * destination before writing.
 */
using Condition.UI;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Condition
{
    public static class Utils
    {
        /// <summary>
        /// Only the first non-blank character counts, compared case-insensitively. "yes", "True"
        /// and "1" give true, while "no" and "0" give false. Null or blank input throws inside the
        /// try and also gives false.
        /// </summary>
        public static Boolean BoolFromString(String value)
        {
            try
            {
                value = value.Trim().ToUpper().Substring(0, 1);
                return (String.Equals(value, "1") || String.Equals(value, "T") || String.Equals(value, "Y"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kills every process named explorer and returns KillProcess's 0 or -1; nothing here
        /// starts a new one.
        /// </summary>
        public static int RestartExplorer()
        {
            Logger.d("RestartExplorer: restarting explorer");
            return KillProcess("explorer");
        }

        /// <summary>
        /// With startNewProcess set, this program is started again with -xreboot so the prompt is
        /// shown by a separate process, which is not waited for.
        /// </summary>
        public static void ConfirmReboot(bool startNewProcess, String message)
        {
            // Runs before the silent check, so a pending reboot is recorded even when no prompt is
            // shown.
            SetPendingRebootFlag();

            if (Models.GalsatecUILevelAction.IsSilentInstall())
            {
                Logger.WriteLine("ConfirmReboot:: skipping on silent install. No reboot will occur");
                return;
            }

            // In-process prompt. The message is expanded, and a Yes answer runs shutdown /r /t 2,
            // which restarts after two seconds; the call waits up to 30 seconds for that command.
            if (startNewProcess == false)
            {
                Logger.d("ConfirmReboot:: Asking: " + message);

                message = Substitute.Process(message, false, true);
                if (System.Windows.Forms.MessageBox.Show(message, "Galsatec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    StartProcess("shutdown", "/r /t 2", 30000);
                }
                return;
            }

            // Kick off a new process to show the message.
            Logger.d("ConfirmReboot:: Kicking off a new process to show reboot message: " + message);
            // The first command-line argument is the path this program was started with, so the
            // new process is another copy of it.
            var program = System.Environment.GetCommandLineArgs()[0];
            // Escapes for Windows argument parsing. Any backslashes in front of a quote are
            // doubled and the quote gets its own backslash, so say "hi" becomes say \"hi\", and
            // a\"b becomes a\\\"b. A null message becomes empty.
            var escapedMessage = Regex.Replace(message ?? "", @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote added next:
            // C:\dir\ becomes C:\dir\\, giving -xreboot "C:\dir\\".
            escapedMessage = Regex.Replace(escapedMessage, @"(\\+)$", @"$1$1");
            var args = "-xreboot \"" + escapedMessage + "\"";
            try
            {
                // Process.Start may return null, hence the null-conditional call. Disposing frees
                // this side's handle only and leaves the new process running.
                Process.Start(program, args)?.Dispose();
            }
            catch (Exception e)
            {
                // A failed start is only logged. The caller is not told, and the flag file from
                // SetPendingRebootFlag stays in place.
                Logger.e("ConfirmReboot:: Failed to start reboot prompt process. Error=" + e.Message);
            }
        }

        /// <summary>
        /// Polls the process list every 100 ms until a process with exactly this name appears or
        /// the timeout is used up, then checks once more. ProcessName carries no .exe suffix, so
        /// pass "explorer" rather than "explorer.exe". With a 1 s timeout that is at most ten
        /// sleeps and eleven checks; a zero or negative timeout makes a single check.
        /// </summary>
        public static bool WaitForProcess(string processName, TimeSpan timeOut)
        {
            TimeSpan pollInterval = TimeSpan.FromMilliseconds(100);
            TimeSpan waited = TimeSpan.Zero;
            while (waited < timeOut)
            {
                var processFound = Process.GetProcesses().FirstOrDefault(p => p.ProcessName == processName) != null;
                if (processFound) return true;
                Thread.Sleep(pollInterval);
                // waited counts sleep time only, so the real wait can run longer than timeOut when
                // listing processes is slow.
                waited += pollInterval;
            }
            return Process.GetProcesses().FirstOrDefault(p => p.ProcessName == processName) != null;
        }

        /// <summary>
        /// Creates the flag file, or truncates it if present, so it holds the single byte 1. It
        /// then registers the file with NativeMethods.DeleteFileAtShutdown and returns that call's
        /// result. Any exception, such as no write access to the folder, is logged and gives false.
        /// </summary>
        public static Boolean SetPendingRebootFlag()
        {
            try
            {
                String filename = Substitute.Process("${COMMONPROGRAMFILES}\\galsatec.reboot", true, true);

                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    fs.WriteByte((byte)1);
                }

                return NativeMethods.DeleteFileAtShutdown(filename);
            }
            catch (Exception e)
            {
                Logger.e("Failed to set pending reboot condition. Error=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows the text in the scrollable UIMessage form rather than a standard message box.
        /// expand is passed through as the third Substitute.Process argument.
        /// </summary>
        public static void MessageBox(string message, bool expand)
        {
            if (Models.GalsatecUILevelAction.IsSilentInstall())
            {
                Logger.WriteLine("Silent MessageBox:: " + Substitute.Process(message, false, expand));
                return;
            }

            var result = new UIMessage("Galsatec", Substitute.Process(message, false, expand));
            // ShowDialog blocks until the form is closed, normally by its OK button.
            result.ShowDialog();
        }

        public static void PopupMessage(string message, bool expand)
        {
            if (Models.GalsatecUILevelAction.IsSilentInstall())
            {
                Logger.WriteLine("Silent PopupMessage:: " + Substitute.Process(message, false, expand));
                return;
            }

            // Standard message box with an OK button, unlike MessageBox above, which uses the
            // scrolling UIMessage form.
            System.Windows.Forms.MessageBox.Show(Substitute.Process(message, false, expand), "Galsatec");
        }

        public static int KillProcess(string processName)
        {
            try
            {
                // GetProcessesByName expects the name without .exe. It returns an empty array when
                // nothing matches, and the method then returns 0.
                var p = Process.GetProcessesByName(processName);
                Logger.d("KillProcess: Start killing processes named '" + processName + "'. Process Count=" + p.Length);
                if (p != null && p.Length > 0)
                {
                    foreach (var proc in p)
                    {
                        Logger.d("KillProcess: Killing processes '" + processName + "', pid: " + proc.Id);
                        // Kill does not wait for the process to exit. If one Kill throws, for
                        // example when access is denied, the loop stops, the remaining processes
                        // are left running and -1 is returned.
                        proc.Kill();
                    }
                }
                Logger.d("KillProcess: Completed killing processes named '" + processName + "'");
                return 0;
            }
            catch (Exception e)
            {
                Logger.e("Failed to kill " + processName + ". Error=" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Expands both paths and refuses when src is missing, or when dst exists and overwrite is
        /// false. It then clears the old dst through deleteDestinationFile, creates the parent
        /// folder if needed and copies in 4 KB blocks. Any failure is logged, shown as an error and
        /// returns -1; success returns 0.
        /// </summary>
        public static int CopyFile(string src, string dst, Boolean overwrite)
        {
            src = Substitute.Process(src, true, true);
            dst = Substitute.Process(dst, true, true);

            Logger.d("Copying " + src + " to " + dst + " (overwrite=" + overwrite + ")");

            try
            {
                // A missing source fails before dst is touched.
                if (!File.Exists(src))
                {
                    throw new Exception("Cannot access source: " + src);
                }

                // Checked before any deletion, so a refused copy leaves dst as it was.
                if (!overwrite && File.Exists(dst))
                {
                    throw new Exception("Refusing to overwrite: " + dst);
                }

                // Always attempt the deletion before we copy
                deleteDestinationFile(dst);

                // Ensure the destination is gone. We can't proceed otherwise.
                if (File.Exists(dst))
                    throw new Exception("Cannot overwrite file (in use).");

                // GetDirectoryName gives an empty string for a bare file name, so the current
                // folder is used and nothing is created.
                var directoryName = Path.GetDirectoryName(dst);
                if (!String.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                Logger.d("Copying " + src + " to " + dst + " (overwrite=" + overwrite + ")");
                // 0x1000 is 4096 bytes; a Read that returns 0 marks the end of the source.
                var buffer = new byte[0x1000];
                using (var fromStream = new FileStream(src, FileMode.Open, FileAccess.Read))
                {
                    // FileMode.Create truncates anything already at dst. The sharing flags let
                    // other processes read, write or delete the file while it is open.
                    using (var toStream = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        while (true)
                        {
                            var count = fromStream.Read(buffer, 0, buffer.Length);
                            if (count == 0)
                            {
                                break;
                            }
                            toStream.Write(buffer, 0, count);
                        }
                    }
                }

                // Ensure the destination exists. We can't proceed otherwise.
                if (!File.Exists(dst))
                    throw new Exception("Destination missing after copy: " + dst);

                return 0;
            }
            catch (Exception e)
            {
                Logger.e("Failed to copy " + src + " to " + dst + "(overwrite = " + overwrite + ")");
                Logger.e("Reason: " + e.Message);
                // On a silent install this only logs, so the error is still recorded without a
                // dialog.
                MessageBox("Error: Copy failed. Reason: " + e.Message, false);
                return -1;
            }
        }

        /// <summary>
        /// A missing file counts as success and returns 0. So does a folder path, because
        /// File.Exists is false for folders.
        /// </summary>
        public static int DeleteFile(string src)
        {
            try
            {
                src = Substitute.Process(src, true, true);
                if (File.Exists(src))
                {
                    File.Delete(src);
                }
                return 0;
            }
            catch (Exception e)
            {
                // src was reassigned inside the try, so this logs the expanded path unless
                // Substitute.Process itself threw.
                Logger.e("Failed to delete: " + src + ", error=" + e.Message);
                MessageBox("Error: Delete file (" + src + ")failed. Reason: " + e.Message, false);
                return -1;
            }
        }

        /// <summary>
        /// Deletes the folder and everything in it; a missing folder returns 0. Unlike DeleteFile,
        /// the error dialog comes before the log entry.
        /// </summary>
        public static int DeleteFolder(string src)
        {
            try
            {
                src = Substitute.Process(src, true, true);
                if (Directory.Exists(src))
                {
                    Directory.Delete(src, true);
                }
                return 0;
            }
            catch (Exception e)
            {
                MessageBox("Error: Delete directory (" + src + ")failed. Reason: " + e.Message, false);
                Logger.e("Failed to delete: " + src + ", error=" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Builds the help text and returns it rather than printing it. A non-null message is
        /// appended at the very end, after the substitution list.
        /// </summary>
        public static String ShowUsage(String message)
        {
            var usage = new StringBuilder();

            usage.AppendLine("Usage: Condition [-d] [-x86|-x64] [-os OSLABEL] -exec PROGRAM \"ARGS\"");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -user-exec PROGRAM \"ARGS\"");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -copy SRC DST");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -overwrite SRC DST");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-file FILE");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-folder FOLDER");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-on-reboot FILE|FOLDER");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -m MESSAGE");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -reboot MESSAGE");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -pendingreboot");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -kill PROCESSNAME");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -dokany-registry-fix");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -uilevel UILEVEL");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -admin KEY VALUE");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -server-os DRIVE_LETTER");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -restart-explorer");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -cache-msi PRODUCTCODE OriginalDatabase USERNAME ALLUSERS NO_CACHE_MSI");
            usage.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-cached-msi");
            usage.AppendLine("       Condition [-d] -i");
            usage.AppendLine("       Condition [-d] -h");
            usage.AppendLine();
            usage.AppendLine("   -exec PROGRAM \"ARGS\"");
            usage.AppendLine("    Execute PROGRAM with the supplied ARGS.");
            usage.AppendLine("    NOTE: ARGS MUST be supplied. If there are none, then use an empty string.");
            usage.AppendLine();
            usage.AppendLine("   -user-exec PROGRAM \"ARGS\"");
            usage.AppendLine("    Execute PROGRAM with the supplied ARGS at the user level.");
            usage.AppendLine("    NOTE: ARGS MUST be supplied. If there are none, then use an empty string.");
            usage.AppendLine();
            usage.AppendLine("   -copy SRC DST");
            usage.AppendLine("    Copy the SRC file to DST (providing that conditions have been met, if any)");
            usage.AppendLine("    Both SRC and DST are interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -overwrite SRC DST");
            usage.AppendLine("    Copy the SRC file to DST (overwrite if necessary, providing that conditions have been met, if any)");
            usage.AppendLine("    Both SRC and DST are interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -delete-file FILE");
            usage.AppendLine("    Delete the specified FILE.");
            usage.AppendLine("    FILE is interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -delete-folder FOLDER");
            usage.AppendLine("    Delete the specified FOLDER and its contents.");
            usage.AppendLine("    FOLDER is interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -delete-on-reboot FILE|FOLDER");
            usage.AppendLine("    Delete the specified FILE or FOLDER and its contents.");
            usage.AppendLine("    The FILE/FOLDER is interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -m MESSAGE");
            usage.AppendLine("    Display a message box with the specified message.");
            usage.AppendLine("    The MESSAGE is interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -reboot MESSAGE");
            usage.AppendLine("    Asks the user whether they wish to reboot, using the supplied message.");
            usage.AppendLine("    The MESSAGE is interpolated (see the SUBSTITUTIONS section below.");
            usage.AppendLine();
            usage.AppendLine("   -pendingreboot");
            usage.AppendLine("    Creates a 'pending reboot' touchfile.");
            usage.AppendLine("    The file's existence allows the Galsatec.app to determine whether a reboot is required.");
            usage.AppendLine("    The file is deleted automatically by the system following a reboot.");
            usage.AppendLine();
            usage.AppendLine("   -x86|x64");
            usage.AppendLine("    Test the operating system is 32-bit or 64-bit.");
            usage.AppendLine();
            usage.AppendLine("   -os OSLABEL");
            usage.AppendLine("    Test the operating system matches the suppiled OSLABEL. The supported operating systems");
            usage.AppendLine("    are win7|win8|win8.1|win10.");
            usage.AppendLine();
            usage.AppendLine("   -kill PROCESSNAME");
            usage.AppendLine("    Kills processes with the given PROCESSNAME.");
            usage.AppendLine("    To kill Paint, for example, use -kill \"mspaint\".");
            usage.AppendLine();
            usage.AppendLine("   -dokany-registry-fix");
            usage.AppendLine("    Update the registry with the required dokany keys.");
            usage.AppendLine();
            usage.AppendLine("   -uilevel UILEVEL");
            usage.AppendLine("    The UILEVEL informs the utility how it should behave with regards");
            usage.AppendLine("    to displaying any UI.");
            usage.AppendLine();
            usage.AppendLine("    A UILEVEL <= 3 will perform any actions without ever displaying any UI.");
            usage.AppendLine("    A UILEVEL > 3 will perform any actions with the freedom to display UI.");
            usage.AppendLine();
            usage.AppendLine("    Setting a UILEVEL is persisted to the filesystem. Subsequent actions");
            usage.AppendLine("    carried out by the utility will read the current UILevel from the filesystem");
            usage.AppendLine("    and behave accordingly.  This means you only need to set the UILevel once");
            usage.AppendLine("    at the start of the batch of commands you wish to carry out.");
            usage.AppendLine();
            usage.AppendLine("   -admin KEY VALUE");
            usage.AppendLine("    When VALUE is not empty, sets 'HKLM\\Software\\Galsatec\\Default\\KEY=VALUE'");
            usage.AppendLine();
            usage.AppendLine("   -server-os DRIVE_LETTER");
            usage.AppendLine("    When DRIVE_LETTER is not empty, sets the following registry values:");
            usage.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\GalsatecDrive=DRIVE_LETTER'");
            usage.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\UserCanChangeDriveLetter=0'");
            usage.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\DriveTypeRemovable=0'");
            usage.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\UserCanChangeDriveType=0'");
            usage.AppendLine();
            usage.AppendLine("   -restart-explorer");
            usage.AppendLine("    Restarts the Explorer process.");
            usage.AppendLine();
            usage.AppendLine("   -cache-msi OriginalDatabase PRODUCTCODE OriginalDatabase USERNAME ALLUSERS NO_CACHE_MSI");
            usage.AppendLine("    Caches the msi to %COMMONPROGRAMFILES%/Galsatec/GalsatecSetup.msi.");
            usage.AppendLine("    and updates the Windows Registry.");
            usage.AppendLine();
            usage.AppendLine("   -delete-cached-msi");
            usage.AppendLine("    Marks any files in the Cached MSI directory for deletion after reboot.");
            // The path shown is read from GalsatecCacheMSIAction.DestinationDirectory at the
            // moment the text is built.
            usage.AppendLine("    Note: The cached MSI directory is located at '" + Models.GalsatecCacheMSIAction.DestinationDirectory + "'");
            usage.AppendLine();
            usage.AppendLine("   -d");
            usage.AppendLine("    Enabled debug messages.");
            usage.AppendLine();
            usage.AppendLine("   -i");
            usage.AppendLine("    Show o/s info.");
            usage.AppendLine();
            usage.AppendLine("   -h");
            usage.AppendLine("    Display help/usage.");
            usage.AppendLine();

            usage.AppendLine("TESTS:");
            usage.AppendLine("This utility may carry out checks, such as -x64. The checks are evaluated, and when true,");
            usage.AppendLine("the corresponding action is performed.");
            usage.AppendLine();
            usage.AppendLine("Example:");
            usage.AppendLine("The following command running on a Windows 8.1 system:");
            usage.AppendLine("  Condition -x86 -copy file-${OS}-${BITS} file");
            usage.AppendLine("Would copy 'file-win8.1-x86' to 'file' providing that we're running on a 32-bit system.");
            usage.AppendLine();

            usage.AppendLine("SUBSTITUTIONS:");
            usage.AppendLine("This utility is able to perform substitutions that contain the following:");
            // Append adds no line break after the text from DumpInfo.
            usage.Append(Substitute.DumpInfo());

            if (message != null)
            {
                usage.AppendLine(message);
                usage.AppendLine();
            }

            return usage.ToString();
        }

        /// <summary>
        /// With lowerPrivileges, the program and its args are passed to explorer.exe as one quoted
        /// argument: program tool.exe with args /x becomes explorer.exe "tool.exe /x". The 30 s
        /// wait and the result then concern explorer.exe, not the program itself. Otherwise the
        /// program is started directly with the same 30 s timeout.
        /// </summary>
        public static int StartProcess(string program, string args, Boolean lowerPrivileges)
        {
            if (lowerPrivileges)
            {
                // To lower privileges, we kick it off explorer.exe as shown in the following
                // command example:
                // explorer.exe "json-csv-converter.exe /A:\"tests/iis-columns.json\" /O:\"tests/iis-columns.csv\" /csv"
                //
                // See https://blogs.msdn.microsoft.com/aaron_margosis/2009/08/25/faq-how-can-an-elevated-application-launch-a-non-elevated-process/
                string modifiedArgs = String.Format("\"{0} {1}\"", program, args);

                return StartProcess("explorer.exe", modifiedArgs, 30 * 1000);
            }
            else
            {
                return StartProcess(program, args, 30 * 1000);
            }
        }

        /// <summary>
        /// Starts the program with no window and both output streams redirected, then waits up to
        /// millisecondsTimeout. It returns 0 if the program exits in time, whatever its exit code.
        /// A start failure or a timeout shows an error, logs it and returns -1.
        /// </summary>
        public static int StartProcess(string program, string args, int millisecondsTimeout = 30 * 1000)
        {
            Logger.d("Starting Process: " + program + " " + args);
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = program,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var processStarter = new System.Diagnostics.Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };
                processStarter.Start();
                // Drain both pipes so a child with a lot of output does not block on a full buffer.
                processStarter.BeginOutputReadLine();
                processStarter.BeginErrorReadLine();

                // A timeout leaves the child running, since nothing here kills it; the exception
                // sends control to the catch.
                var exited = processStarter.WaitForExit(millisecondsTimeout);
                if (exited == false)
                {
                    throw new Exception(String.Format("Timed-out after {0} m/s", millisecondsTimeout));
                }

                var returnCode = processStarter.ExitCode;
                // A non-zero exit code is only logged; the method still returns 0 below.
                if (returnCode != 0)
                {
                    Logger.e(String.Format("StartProcess: {0} {1} - returned {2}", program, args, returnCode));
                }
                return 0;
            }
            catch (Exception e)
            {
                // The dialog comes before the log entry; on a silent install it only adds a log
                // line.
                MessageBox("Error: Failed to execute: '" + program + " " + args + "'. Reason: " + e.Message, false);
                Logger.e("Failed to run: " + program + ". Error=" + e.Message);
                return -1;
            }
        }

        // Helpers
        static void deleteDestinationFile(string filename)
        {
            // Nothing to do when the destination is absent.
            if (!File.Exists(filename))
                return;

            try
            {
                // A plain delete is tried first. Any failure, such as the file being in use, falls
                // through to the move-aside steps below.
                File.Delete(filename);
                return;
            }
            catch (Exception) { }

            // Move the old file aside to "filename.bak" so the new one can be copied in.
            // An existing backup is removed first; if it cannot be removed, a unique
            // backup name is used instead.
            var backupFilename = filename + ".bak";
            // A leftover backup that cannot be deleted is only logged here.
            try
            {
                if (File.Exists(backupFilename))
                    File.Delete(backupFilename);
            }
            catch (Exception e)
            {
                Logger.d("Failed to delete backup: " + filename + ", error=" + e.Message);
            }

            // If the old backup survived, the tick count makes a new name such as
            // app.dll.bak.<ticks>, so the move below does not collide with it.
            if (File.Exists(backupFilename))
                backupFilename = backupFilename + "." + DateTime.Now.Ticks;

            try
            {
                // A failed move is only logged. CopyFile then finds dst still present and reports
                // it as in use.
                File.Move(filename, backupFilename);
            }
            catch (Exception e)
            {
                Logger.d("Failed to move backup: " + filename + ", error=" + e.Message);
            }
        }
    }
}
