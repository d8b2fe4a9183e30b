/*
 * Writes leveled messages to standard output. Each line is prefixed by the local time with six
 * fractional-second digits and the UTC offset from the K specifier.
 */
using System;

namespace EllaVia
{
    class Logger
    {

        public static void Debug(string message)
        {
            LogMessage("DEBUG", message);
        }

        public static void Info(string message)
        {
            LogMessage("INFO", message);
        }

        public static void Warn(string message)
        {
            LogMessage("WARN", message);
        }

        public static void Error(string message)
        {
            // Uses a marked level tag so error lines stand out among DEBUG, INFO and WARN lines.
            LogMessage("** ERROR **", message);
        }

        private static void LogMessage(string level, string message)
        {
            string timestamp = DateTime.Now
                .ToString("yyyy-MM-dd HH:mm:ss.ffffffK");
            Console.WriteLine($"{timestamp} --- [{level}] {message}");
        }
    }
}
