using System.Collections.Concurrent;

namespace App.Sync
{
    /// <summary>
    /// Extensions for the ConcurrentDictionary&lt;TKey, TValue&gt;.
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Adds a key/value pair to the ConcurrentDictionary&lt;TKey, TValue&gt; and returns object in a self disposable wrapper.
        /// </summary>
        /// <typeparam name="TKey">Type of the key.</typeparam>
        /// <typeparam name="TValue">Type of the value.</typeparam>
        /// <param name="dictionary">Dictionary.</param>
        /// <param name="key">Key.</param>
        /// <returns>Self disposable wrapper for the added object. After being disposed removes object from dictionary.
        /// <para>If unable to add returns a disposable wrapper that does not dispose object when self-disposed.</para></returns>
        public static TValue AddSelfDisposable<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : CacheEntryBase<TKey, TValue>, new()
        {
            // The keyed entry is created before TryAdd so that the stored instance already knows
            // its key and dictionary.
            TValue entry = CacheEntryBase<TKey, TValue>.CreateKeyed(key, dictionary);
            // If the key already exists, the existing entry is left untouched.
            if (dictionary.TryAdd(key, entry))
            {
                return entry;
            }
            else
            {
                // This returned entry is not in the dictionary, so disposing it never removes the
                // entry that another caller owns under the same key.
                return CacheEntryBase<TKey, TValue>.CreateUnkeyed(dictionary);
            }
        }
    }
}
