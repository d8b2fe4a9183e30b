using System;

namespace Galsatec.Utils
{
    static class MimeUtils
    {
        /// <summary>
        /// The drive name for a server entry of this kind: online documents get their Google
        /// extension ("Notes" as a Google document gives "Notes.gdoc"); any other name is kept.
        /// </summary>
        public static string NameForFile(string fileName, string mimeType)
        {
            if (GoogleDocsUtils.ExtensionsForMimeTypes.TryGetValue(mimeType, out var extension)
                && !fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return fileName + extension;
            }
            return fileName;
        }
    }
}
