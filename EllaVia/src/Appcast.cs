/*
 * Loads an appcast XML file and keeps the channel's title, description and language, plus the
 * single item whose operating-system string matches the caller's. AppcastFromXML reads the channel
 * and hands each item element to AppcastItem.AppcastItemFromXML in document order. It stops at the
 * first match. Any failure is logged and then rethrown to the caller.
 */
using System;
using System.Xml.Linq;

namespace EllaVia
{
    public class Appcast
    {

        public string Title { get; private set; }
        public string Description { get; private set; }
        public string Language { get; private set; }
        /// <summary>
        /// AppcastFromXML sets this to the first matching item, so after a successful parse it is
        /// not null.
        /// </summary>
        public AppcastItem UpdateItem { get; set; }

        public override string ToString()
        {
            // Builds multi-line text for logs; the item's own ToString supplies the indented Item
            // block.
            return
                "AppCast{\n"+
                $"  Title: \"{Title}\",\n"+
                $"  Description: \"{Description}\",\n"+
                $"  Language: \"{Language}\",\n"+
                $"{UpdateItem}"+
                "}";
        }

        public static Appcast AppcastFromXML(string xmlFilename,
                                             string operatingSystem)
        {
            try
            {
                XElement document = XDocument.Load(xmlFilename).Root;
                if (document == null)
                {
                    throw new Exception("No 'document' in appcast");
                }
                Appcast appcast = new();
                XElement? channel = document.Element("channel");
                if (channel == null)
                {
                    throw new Exception("No 'channel' in appcast");
                }
                appcast.Title = channel.Element("title")?.Value;
                appcast.Description = channel.Element("description")?.Value;
                appcast.Language = channel.Element("language")?.Value;
                // Descendants finds item elements at any depth below the channel, not only direct
                // children. An item before the match that has no enclosure throws, and that aborts
                // the whole parse.
                foreach (XElement element in channel.Descendants("item"))
                {
                    AppcastItem item = AppcastItem.AppcastItemFromXML(element);
                    if (item.OperatingSystem == operatingSystem)
                    {
                        appcast.UpdateItem = item;
                        break;
                    }
                }
                if (appcast.UpdateItem == null)
                {
                    // Raised when no item matches; its message is the operating-system string that
                    // was searched for.
                    throw new AbsentEnclosureException(operatingSystem);
                }
                return appcast;
            }
            catch (Exception ex)
            {
                // Logs every failure before rethrowing it unchanged, including a missing file or
                // malformed XML from XDocument.Load.
                Logger.Error($"AppCast[Parse] Invalid xml. Reason:\n{ex}");
                throw;
            }
        }

        public class AbsentEnclosureException : Exception
        {
            public AbsentEnclosureException(string message) : base(message)
            {
            }
        }
    }
}
