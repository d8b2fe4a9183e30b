/*
 * Parses a JSON web search reply into read-only properties. The constructor hands the string to
 * ParseResult, which reads the action and, for file or container actions, the file's name, type,
 * paths and optional link data. Any failure is logged and leaves IsValid false instead of
 * throwing, so callers check IsValid before using the other properties.
 */
using Galsatec.Models;
using Galsatec.Utils;
using System;
using System.Collections.Generic;

namespace Galsatec.UI.WebSearch
{
    class WebSearchResult
    {
        internal enum WebSearchAction
        {
            SessionExpired,
            OpenFile,
            OpenContainer,
        }

        internal WebSearchResult(string result)
        {
            ParseResult(result);
        }

        public string ShareId { get; private set; } = null;
        public string ServerPath { get; private set; } = null;
        public string NiceServerPath { get; private set; } = null;
        public string Name { get; private set; } = null;
        public string MimeType { get; private set; } = null;
        public OneDriveLink OneDriveLink { get; private set; } = null;
        public string WebDavLink { get; private set; } = null;
        /// <summary>
        /// Null until parsing recognises an action; it can stay set while IsValid ends false,
        /// because later steps may fail after it is assigned.
        /// </summary>
        public WebSearchAction? Action { get; private set; } = null;
        public bool IsValid { get; private set; } = false;

        public override string ToString()
        {
            return $"WebSearchResult(Name={Name}, ShareId={ShareId}, ServerPath='{ServerPath}', Action={Action}, IsValid={IsValid})";
        }

        private void ParseResult(string result)
        {
            try
            {
                Dictionary<string, object> jsonDict = JSONUtils.DictionaryForJSON(result);
                string action = DictUtils.GetString(jsonDict, "action");
                // A session_expired reply counts as valid without any file data, so every other
                // property stays null.
                if (string.Equals(action, "session_expired"))
                {
                    Action = WebSearchAction.SessionExpired;
                    IsValid = true;
                    return;
                }
                else if (string.Equals(action, "open_file"))
                {

                    Action = WebSearchAction.OpenFile;
                }
                else if (string.Equals(action, "open_container"))
                {
                    Action = WebSearchAction.OpenContainer;
                }
                else
                {
                    // Unknown or missing actions, like a missing file object below, end in the
                    // catch block, which logs the reply and marks the result invalid.
                    throw new Exception("Invalid action");
                }

                Dictionary<string, object> fileDict = DictUtils.GetDictionary(jsonDict, "file");
                if (fileDict == null)
                {
                    throw new Exception("result does not include a file!");
                }

                // The share id comes from the top level of the reply, while the remaining fields
                // come from the nested file object.
                ShareId = DictUtils.GetString(jsonDict, "share");
                Name = DictUtils.GetString(fileDict, "name");
                MimeType = DictUtils.GetString(fileDict, "mimetype");
                ServerPath = DictUtils.GetString(fileDict, "path");

                Dictionary<string, object> extraDict = DictUtils.GetDictionary(fileDict, "extra");
                if (extraDict != null)
                {
                    if (DictUtils.HasValue(extraDict, "nice_path"))
                    {
                        NiceServerPath = DictUtils.GetString(extraDict, "nice_path");
                    }
                    // A OneDriveLink is only attempted when a MIME type is present and is kept
                    // only when it reports itself valid, so the property is otherwise null.
                    if (!string.IsNullOrWhiteSpace(MimeType))
                    {
                        OneDriveLink odLink = new OneDriveLink(extraDict, MimeType);
                        if (odLink.IsValid)
                        {
                            OneDriveLink = odLink;
                        }
                    }
                    // WebDavLink comes from extra.onedrive.webdav_url and stays null when either
                    // level is absent.
                    Dictionary<string, object> wdDict = DictUtils.GetDictionary(extraDict, "onedrive");
                    if (wdDict != null)
                    {
                        WebDavLink = DictUtils.GetString(wdDict, "webdav_url");
                    }
                }
                IsValid = true;
            }
            catch (Exception ex)
            {
                // The raw reply is logged in full together with the failure reason.
                Logging.Logger.w("WebSearchResult: Failed to parse result '" + result + "'. Reason: " + ex.Message);
                IsValid = false;
                return;
            }
        }
    }
}
