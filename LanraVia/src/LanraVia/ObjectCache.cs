using System.Collections.Concurrent;

namespace LanraVia
{
    /// <summary>
    /// A thread-safe keyed cache.
    /// </summary>
    public class ObjectCache<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        /// <summary>Adds the item or replaces the one under the key.</summary>
        public void AddItem(TKey key, TValue item)
        {
            this[key] = item;
        }

        /// <summary>The item under the key; default if there is none.</summary>
        public TValue GetItem(TKey key)
        {
            TryGetValue(key, out TValue item);
            return item;
        }
    }
}
