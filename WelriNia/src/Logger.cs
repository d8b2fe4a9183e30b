/*
 * Writes messages to the Windows Application event log, using the service name as the event
 * source. Initialise must run first; until it does, Info, Warn and Error write nothing, and Debug
 * never writes at all.
 */
using System.Diagnostics;
using System.ServiceProcess;
using WelriNia.ServiceInstaller;

namespace WelriNia
{
    class Logger
    {
        private static readonly string ApplicationLog = "Application";

        private static EventLog WelriNiaEventLog  { get; set; }

        /// <summary>
        /// Does not return until the Event Source has been properly initialised
        /// </summary>
        public static void Initialise()
        {
            // The source is registered only when it is not yet known, so later calls reuse the
            // existing registration.
            if (!EventLog.SourceExists(WelriNiaInstaller.ServiceName))
            {
                EventLog.CreateEventSource(WelriNiaInstaller.ServiceName, ApplicationLog);
            }

            WelriNiaEventLog = new EventLog();
            WelriNiaEventLog.Source = WelriNiaInstaller.ServiceName;
            WelriNiaEventLog.Log = ApplicationLog;
        }

        public static void Debug(string message)
        {
        }

        public static void Info(string message)
        {
            Log(EventLogEntryType.Information, message);
        }

        public static void Warn(string message)
        {
            Log(EventLogEntryType.Warning, message);
        }

        public static void Error(string message)
        {
            Log(EventLogEntryType.Error, message);
        }

        private static void Log(EventLogEntryType level, string message)
        {
            // The log is null until Initialise has run, so calls made earlier are dropped
            // silently.
            if (WelriNiaEventLog != null)
            {
                WelriNiaEventLog.WriteEntry(message, level);
            }
        }
    }
}
