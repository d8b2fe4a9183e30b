using System.Collections.Generic;
using System.Text.Json;
using Galsatec.Logging;
using Galsatec.Utils;

namespace Galsatec.UI.Services.LinkService
{
    /// <summary>
    /// A message the link page posts to the window: {"action": "session_expired"}. The page may
    /// post the object itself or its JSON text as a string; both are read.
    /// </summary>
    public class LinkServiceWindowWebMessage
    {
        public enum WebMessageAction
        {
            Unknown,
            SessionExpired,
        }

        public WebMessageAction Action { get; private set; } = WebMessageAction.Unknown;

        /// <summary>
        /// True for any JSON object that names an action, known or not.
        /// </summary>
        public bool IsValid { get; private set; } = false;

        public LinkServiceWindowWebMessage(string json)
        {
            try
            {
                if (json.TrimStart().StartsWith('"'))
                {
                    json = JsonSerializer.Deserialize<string>(json);
                }
                var dictionary = JSONUtils.DictionaryForJSONOrNull(json, true);
                var action = dictionary == null ? null : DictUtils.GetString(dictionary, "action");
                if (string.IsNullOrEmpty(action))
                {
                    Logger.w($"LinkServiceWebMessage: No action in '{json}'");
                    return;
                }
                if (string.Equals(action, "session_expired"))
                {
                    Action = WebMessageAction.SessionExpired;
                }
                IsValid = true;
            }
            catch (JsonException e)
            {
                Logger.w($"LinkServiceWebMessage: Failed to parse '{json}'. Reason: {e.Message}");
            }
        }
    }
}
