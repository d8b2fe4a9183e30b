/*
 * Parses the command line of a console helper run before installation, picks one action from the
 * first argument, and returns that action's ExitCode as the process exit code. Logger writes each
 * message both to the console and to a timestamped file under the common application data folder,
 * and its static constructor fixes that file path before the first message is written. Main logs
 * its arguments and matches them against the flag prefixes in a fixed order. It hands the parsed
 * values to CustomActions and logs the resulting code through LogExitCode before returning it.
 */
using PreInstallerActions.Actions;
using System;
using System.IO;
using System.Windows.Forms;
using static PreInstallerActions.Utilities;

namespace PreInstallerActions
{
    public static class Logger
    {
        /// <summary>
        /// Set once by the static constructor: either the full path under the common application
        /// data folder, or only the bare file name, relative to the working directory, if building
        /// that path threw.
        /// </summary>
        private static readonly string LogFilePath;

        static Logger()
        {
            // The name has minute resolution, so two runs started within the same minute append to
            // one shared file.
            string fileName = $"GalsatecPreInstallerActions_{DateTime.Now:yyyyMMdd_HHmm}.log";

            try
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrWhiteSpace(commonAppData))
                {
                    // Used when GetFolderPath returns a blank string.
                    commonAppData = @"C:\ProgramData";
                }

                string logFolder = Path.Combine(commonAppData, "GalsatecSetup", "Logs");
                // Does nothing if the folder already exists; any exception here falls through to
                // the catch and the bare-name fallback.
                Directory.CreateDirectory(logFolder);

                LogFilePath = Path.Combine(logFolder, fileName);
            }
            catch
            {
                LogFilePath = fileName;
            }
            finally
            {
                // Runs on both paths, after LogFilePath has been assigned, so each run's log
                // starts with a separator and the chosen path.
                Info("========================================================");
                Info($"Logging to {LogFilePath}");
            }
        }

        public static void Info(string message)
        {
            Console.WriteLine($"[INFO] {message}");
            WriteLog("INFO", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            Console.WriteLine($"[*** ERROR ***] {message}");
            // Exception detail, including the stack trace from ToString, goes only to the file;
            // the console gets just the message.
            WriteLog("*** ERROR ***", message + (ex == null ? "" : "\n" + ex.ToString()));
        }

        public static void WriteLog(string level, string message)
        {
            try
            {
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
                // Opens, appends to and closes the file on each call, so no handle is held between
                // messages.
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Logging failures never reach callers; they are reported on the console only.
                Console.WriteLine($"[*** ERROR ***] Failed to writ to log. Reason:\n{ex}");
            }
        }

    }

    class Program
    {
        /// <summary>
        /// Flags ending in '=' are prefixes matched with StartsWith and carry a value after the
        /// sign, while the others are matched whole with Equals.
        /// </summary>
        static readonly string DoNothing = "-do-nothing";
        static readonly string ForceQuitGalsatecSilent = "-force-quit-galsatec-silent=";
        static readonly string ForceQuitService = "-force-quit-service";
        static readonly string PromptQuitGalsatec = "-prompt-quit-galsatec";
        static readonly string StartupArg = "-startup-arg=";
        static readonly string StartupExists = "-startup-exists=";
        static readonly string StartupExistsNew = "-startup-exists-new=";
        static readonly string AllUsersStartup = "-all-users-startup=";

        static int Main(string[] args)
        {
            Logger.Info($"PreInstallerActions started with {args.Length} argument(s): {string.Join(", ", args)}");

            // Checks run top to bottom and the first match wins; every branch except the startup
            // one requires exactly one argument.
            if (args.Length == 1 && args[0].StartsWith(DoNothing, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"Processing: {DoNothing}");

                LogExitCode(ExitCode.Success);
                return (int)ExitCode.Success;
            }

            if (args.Length == 1 && args[0].StartsWith(ForceQuitGalsatecSilent, StringComparison.OrdinalIgnoreCase))
            {
                // The text after '=' goes through StringToBoolean, so a value of 'yes' gives true
                // and an empty or unrecognised value gives false.
                var forceQuitGalsatecSilent = StringToBoolean(args[0].Substring(ForceQuitGalsatecSilent.Length));
                Logger.Info($"Processing: {ForceQuitGalsatecSilent}{forceQuitGalsatecSilent}");

                var exitCode = CustomActions.ForceQuitGalsatecSilent(forceQuitGalsatecSilent);
                LogExitCode(exitCode);
                return (int)exitCode;
            }
            else if (args.Length == 1 && args[0].Equals(ForceQuitService, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"Processing: {ForceQuitService}");

                var exitCode = CustomActions.ForceQuitService();
                LogExitCode(exitCode);
                return (int)exitCode;
            }
            else if (args.Length == 1 && args[0].StartsWith(AllUsersStartup, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("Ignoring old -all-users-startup parameter");
                // Accepted but not acted on; this branch returns success without calling
                // LogExitCode.
                return 0;
            }
            else if (args.Length >= 1 && args[0].StartsWith(StartupArg, StringComparison.OrdinalIgnoreCase))
            {
                // For example, '-startup-arg=on' leaves 'on', which gives startupEnabled true and
                // startupArgSpecified true.
                var startupArg = args[0].Substring(StartupArg.Length);
                bool startupEnabled = StringToBoolean(startupArg);
                // Separates an explicit value from a bare '-startup-arg=': both give
                // startupEnabled false, but only '=no' also gives specified true.
                bool startupArgSpecified = !string.IsNullOrWhiteSpace(startupArg);

                bool startupExistsButDifferent = false;
                if (args.Length >= 2)
                {
                    string argToStartupExists = args[1];
                    // Only the presence of a non-blank value after the prefix matters, not its
                    // content, and this prefix is matched case-sensitively, unlike args[0].
                    if (argToStartupExists.StartsWith(StartupExists))
                    {
                        startupExistsButDifferent = !string.IsNullOrWhiteSpace(argToStartupExists.Substring(StartupExists.Length));
                    }
                }

                bool startupExistsWithNewArg = false;
                if (args.Length >= 3)
                {
                    string argToStartupExistsNew = args[2];
                    if (argToStartupExistsNew.StartsWith(StartupExistsNew))
                    {
                        // The same rule applies to the third argument: '-startup-exists-new=abc'
                        // gives true, while an empty value or no third argument gives false.
                        startupExistsWithNewArg = !string.IsNullOrWhiteSpace(argToStartupExistsNew.Substring(StartupExistsNew.Length));
                    }
                }

                Logger.Info($"Processing: {StartupArg}{startupArg}; {StartupExists}{startupExistsButDifferent}; {StartupExistsNew}{startupExistsWithNewArg}");

                var exitCode = CustomActions.AllUsersStartupGalsatec(startupEnabled, startupArgSpecified, startupExistsButDifferent, startupExistsWithNewArg);
                LogExitCode(exitCode);
                return (int)exitCode;
            }
            else if (args.Length == 1 && args[0].Equals(PromptQuitGalsatec, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"Processing: {PromptQuitGalsatec}");

                var exitCode = CustomActions.PromptUserToCloseProcess("Galsatec");
                LogExitCode(exitCode);
                return (int)exitCode;
            }
            else
            {
                // Unrecognised or empty argument lists are not treated as errors, and the process
                // still exits with success.
                Logger.Info("Processing: Unknown arg");

                LogExitCode(ExitCode.Success);
                return 0;
            }

        }
    }
}
