using System;
using System.Collections.Generic;
using System.Text.Json;
using Galsatec.Logging;

namespace Galsatec.Utils;

/// <summary>
/// JSON in and out with System.Text.Json. Parsed dictionaries hold JsonElement values, which the
/// DictUtils readers understand.
/// </summary>
public static class JSONUtils
{
    /// <summary>
    /// Null when the text is not a JSON object (or is null); the failure is logged.
    /// </summary>
    public static Dictionary<string, object> DictionaryForJSON(string json)
    {
        return DictionaryForJSONOrNull(json, true);
    }

    /// <summary>
    /// As DictionaryForJSON, for best-effort parses where a failure is expected and logging it is
    /// optional.
    /// </summary>
    public static Dictionary<string, object> DictionaryForJSONOrNull(string json, bool logFailure)
    {
        return Parse<Dictionary<string, object>>(json, logFailure);
    }

    public static Dictionary<string, string> StringValuesDictionaryForJSON(string json)
    {
        return Parse<Dictionary<string, string>>(json, true);
    }

    /// <summary>
    /// Null when the text is not a JSON array of objects.
    /// </summary>
    public static List<Dictionary<string, object>> ListOfDictionariesForString(string json)
    {
        return Parse<List<Dictionary<string, object>>>(json, true);
    }

    public static string JSONForDictionary<TValue>(IDictionary<string, TValue> dictionary)
    {
        return JsonSerializer.Serialize(dictionary);
    }

    /// <summary>
    /// The "code" of a server error body such as {"code": "PASSWORD_INCORRECT", "extra": {...}};
    /// null when the body has none or is not JSON.
    /// </summary>
    public static string ExtractError(string reason)
    {
        var dict = DictionaryForJSONOrNull(reason, false);
        return dict == null ? null : DictUtils.GetString(dict, "code");
    }

    /// <summary>
    /// The "extra" object of a server error body, or null.
    /// </summary>
    public static Dictionary<string, object> ExtractExtra(string reason)
    {
        var dict = DictionaryForJSONOrNull(reason, false);
        return dict == null ? null : DictUtils.GetDictionary(dict, "extra");
    }

    private static T Parse<T>(string json, bool logFailure) where T : class
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception e)
        {
            if (logFailure)
            {
                Logger.w($"JSONUtils: Failed to parse {typeof(T).Name}. Reason: {e.Message}");
            }
            return null;
        }
    }
}
