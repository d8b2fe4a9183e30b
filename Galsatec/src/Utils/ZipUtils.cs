/*
 * Extension helpers for writing a zip file. CreateArchive creates or overwrites the file, opens it
 * as an archive and hands it to a callback. The callback can then add entries with
 * AddFileToArchive, AddEntryToArchive or AddWindowsEventsToArchive. The archive is written out
 * when disposed, after the callback's task completes. Each add helper logs or records its own
 * failure and returns false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Galsatec.Logging;

namespace Galsatec.Utils {
    static class ZipUtils {
        public delegate Task StreamWriterCallback(StreamWriter streamWriter);
        public delegate Task CreateArchiveCallback(ZipArchive archive);
        public static async Task CreateArchive(this string fileName, CreateArchiveCallback listener) {
            using (FileStream zipToOpen = new FileStream(fileName, FileMode.Create)) {
                await createArchiveForFileStream(zipToOpen, listener);
            }
        }

        /// <summary>
        /// Copies a text file into a new entry line by line, dropping every line that contains any
        /// ignoredLines string, ignoring case. For example, ignoring "password" removes a line
        /// "Password=abc". The entry name defaults to the file's own name. The method returns false
        /// if the file is missing or any read or write throws.
        /// </summary>
        public static async Task<bool> AddFileToArchive(this ZipArchive archive, string filename, string entryName = null, List<string> ignoredLines = null) {
            if (!File.Exists(filename)) {
                Logger.w("Cannot add " + filename + " to support bundle as it does not exist.");
                return false;
            }
            if (ignoredLines == null) {
                ignoredLines = new List<string>();
            }
            try {
                if (entryName == null) {
                    entryName = Path.GetFileName(filename);
                }
                using StreamReader reader = new(filename);
                ZipArchiveEntry zae = archive.CreateEntry(entryName);
                using StreamWriter writer = new(zae.Open());
                string line;
                while ((line = await reader.ReadLineAsync()) != null) {
                    bool ignore = false;
                    foreach (string ignoredLine in ignoredLines) {
                        if (line.ToLower().Contains(ignoredLine.ToLower())) {
                            ignore = true;
                            break;
                        }
                    }
                    if (!ignore) {
                        await writer.WriteLineAsync(line);
                    }
                }
                return true;
            } catch (Exception x) {
                Logger.e("ZipUtils:: Failed to add file '" + filename + "'. Error=" + x.Message);
            }
            return false;
        }

        /// <summary>
        /// Creates the entry and lets the callback fill it. The writer is disposed before true is
        /// returned, so the content is flushed. A null callback leaves an empty entry.
        /// </summary>
        public static async Task<bool> AddEntryToArchive(this ZipArchive archive, string entryName, StreamWriterCallback callback) {
            try {
                ZipArchiveEntry zae = archive.CreateEntry(entryName);
                using (StreamWriter streamWriter = new(zae.Open())) {
                    if(callback!=null) {
                        await callback(streamWriter);
                    }
                }
                return true;
            } catch (Exception x) {
                Logger.e("ZipUtils:: Failed to add entry for '" + entryName + "'. Error=" + x.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns false without creating an entry when shouldWriteEvents is false. Otherwise it
        /// writes a header and then walks the log from the newest entry backwards, stopping after
        /// maxEntries matches. For example, with "*" and a 2000-entry log, it writes the newest 500
        /// entries. The result is true only if the query finished, because query errors are written
        /// into the entry instead of being thrown.
        /// </summary>
        public static async Task<bool> AddWindowsEventsToArchive(this ZipArchive archive, string entryName, bool shouldWriteEvents, string eventLogName, string entrySource = "*", int maxEntries = 500) {
            if (!shouldWriteEvents) {
                return false;
            }
            bool result = false;
            await AddEntryToArchive(archive, entryName, async streamWriter => {
                try {
                    await streamWriter.WriteLineAsync("Windows Event Log: '" + eventLogName + "'");
                    await streamWriter.WriteLineAsync("Windows Event Source: '" + entrySource + "'");
                    await streamWriter.WriteLineAsync();
                    int count = 0;
                    EventLog eventLog = new(eventLogName);
                    // "*" matches every source; any other value must equal the entry's Source
                    // exactly.
                    bool logAll = string.Equals(entrySource, "*");
                    for (int i = eventLog.Entries.Count - 1; i >= 0 && count < maxEntries; i--) {
                        EventLogEntry e = eventLog.Entries[i];
                        if (logAll || string.Equals(entrySource, e.Source)) {
                            count++;
                            await streamWriter.WriteLineAsync(
                                $"{e.TimeGenerated.ToWindowsEventTimestamp()} [{e.EntryType}] {e.Message}");
                            // Yields after each written event so a long export does not hold the
                            // calling context.
                            await Task.Yield();
                        }
                    }
                    await streamWriter.WriteLineAsync($"Number of entries matching event source={count}");
                    result = true;
                } catch (Exception e) {
                    await streamWriter.WriteLineAsync("Failed to query Windows Events for '" + eventLogName +
                                                      "'. Reason=" + e.Message);
                }
            });
            return result;
        }

        /// <summary>
        /// Update mode allows new entries to be created in the freshly created stream; disposing
        /// the archive after the listener writes it out to the file.
        /// </summary>
        private static async Task createArchiveForFileStream(FileStream fileStream, CreateArchiveCallback listener) {
            using ZipArchive archive = new(fileStream, ZipArchiveMode.Update);
            if(listener!=null) {
                await listener(archive);
            }
        }
    }
}
