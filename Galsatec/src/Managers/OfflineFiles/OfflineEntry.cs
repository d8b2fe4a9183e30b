using Galsatec.Models;
using Galsatec.Utils;
using System.Collections.Generic;

namespace Galsatec.Managers.OfflineFiles
{
    /// <summary>
    /// One bookmark kept available offline, as listed by /offline: {"id": offline id,
    /// "bookmark": {bookmark}}. Its files are stored under the offline id.
    /// </summary>
    public class OfflineEntry
    {
        public string OfflineId { get; private set; }
        public GalsatecBookmark BookMark { get; private set; }
        public bool IsValid { get; private set; }

        public OfflineEntry(Dictionary<string, object> dict)
        {
            OfflineId = DictUtils.GetString(dict, "id");
            var bookmark = DictUtils.GetDictionary(dict, "bookmark");
            BookMark = bookmark == null ? null : new GalsatecBookmark(bookmark);
            IsValid = !string.IsNullOrEmpty(OfflineId) && BookMark?.IsValid == true;
        }

        public override string ToString() => $"OfflineEntry{{Id={OfflineId}, Bookmark={BookMark?.Name}}}";
    }
}
