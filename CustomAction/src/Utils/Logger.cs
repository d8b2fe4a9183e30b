/*
 * Writes leveled log lines to the console and flushes after each one. When debugging is on and the
 * install is not silent, each message is also shown through Helpers.MessageBox before it is
 * written.
 */
namespace CustomAction.Utils {
    internal class Logger {
        
        public static bool DebugEnabled { get; set; }

        private static void Log(string level, string message) {
            // A silent install never shows a box, even with DebugEnabled set, so no dialog can
            // block an unattended run.
            if (Models.GalsatecUILevelAction.IsSilentInstall) {
                WriteLine($"[{level}]: {message}");
                return;
            }
            
            if (DebugEnabled) {
                Helpers.MessageBox("[" + level + "] " + message, false);
            }

            WriteLine($"[{level}]: {message}");
        }
        

        public static void WriteLine(string? message = null) {
            Console.WriteLine(message ?? string.Empty);
            Console.Out.Flush();
        }
        
        
        public static void LogDebug(string message) {
            Log("DEBUG", message);
        }
        public static void LogError(string message) {
            Log("ERROR", message);
        }
    }
}
