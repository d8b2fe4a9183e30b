/*
 * Static helpers that the command-line actions call to copy and delete files, start and kill
 * processes, show messages and handle reboots. Path arguments go through Substitute.Process with
 * isPath true, so ${...} tokens are expanded and relative paths are rooted at the install
 * directory before any file call. When GalsatecUILevelAction.IsSilentInstall is true, prompts and
 * message boxes become log lines instead. The int-returning helpers catch their failures, log them
 * and return -1, or return 0 on success. The copy, delete and process-start helpers also show the
 * error through MessageBox. ConfirmReboot always records a pending reboot through
 * SetPendingRebootFlag before deciding whether to prompt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using CustomAction.Native;
using CustomAction.UI;
using CustomAction.Models;

namespace CustomAction.Utils
{
	public static class Helpers
	{
		//
		// Converts our alt-launcher specific boolean string to a bool.  The test ignores
		// case and only considers the first character.
		//
		public static bool BoolFromString(string value)
		{
			try
			{
				// Trimming first makes " yes " become "Y". An empty or all-space string makes
				// Substring throw, and a null makes Trim throw, so both reach the catch below and
				// give false.
				value = value.Trim().ToUpper().Substring(0, 1);		// tRUE -> T etc
				// Only 1, T or Y as the first character counts as true, so "true" and "Yes" are
				// true while "no", "0" or "2" are false.
				return value.Equals("1") || value.Equals("T") || value.Equals("Y");
			}
			catch (Exception)
			{
				return false;
			}
		}

		//
		// Restarts the explorer process manually (Windows 7 anyway).
		//
		public static int RestartExplorer()
		{
			Logger.LogDebug("RestartExplorer: restarting explorer");
			// Returns KillProcess's result: 0 when every explorer process was killed or none
			// existed, -1 if a kill failed.
			return KillProcess("explorer");
		}

		/// <summary>
		/// Unless the install is silent, this either asks with a Yes/No box in this process or,
		/// when startNewProcess is true, relaunches the current executable with -xreboot so the
		/// prompt appears in a separate process.
		/// </summary>
		public static void ConfirmReboot(bool startNewProcess, string message)
		{
			// The flag is set before the silent check, so even a silent install leaves the
			// pending-reboot touch file behind.
			SetPendingRebootFlag();

			if (GalsatecUILevelAction.IsSilentInstall)
			{
				Logger.WriteLine("ConfirmReboot:: skipping on silent install. No reboot will occur");
				return;
			}

			if (!startNewProcess)
			{
				Logger.LogDebug("ConfirmReboot:: Asking: " + message);
				// Only expansion is applied here, with no path rooting. If Process yields null,
				// the ?? keeps the original message.
				message = Substitute.Process(message, false, true) ?? message;
				if (System.Windows.Forms.MessageBox.Show(message, "Galsatec", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
				{
					// Restarts Windows after a two-second delay. StartProcess's 0 or -1 result is
					// not checked.
					StartProcess("shutdown", "/r /t 2");
				}
			}
			else
			{
				Logger.LogDebug("ConfirmReboot:: Kicking off a new process to show reboot message: " + message);
				string exe = Environment.ProcessPath;
				// Embedded double quotes are backslash-escaped so the message stays one argument,
				// e.g. say "hi" becomes -xreboot "say \"hi\"". A null message yields -xreboot "".
				// The text is not expanded in this branch.
				string args = "-xreboot \"" + message?.Replace("\"", "\\\"") + "\"";
				try
				{
					// The child is not waited on; disposing only releases this process's handle to
					// it.
					Process.Start(exe, args)?.Dispose();
				}
				catch (Exception ex)
				{
					Logger.LogError("ConfirmReboot:: Failed to start reboot prompt process. Error=" + ex.Message);
				}
			}
		}

		//
		// Once the process has been started, wait a bit of time (no more than timeOut) to see whether it exists.
		// Usually the process will be located quickly.
		//
		public static bool WaitForProcess(string processName, TimeSpan timeOut)
		{
			// Polls every 100 ms until timeOut is used up, then checks once more. For example, a
			// 1-second timeout gives ten polls plus the final check, and a zero timeout skips the
			// loop and checks only once. Names are compared exactly and case-sensitively, without
			// the .exe extension.
			var interval = TimeSpan.FromMilliseconds(100);
			TimeSpan spent = TimeSpan.Zero;
			while (spent < timeOut)
			{
				var process = Process.GetProcesses().FirstOrDefault(p => p.ProcessName == processName);
				if (process != null)
				{
					return true;
				}

				System.Threading.Thread.Sleep(interval);
				spent += interval;
			}

			return Process.GetProcesses().FirstOrDefault(p => p.ProcessName == processName) != null;
		}

		//
		// The fact that a "pending reboot" exists is stored in a special file on the system.  That way
		// third party utilities can ask whether a reboot is required.
		//
		// That file is located as a "touch file" and its presence may be determined analytically.
		// It will be removed by the system if/when a reboot occurs.
		//
		public static bool SetPendingRebootFlag()
		{
			try
			{
			    string touchFile = Substitute.Process("${COMMONPROGRAMFILES}\\galsatec.reboot", true);
				if (touchFile == null)
				{
					throw new Exception("Failed to substitute COMMONPROGRAMFILES");
				}
			    // FileMode.Create truncates an existing touch file, so repeated calls leave the
			    // same one-byte file.
			    using (FileStream fs = new FileStream(touchFile, FileMode.Create, FileAccess.Write))
			    {
			        fs.WriteByte(1);
			    }
				// The method's result comes from NativeMethods.DeleteFileAtShutdown. A false there
				// still leaves the touch file written.
				return NativeMethods.DeleteFileAtShutdown(touchFile);
    		}
			catch(Exception ex) {
				Logger.LogError("Failed to set pending reboot condition. Error=" + ex.Message);
				return false;
			}
		}

		//
		// Displays a messagebox with the supplied message.  The message may contain substutituion commands (see above for more info on that).
		//
		public static void MessageBox(string message, bool expand)
		{
			// When expand is false the text comes back unchanged, so only a null message shows
			// nothing. isPath is false, so no install-directory rooting happens.
			string msg = Substitute.Process(message, false, expand);
			if (msg != null)
			{
				if (GalsatecUILevelAction.IsSilentInstall)
				{
					Logger.WriteLine($"Silent MessageBox {msg}");
					return;
				}
				
				// Uses the UIMessage dialog, unlike PopupMessage, which uses the standard Windows
				// Forms message box.
				UIMessage dialog = new UIMessage("Galsatec", msg);
				dialog.ShowDialog();
			}
		}

		/// <summary>
		/// Handles silent installs the same way MessageBox does. Unlike MessageBox, it has no null
		/// check before showing the text.
		/// </summary>
		public static void PopupMessage(string message, bool expand)
		{
			if (GalsatecUILevelAction.IsSilentInstall)
			{
				Logger.WriteLine("Silent PopupMessage:: " + Substitute.Process(message, false, expand));
				return;
			}
			// MessageBox.Show is modal, so the caller waits until the user dismisses it.
			System.Windows.Forms.MessageBox.Show( Substitute.Process(message, false, expand), "Galsatec");
		}

		//
		// Helper for just killing a process outright
		//
		public static int KillProcess(string processName)
		{
			try
			{
				//
				// Find the process(es)
				//
				Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
				// GetProcessesByName returns an empty array when nothing matches, so an unknown
				// name logs a count of 0 and the method returns 0.
				Logger.LogDebug("KillProcess: Start killing processes named '" + processName + "'. Process Count=" + processes.Length);

				//
				// Kill the process(es)
				//
				if (processes != null && processes.Length > 0)
				{
					foreach (Process process in processes)
					{
						Logger.LogDebug("KillProcess: Killing processes '" + processName + "', pid: " + process.Id);
						// Kill does not wait for the process to exit. If any Kill throws, e.g.
						// with access denied, control jumps to the catch and later processes in
						// the array are not attempted.
						process.Kill();
					}
				}
				Logger.LogDebug("KillProcess: Completed killing processes named '" + processName + "'");
			}
			catch (Exception ex)
			{
				Logger.LogError("Failed to kill " + processName + ". Error=" + ex.Message);
				return -1;
			}

			return 0;
		}

		//
		// Copies a file from to.  Can fail if there are no writing rights at the location.
		//
		public static int CopyFile( string src, string dst, bool overwrite )
		{
			// Both paths are expanded and, if relative, combined with the install directory, e.g.
			// data\a.txt becomes InstallDir plus data\a.txt. A null input stays null and is
			// rejected just below.
			var srcFilepath = Substitute.Process(src, true);
			var dstFilepath = Substitute.Process(dst, true);

			try
			{
				// ThrowIfNull turns a null path into an exception, which the catch logs, shows and
				// reports as -1.
				ArgumentNullException.ThrowIfNull(srcFilepath, "srcPath");
				ArgumentNullException.ThrowIfNull(dstFilepath, "dstPath");

				Logger.LogDebug($"Copying {srcFilepath} to {dstFilepath} (overwrite={overwrite})");

                if (!File.Exists( srcFilepath ))
				{
					throw new Exception("Cannot access source: " + srcFilepath);
				}

				// With overwrite false, an existing destination stops the copy before anything on
				// disk is touched.
				if (!overwrite && File.Exists( dstFilepath ))
				{
					throw new Exception("Refusing to overwrite: " + dstFilepath);
				}

				// Tries to delete the current destination, or to rename it out of the way if it is
				// locked.
				DeleteDestinationFile(dstFilepath);

                // If neither the delete nor the rename worked, the old file is still present, so
                // the copy stops before opening it for writing.
                if (File.Exists(dstFilepath))
                {
                    throw new Exception("Cannot overwrite file (in use).");
                }

				//
				// Ensure the destination directory exists first
				//
				string destinationDirectory = Path.GetDirectoryName(dstFilepath);
                // GetDirectoryName gives null or empty for a root or a bare name, and those cases
                // skip directory creation.
                if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }
				
				//
				// Copy the file in a manner that emulates File.Copy, but ensures sharing
				var buffer = new byte[4096];
				// FileMode.Create starts the destination empty. Sharing read, write and delete
				// lets other handles open it during the write. Copying goes in 4096-byte chunks: a
				// 10000-byte file is read as 4096, 4096 and 1808 bytes, then a 0-byte read ends
				// the loop. Only the contents are copied, not attributes or timestamps.
				using (var source = new FileStream(srcFilepath, FileMode.Open, FileAccess.Read))
				using (var destination = new FileStream(dstFilepath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
				{
					int bytes;
					while ((bytes = source.Read(buffer, 0, buffer.Length)) > 0)
					{
						destination.Write(buffer, 0, bytes);
					}
				}

				// If the destination wasn't written, die.
				if (!File.Exists(dstFilepath))
				{
					throw new Exception("Destination missing after copy: " + dstFilepath);					
				}
			}
			catch(Exception ex)
			{
				// The log gets the full exception, including the stack trace, while the user sees
				// only its message.
				Logger.LogError($"Failed to copy {srcFilepath} to {dstFilepath} (overwrite={overwrite}). Reason:\n{ex}");
				MessageBox("Error: Copy failed. Reason: " + ex.Message, false);
				return -1;
			}

			return 0;
		}

		//
		// Delete a file
		//
		public static int DeleteFile(string src)
		{
			try
			{
				var srcFilepath = Substitute.Process(src, true);
				// A missing file, or a null path, makes File.Exists false, so nothing is deleted
				// and the method returns 0.
				if (File.Exists(srcFilepath))
				{
					File.Delete(srcFilepath);
				}
			}
			catch (Exception ex)
			{
				// Errors report the unexpanded src as the caller passed it, not the resolved path.
				Logger.LogError("Failed to delete " + src + ". Reason" + ex.Message);
				MessageBox("Error: Failed to delete '" + src + "'. Reason:\n" + ex.Message, false);
				return -1;
			}

			return 0;
		}

		//
		// DeleteFolder
		//
		public static int DeleteFolder(string src)
		{
			try
			{
				var srcFilepath = Substitute.Process(src, true);
				if (Directory.Exists(srcFilepath))
				{
					// Recursive delete removes all contents. A missing or null folder is skipped
					// and counts as success.
					Directory.Delete(srcFilepath, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox("Error: Delete directory (" + src + ")failed. Reason: " + ex.Message, false);
				Logger.LogError("Failed to delete: " + src + ", error=" + ex.Message);
				return -1;
			}

			return 0;
		}

		//
		// The simple usage display text block.
		//
		public static string ShowUsage(string message)
		{
			// Builds the help text and returns it without printing. A non-null message is appended
			// after the substitution list, followed by a blank line.
			var sb = new StringBuilder();
			sb.AppendLine("Usage: Condition [-d] [-x86|-x64] [-os OSLABEL] -exec PROGRAM \"ARGS\"");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -user-exec PROGRAM \"ARGS\"");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -copy SRC DST");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -overwrite SRC DST");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-file FILE");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-folder FOLDER");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-on-reboot FILE|FOLDER");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -m MESSAGE");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -reboot MESSAGE");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -pendingreboot");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -kill PROCESSNAME");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -dokan-registry-fix");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -uilevel UILEVEL");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -admin KEY VALUE");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -server-os DRIVE_LETTER");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -restart-explorer");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -cache-msi PRODUCTCODE OriginalDatabase USERNAME ALLUSERS NO_CACHE_MSI");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -delete-cached-msi");
			sb.AppendLine("       Condition [-d] [-x86|-x64] [-os OSLABEL] -remove-file-associations");
			sb.AppendLine("       Condition [-d] -i");
			sb.AppendLine("       Condition [-d] -h");
			sb.AppendLine("");
			sb.AppendLine("   -exec PROGRAM \"ARGS\"");
			sb.AppendLine("    Execute PROGRAM with the supplied ARGS.");
			sb.AppendLine("    NOTE: ARGS MUST be supplied. If there are none, then use an empty string.");
			sb.AppendLine("");
			sb.AppendLine("   -user-exec PROGRAM \"ARGS\"");
			sb.AppendLine("    Execute PROGRAM with the supplied ARGS at the user level.");
			sb.AppendLine("    NOTE: ARGS MUST be supplied. If there are none, then use an empty string.");
			sb.AppendLine("");
			sb.AppendLine("   -copy SRC DST");
			sb.AppendLine("    Copy the SRC file to DST (providing that conditions have been met, if any)");
			sb.AppendLine("    Both SRC and DST are interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -overwrite SRC DST");
			sb.AppendLine("    Copy the SRC file to DST (overwrite if necessary, providing that conditions have been met, if any)");
			sb.AppendLine("    Both SRC and DST are interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -delete-file FILE");
			sb.AppendLine("    Delete the specified FILE.");
			sb.AppendLine("    FILE is interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -delete-folder FOLDER");
			sb.AppendLine("    Delete the specified FOLDER and its contents.");
			sb.AppendLine("    FOLDER is interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -delete-on-reboot FILE|FOLDER");
			sb.AppendLine("    Delete the specified FILE or FOLDER and its contents.");
			sb.AppendLine("    The FILE/FOLDER is interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -backup-settings");
			sb.AppendLine("    Moves %LOCALAPPDATA%\\Galsatec\\database and %LOCALAPPDATA%\\Galsatec\\cache");
			sb.AppendLine("    to %LOCALAPPDATA%\\GalsatecBackup.");
			sb.AppendLine("");
			sb.AppendLine("   -m MESSAGE");
			sb.AppendLine("    Display a message box with the specified message.");
			sb.AppendLine("    The MESSAGE is interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -reboot MESSAGE");
			sb.AppendLine("    Asks the user whether they wish to reboot, using the supplied message.");
			sb.AppendLine("    The MESSAGE is interpolated (see the SUBSTITUTIONS section below).");
			sb.AppendLine("");
			sb.AppendLine("   -pendingreboot");
			sb.AppendLine("    Creates a 'pending reboot' touchfile.");
			sb.AppendLine("    The file's existence allows the Galsatec.app to determine whether a reboot is required.");
			sb.AppendLine("    The file is deleted automatically by the system following a reboot.");
			sb.AppendLine("");
			sb.AppendLine("   -x86|x64");
			sb.AppendLine("    Test the operating system is 32-bit or 64-bit.");
			sb.AppendLine("");
			sb.AppendLine("   -os OSLABEL");
			sb.AppendLine("    Test the operating system matches the suppiled OSLABEL. The supported operating systems");
			sb.AppendLine("    are win7|win8|win8.1|win10.");
			sb.AppendLine("");
			sb.AppendLine("   -kill PROCESSNAME");
			sb.AppendLine("    Kills processes with the given PROCESSNAME.");
			sb.AppendLine("    To kill Paint, for example, use -kill \"mspaint\".");
			sb.AppendLine("");
			sb.AppendLine("   -dokan-registry-fix");
			sb.AppendLine("    Update the registry with the required dokany keys.");
			sb.AppendLine("");
			sb.AppendLine("   -uilevel UILEVEL");
			sb.AppendLine("    The UILEVEL informs the utility how it should behave with regards");
			sb.AppendLine("    to displaying any UI.");
			sb.AppendLine("");
			sb.AppendLine("    A UILEVEL <= 3 will perform any actions without ever displaying any UI.");
			sb.AppendLine("    A UILEVEL > 3 will perform any actions with the freedom to display UI.");
			sb.AppendLine("");
			sb.AppendLine("    Setting a UILEVEL is persisted to the filesystem. Subsequent actions");
			sb.AppendLine("    carried out by the utility will read the current UILevel from the filesystem");
			sb.AppendLine("    and behave accordingly.  This means you only need to set the UILevel once");
			sb.AppendLine("    at the start of the batch of commands you wish to carry out.");
			sb.AppendLine("");
			sb.AppendLine("   -admin KEY VALUE");
			sb.AppendLine("    When VALUE is not empty, sets 'HKLM\\Software\\Galsatec\\Default\\KEY=VALUE'");
			sb.AppendLine("");
			sb.AppendLine("   -server-os DRIVE_LETTER");
			sb.AppendLine("    When DRIVE_LETTER is not empty, sets the following registry values:");
			sb.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\GalsatecDrive=DRIVE_LETTER'");
			sb.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\UserCanChangeDriveLetter=0'");
			sb.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\DriveTypeRemovable=0'");
			sb.AppendLine("        * 'HKLM\\Software\\Galsatec\\Default\\UserCanChangeDriveType=0'");
			sb.AppendLine("");
			sb.AppendLine("   -restart-explorer");
			sb.AppendLine("    Restarts the Explorer process.");
			sb.AppendLine("");
			sb.AppendLine("   -cache-msi OriginalDatabase PRODUCTCODE OriginalDatabase USERNAME ALLUSERS NO_CACHE_MSI");
			sb.AppendLine("    Caches the msi to %COMMONPROGRAMFILES%/Galsatec/GalsatecSetup.msi.");
			sb.AppendLine("    and updates the Windows Registry.");
			sb.AppendLine("");
			sb.AppendLine("   -delete-cached-msi");
			sb.AppendLine("    Marks any files in the Cached MSI directory for deletion after reboot.");
			// Reading this property runs GalsatecCacheMSIAction's static setup when help is shown.
			sb.AppendLine($"    Note: The cached MSI directory is located at '{GalsatecCacheMSIAction.DestinationDirectory}'");
			sb.AppendLine("");
			sb.AppendLine("   -remove-file-associations");
			sb.AppendLine("    Removes Galsatec file associations for Office documents (.docx, .xlsx, .pptx).");
			sb.AppendLine("    This action gracefully handles cases where the associations don't exist.");
			sb.AppendLine("");
			sb.AppendLine("   -d");
			sb.AppendLine("    Enabled debug messages.");
			sb.AppendLine("");
			sb.AppendLine("   -i");
			sb.AppendLine("    Show o/s info.");
			sb.AppendLine("");
			sb.AppendLine("   -h");
			sb.AppendLine("    Display help/usage.");
			sb.AppendLine("");
			sb.AppendLine("TESTS:");
			sb.AppendLine("This utility may carry out checks, such as -x64. The checks are evaluated, and when true,");
			sb.AppendLine("the corresponding action is performed.");
			sb.AppendLine("");
			sb.AppendLine("Example:");
			sb.AppendLine("The following command running on a Windows 8.1 system:");
			sb.AppendLine("  Condition -x86 -copy file-${OS}-${BITS} file");
			sb.AppendLine("Would copy 'file-win8.1-x86' to 'file' providing that we're running on a 32-bit system.");
			sb.AppendLine("");
			sb.AppendLine("SUBSTITUTIONS:");
			sb.AppendLine("This utility is able to perform substitutions that contain the following:");
			// Lists every ${...} token with its value as resolved on this machine.
			sb.Append(Substitute.DumpInfo());

			if (message != null)
			{
				sb.AppendLine(message);
				sb.AppendLine();
			}

			return sb.ToString();
		}

		public static int StartProcess( string program, string args, bool lowerPrivileges )
		{
			// A null program returns -1 with no log entry or message box, unlike the two-argument
			// overload.
			if (program == null)
			{
				return -1;
			}

			if (lowerPrivileges)
			{
				// Launches through explorer.exe, with program and args wrapped as one quoted
				// argument, e.g. notepad and a.txt become "notepad a.txt". The 30-second wait and
				// the exit check then apply to explorer.exe, not to the program itself.
				string s = String.Format("\"{0} {1}\"", program, args ?? String.Empty);
				return StartProcess("explorer.exe", s);
			}
			else
			{
				return StartProcess(program, args);
			}
		}

		//
		// Start a process with the given filename, and with the supplied arguments.
		// Waits no longer than millisecondsTimeout for the process to exit.
		//
		public static int StartProcess(string program, string args, int millisecondsTimeout = 30000)
		{
			try
			{
				ArgumentNullException.ThrowIfNull(program, "program");

				Logger.LogDebug("Starting Process: " + program + " " + args);
				// UseShellExecute must be false for redirection. Output and error are read
				// asynchronously so a chatty child cannot stall on a full pipe. No handlers are
				// attached, so that text is discarded.
				ProcessStartInfo startInfo = new ProcessStartInfo
				{
					FileName = program,
					Arguments = args,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				Process p = new Process
				{
					StartInfo = startInfo,
					EnableRaisingEvents = true
				};
				
				p.Start();
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				// On timeout the child is left running, and the catch shows the error and returns
				// -1.
				if (p.WaitForExit(millisecondsTimeout) == false)
				{
					throw new Exception($"Timed-out after {millisecondsTimeout} m/s");
				}

				// Let caller know there may be a problem.
				int rc = p.ExitCode;
				// A non-zero exit code is only logged and the method still returns 0, so only
				// start failures and timeouts produce -1.
				if (rc != 0)
				{
					Logger.LogError($"StartProcess: {program} {args} - returned {rc}");
				}
			}
			catch (Exception ex)
			{
				// Every failure, including a timeout, also goes through MessageBox, which becomes
				// a log line on silent installs.
				string message = $"Error: Failed to execute: '{program} {args}'. Reason: {ex.Message}";
				MessageBox(message, false);
				Logger.LogError(message);
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// CopyFile calls this to clear its destination. Delete and move failures are only logged,
		/// never thrown, so CopyFile must recheck whether the file still exists.
		/// </summary>
		private static void DeleteDestinationFile( string filename )
		{
			// Nothing to do
			if (!File.Exists(filename))
			{
				return;
			}
 
			// If we can delete the file outright, then we're done.
			try
			{
				File.Delete( filename );
			}
			catch ( Exception )
			{
				//
				// Failing that, maybe there's a backup file we can delete instead. If
				// so, move on.  Otherwise that might fail too.
				//
				string backupFilename = filename + ".bak";
				try
				{
					if (File.Exists(backupFilename))
					{
						File.Delete(backupFilename);
					}
				}
				catch (Exception ex)
				{
					Logger.LogDebug("Failed to delete backup: " + filename + ", error=" + ex.Message);
				}
				
                //
                // Maybe the file exists, couldn't be deleted, but was moveable. Otherwise
                // this would fail too.
                //
                if (File.Exists(backupFilename))
				{
					// Try again with a unique filename
					backupFilename = backupFilename + "." + DateTime.Now.Ticks;
				}

				try
				{
					// A locked file can sometimes be renamed when it cannot be deleted. If this
					// also fails, the file stays where it is.
					File.Move(filename, backupFilename);
				}
				catch (Exception ex)
				{
					Logger.LogDebug("Failed to move backup: " + filename + ", error=" + ex.Message);
				}
			}
		}
	}
}
