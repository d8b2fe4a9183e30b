/*
 * Immutable record of one log message together with its level and creation time.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Galsatec.Logging;

namespace Galsatec.Utils
{
    class LogEntry
    {
        public DateTime Timestamp { get; }
        public LogLevel Level { get; }
        public string Message { get; }

        public LogEntry(LogLevel level, string message)
        {
            // Local time taken at construction, so it marks when the entry was queued, not when it
            // is written.
            this.Timestamp = DateTime.Now;
            this.Level = level;
            this.Message = message;
        }
    }
}
