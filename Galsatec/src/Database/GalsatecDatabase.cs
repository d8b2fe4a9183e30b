using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Galsatec.Logging;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Database
{
    /// <summary>
    /// Every member is static, so the connection, the cached schema version and the closing flag
    /// are shared by the whole process.
    /// </summary>
    class GalsatecDatabase
    {
        /// <summary>
        /// Records which (offset, length) ranges of each file have been written. The table has no
        /// key, so one file name can have many rows, including overlapping or identical ones.
        /// </summary>
        public static class SparseFiles
        {
            /// <summary>
            /// These names are pasted into SQL text rather than bound, so they must stay valid
            /// SQLite identifiers and match the columns CreateTable made; only values travel as
            /// parameters.
            /// </summary>
            private static readonly string TableSparseFiles = "sparse_files";
            private static readonly string ColumnSparseFilesFileName = "filename";
            private static readonly string ColumnSparseFilesDataOffset = "data_offset";
            private static readonly string ColumnSparseFilesDataLength = "data_length";
            private static readonly string IndexSparseFilesFilename = "sparse_files_filename_asc";

            /// <summary>
            /// Empties the table but keeps it and its index. Deleting zero rows still returns true,
            /// since only -1 from Execute means failure.
            /// </summary>
            public static bool Clear()
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                Logger.i("Clearing Database Sparse Files Table");

                var ret = Execute($"DELETE FROM {TableSparseFiles};") != -1;

                if (ret)
                {
                    Logger.i("Completed Clearing Database Sparse Files Table");
                }
                else
                {
                    Logger.e("Failed to Clear Database Sparse Files Table");
                }

                return ret;
            }

            /// <summary>
            /// Returns null only when there is no connection. A query error returns the names read
            /// so far, so callers must tell null apart from an empty or partial list.
            /// </summary>
            public static List<string> ListFiles()
            {
                if (!IsDatabaseOpen())
                {
                    return null;
                }

                // DISTINCT collapses the many range rows of one file into a single name.
                var sql = string.Format("SELECT DISTINCT({0}) FROM {1};", ColumnSparseFilesFileName, TableSparseFiles);
                var ret = new List<string>();

                try
                {
                    using var command = new SqliteCommand(sql, Connection);
                    var reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        var filename = reader[ColumnSparseFilesFileName].ToString();
                        if (filename != null)
                        {
                            ret.Add(filename);
                        }
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to retrieve distinct list of spares files, error={e.Message}");
                    return ret;
                }
            }

            /// <summary>
            /// Removes every range row for the exact name; SQLite's default TEXT comparison is
            /// case-sensitive. It returns true even when nothing matched.
            /// </summary>
            public static bool DeleteRangesForFileName(string fileName)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                var sql = $"DELETE FROM {TableSparseFiles} WHERE {ColumnSparseFilesFileName} = @filename;";
                var parameters = new Dictionary<string, object>() { { "filename", fileName } };
                return Execute(sql, parameters) != -1;
            }

            /// <summary>
            /// Appends one row and never merges it with existing ranges. A range stored twice is
            /// therefore counted twice by GetSizeWrittenToDiskForFileName.
            /// </summary>
            public static bool AddWrittenRangeForFileName(string fileName, DBSparseFileRange range)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    // VALUES without a column list depends on CreateTable's column order:
                    // filename, data_offset, data_length.
                    var sql = $"INSERT INTO {TableSparseFiles} VALUES(@filename, @offset, @length);";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "filename", fileName },
                        { "offset", range.Offset },
                        { "length", range.Length }
                    };

                    var affected = Execute(sql, parameters, false);

                    // Anything but one inserted row is treated as failure; with logging off in
                    // Execute, errors show up only through this message.
                    if (affected != 1)
                    {
                        throw new Exception($"Execute returned {affected} affected");
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[SparseFiles]: Failed to save range for {fileName}. Reason: {e.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Replaces one stored range with another in place. When no row has exactly the old
            /// offset and length, the count is zero and false is returned.
            /// </summary>
            public static bool UpdateWrittenRangeForFileName(string fileName, DBSparseFileRange oldRange, DBSparseFileRange newRange)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    // The old offset and length identify the row, as there is no key column; the
                    // update must hit exactly one row to succeed.
                    var sql = $"UPDATE {TableSparseFiles} SET {ColumnSparseFilesDataOffset}=@newoffset, {ColumnSparseFilesDataLength}=@newlength WHERE {ColumnSparseFilesFileName}=@filename AND {ColumnSparseFilesDataOffset}=@oldoffset AND {ColumnSparseFilesDataLength}=@oldlength;";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "filename", fileName },
                        { "oldoffset", oldRange.Offset },
                        { "oldlength", oldRange.Length },
                        { "newoffset", newRange.Offset },
                        { "newlength", newRange.Length }
                    };

                    var affected = Execute(sql, parameters, false);

                    if (affected != 1)
                    {
                        throw new Exception($"Execute returned {affected} affected");
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[SparseFiles]: Failed to update range for {fileName}. Reason: {e.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Never returns null: with no connection or on a query error it gives an empty or
            /// partial list, so callers can iterate without checks. There is no ORDER BY, so range
            /// order is not set by the query.
            /// </summary>
            public static List<DBSparseFileRange> GetWrittenRangesForFileName(string fileName)
            {
                var ret = new List<DBSparseFileRange>();

                if (!IsDatabaseOpen())
                {
                    return ret;
                }

                var sql = $"SELECT * FROM {TableSparseFiles} WHERE {ColumnSparseFilesFileName} = @search;";

                try
                {
                    var parameters = new Dictionary<string, object>() {{ "search", fileName }};
                    
                    using (var reader = ExecuteReader(sql, parameters))
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                // A NULL column turns into an empty string here, which long.Parse
                                // rejects, so such a row ends up in the per-row catch below.
                                var offset = reader[ColumnSparseFilesDataOffset].ToString();
                                var length = reader[ColumnSparseFilesDataLength].ToString();
                                
                                if (offset != null && length != null)
                                {
                                    // A row with an unparsable value is logged and skipped, so the
                                    // rest of the ranges are still returned.
                                    var range = new DBSparseFileRange(long.Parse(offset), long.Parse(length));
                                    ret.Add(range);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.e($"Database[SparseFiles]: Failed to parse row for {fileName}. Reason: {e.Message}");
                            }
                        }
                    }
                    
                    return ret;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[SparseFiles]: Failed to read rows for {fileName}. Reason:\n{e}");
                    return ret;
                }
            }

            /// <summary>
            /// Sums the lengths of all stored ranges; overlapping ranges are counted twice.
            /// Example: ranges (0,100) and (200,50) give 150.
            /// </summary>
            public static long GetSizeWrittenToDiskForFileName(string fileName)
            {
                // Example: stored ranges (0,100), (100,100) and (0,100) give 300, because the
                // third row repeats the first.
                long ret = 0;

                foreach (var range in GetWrittenRangesForFileName(fileName))
                {
                    ret += range.Length;
                }

                return ret;
            }

            /// <summary>
            /// Throws instead of returning false, so that CreateDatabase or UpdateToVersion1 leave
            /// their transaction without committing. The filename index serves the WHERE filename
            /// lookups above.
            /// </summary>
            public static void CreateTable()
            {
                if (Execute($"CREATE TABLE {TableSparseFiles} ({ColumnSparseFilesFileName} TEXT NOT NULL, {ColumnSparseFilesDataOffset} INTEGER, {ColumnSparseFilesDataLength} INTEGER);") == -1)
                {
                    throw new Exception("Failed to create Sparse Files table");
                }

                if (Execute($"CREATE INDEX {IndexSparseFilesFilename} ON {TableSparseFiles} ({ColumnSparseFilesFileName} ASC);") == -1)
                {
                    throw new Exception("Failed to create Sparse Files FileName index");
                }
            }
        }

        /// <summary>
        /// Stores one parent JSON string and a map of key to JSON string in two key/json tables.
        /// Save rewrites both tables in full.
        /// </summary>
        public static class OfflineFiles
        {
            private static readonly string TableOfflineFilesParents = "offline_files_parents";
            private static readonly string TableOfflineFiles = "offline_files";
            private static readonly string ColumnJSON = "json";
            private static readonly string ColumnKeyName = "key";

            /// <summary>
            /// The files table is emptied first, and the parents table only if that worked. A
            /// failure on the first delete therefore leaves the parent row as it was.
            /// </summary>
            public static bool Clear()
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                var ret = (Execute($"DELETE FROM {TableOfflineFiles};") != -1);
                if (ret)
                {
                    ret = (Execute($"DELETE FROM {TableOfflineFilesParents};") != -1);
                }
                
                if (!ret)
                {
                    Logger.w($"Failed to Clear offline files tables");
                }

                return ret;
            }

            /// <summary>
            /// Null covers no connection, no stored parent and a read error alike, so callers
            /// cannot tell these apart.
            /// </summary>
            public static string LoadParentJSON()
            {
                if (!IsDatabaseOpen())
                {
                    return null;
                }

                var sql = $"SELECT * FROM {TableOfflineFilesParents};";

                try
                {
                    using var command = new SqliteCommand(sql, Connection);
                    var reader = command.ExecuteReader();

                    // Only the first row is used; Save always writes exactly one parent row keyed
                    // "parent".
                    while (reader.Read())
                    {
                        return reader[ColumnJSON].ToString();
                    }

                    return null;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[OfflineFiles]: Failed to retrieve parent jSON. Reason: {e.Message}");
                    return null;
                }
            }

            /// <summary>
            /// Returns null only when there is no connection. An empty table, or an error before
            /// any row is read, gives an empty dictionary.
            /// </summary>
            public static Dictionary<string, string> LoadOfflineFilesJSON()
            {
                if (!IsDatabaseOpen())
                {
                    return null;
                }

                var sql = $"SELECT * FROM {TableOfflineFiles};";
                var ret = new Dictionary<string, string>();

                try
                {
                    using var command = new SqliteCommand(sql, Connection);
                    var reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        var localPath = reader[ColumnKeyName].ToString();
                        var json = reader[ColumnJSON].ToString();
                        if (localPath != null && json != null)
                        {
                            // Dictionary.Add throws on a duplicate key; the catch then returns
                            // only the entries added so far.
                            ret.Add(localPath, json);
                        }
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[OfflineFiles]: Failed to retrieve offline files. Reason: {e.Message}");
                    return ret;
                }
            }

            /// <summary>
            /// Keys come from a Dictionary, so they are unique within one save even though the
            /// table has no unique constraint. An empty filesJSON stores only the parent row.
            /// </summary>
            public static bool Save(string parentJSON, Dictionary<string, string> filesJSON)
            {
                // All deletes and inserts run in one transaction: on any failure it is disposed
                // without commit and rolls back, leaving the previous offline list.
                if (Connection == null || !IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    using var transaction = Connection.BeginTransaction();

                    // Existing rows are wiped inside the transaction so the table holds exactly
                    // the saved set; a failed Clear is not checked here.
                    Clear();

                    // Add the parent
                    {
                        var sql = $"INSERT INTO {TableOfflineFilesParents} VALUES(@key, @value);";

                        var parameters = new Dictionary<string, object>()
                        {
                            { "key", "parent" },
                            { "value", parentJSON }
                        };

                        // Execute returns -1 on error and the row count otherwise, so anything but
                        // 1 aborts the save.
                        if (Execute(sql, parameters, false) != 1)
                        {
                            throw new Exception($"Failed to insert parent json");
                        }
                    }
                    
                    // Add all of the files
                    foreach (var file in filesJSON)
                    {
                        var sql = $"INSERT INTO {TableOfflineFiles} VALUES(@key, @value);";

                        var parameters = new Dictionary<string, object>()
                        {
                            { "key", file.Key },
                            { "value", file.Value }
                        };

                        if (Execute(sql, parameters, false) != 1)
                        {
                            throw new Exception($"Failed to insert json for {file.Key}");
                        }
                    }
                    
                    // Reached only after the parent insert and every file insert each reported
                    // exactly one row.
                    transaction.Commit();
                    return true;
                }
                catch (Exception e) 
                {
                    Logger.e($"Database[OfflineFiles]: Failed to update offlines files. Reason: {e.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Neither table gets a key or an index, so lookups by key scan the table. A failure
            /// throws so that the caller's transaction is not committed.
            /// </summary>
            public static void CreateTables()
            {
                if (Execute($"CREATE TABLE {TableOfflineFilesParents} ({ColumnKeyName} TEXT NOT NULL, {ColumnJSON} TEXT NOT NULL);") == -1)
                {
                    throw new Exception("Failed to create " + TableOfflineFilesParents + " table");
                }

                if (Execute($"CREATE TABLE {TableOfflineFiles} ({ColumnKeyName} TEXT NOT NULL, {ColumnJSON} TEXT NOT NULL);") == -1)
                {
                    throw new Exception("Failed to create " + TableOfflineFiles + " table");
                }
            }
        }

        /// <summary>
        /// A queue of pending uploads. Each Add appends a row instead of replacing one, so a file
        /// can have several rows, and readers choose the latest by timestamp per file or per server
        /// path.
        /// </summary>
        public static class Uploads
        {
            private static readonly string TableUploads = "uploads";
            private static readonly string ColumnUploadTimestamp = "timestamp";
            private static readonly string ColumnUploadFileName = "filename";
            private static readonly string ColumnUploadCachePath = "cachepath";
            private static readonly string ColumnUploadServerShare = "servershare";
            private static readonly string ColumnUploadServerPath = "serverpath";
            private static readonly string IndexUploadsTimeStampFilename = "uploads_timestamp_asc_filename_asc";

            /// <summary>
            /// Returns false before touching the table when there is no connection or
            /// FileSystemUtils.ShouldIgnoreFile rejects the file. The share is stored by its
            /// ShareId, not by the object.
            /// </summary>
            public static bool Add(string fileName, string cachePath, GalsatecShare serverShare, string serverPath)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                if (FileSystemUtils.ShouldIgnoreFile(fileName, cachePath))
                {
                    return false;
                }

                // Uploads for this file are stalled before the new row exists, and the upload
                // manager is kicked to pick up the queue.
                UploadManager.StallUploadsForFilename(fileName);

                // The timestamp is the upload's primary key (UTC ticks), so two adds in the same
                // tick would collide and the insert would fail.
                var timestamp = DateTime.UtcNow.Ticks.ToString();

                // The tick count is bound as a string. The INTEGER PRIMARY KEY column accepts it
                // because SQLite converts integer-looking text, and the readers then get it back
                // with GetInt64.
                var sql = $"INSERT INTO {TableUploads} VALUES(@timestamp, @filename, @cachepath, @servershare, @serverpath);";

                var parameters = new Dictionary<string, object>()
                {
                    { "timestamp", timestamp },
                    { "filename", fileName },
                    { "cachepath", cachePath },
                    { "servershare", serverShare.ShareId },
                    { "serverpath", serverPath }
                };
                
                UploadManager.Kick();
                // Execute runs after Kick, so the manager may look at the table before this row is
                // inserted.
                return Execute(sql, parameters, false) == 1;
            }

            /// <summary>
            /// Compares raw tick counts and ignores DateTimeKind. Add stores DateTime.UtcNow ticks,
            /// so a local-time maxDate shifts the cut-off by the UTC offset. It returns true even
            /// when nothing was deleted.
            /// </summary>
            public static bool DeleteUploadsBeforeDateTime(string fileName, DateTime maxDate)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                // Timestamps are stored as ticks, so comparing against maxDate.Ticks removes every
                // row for the file up to and including that moment.
                var sql = $"DELETE FROM {TableUploads} WHERE {ColumnUploadFileName} = @filename and {ColumnUploadTimestamp} <= @maxdate;";

                var parameters = new Dictionary<string, object>()
                {
                    { "filename", fileName },
                    { "maxdate", maxDate.Ticks }
                };

                return Execute(sql, parameters) != -1;
            }

            public static bool DeleteUploadsWithFileName(string fileName)
            {
                // DateTime.MaxValue ticks exceed every stored timestamp, so all rows for the file
                // are removed.
                return DeleteUploadsBeforeDateTime(fileName, DateTime.MaxValue);
            }

            /// <summary>
            /// Moves every row stored under searchFileName, the file's whole history, to the new
            /// name, cache path, share and server path. Timestamps are left alone, so the rows keep
            /// their order and the latest row stays the latest.
            /// </summary>
            public static void MoveUpload(string searchFileName, string newFileName, string newCachePath, GalsatecShare newServerShare, string newServerPath)
            {
                if (!IsDatabaseOpen())
                {
                    return;
                }

                try
                {
                    // Column names are written out here instead of coming from the constants, so
                    // they must stay equal to the names CreateTable uses.
                    var sql = $"UPDATE {TableUploads} SET filename = @filename, cachepath = @cachepath, servershare = @servershare, serverpath = @serverpath WHERE filename = @match;";

                    var parameters = new Dictionary<string, object>
                    {
                        { "filename", newFileName }, 
                        { "cachepath", newCachePath },
                        { "servershare", newServerShare.ShareId },
                        { "serverpath", newServerPath }, 
                        { "match", searchFileName }
                    };

                    // The count is ignored, and an SQL failure is logged inside Execute rather
                    // than reaching this catch.
                    Execute(sql, parameters);
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to move upload, error={e.Message}");
                }
            }

            /// <summary>
            /// Returns at most one item per file name, matched without regard to case, and an empty
            /// or partial list on failure. Example with separator "\" and directory "C:\a":
            /// "C:\a\b.txt" matches either way, "C:\a\x\c.txt" only with includeSubdirs, and
            /// "C:\ab\d.txt" is already excluded by the LIKE filter.
            /// </summary>
            public static List<DBUploadItem> GetUploadsInDirectory(string directory, bool includeSubdirs)
            {
                var ret = new List<DBUploadItem>();

                if (!IsDatabaseOpen())
                {
                    return ret;
                }

                // LIKE pre-filters to paths under the directory; the loop then narrows to direct
                // children or all descendants. '%' or '_' in directory names also act as wildcards
                // here.
                var searchName = directory + Galsatec.Settings.SystemSettings.FileSystem.LocalPathSeparatorString + "%";

                var sql = $"SELECT * FROM {TableUploads} WHERE {ColumnUploadFileName} LIKE @search;";

                try
                {
                    var parameters = new Dictionary<string, object>()
                    {
                        { "search", searchName }
                    };

                    using var reader = ExecuteReader(sql, parameters);

                    while (reader.Read())
                    {
                        try
                        {
                            // Column 0 is the timestamp, as set by CreateTable's column order.
                            var timestamp = reader.GetInt64(0);
                            // The stored ticks become a DateTime of Unspecified kind, although Add
                            // wrote UtcNow ticks.
                            var dateTime = new DateTime(timestamp);

                            var fileName = reader[ColumnUploadFileName].ToString();
                            if (fileName == null)
                            {
                                continue;
                            }

                            var parentDir = Path.GetDirectoryName(fileName) ?? string.Empty;
                            if (includeSubdirs)
                            {
                                // With subdirectories included, any parent path starting with the
                                // directory matches, case-insensitively.
                                if (!parentDir.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (!string.Equals(parentDir, directory, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }

                            // Check if we already have an entry for this filename in the list
                            var alreadyHave = false;
                            // This linear scan makes the dedupe quadratic in the number of
                            // results. There is no ORDER BY, so which of a file's rows is kept is
                            // not fixed by the query.
                            foreach (var entry in ret)
                            {
                                if (string.Equals(entry.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                                {
                                    alreadyHave = true;
                                    break;
                                }
                            }
                            if (alreadyHave)
                            {
                                continue;
                            }

                            var cachePath = reader[ColumnUploadCachePath].ToString();
                            var shareName = reader[ColumnUploadServerShare].ToString();
                            var serverPath = reader[ColumnUploadServerPath].ToString();

                            if (cachePath != null && shareName != null && serverPath != null)
                            {
                                var item = new DBUploadItem(dateTime, fileName, cachePath, shareName, serverPath);
                                ret.Add(item);
                            }
                        }
                        catch (Exception e)
                        {
                            // A row that cannot be read, for example a timestamp GetInt64 rejects,
                            // is logged with all its columns and skipped, and the loop goes on.
                            Logger.e($"Database[Upload]: Failed to read row for query '{sql}'. Reason:\n{e}");
                            Logger.e("Row results:");
                            for (var i = 0; i < reader.FieldCount; ++i)
                            {
                                Logger.e("  - [" + i + "]=" + reader[i]);
                            }
                        }
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[Upload]: Failed to read uploads in directory: {directory}, error={e.Message}");
                    return ret;
                }
            }

            /// <summary>
            /// Returns the latest row for each server path, sorted by server path. Example: rows
            /// (t1, path p), (t2, path p) and (t3, path q) with t1 &lt; t2 give the t2 and t3 rows.
            /// Errors are logged, and the rows read so far are returned.
            /// </summary>
            public static List<DBUploadItem> GetUploads(int maxRows = int.MaxValue)
            {
                var ret = new List<DBUploadItem>();

                if (!IsDatabaseOpen())
                {
                    return ret;
                }

                // The inner query picks the newest timestamp per server path; as timestamps are
                // unique, the outer query returns exactly the latest upload per path.
                var sql = $"SELECT * FROM {TableUploads} WHERE {ColumnUploadTimestamp} IN (SELECT MAX({ColumnUploadTimestamp}) FROM {TableUploads} GROUP BY {ColumnUploadServerPath}) ORDER BY {ColumnUploadServerPath} LIMIT @maxrows";

                // A maxRows of 0 or below stops the loop before the first Read, so the list comes
                // back empty.
                var parameters = new Dictionary<string, object>() { { "maxrows", maxRows } };

                try
                {
                    using var reader = ExecuteReader(sql, parameters);

                    // The loop bound repeats LIMIT so at most maxRows items come back even if the
                    // reader yields more.
                    for (var i = 0; i < maxRows && reader.Read(); ++i)
                    {
                        try
                        {
                            var timestamp = reader.GetInt64(0);
                            var dateTime = new DateTime(timestamp);

                            var fileName = reader[ColumnUploadFileName].ToString();
                            var cachePath = reader[ColumnUploadCachePath].ToString();
                            var serverShare = reader[ColumnUploadServerShare].ToString();
                            var serverPath = reader[ColumnUploadServerPath].ToString();

                            if (fileName != null && cachePath != null && serverShare != null && serverPath != null)
                            {
                                var item = new DBUploadItem(dateTime, fileName, cachePath, serverShare, serverPath);
                                ret.Add(item);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.e($"Database[Upload]: Failed to read row for query '{sql}'. Reason:\n{e}");
                            Logger.e("Row results:");
                            for (var ctr=0; ctr < reader.FieldCount; ++ctr)
                            {
                                Logger.e("  - [" + ctr + "]=" + reader[ctr]);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.e($"Database[Upload]: Failed to read database: error={e.Message}");
                }

                return ret;
            }

            /// <summary>
            /// Counts distinct file names, not rows: three rows for one file count as 1. No
            /// connection gives 0, and a query error gives the partial count.
            /// </summary>
            public static int Count()
            {
                var distinct = GetDistinctUploadFilenames();
                return distinct == null ? 0 : distinct.Count;
            }

            /// <summary>
            /// Returns null only when there is no connection; after an error, the names read so
            /// far.
            /// </summary>
            public static List<string> GetDistinctUploadFilenames()
            {
                if (!IsDatabaseOpen())
                {
                    return null;
                }

                var sql = $"SELECT DISTINCT({ColumnUploadFileName}) FROM {TableUploads};";
                var ret = new List<string>();

                try
                {
                    using var reader = ExecuteReader(sql);

                    while (reader.Read())
                    {
                        var distinct = reader[ColumnUploadFileName].ToString();
                        if (distinct != null)
                        {
                            ret.Add(distinct);
                        }
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to retrieve distinct uploads, error={e.Message}");
                    return ret;
                }
            }

            /// <summary>
            /// Picks the newest row for the exact file name by ticks. Null means no connection, no
            /// row, a NULL column or a read error.
            /// </summary>
            public static DBUploadItem GetLatestUploadItem(string fileName)
            {
                if (!IsDatabaseOpen())
                {
                    return null;
                }

                try
                {
                    var sql = $"SELECT * FROM {TableUploads} WHERE {ColumnUploadFileName}=@search ORDER BY {ColumnUploadTimestamp} DESC LIMIT 1;";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "search", fileName }
                    };

                    using var reader = ExecuteReader(sql, parameters);

                    if (reader.Read())
                    {
                        var timestamp = reader.GetInt64(0);
                        var dateTime = new DateTime(timestamp);

                        var dbFilename = reader[ColumnUploadFileName].ToString();
                        var cachePath = reader[ColumnUploadCachePath].ToString();
                        var serverShare = reader[ColumnUploadServerShare].ToString();
                        var serverPath = reader[ColumnUploadServerPath].ToString();

                        if (dbFilename != null && cachePath != null && serverShare != null && serverPath != null)
                        {
                            return new DBUploadItem(dateTime, dbFilename, cachePath, serverShare, serverPath);
                        }
                    }

                    return null;
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to retrieve latest upload for: {fileName}, error={e.Message}");
                    return null;
                }
            }

            /// <summary>
            /// Moves every row of the file in time by incrementTimeSpan inside one transaction and
            /// returns false on the first failure. A file with no rows still returns true.
            /// </summary>
            public static bool UpdateLatestDateForUploadItem(string fileName, TimeSpan incrementTimeSpan)
            {
                if (Connection == null || !IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    // Rows are read fully and the reader disposed before the transaction starts,
                    // so the updates do not run while the reader is still open.
                    var items = new List<DBUploadItem>();
                    {
                        // Rows are shifted starting from the end they move towards, so no row lands
                        // on one not yet moved.
                        var sql = $"SELECT * FROM {TableUploads} WHERE {ColumnUploadFileName}=@filename ORDER BY {ColumnUploadTimestamp} {(incrementTimeSpan.Ticks > 0 ? "DESC" : "ASC")};";

                        var parameters = new Dictionary<string, object>()
                        {
                            { "filename", fileName }
                        };

                        // This reader is disposed at the end of the enclosing block, before the
                        // transaction below begins.
                        using var reader = ExecuteReader(sql, parameters);

                        while (reader.Read())
                        {
                            var timestamp = reader.GetInt64(0);
                            var dateTime = new DateTime(timestamp);

                            var dbFilename = reader[ColumnUploadFileName].ToString();
                            var cachePath = reader[ColumnUploadCachePath].ToString();
                            var serverShareName = reader[ColumnUploadServerShare].ToString();
                            var serverPath = reader[ColumnUploadServerPath].ToString();

                            if (dbFilename != null && cachePath != null && serverShareName != null && serverPath != null)
                            {
                                var item = new DBUploadItem(dateTime, dbFilename, cachePath, serverShareName, serverPath);
                                items.Add(item);
                            }
                        }
                    }

                    using var transaction = Connection.BeginTransaction();
                    // Example: rows at ticks 100 and 200 with a span of +100 are read in
                    // descending order, so 200 goes to 300 first and 100 can then go to 200.
                    // Ascending order would move 100 onto the still-occupied 200.
                    foreach (var item in items)
                    {
                        // Each row is shifted by the same span, so rows keep their relative order.
                        // A shift that lands on an existing timestamp conflicts with the primary
                        // key.
                        if (!UpdateLatestDateForUploadItem(item, item.Timestamp.Ticks + incrementTimeSpan.Ticks))
                        {
                            throw new Exception($"Failed to shift timestamp {item.Timestamp.Ticks}");
                        }
                    }
                    transaction.Commit();

                    return true;
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to update timestamp for: {fileName}, error={e.Message}");
                    return false;
                }
            }

            /// <summary>
            /// DateTime.MinValue means no connection, no row or an error. The value is read as a
            /// string and parsed, unlike the GetInt64 reads elsewhere, and carries Unspecified
            /// kind.
            /// </summary>
            public static DateTime GetLatestDateForUploadItem(string fileName, bool logError = true)
            {
                if (!IsDatabaseOpen())
                {
                    return DateTime.MinValue;
                }

                try
                {
                    var sql = $"SELECT {ColumnUploadTimestamp},{ColumnUploadFileName} FROM {TableUploads} WHERE {ColumnUploadFileName}=@filename ORDER BY {ColumnUploadTimestamp} DESC LIMIT 1;";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "filename", fileName }
                    };

                    using var reader = ExecuteReader(sql, parameters);

                    if (reader.Read())
                    {
                        var timestamp = reader[ColumnUploadTimestamp].ToString();
                        if (timestamp != null)
                        {
                            return new DateTime(long.Parse(timestamp));
                        }
                    }

                    return DateTime.MinValue;
                }
                catch (Exception e)
                {
                    if (logError)
                    {
                        Logger.e($"Failed to retrieve latest date for: {fileName}, error={e.Message}");
                    }
                    return DateTime.MinValue;
                }
            }

            public static bool ContainsFileName(string fileName)
            {
                // DateTime.MinValue marks "no row"; errors are not logged because a missing file
                // is the expected case.
                return GetLatestDateForUploadItem(fileName, false) != DateTime.MinValue;
            }

            /// <summary>
            /// Exact, case-sensitive match on the cache path. Any query error gives false, the same
            /// as no match.
            /// </summary>
            public static bool ContainsCachePath(string cachePath)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    var sql = $"SELECT DISTINCT({ColumnUploadCachePath}) FROM {TableUploads} WHERE {ColumnUploadCachePath} = @searchname;";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "searchname", cachePath }
                    };

                    using var reader = ExecuteReader(sql, parameters);

                    // Only whether any row matched is used; rows are not read.
                    return reader.HasRows;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[Upload]: Failed to check whether cachePath is in database: {cachePath}, error={e.Message}");
                    return false;
                }
            }

            /// <summary>
            /// Loads every distinct name and tests them in memory. Example: with separator "/" and
            /// directory "docs", names must start with "docs/", so "docs/a.txt" matches while
            /// "docs2/a.txt" and "docs" itself do not.
            /// </summary>
            public static bool UploadsExistWithinDirectory(string directoryName)
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                // This appends the remote separator while GetUploadsInDirectory uses the local
                // one, so stored names must use the separator this check expects.
                directoryName += Galsatec.Settings.SystemSettings.FileSystem.RemotePathSeparatorString;
                var sql = $"SELECT DISTINCT({ColumnUploadFileName}) FROM {TableUploads};";

                try
                {
                    using var reader = ExecuteReader(sql);

                    while (reader.Read())
                    {
                        var fileName = reader[ColumnUploadFileName].ToString();
                        if (fileName != null)
                        {
                            // The match is case-sensitive, unlike GetUploadsInDirectory.
                            if (fileName.StartsWith(directoryName))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger.e($"Database[Upload]: Failed to determine whether directory contains any uploads for: {directoryName}, error={e.Message}");
                    return false;
                }
            }

            public static void Dump()
            {
                // Goes through GetUploads, so it shows only the latest row per server path, not
                // every row in the table.
                var list = GetUploads();
                Logger.d1("**** Database: Uploads Table ****");
                foreach (var item in list)
                {
                    Logger.d1("[" + item.Timestamp + "] " + item.FileName + " = " + item.CachePath + "(" + item.ServerShareId + "/" + item.ServerPath + ")");
                }
            }

            /// <summary>
            /// The index starts with timestamp and then filename. Failures throw so that
            /// CreateDatabase's transaction is not committed.
            /// </summary>
            public static void CreateTable()
            {
                // The timestamp is INTEGER PRIMARY KEY, so it becomes the rowid and must be unique
                // across all uploads.
                if (Execute($"CREATE TABLE {TableUploads} ({ColumnUploadTimestamp} INTEGER PRIMARY KEY, {ColumnUploadFileName} TEXT NOT NULL, {ColumnUploadCachePath} TEXT NOT NULL, {ColumnUploadServerShare} TEXT NOT NULL, {ColumnUploadServerPath} TEXT NOT NULL);") == -1)
                {
                    throw new Exception("Failed to create Uploads table");
                }

                if (Execute($"CREATE INDEX {IndexUploadsTimeStampFilename} ON {TableUploads} ({ColumnUploadTimestamp} ASC,{ColumnUploadFileName} ASC);") == -1)
                {
                    throw new Exception("Failed to create Uploads timestamp/fielname index");
                }
            }

            /// <summary>
            /// Drops every pending upload for every file. Deleting zero rows still returns true.
            /// </summary>
            public static bool Clear()
            {
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                Logger.i("Clearing Database Uploads Table");

                var ret = Execute("DELETE FROM " + TableUploads + ";") != -1;

                if (ret)
                {
                    Logger.i("Completed Clearing Database Uploads Table");
                }
                else
                {
                    Logger.e("Failed to Clear Database Uploads Table");
                }

                return ret;
            }

            /// <summary>
            /// Matching on both filename and old timestamp targets one row; -1 only signals
            /// failure, so zero rows updated still counts as success.
            /// </summary>
            private static bool UpdateLatestDateForUploadItem(DBUploadItem item, long newTime)
            {
                // The tick values are bound as strings. SQLite applies the column's integer
                // affinity to them, so @oldtime still matches the stored integer.
                if (!IsDatabaseOpen())
                {
                    return false;
                }

                try
                {
                    var sql = $"UPDATE {TableUploads} SET {ColumnUploadTimestamp}=@newtime WHERE {ColumnUploadFileName}=@filename AND {ColumnUploadTimestamp}=@oldtime;";

                    var parameters = new Dictionary<string, object>()
                    {
                        { "newtime", newTime.ToString() },
                        { "filename", item.FileName },
                        { "oldtime", item.Timestamp.Ticks.ToString() },
                    };

                    return Execute(sql, parameters) != -1;
                }
                catch (Exception e)
                {
                    Logger.e($"Failed to update timestamp for: {item.FileName}, error={e.Message}");
                    return false;
                }
            }
        }

        #region Database

        /// <summary>
        /// Must run before any other member; until it succeeds Connection is null and the rest
        /// return their no-connection values. Clearing Closing lets later no-connection errors be
        /// logged again.
        /// </summary>
        public static bool OpenDatabase()
        {
            Closing = false;
            // A failed create leaves no usable database, so opening fails. Otherwise CreateDatabase
            // may already have opened the connection while restoring, upgrading or creating;
            // connecting again only happens when it returned without one.
            return CreateDatabase() && (Connection != null || ConnectToDatabase());
        }

        /// <summary>
        /// Closing is set first so that calls arriving during shutdown fail quietly. If Close
        /// throws, Connection keeps the old object, because the null assignment is skipped.
        /// </summary>
        public static void CloseDatabase()
        {
            Closing = true;
            
            try
            {
                if (Connection != null)
                {
                    Connection.Close();
                    Connection = null;
                }
            }
            catch (Exception e)
            {
                Logger.e("Database: failed to close database, error=" + e.Message);
            }
        }

        /// <summary>
        /// Order matters: an upgrade backup is restored first so that the file checked and upgraded
        /// is the restored one, and an unopenable file is deleted and rebuilt from scratch.
        /// </summary>
        private static bool CreateDatabase()
        {
            // Restore database backup if needed
            RestoreDatabaseFromUpgradeBackup();

            if (File.Exists(SystemSettings.Database.Filename))
            {
                if (ConnectToDatabase())
                {
                    // UpdateToLatestVersion is outside the try below, so an exception it throws
                    // passes through OpenDatabase to its caller rather than causing a rebuild.
                    UpdateToLatestVersion();
                    return true;
                }
                else
                {
                    // Log immediately, as the logger might be trying to use the database.
                    Logger.LogImmediately(LogLevel.Error, $"Database[Create]: Recreating the database as we are unable to connect to it");
                    // With the file gone, control falls through to the create path below, which
                    // builds a fresh, empty database.
                    DeleteDatabase();
                }
            }
            
            try
            {
                // Log immediately, as the logger might be trying to use the database.
                Logger.LogImmediately(LogLevel.Info, $"Database[Create]: Creating database directory: {SystemSettings.Database.Directory}");
                // The directory is created before connecting because SQLite creates a missing
                // database file but not missing directories.
                FileSystemUtils.CreateApplicationDirectory(SystemSettings.Database.Directory, SystemSettings.Database.DatabaseAttributes);

                if (!ConnectToDatabase() || (Connection == null))
                {
                    throw new Exception("Failed to connect to database");
                }

                // Log immediately, as the logger might be trying to use the database.
                Logger.LogImmediately(LogLevel.Info, $"Database[Create]: Creating tables");
                // Table creation and the schema version run in one transaction, so a failure
                // leaves no half-built schema with a version stamped on it; the catch then deletes
                // the file.
                using var transaction = Connection.BeginTransaction();

                Uploads.CreateTable();
                SparseFiles.CreateTable();
                OfflineFiles.CreateTables();

                // New databases are stamped with LatestVersion directly, so UpdateToLatestVersion
                // finds nothing to do on the next start.
                SchemaVersion = LatestVersion;

                transaction.Commit();

                // Log immediately, as the logger might be trying to use the database.
                Logger.LogImmediately(LogLevel.Info, "Database[Create]: Success");
                return true;
            }
            catch (Exception e)
            {
                // Log immediately, as the logger might be trying to use the database.
                Logger.LogImmediately(LogLevel.Error, $"Database[Create]: Failed to create database. Reason: {e.Message}");
                // DeleteDatabase also closes the connection, so a failed create leaves Connection
                // null and OpenDatabase returns false.
                DeleteDatabase();
                return false;
            }
        }

        /// <summary>
        /// The current database is moved aside as "&lt;name&gt;.backup" rather than overwritten,
        /// replacing any earlier backup. Errors are logged and swallowed, so startup continues with
        /// whatever file is present.
        /// </summary>
        private static void RestoreDatabaseFromUpgradeBackup()
        {
            try
            {
                // The backup file's presence is the only trigger. Moving it into place removes it,
                // so each backup is restored once.
                if (File.Exists(SystemSettings.Restore.DatabaseBackupFile))
                {
                    FileSystemUtils.CreateApplicationDirectory(SystemSettings.Database.Directory, SystemSettings.Database.DatabaseAttributes);

                    Logger.restore("Database[Restore] Restoring database after upgrade " + SystemSettings.Restore.DatabaseBackupFile);

                    if (File.Exists(SystemSettings.Database.Filename))
                    {
                        Logger.restore("Database[Restore] Moving current database to backup");
                        var backupFilename = SystemSettings.Database.Filename + ".backup";
                        if (File.Exists(backupFilename))
                        {
                            Logger.restore("Database[Restore] Deleting previous backup first");
                            File.Delete(backupFilename);
                        }
                        File.Move(SystemSettings.Database.Filename, backupFilename);
                    }

                    Logger.restore("Database[Restore] Restoring database");
                    // File.Move fails when the target exists, which is why the current database
                    // was moved aside just before.
                    File.Move(SystemSettings.Restore.DatabaseBackupFile, SystemSettings.Database.Filename);
                }
            }
            catch (Exception e)
            {
                // Log immediately, as the logger might be trying to use the database.
                Logger.LogImmediately(LogLevel.Error, $"Database[Restore] Failed to restore database from upgrade. Reason:\n{e}");
            }
        }

        /// <summary>
        /// Afterwards Connection is null and Closing is true, set by CloseDatabase, so
        /// no-connection errors are not logged until OpenDatabase runs again. Errors are logged,
        /// not thrown, so the file may remain.
        /// </summary>
        public static void DeleteDatabase()
        {
            try
            {
                // Stop using the database, so we can remove the file
                CloseDatabase();
                // The connection is closed first so the file is not held open while it is deleted.
                File.Delete(SystemSettings.Database.Filename);
            }
            catch (Exception e)
            {
                Logger.e("Database: failed to delete database, error=" + e.Message);
            }
        }

        public static void Dump()
        {
            Uploads.Dump();
        }

        private static bool ConnectToDatabase()
        {
            // An already open connection is reused, so calling this again never opens a second
            // connection.
            if (Connection != null)
            {
                return true;
            }

            try
            {
                string filename;
                // A filename starting with two backslashes is a UNC path; four more backslashes
                // are prefixed before it goes into the connection string.
                if (SystemSettings.Database.Filename.StartsWith("\\\\"))
                {
                    filename = "\\\\\\\\" + SystemSettings.Database.Filename;
                }
                else
                {
                    filename = SystemSettings.Database.Filename;
                }

                // Pooling=False makes Close release the file instead of keeping it in a pool,
                // which DeleteDatabase's delete and the restore's file moves need.
                Connection = new SqliteConnection($"Data Source={filename};Pooling=False");
                Connection.Open();

                Logger.i($"Database: Schema Version = {SchemaVersion}");

                return true;
            }
            catch (Exception e)
            {
                Logger.e("Failed to connect to the database. Reason:\n" + e);
                // CloseDatabase also sets Closing, so until the next OpenDatabase a missing
                // connection is not logged.
                CloseDatabase();
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it. Unlike Execute, this throws
        /// when there is no connection or the command fails.
        /// </summary>
        private static SqliteDataReader ExecuteReader(string sql, Dictionary<string, object> parameters = null, bool logError = true)
        {
            ArgumentNullException.ThrowIfNull(Connection, nameof(Connection));

            try
            {
                var command = Connection.CreateCommand();
                command.CommandText = sql;
                
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // The dictionary keys leave out the '@' that appears in the SQL text;
                        // binding relies on the provider matching them to those placeholders.
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    }
                }
                
                return command.ExecuteReader();
            }
            catch (Exception e)
            {
                if (logError)
                {
                    Logger.e($"Database[READER] Failed to execute '{sql}'. Reason:\n{e}");
                    if (parameters != null)
                    {
                        Logger.e("Database[READER] Params:");
                        foreach (var key in parameters.Keys)
                        {
                            Logger.e($"Database[READER]  - {key}='{parameters[key]}'");
                        }
                    }
                }
                
                // The exception is rethrown with its stack, so every caller wraps this call in its
                // own try.
                throw;
            }
        }

        /// <summary>
        /// Returns the affected row count, or -1 when there is no connection or the command throws;
        /// callers test for -1 or an exact count.
        /// </summary>
        private static int Execute(string sql, Dictionary<string, object> parameters = null, bool logError = true)
        {
            if (Connection == null)
            {
                return -1;
            }

            try
            {
                using var command = Connection.CreateCommand();
                command.CommandText = sql;

                if (parameters != null)
                {
                    foreach (var key in parameters.Keys)
                    {
                        // Parameters are bound by name, so the order of entries in the dictionary
                        // does not matter.
                        command.Parameters.AddWithValue(key, parameters[key]);
                    }
                }
                return command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                if (logError)
                {
                    Logger.e($"Database[EXEC] Failed to execute '{sql}'. Reason:\n{e}");
                    if (parameters != null)
                    {
                        Logger.e("Database[EXEC] Params:");
                        foreach (var key in parameters.Keys)
                        {
                            Logger.e($"Database[EXEC]  - {key}='{parameters[key]}'");
                        }
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// The missing-connection error is not logged while closing, because calls made during
        /// shutdown are expected to fail.
        /// </summary>
        private static bool IsDatabaseOpen()
        {
            // Only a null Connection counts as closed; the connection's own State is not checked.
            if (Connection == null)
            {
                if (!Closing)
                {
                    Logger.e("Database: No database connection");
                }
                return false;
            }
            return true;
        }

        #endregion Database
        #region Static

        /// <summary>
        /// -1 means not read yet. A failed read leaves it at -1, so the next get tries again and
        /// the getter itself returns -1.
        /// </summary>
        private static int _SchemaVersion = -1;

        /// <summary>
        /// Must equal the last step in UpdateToLatestVersion. A new schema step needs this raised
        /// and a matching check added there.
        /// </summary>
        public static int LatestVersion => 2;

        /// <summary>
        /// Stored in SQLite's user_version header field, which is 0 in a new file until it is set
        /// here. CreateDatabase sets it straight to LatestVersion.
        /// </summary>
        public static int SchemaVersion
        {
            get
            {
                if (_SchemaVersion == -1)
                {
                    // Query the schema version
                    try
                    {
                        var command = new SqliteCommand("PRAGMA user_version", Connection);
                        var reader = command.ExecuteReader();

                        if (!reader.Read())
                        {
                            throw new Exception("Cannot read schema version");
                        }

                        var version = reader[0].ToString();
                        if (version == null)
                        {
                            throw new Exception("Null schema version");
                        }

                        _SchemaVersion = int.Parse(version);
                    }
                    catch (Exception e)
                    {
                        Logger.w("Database: Failed to retrieve schema version. Reason: " + e.Message);
                    }
                }
                return _SchemaVersion;
            }
            private set
            {
                var sql = $"PRAGMA user_version = {value}";

                try
                {
                    if (Execute(sql) == -1)
                    {
                        throw new Exception("Could not execute(\"" + sql + "\")");
                    }
                    _SchemaVersion = value;
                }
                catch (Exception e)
                {
                    Logger.w($"Database: Failed to set schema version. Reason:\n{e}");
                }
            }
        }

        /// <summary>
        /// Set by CloseDatabase and cleared by OpenDatabase; it only stops IsDatabaseOpen from
        /// logging.
        /// </summary>
        private static bool Closing { get; set; }

        /// <summary>
        /// The one connection shared by every nested class. Null means not open, which
        /// IsDatabaseOpen and Execute test.
        /// </summary>
        private static SqliteConnection Connection { get; set; }

        /// <summary>
        /// The steps run in sequence so a version 0 database passes through both upgrades in one
        /// call: each step sets SchemaVersion, which the next check reads.
        /// </summary>
        private static void UpdateToLatestVersion()
        {
            if (SchemaVersion == 0)
            {
                Logger.i("Database[Update]: Updating schema to v1.0");
                UpdateToVersion1();
            }

            if (SchemaVersion == 1)
            {
                Logger.i("Database[Update]: Updating schema to v2.0");
                UpdateToVersion2();
            }

            // Logged even when SchemaVersion is -1 or above LatestVersion, as both checks are then
            // skipped.
            Logger.i("Database[Update]: is up-to-date");
        }

        /// <summary>
        /// Each upgrade creates its tables and bumps the version in one transaction, so a failed
        /// step leaves the version unchanged and is retried on the next start.
        /// </summary>
        private static void UpdateToVersion1()
        {
            if (Connection == null || !IsDatabaseOpen())
            {
                return;
            }

            using var transaction = Connection.BeginTransaction();

            // Throws if the table cannot be created, for example if it already exists. The
            // transaction is then disposed uncommitted, and the exception leaves
            // UpdateToLatestVersion.
            SparseFiles.CreateTable();

            SchemaVersion = 1;

            transaction.Commit();
        }
        /// <summary>
        /// Same pattern as UpdateToVersion1 for the two offline-file tables. It runs only from
        /// version 1, so a database is never raised from 0 straight to 2 without its sparse files
        /// table.
        /// </summary>
        private static void UpdateToVersion2()
        {
            if (Connection == null || !IsDatabaseOpen())
            {
                return;
            }

            using var transaction = Connection.BeginTransaction();

            OfflineFiles.CreateTables();

            SchemaVersion = 2;

            transaction.Commit();
        }

        #endregion Static
    }
}
