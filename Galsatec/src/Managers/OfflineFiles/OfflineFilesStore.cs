/*
 * Persists offline-file state to the database and reads it back: a JSON list of parent entries
 * plus one JSON string per offline file, keyed by id. Loading reads the parents first, because
 * each file is rebuilt against that parent dictionary. Entries that fail to parse are logged and
 * skipped rather than failing the whole load, and Load returns an empty dictionary, never null.
 */
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Utils;
using System;
using System.Collections.Generic;

namespace Galsatec.Managers.OfflineFiles
{
    public class OfflineFilesStore
    {
        /// <summary>
        /// Each file is serialised on its own, so one file that fails to export is left out while
        /// the rest are still saved together with the parents JSON. The return value is the
        /// database's result.
        /// </summary>
        public static bool Save(String offlineParentsJSON, Dictionary<string, OfflineFile> offlineFiles)
        {
            Dictionary<string, string> offlineFilesJSONs = new Dictionary<string, string>();
            foreach (String offlineId in offlineFiles.Keys)
            {
                try
                {
                    String offlineFileJSON = JSONUtils.JSONForDictionary(offlineFiles[offlineId].ExportDictionary);
                    offlineFilesJSONs.Add(offlineId, offlineFileJSON);
                }
                catch (Exception e)
                {
                    Logger.w("OfflineFilesStore[Save]: Failed to save '" + offlineId + "'. Reason: " + e.Message);
                }
            }
            var successful = GalsatecDatabase.OfflineFiles.Save(offlineParentsJSON, offlineFilesJSONs);
            if (successful)
                Logger.i("OfflineFilesStore[Save]: Saved successfully");
            else
                Logger.w("OfflineFilesStore[Save]: Failed to save offline files");

            return successful;
        }

        public static Dictionary<string, OfflineFile> Load()
        {
            // A missing or unreadable parents record means no files are loaded at all, even if
            // file JSON exists.
            var parents = LoadParents();
            if (parents == null)
                return new Dictionary<string, OfflineFile>();
            var offlineFiles = LoadOfflineFiles(parents);
            if (offlineFiles == null)
                return new Dictionary<string, OfflineFile>();
            return offlineFiles;
        }

        /// <summary>
        /// Returns null both when nothing was ever saved and when parsing fails. Entries that are
        /// invalid or have no OfflineId are skipped, and for a duplicate id the later entry
        /// overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, OfflineEntry>? LoadParents()
        {
            String offlineParentsJSON = GalsatecDatabase.OfflineFiles.LoadParentJSON();
            if (offlineParentsJSON == null)
            {
                Logger.i("OfflineFilesStore[Load]: No entries have previously been saved");
                return null;
            }

            try
            {
                Dictionary<string, OfflineEntry> entries = new Dictionary<string, OfflineEntry>();
                List<Dictionary<String, object>?>? entryDicts = JSONUtils.ListOfDictionariesForString(offlineParentsJSON);
                if (entryDicts != null)
                    foreach (var entryDict in entryDicts)
                    {
                        OfflineEntry entry = new OfflineEntry(entryDict);
                        if (!entry.IsValid || entry.OfflineId == null)
                        {
                            Logger.w("OfflineFilesStore[Load]: Skipping invalid entry '" + entry.OfflineId + "'");
                            continue;
                        }
                        entries[entry.OfflineId] = entry;
                    }
                return entries;
            }
            catch (Exception e)
            {
                Logger.w("OfflineFilesStore[Load]: Failed to deserialise offline files. Reason: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Results are keyed by the rebuilt file's Id, not the stored key. Files with a null Id are
        /// dropped. A second file with the same Id makes Add throw, which the catch logs, so the
        /// first one is kept.
        /// </summary>
        private static Dictionary<String, OfflineFile>? LoadOfflineFiles(Dictionary<string, OfflineEntry> parents)
        {
            Dictionary<string, string> offlineFileJSONs = GalsatecDatabase.OfflineFiles.LoadOfflineFilesJSON();
            if (offlineFileJSONs == null)
                return null;
            Dictionary<string, OfflineFile> offlineFiles = new Dictionary<string, OfflineFile>();
            foreach (var offlineId in offlineFileJSONs.Keys)
                try
                {
                    OfflineFile file = OfflineFile.OfflineFileForDictionary(JSONUtils.DictionaryForJSON(offlineFileJSONs[offlineId]) ?? throw new Exception("Null dictionary"), parents);
                    if (file.Id != null)
                        offlineFiles.Add(file.Id, file);
                }
                catch (Exception e)
                {
                    Logger.w("OfflineFilesStore[Load]: Failed to deserialise " + offlineId + ". Reason: " + e.Message);
                }
            return offlineFiles;
        }
    }
}
