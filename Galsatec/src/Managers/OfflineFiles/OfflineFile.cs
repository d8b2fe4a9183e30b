using Galsatec.Models;
using Galsatec.Utils;
using System;
using System.Collections.Generic;

namespace Galsatec.Managers.OfflineFiles
{
    /// <summary>
    /// A file kept offline, stored as {"id", "offline_id", "share", "share_name", "writable",
    /// "metadata": {file metadata}}; its parent entry is the offline bookmark it belongs to.
    /// </summary>
    public class OfflineFile
    {
        public string Id { get; private set; }
        public OfflineEntry Parent { get; private set; }
        public GalsatecFile File { get; private set; }

        /// <summary>
        /// The dictionary the file was read from, saved as it is.
        /// </summary>
        public Dictionary<string, object> ExportDictionary { get; private set; }

        private OfflineFile(Dictionary<string, object> dict, OfflineEntry parent)
        {
            ExportDictionary = dict;
            Id = DictUtils.GetString(dict, "id");
            Parent = parent;
            File = new GalsatecFile(DictUtils.GetString(dict, "share"), DictUtils.GetString(dict, "share_name"),
                                    DictUtils.GetBoolean(dict, "writable"),
                                    DictUtils.GetDictionary(dict, "metadata") ?? new Dictionary<string, object>(), parent);
        }

        /// <summary>
        /// Throws when the parent offline entry is not among the parents.
        /// </summary>
        public static OfflineFile OfflineFileForDictionary(Dictionary<string, object> dict, Dictionary<string, OfflineEntry> parents)
        {
            var offlineId = DictUtils.GetString(dict, "offline_id") ?? throw new Exception("No offline id");
            if (!parents.TryGetValue(offlineId, out var parent))
            {
                throw new Exception("Unknown offline entry " + offlineId);
            }

            return new OfflineFile(dict, parent);
        }

        public override string ToString() => $"OfflineFile{{Id={Id}, Parent={Parent?.OfflineId}, File={File?.Name}}}";
    }
}
