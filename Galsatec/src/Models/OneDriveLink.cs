using Galsatec.Utils;
using System.Collections.Generic;

namespace Galsatec.Models
{
    /// <summary>
    /// The Office Online address of a file, from "onedrive" → "url" in its "extra" metadata. Only
    /// Word, Excel and PowerPoint files open there as cloud documents.
    /// </summary>
    public class OneDriveLink
    {
        public string Url { get; private set; }
        public bool IsValid { get; private set; }
        public bool IsCloudDocument { get; private set; }

        public OneDriveLink(Dictionary<string, object> extra, string mimeType)
        {
            var oneDrive = extra == null ? null : DictUtils.GetDictionary(extra, "onedrive");
            Url = oneDrive == null ? null : DictUtils.GetString(oneDrive, "url");
            IsValid = !string.IsNullOrWhiteSpace(Url);
            IsCloudDocument = IsValid && (OfficeUtils.IsWordDocumentForMimeType(mimeType) ||
                                          OfficeUtils.IsExcelDocumentForMimeType(mimeType) ||
                                          OfficeUtils.IsPowerpointDocumentForMimeType(mimeType));
        }

        public override string ToString() => $"OneDriveLink{{Url={Url}, IsCloudDocument={IsCloudDocument}}}";
    }
}
