/*
 * Queues log entries from any thread and drains them on a background thread started by Kick, which
 * polls every 500 ms and appends each batch to the file named in the diagnostics settings. The
 * entry list is guarded by its own lock, while the running flag uses a separate lock object. When
 * no file name is set, or the file cannot be opened, the batch is still drained but its entries
 * are dropped unwritten, because log writes only to a non-null writer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galsatec.Utils
{
    class Logger
    {
        private static Brush textBrush = new SolidColorBrush( System.Windows.Media.Colors.Black);
        private static Brush requestBrush = new SolidColorBrush(System.Windows.Media.Colors.Blue);

        /// <summary>
        /// Entries in arrival order; every access goes through the helper methods below, each of
        /// which locks the list itself.
        /// </summary>
        private static List<LogEntry> queuedEntries = new List<LogEntry>();
        private static object lockObject = new Object();

        public static string FileSystemFilter { get; set; }

        public static void fs( string message, bool awlaysLog = false )
        {
            // With no filter every message passes; otherwise a message is kept only if it contains
            // the filter text (ordinal, case-sensitive) or awlaysLog is set, e.g. filter "a.txt"
            // keeps "Open a.txt". A null message throws when a filter is set.
            if ( FileSystemFilter == null || awlaysLog || message.Contains( FileSystemFilter ) )
            {
                addEntryToQueue( new LogEntry( LogLevel.FileSystem, message ) );
            }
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

        private static void loggingLoop()
        {
            while (true)
            {
                if (countQueuedEntries() > 0)
                {
                    // The setting is read on each pass, so a change takes effect at the next
                    // batch.
                    var logFile = Settings.SystemSettings.Diagnostics.LoggingFilename;

                    if (logFile != null)
                    {
                        logBatchOfQueuedEntriesToFile();
                    }
                    else
                    {
                        logBatchOfQueuedEntries(null);
                    }
                    
                }

                  try { System.Threading.Thread.Sleep(500); } catch(Exception) { }
            }
        }

        private static bool _running = false;
        public static bool Running
        {
            get
            {
                lock (lockObject) { return _running; }
            }

            private set
            {
                lock (lockObject) { _running = value; }
            }
        }

        public static void Kick()
        {
            // A call made while the flag is already true does nothing.
            if (!Running)
            {
                Running = true;

                ThreadUtils.RunActionInBackground(() =>
                {
                    loggingLoop();
                    Running = false;
                    return;
                });
            }
        }

        #region Queued entry management

        private static void addEntryToQueue( LogEntry entry )
        {
            lock ( queuedEntries ) { queuedEntries.Add( entry ); }
        }

        private static int countQueuedEntries()
        {
            lock ( queuedEntries ) { return queuedEntries.Count; }
        }

        private static LogEntry getFirstQueuedEntry()
        {
            lock ( queuedEntries )
            {
                if ( queuedEntries.Count > 0 )
                {
                    return queuedEntries[ 0 ];
                }

                return null;
            }
        }

        private static bool removeFirstQueuedEntry()
        {
            lock ( queuedEntries )
            {
                if ( queuedEntries.Count > 0 )
                {
                    queuedEntries.RemoveAt( 0 );
                    return true;
                }

                return false;
            }
        }

        private static void logBatchOfQueuedEntriesToFile()
        {
            try
            {
                var logFile = Settings.SystemSettings.Diagnostics.LoggingFilename;

                // Opened in append mode for each batch and closed by the using block once that
                // batch is drained.
                using ( StreamWriter writer = new StreamWriter( logFile, append: true ) )
                {
                    logBatchOfQueuedEntries( writer );
                }
            }
            catch (Exception)
            {
                // Fallback logging.
                logBatchOfQueuedEntries( null );
            }
        }

        private static void logBatchOfQueuedEntries( StreamWriter writer )
        {
            // The count is rechecked on each pass, so entries added while a batch is being written
            // join the same batch.
            while ( countQueuedEntries() > 0 )
            {
                // Peeking and then removing keeps an entry in the queue until its line has been
                // handed to the writer.
                log( writer, getFirstQueuedEntry() );
                removeFirstQueuedEntry();

                try
                {
                    // The 5 ms pause per entry limits throughput: 100 queued entries take at least
                    // 0.5 s to drain.
                    System.Threading.Thread.Sleep( 5 );
                }
                catch { }
            }
        }

        /// <summary>Log entry to passed stream writer.</summary>
        private static void log( StreamWriter streamWriter, LogEntry entry )
        {
            if ( entry == null )
            {
                return;
            }

            string timestamp = entry.Timestamp.ToLogTimestamp();
            string levelLabel = labelForLevel( entry.Level );

            if ( streamWriter != null )
            {
                try
                {
                    // Produces lines of the form "<timestamp> [WARN] message"; a failed write
                    // drops only that one entry.
                    streamWriter.WriteLine( timestamp + " [" + levelLabel + "] " + entry.Message );
                }
                catch (Exception)
                {
                }
            }
        }

        private static string labelForLevel( LogLevel level)
        {
            switch ( level )
            {
                case LogLevel.Debug:
                    return "DEBUG";
                case LogLevel.Info:
                    return "INFO";
                case LogLevel.Warn:
                    return "WARN";
                case LogLevel.Error:
                    // Error is the only label padded with asterisks; any level value not listed
                    // here maps to UNKNOWN.
                    return "** ERROR **";
                case LogLevel.Special:
                    return "SPECIAL";
                case LogLevel.FileSystem:
                    return "FILESYSTEM";
                default:
                    return "UNKNOWN";
            }
        }

        #endregion
    }
}
