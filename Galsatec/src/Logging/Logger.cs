/*
 * Writes timestamped log lines to the diagnostics file, mostly through a queue drained by a
 * background loop. The level methods append a LogEntry to queuedEntries under that list's lock,
 * and Start launches loggingLoop, which every 500 ms, unless paused, opens the file in append mode
 * and writes queued entries oldest first, removing each after it is written. LogImmediately, used
 * for crash, restore and shutdown entries, writes straight to the file on the calling thread
 * unless logging is paused, in which case the entry joins the queue. Each line holds the
 * timestamp, the process id in parentheses, the level label in brackets and the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Logging
{
    class Logger
    {

        /// <summary>
        /// Producers append at the end and only the logging loop removes from the front, so index 0
        /// is always the oldest unwritten entry.
        /// </summary>
        private static readonly List<LogEntry> queuedEntries = new List<LogEntry>();

        /// <summary>
        /// Guards Running and each WriteLine; the queue is locked on itself instead.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// While true, the loop skips draining and LogImmediately defers to the queue, so entries
        /// wait instead of being written.
        /// </summary>
        private static bool Paused = false;

        private static bool _running = false;
        private static int _ProcessID = -1;

        public static bool Running
        {
            get
            {
                lock (lockObject)
                {
                    return _running;
                }
            }
            private set
            {
                lock (lockObject)
                {
                    _running = value;
                }
            }
        }

        /// <summary>
        /// Cached on first read, with -1 marking a value not yet fetched.
        /// </summary>
        public static int ProcessID
        {
            get
            {
                if (_ProcessID == -1)
                {
                    _ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id;
                }
                return _ProcessID;
            }
        }

        public static void Start()
        {
            // Only one loop is started while Running is true.
            if (!Running)
            {
                Running = true;
                ThreadUtils.RunActionInBackground(async () =>
                {
                    await loggingLoop();
                    Running = false; 
                });
            }
        }

        public static void Pause()
        {
            Paused = true;
        }

        public static void Resume()
        {
            Paused = false;
        }

        public static void crash(string message)
        {
            LogImmediately(LogLevel.Crash, message);
        }

        public static void restore(string message)
        {
            LogImmediately(LogLevel.Restore, message);
        }

        public static void shutdown(string message)
        {
            LogImmediately(LogLevel.Shutdown, message);
        }

        /// <summary>
        /// Opens, appends and closes the file on each call, so the line is written and the file
        /// closed before this returns; every exception, including one from creating the directory,
        /// is swallowed.
        /// </summary>
        public static void LogImmediately(LogLevel level, string message)
        {
            if (Paused)
            {
                addEntryToQueue(new LogEntry(level, message));
                return;
            }

            try
            {
                if (!Directory.Exists(SystemSettings.BaseDirectory))
                {
                    DriveUtils.CreateDirectoryWithAttributes(SystemSettings.BaseDirectory, FileAttributes.Directory, false);
                }
                // FileShare.ReadWrite lets the background loop and other processes hold the same
                // file open at the same time.
                using (FileStream fs = new FileStream(SystemSettings.Diagnostics.LoggingFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        log(sw, new LogEntry(level, message));
                    }
                }
            }
            catch (Exception) { }
        }

        public static void fs(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.FileSystem, message));
        }

        public static void net(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Network, message));
        }

        public static void d1(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Debug, message));
        }

        public static void i(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Info, message));
        }

        public static void w(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Warn, message));
        }

        public static void e(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Error, message));
        }

        public static void special(string message)
        {
            addEntryToQueue(new LogEntry(LogLevel.Special, message));
        }

        private static async Task loggingLoop()
        {
            // Runs for the life of the process; the 500 ms delay sets how often the queue is
            // checked.
            while (true)
            {
                // Make sure we have something in the queue to log.
                if (countQueuedEntries() > 0 && !Paused)
                {
                    // The whole queue, including entries added while draining, goes out under one
                    // file open.
                    await logBatchOfQueuedEntriesToFile();
                }

                // Don't hog up all the CPU.
                try
                {
                    await Task.Delay(500);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        private static void addEntryToQueue(LogEntry entry)
        {
            lock (queuedEntries)
            {
                queuedEntries.Add(entry);
            }
        }

        private static int countQueuedEntries()
        {
            lock (queuedEntries)
            {
                return queuedEntries.Count;
            }
        }

        private static LogEntry getFirstQueuedEntry()
        {
            lock (queuedEntries)
            {
                return queuedEntries.Count > 0 ? queuedEntries[0] : null;
            }
        }

        private static bool removeFirstQueuedEntry()
        {
            lock (queuedEntries)
            {
                if (queuedEntries.Count > 0)
                {
                    queuedEntries.RemoveAt(0);
                    return true;
                }
                return false;
            }
        }

        private static async Task logBatchOfQueuedEntriesToFile()
        {
            try
            {
                using (FileStream fs = new FileStream(SystemSettings.Diagnostics.LoggingFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        await logBatchOfQueuedEntries(sw);
                    }
                }
            }
            catch (Exception)
            {
                // If the file cannot be opened, the queue is still drained with a null writer,
                // which log skips, so those entries are discarded instead of building up.
                await logBatchOfQueuedEntries(null);
            }
        }

        private static async Task logBatchOfQueuedEntries(StreamWriter writer)
        {
            // Each entry costs a 5 ms delay, so for example 100 queued entries take at least half
            // a second to drain.
            LogEntry entry;
            // Peek, write, then remove: an entry leaves the queue only after log has been called
            // on it, and because only this loop removes, the entry removed is the one just
            // written.
            while ((entry = getFirstQueuedEntry()) != null)
            {
                log(writer, entry);
                removeFirstQueuedEntry();

                // Yield thread if needed.
                await Task.Delay(5);
            }
        }

        private static void log(StreamWriter streamWriter, LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            string timestamp = entry.Timestamp.ToLogTimestamp();
            string level = labelForLevel(entry.Level);
            // Example: "<timestamp> (4242) [WARN] Failed to create pipe".
            string fullMessage = $"{timestamp} ({ProcessID}) [{level}] {entry.Message}";

            if (streamWriter != null)
            {
                try
                {
                    // Serialises WriteLine calls on lockObject; write errors are ignored.
                    lock (lockObject)
                    {
                        streamWriter.WriteLine(fullMessage);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static string labelForLevel(LogLevel level)
        {
            // Any level not listed maps to UNKNOWN.
            switch (level)
            {
                case LogLevel.Debug: return "DEBUG";
                case LogLevel.Info: return "INFO";
                case LogLevel.Warn: return "WARN";
                case LogLevel.Error: return "** ERROR **";
                case LogLevel.Special: return "SPECIAL";
                case LogLevel.FileSystem: return "FILESYSTEM";
                case LogLevel.Network: return "NETWORK";
                case LogLevel.Shutdown: return "SHUTDOWN";
                case LogLevel.Crash: return "** UNEXPECTED ERROR **";
                case LogLevel.Restore: return "!! RESTORE !!";
                default: return "UNKNOWN";
            }
        }
    }
}
