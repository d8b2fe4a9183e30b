/*
 * Turns one appcast item element into an AppcastItem. Title and publish date come from plain child
 * elements, and the release-notes link comes from a child in the XML namespace held in sparkle.
 * Download URL, operating system, version, installer arguments, signature, length and type come
 * from attributes of the required enclosure element. Any absent element or attribute leaves its
 * string property null.
 */
using System;
using System.Xml.Linq;

namespace EllaVia
{
    public class AppcastItem
    {
        public string Title { get; private set; }
        public string ReleaseNotesLink { get; private set; }
        public string PublishDate { get; private set; }
        public string DownloadUrl { get; private set; }
        public string OperatingSystem { get; private set; }
        public string Version { get; private set; }
        public string InstallerArgs { get; private set; }
        public string RSASignature { get; private set; }
        /// <summary>
        /// Byte count of the download. It stays 0 when the length attribute is missing or not an
        /// integer, and UpdateVerifier skips its size check in that case.
        /// </summary>
        public int Length { get; private set; }
        public string Type { get; private set; }

        public override string ToString()
        {
            return
                "  Item{\n"+
                $"    Title:\"{Title}\",\n"+
                $"    ReleaseNotesLink: \"{ReleaseNotesLink}\",\n"+
                $"    PublishDate: \"{PublishDate}\",\n"+
                $"    DownloadUrl: \"{DownloadUrl}\",\n"+
                $"    OperatingSystem: \"{OperatingSystem}\",\n"+
                $"    Version: \"{Version}\",\n"+
                $"    InstallerArgs: \"{InstallerArgs}\",\n"+
                $"    RSASignature: \"{RSASignature}\",\n"+
                $"    Length: {Length},\n"+
                $"    Type: \"{Type}\",\n"+
                "  }";
        }

        public static AppcastItem AppcastItemFromXML(XElement root)
        {
            // Names prefixed with sparkle match only elements and attributes qualified with this
            // namespace URI; an unqualified name of the same local name is not found and yields
            // null.
            XNamespace sparkle =
                "http://www.andymatuschak.org/xml-namespaces/sparkle";
            AppcastItem appcastItem = new();
            appcastItem.Title = root.Element("title")?.Value;
            appcastItem.ReleaseNotesLink =
                root.Element(sparkle + "releaseNotesLink")?.Value;
            appcastItem.PublishDate = root.Element("pubDate")?.Value;
            XElement enclosure = root.Element("enclosure");
            // The enclosure is the only required part; without it the item has no download, and
            // AppcastFromXML aborts.
            if (enclosure == null)
            {
                throw new Exception("Missing enclosure node");
            }
            appcastItem.DownloadUrl = enclosure.Attribute("url")?.Value;
            appcastItem.OperatingSystem =
                enclosure.Attribute(sparkle + "os")?.Value;
            appcastItem.Version =
                enclosure.Attribute(sparkle + "version")?.Value;
            appcastItem.InstallerArgs =
                enclosure.Attribute(sparkle + "installerArguments")?.Value;
            appcastItem.RSASignature =
                enclosure.Attribute(sparkle + "rsaSignature")?.Value;
            appcastItem.Type = enclosure.Attribute("type")?.Value;
            int length;
            // TryParse rejects missing, non-numeric or out-of-int-range text, e.g. "3000000000".
            // In that case Length stays 0 and the parse does not fail.
            if (int.TryParse(enclosure.Attribute("length")?.Value, out length))
            {
                appcastItem.Length = length;
            }
            return appcastItem;
        }
    }
}
