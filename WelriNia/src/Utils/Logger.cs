using System.Diagnostics;

namespace WelriNia.Utils;

class Logger
{
    private static EventLog? WelriNiaEventLog { get; set; }

    private static readonly string ApplicationLog = "Application";
    
    public static void Initialise()
    {
        var sourceName = "WelriNia";
        
        // Check if the event source exists
        if (!EventLog.SourceExists(sourceName))
        {
            // Create the event source
            EventLog.CreateEventSource(sourceName, ApplicationLog);
        }
        
        WelriNiaEventLog = new EventLog
        {
            Source = sourceName,
            Log = ApplicationLog
        };
    }    
    
    public static void Debug(string tag, string message)
    {
        // No debug statements for production code
    }
    
    public static void Info(string tag, string message)
    {
        Log(EventLogEntryType.Information, tag, message);
    }    
    
    public static void Warn(string tag, string message)
    {
        Log(EventLogEntryType.Warning, tag, message);
    }

    public static void Error(string tag, string message)
    {
        Log(EventLogEntryType.Error, tag, message);
    }

    // The form the shared CryptString logs in
    public static void e(string message) => Error("Crypt", message);
    
    private static void Log(EventLogEntryType level, string tag, string message)
    {
        WelriNiaEventLog?.WriteEntry($"[{tag}] " + message, level);
    }
}
