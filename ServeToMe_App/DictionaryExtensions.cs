/*
 * Looks up a key and yields its stored value, or the value type's default (null for strings) when
 * the key is absent.
 */
using System.Collections.Generic;

namespace ServeToMe_App
{
    /// <summary>
    /// Dictionary.GetValueOrDefault, which .NET Framework 4.8 lacks.
    /// </summary>
    static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
        }
    }
}
