namespace Galsatec.Utils;

public static class DictionaryExtensions
{
    /// <summary>
    /// Returns null for an empty dictionary. Which entry counts as first follows the dictionary's
    /// enumeration order.
    /// </summary>
    public static KeyValuePair<TKey, TValue>? FirstOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dict)
    {
        foreach (var kvp in dict)
        {
            return kvp; // Return the first element
        }

        return null; // Return null if the dictionary is empty
    }
}
