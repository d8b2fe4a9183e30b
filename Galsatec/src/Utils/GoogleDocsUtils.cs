using System;
using System.Collections.Generic;
using System.IO;

namespace Galsatec.Utils
{
    /// <summary>
    /// Online documents show on the drive as small link files with a Google extension, which the
    /// server's names do not have.
    /// </summary>
    static class GoogleDocsUtils
    {
        public static readonly Dictionary<string, string> ExtensionsForMimeTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            { "application/vnd.google-apps.document", ".gdoc" },
            { "application/vnd.google-apps.spreadsheet", ".gsheet" },
            { "application/vnd.google-apps.presentation", ".gslides" },
            { "application/vnd.google-apps.form", ".gform" },
            { "application/vnd.google-apps.drawing", ".gdraw" },
        };

        private static readonly Dictionary<string, string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            { ".gdoc", ".docx" },
            { ".gsheet", ".xlsx" },
            { ".gslides", ".pptx" },
        };

        public static bool IsGoogleFilename(string fileName)
        {
            return ExtensionsForMimeTypes.ContainsValue(Path.GetExtension(fileName)?.ToLowerInvariant() ?? "");
        }

        /// <summary>
        /// "Notes.gdoc" gives "Notes"; other names are kept as they are.
        /// </summary>
        public static string RemoveGoogleFileExtension(string fileName)
        {
            if (!IsGoogleFilename(fileName))
            {
                return fileName;
            }
            return fileName.Substring(0, fileName.Length - Path.GetExtension(fileName).Length);
        }

        /// <summary>
        /// "C:\Notes.gdoc" gives "C:\Notes.docx"; null when there is no Office kind for the name.
        /// </summary>
        public static string? GetOfficeFilenameForGoogleFilename(string googleFileName)
        {
            if (!OfficeExtensions.TryGetValue(Path.GetExtension(googleFileName) ?? "", out var officeExtension))
            {
                return null;
            }
            return Path.ChangeExtension(googleFileName, officeExtension);
        }
    }
}
