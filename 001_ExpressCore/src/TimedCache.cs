using System;
using System.Collections.Concurrent;

namespace Express_Core
{
    /// <summary>
    /// Process-wide cache of objects that expire after their own time span. Safe to use from
    /// several threads.
    /// </summary>
    public static class TimedCache
    {
        private static readonly ConcurrentDictionary<string, TimeCacheObject> Entries = new ConcurrentDictionary<string, TimeCacheObject>();

        /// <summary>
        /// The cached object, or default(T) when the key is missing, expired or holds another type.
        /// </summary>
        public static T RetrieveObject<T>(string key)
        {
            TimeCacheObject entry;
            if (key == null || !Entries.TryGetValue(key, out entry))
                return default(T);

            if (!entry.IsValid)
            {
                // Removes only this expired entry, not one added meanwhile under the same key.
                Entries.TryRemove(new System.Collections.Generic.KeyValuePair<string, TimeCacheObject>(key, entry));
                return default(T);
            }

            if (entry.Obj is T)
                return (T)entry.Obj;
            return default(T);
        }

        /// <summary>
        /// Stores the object under the key for the given time, replacing any earlier entry.
        /// </summary>
        public static void AddObjectToCach(string key, object value, TimeSpan cacheLength)
        {
            Entries[key] = new TimeCacheObject(value, cacheLength);
        }

        public static void RemoveObject(string key)
        {
            TimeCacheObject entry;
            Entries.TryRemove(key, out entry);
        }
    }
}
