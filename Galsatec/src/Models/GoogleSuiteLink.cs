/*
 * Pulls a link URL out of JSON text by reading extra.link, and records whether one was found.
 * Parsing happens once, in the constructor, and the original text is kept either way.
 */
using Galsatec.Utils;
using System;
using System.Text;

namespace Galsatec.Models
{
    public class GoogleSuiteLink
    {
        public string Content
        {
            get;
            private set;
        }

        public string Url
        {
            get;
            private set;
        }

        public bool IsValid
        {
            get;
            private set;
        }

        public GoogleSuiteLink(string content)
        {
            parseContent(content);
        }

        private bool parseContent(string content)
        {
            // Content is stored before parsing, so it is still available when the JSON is
            // malformed.
            Content = content;
            try
            {
                var parsed = JSONUtils.DictionaryForJSON(content);
                if (parsed != null)
                {
                    var extra = parsed.GetDictionary("extra");
                    if (extra != null)
                    {
                        Url = extra.GetString("link");
                    }
                }
                // Validity depends only on a link being present. JSON without extra, or without
                // link, leaves Url null and IsValid false.
                IsValid = Url != null;
                return IsValid;
            }
            catch (Exception ex)
            {
                // Parse errors are logged with the raw content and reported as invalid, rather
                // than thrown to the caller.
                Logging.Logger.e("Failed to parse GoogleSuiteLink content: '" + content + "', error=" + ex.Message);
                IsValid = false;
                return IsValid;
            }
        }

        public override string ToString()
        {
            return "GoogleSuiteLink{, " +
                "Url=" + Url + ", "+
                "IsValid=" + IsValid.ToString() + 
                "}";
        }
    }
}
