/*
 * Runs as a command-line helper. Main attaches to the parent console, ParseArgs turns the
 * arguments into a list of actions plus one condition flag, and Main then runs the actions in
 * command-line order only if that flag is still true. Condition flags such as -x64, -x86 and -os
 * narrow the flag, while each action flag adds one action built from the values that follow it.
 * The first action that returns non-zero or throws ends the run, and its result becomes the exit
 * code.
 */
using System.Runtime.InteropServices;
using CustomAction.Models;
using CustomAction.Utils;

namespace CustomAction {
    class Program {
        /// <summary>
        /// Passing this value instead of a process id attaches to the console of the parent
        /// process, so console output appears in the window that started the program.
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(uint dwProcessId);

        static int Main(string[] args) {

            try {
                // The return value is ignored and any exception is swallowed, so a parent without
                // a console does not stop the run.
                AttachConsole(ATTACH_PARENT_PROCESS);
            } catch (Exception) {
            }

            var actions = ParseArgs(args, out var conditionMet);
            // Stays 0 when the condition fails or no action was parsed, so those runs report
            // success.
            var exitValue = 0;
            
            Logger.LogDebug("Condition Met: " + conditionMet.ToString());

            //only execute actions if the system condition is met
            if (conditionMet) {
                foreach (var action in actions) {
                    Logger.LogDebug("Executing: " + action);
                    try {
                        // Each result overwrites exitValue, so after a full run it holds the last
                        // action's 0.
                        exitValue = action.Execute();
                        
                        //continue processing actions unless exit value !0
                        if (exitValue != 0) {
                            // The failing action is logged before the loop stops; later actions
                            // are not run.
                            Logger.LogDebug("!!Command Failed!! " + action);
                            break;
                        }
                    } catch (Exception e) {
                        Logger.LogError($"Failed to execute action: {action}. Error={e.Message}");
                        // An exception counts as a failure with -1 and also stops the remaining
                        // actions.
                        exitValue = -1;
                        break;
                    }
                }
            }

            Logger.LogDebug("ExitValue: " + exitValue.ToString());
            
            return exitValue;
        }

        static List<GalsatecBaseAction> ParseArgs(string[] args, out bool conditionMet) {
            var actions = new List<GalsatecBaseAction>();
            // Starts true and is only narrowed by the condition flags; -h and -i are the only
            // branches that set it back to true.
            conditionMet = true;
            
            // Each branch advances i by one plus the number of values its flag consumes; for
            // example, -copy a b moves i by 3.
            for (int i = 0; i < args.Length;) {
                // Only the flag itself is lowercased and trimmed; the values that follow it are
                // passed on as given.
                var currArg = args[i].ToLower().Trim();

                // Help discards every action parsed so far, resets the condition to true and stops
                // parsing. For example, "-x64 -m hi -h" runs only the help action, even where -x64
                // had made the condition false.
                if (currArg.Equals("-h") || currArg.Equals("--help") || currArg.Equals("/?")) {
                    var action = new GalsatecHelpAction();
                    Logger.LogDebug("Added action: " + action);
                    actions.Clear();
                    actions.Add(action);
                    i++;
                    conditionMet = true;
                    break;
                }
                else if (currArg.Equals("-i")) {
                    var action = new GalsatecInfoAction();
                    Logger.LogDebug("Added action: " + action);
                    actions.Clear();
                    actions.Add(action);
                    i++;
                    conditionMet = true;;
                    break;
                }
                else if (currArg.Equals("-d")) {
                    Logger.DebugEnabled = true;
                    Logger.LogDebug("Args: -d.  Enabling debug");
                    i++;
                }

                else if (currArg.Equals("-64") || currArg.Equals("-x64")) {
                    // Conditions combine with AND, so once one fails the flag stays false for the
                    // rest of parsing unless -h or -i follows.
                    conditionMet = conditionMet && OSVersion.Is64Bit;
                    Logger.LogDebug("Args: -x64 = " + conditionMet.ToString());
                    i++;
                }
                
                else if (currArg.Equals("-32") || currArg.Equals("-x86")) {
                    conditionMet = conditionMet && OSVersion.Is32Bit;
                    Logger.LogDebug("Args: -x86 = " + conditionMet.ToString());
                    i++;
                }

                else if (currArg.Equals("-uilevel") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecUILevelAction(param);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-pendingreboot")) {
                    var action = new GalsatecPendingReboot();
                    actions.Add(action);
                    i++;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-reboot") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecRebootAction(param);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-xreboot") && i + 1 < args.Length) {
                    // -xreboot passes false as a second argument, where -reboot uses the
                    // one-argument constructor.
                    var param = args[i+1];
                    var action = new GalsatecRebootAction(param, false);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-os") && i + 1 < args.Length) {
                    var param = args[i+1];
                    // The non-short-circuit & calls OSVersion.IsVersion even when the flag is
                    // already false, unlike the && used by -x64 and -x86.
                    conditionMet = conditionMet & OSVersion.IsVersion(param);
                    Logger.LogDebug("Args: -os " + param + " = " + conditionMet.ToString());
                    i += 2;
                }

                else if (currArg.Equals("-m") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecMessageAction(param);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-kill") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecKillAction(param);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-delete-file") && i + 1 < args.Length) {
                    // -delete-file and -delete-folder build the same action and differ only in the
                    // second constructor argument.
                    var param = args[i+1];
                    var action = new GalsatecDeleteAction(param, false);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }
                
