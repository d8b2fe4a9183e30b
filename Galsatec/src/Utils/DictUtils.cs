/*
 * Typed getters over Dictionary<string, object> values, which may be System.Text.Json JsonElements
 * or ordinary CLR objects. Each getter looks up the key, accepts a JsonElement of the matching
 * kind or a native value, and otherwise parses ToString(); missing or bad data yields an empty
 * list, null, -1, false or the caller's default. GetList, GetDictionary, GetDate, GetString and
 * GetTristate log and swallow errors, while GetLong, GetInt and GetBoolean do not catch.
 * GetTristate builds on GetBoolean and GetJSONString on GetDictionary, and Stringify and
 * ToStringDictionary turn dictionaries back into text.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Galsatec.Utils;

internal static class DictUtils
{
    /// <summary>
    /// An expression-bodied property, so each access builds new options; case-insensitive matching
    /// lets JSON "name" bind to a property called Name.
    /// </summary>
    private static JsonSerializerOptions SerializerOptions => new() { PropertyNameCaseInsensitive = true };

    public static List<T> GetList<T>(this Dictionary<string, object> dictionary, string key)
    {
        List<T> ret;

        try
        {
            if (dictionary.TryGetValue(key, out object? value))
            {
                if (value == null)
                {
                    ret = [];
                }
                else if (value is JsonElement element)
                {
                    if (element.ValueKind == JsonValueKind.Array)
                    {
                        // Each array item is reparsed from its raw text; items that come out null
                        // are dropped, so the list can be shorter than the JSON array, and one
                        // item that throws empties the whole result through the catch.
                        ret = element.EnumerateArray()
                                     .Select(item => DeserializeToType<T>(item.GetRawText())) // Deserialize each item
                                     .Where(item => item != null) // Filter out null results
                                     .Cast<T>()                                   // Cast to T
                                     .ToList();                         // Convert to List
                    }
                    else
                    {
                        ret = [];
                    }
                }
                else
                {
                    // Non-JSON values count only if they are already a List<T>; a list of any
                    // other element type gives an empty list.
                    ret = value is List<T> list ? list : [];
                }
            }
            else
            {
                ret = [];
            }
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract array for key " + key + ". Reason: " + e.Message);
            ret = [];
        }

        return ret;
    }

    private static T? DeserializeToType<T>(string json)
    {
        // JsonDocument is disposed so that its pooled buffers are returned.
        using var document = JsonDocument.Parse(json);
        return JsonSerializer.Deserialize<T>(document.RootElement, SerializerOptions);
    }

    public static Dictionary<string, object>? GetDictionary(this Dictionary<string, object> dictionary, string key)
    {
        try
        {
            if (dictionary.TryGetValue(key, out object? value))
            {
                if (value == null)
                {
                    return null;
                }

                if (value is JsonElement element && element.ValueKind == JsonValueKind.Object)
                {
                    // The nested values come back as JsonElement again, so the same getters work
                    // on the returned dictionary.
                    return JsonSerializer.Deserialize<Dictionary<string, object>>(element.GetRawText());
                }
                
                if (value is Dictionary<string, object> dict) //json.NET simple value type object
                {
                    return dict;
                }
                
                // Arrays, strings and other kinds are logged and return null, whereas a missing
                // key returns null without a log entry.
                throw new InvalidDataException("Invalid object");
            }

            return null;
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract '" + key + "' dictionary. Reason: " + e.Message);
            return null;
        }
    }

    public static DateTime GetDate(Dictionary<string, object> dictionary, string key, DateTime defaultValue)
    {
        try
        {
            if (dictionary.TryGetValue(key, out object? rawDate) && rawDate is DateTime storedDate)
            {
                return storedDate;
            }

            // Non-DateTime values go through GetString (en-GB) and then DateTime.Parse in the
            // current culture; text that will not parse is logged and returns defaultValue.
            string? strDate = GetString(dictionary, key);
            if (string.IsNullOrEmpty(strDate))
            {
                return defaultValue;
            }

            return DateTime.Parse(strDate);
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract date for key " + key + ". Reason: " + e.Message);
            return defaultValue;
        }
    }

    public static string? GetString(Dictionary<string, object> dictionary, string key, string aliasKey)
    {
        try
        {
            var result = GetString(dictionary, key);
            // The alias is used only when the primary key is absent, because a present null value
            // turns into "" and stops the fallback.
            result ??= GetString(dictionary, aliasKey);
            return result;
        }
        catch (Exception e)
        {
            Logger.w($"Failed to extract string for key {key}/{aliasKey}. Reason: {e.Message}");
            return null;
        }
    }

    public static bool HasValue(this Dictionary<string, object>? dict, string key)
    {
        // A null value converts to "", so null, empty and whitespace-only values all count as
        // having no value.
        return (dict is not null && dict.TryGetValue(key, out object? v) && !string.IsNullOrWhiteSpace(Convert.ToString(v)));
    }

    public static string? GetString(this Dictionary<string, object> dictionary, string key)
    {
        try
        {
            if (dictionary.TryGetValue(key, out object? value))
            {
                // en-GB fixes how numbers and dates are rendered whatever the current culture; a
                // double 1.5 always gives "1.5".
                return Convert.ToString(value, new CultureInfo("en-GB"));
            }

            return null;
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract string for key " + key + ". Reason: " + e.Message);
            return null;
        }
    }

    public static string? GetJSONString(Dictionary<string, object> dictionary, string key)
    {
        try
        {
            Dictionary<string, object>? jsonDict = GetDictionary(dictionary, key);
            // A missing, null or non-object value makes jsonDict null, and this throw sends it to
            // the logged-null path.
            ArgumentNullException.ThrowIfNull(jsonDict, nameof(jsonDict));
            return JSONUtils.JSONForDictionary(jsonDict);
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract json for key " + key + ". Reason: " + e.Message);
            return null;
        }
    }

    public static long GetLong(Dictionary<string, object> dictionary, string key)
    {
        if (dictionary.TryGetValue(key, out object? value))
        {
            if (value is JsonElement element && element.ValueKind == JsonValueKind.Number)
            {
                // GetInt64 throws on fractions or out-of-range numbers, and there is no catch in
                // this method.
                return element.GetInt64();
            }
            else if (long.TryParse(value?.ToString(), out var longValue))
            {
                return longValue;
            }
        }

        // -1 is returned for a missing key, a null value or text that is not an integer.
        return -1;
    }

    public static int GetInt(Dictionary<string, object> dictionary, string key)
    {
        if (dictionary.TryGetValue(key, out object? value))
        {
            if (value is JsonElement jNumber && jNumber.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for 3.5 or anything outside int range, and this method does not
                // catch it.
                return jNumber.GetInt32();
            }
            else if (int.TryParse(value?.ToString(), out var intValue))
            {
                return intValue;
            }
        }

        return -1;
    }
    
    public static bool? GetTristate(Dictionary<string, object> dictionary, string key)
    {
        try
        {
            if (dictionary is null)
            {
                return null;
            }
            
            // A missing key makes the indexer throw, which is caught and returns null, so missing
            // and null values both give null.
            if (dictionary[key] is null)
            {
                return null;
            }

            return GetBoolean(dictionary, key);
        }
        catch (Exception e)
        {
            Logger.w("Failed to extract TriState for key " + key + ". Reason: " + e.Message);
            return null;
        }
    }

    public static bool GetBoolean(this Dictionary<string, object> dictionary, string key, bool defaultValue = false)
    {
        if (dictionary.TryGetValue(key, out object? value))
        {
            // JSON true/false is checked first; bool.TryParse accepts "True" or "false" in any
            // case, but "1" or "yes" fall through to defaultValue.
            if (value is JsonElement je1 && je1.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value is JsonElement je2 && je2.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value is bool bVal)
            {
                return bVal;
            }
            else if (bool.TryParse(value?.ToString(), out var boolVal))
            {
                return boolVal;
            }
        }

        return defaultValue;
    }

    public static string Stringify(Dictionary<string, object> dictionary)
    {
        try
        {
            return JSONUtils.JSONForDictionary(dictionary);
        }
        catch (Exception e)
        {
            Logger.w("Failed to stringify dictionary. Reason: " + e.Message);
            return string.Empty;
        }
    }

    public static Dictionary<string, string> ToStringDictionary(Dictionary<string, object> dictionary)
    {
        Dictionary<string, string> ret = [];

        try
        {
            foreach (KeyValuePair<string, object> kvp in dictionary)
            {
                // A null value makes GetType throw; the catch then returns the entries converted
                // so far.
                var type = kvp.Value.GetType();

                if (type == typeof(string))
                {
                    ret.Add(kvp.Key, $"\"{kvp.Value}\"");
                }
                else if (type == typeof(string[]))
                {
                    // A string array ["a","b"] becomes the text [ "a", "b" ]; plain strings are
                    // wrapped in quotes, and other values use the current culture.
                    string values = "";
                    string[] arr = (kvp.Value as string[])!;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        values += "\"" + arr[i] + "\"";
                        if (i < arr.Length - 1) values += ", ";
                    }
                    ret.Add(kvp.Key, "[ " + values + " ]");
                }
                else
                {
                    ret.Add(kvp.Key, $"{kvp.Value}");
                }
            }

            return ret;
        }
        catch (Exception e)
        {
            Logger.w("Failed to convert to string dictionary. Reason: " + e.Message);
            return ret;
        }
    }
}