                else if (currArg.Equals("-delete-folder") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecDeleteAction(param, true);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-delete-on-reboot") && i + 1 < args.Length) {
                    var param = args[i+1];
                    var action = new GalsatecDeleteOnReboot(param);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-cache-msi") && i + 5 < args.Length) {
                    var description = args[i+1];
                    var msiAbsoluteLocation = args[i+2];
                    var cachedMsiDirPath = args[i+3];
                    bool skipIfVersionIsSame = Helpers.BoolFromString(args[i+4]);
                    bool forceCache = Helpers.BoolFromString(args[i+5]);
                    var action = new GalsatecCacheMSIAction(description, msiAbsoluteLocation, cachedMsiDirPath, skipIfVersionIsSame, forceCache);
                    actions.Add(action);
                    i += 6;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-delete-cached-msi")) {
                    var action = new GalsatecDeleteCachedMSIAction();
                    actions.Add(action);
                    i ++;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-backup-settings")) {
                    var action = new GalsatecBackupSettingsAction();
                    actions.Add(action);
                    i ++;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else if (currArg.Equals("-copy") && i + 2 < args.Length) {
                    var source = args[i+1];
                    var destination = args[i+2];
                    var action = new GalsatecCopyAction(source, destination, false);
                    actions.Add(action);
                    i += 3;
                    Logger.LogDebug("Added action: " + action);
                }
                
                else if (currArg.Equals("-exec") && i + 2 < args.Length) {
                    var workingDir = args[i+1];
                    var cmd = args[i+2];
                    var action = new GalsatecExecuteAction(workingDir, cmd, false);
                    actions.Add(action);
                    i += 3;
                    Logger.LogDebug("Added action: " + action);
                }
                
                else if (currArg.Equals("-user-exec") && i + 2 < args.Length) {
                    var workingDir = args[i+1];
                    var cmd = args[i+2];
                    var action = new GalsatecExecuteAction(workingDir, cmd, true);
                    actions.Add(action);
                    i += 3;
                    Logger.LogDebug("Added action: " + action);
                }

                else if (currArg.Equals("-overwrite") && i + 2 < args.Length) {
                    var source = args[i+1];
                    var destination = args[i+2];
                    var action = new GalsatecCopyAction(source, destination, true);
                    actions.Add(action);
                    i += 3;
                    Logger.LogDebug("Added action: " + action);
                }
                
                else if (currArg.Equals("-dokan-registry-fix")) {
                    var action = new GalsatecDokanyRegistry();
                    actions.Add(action);
                    i ++;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else if (currArg.Equals("-restart-explorer")) {
                    var action = new GalsatecRestartExplorerAction();
                    actions.Add(action);
                    i ++;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else if (currArg.Equals("-admin") && i + 2 < args.Length) {
                    var username = args[i+1];
                    var password = args[i+2];
                    var action = new GalsatecAdminAction(username, password);
                    actions.Add(action);
                    i += 3;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else if (currArg.Equals("-custom-headers") && i + 1 < args.Length) {
                    var headers = args[i+1];
                    var action = new GalsatecCustomHeaders(headers);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else if (currArg.Equals("-server-os") && i + 1 < args.Length) {
                    var params1 = args[i+1];
                    var action = new GalsatecServerOS(params1);
                    actions.Add(action);
                    i += 2;
                    Logger.LogDebug("Added action: " + action);
                }
                
                else if (currArg.Equals("-remove-file-associations")) {
                    var action = new GalsatecRemoveFileAssociationsAction();
                    actions.Add(action);
                    i ++;
                    Logger.LogDebug("Added action: " + action);
                } 
                
                else {
                    Logger.LogDebug("Ignoring Unknown argument: " + currArg);
                    i++;
                }
            }
            
            // Actions stay in command-line order, which is the order Main runs them in.
            return actions;
        }
    }
}
