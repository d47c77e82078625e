using QuasaBex.WorkTasks.Framework.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaBex.WorkTasks.CacheProvider
{
    /// <summary>
    /// In-Memory implemantion of <see cref="ICacheProvider"/> interface.
    /// </summary>
    public class CacheProvider : ICacheProvider
    {
        #region Members

        #region Private Members

        /// <summary>
        /// The cache repository
        /// </summary>
        private IDictionary<Object, CacheItem> cache = new Dictionary<Object, CacheItem>();

        /// <summary>
        /// Represents a cache item.
        /// </summary>
        private class CacheItem
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CacheItem"/> class.
            /// </summary>
            /// <param name="value">The value of the cache item.</param>
            public CacheItem(Object value)
            {
                // Null can be stored, and Get then returns null just as it does for a missing key.
                Value = value;
            }

            /// <summary>
            /// Gets the actual value of this cache item.
            /// </summary>
            /// <value>
            /// The cache item's value.
            /// </value>
            public Object Value { get; private set; }
        }

        #endregion

        #region ICacheProvider Members

        /// <summary>
        /// Caches the item of data forever.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="key">The key to cache the item under.</param>
        /// <param name="value">The value to cache.</param>
        public void Add<TKey, TValue>(TKey key, TValue value) where TValue : class
        {
            // Dictionary.Add throws ArgumentException when the key is already present, so an
            // existing entry is never replaced, and a null key throws ArgumentNullException.
            cache.Add(key, new CacheItem(value));
        }

        /// <summary>
        /// Returns a previously cached item from its key.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="key">The key that the item was previously cached per.</param>
        /// <returns>
        /// Whatever was cached under that key, otherwise null if nothing was cached.
        /// </returns>
        public TValue Get<TKey, TValue>(TKey key) where TValue : class
        {
            try
            {
                if (!cache.ContainsKey(key))
                    return null;

                // A stored value that is not a TValue makes this cast throw, and the catch below
                // turns that into null, so a wrong type looks the same as a missing key.
                return (TValue)cache[key].Value;
            }
            catch (Exception)
            {
                // Any failure ends here, including a null key, since Dictionary throws
                // ArgumentNullException for it in ContainsKey; callers cannot tell a failure from
                // a miss.
                return null;
            }
        }

        /// <summary>
        /// Removes the item that was previously cached under the given key.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <param name="key">The key that the item was previously cached per.</param>
        public void Remove<TKey>(TKey key)
        {
            // A null key would make Dictionary.Remove throw, so it is treated as a no-op; removing
            // a key that is absent also does nothing.
            if (object.Equals(key, null))
                return;

            cache.Remove(key);
        }

        /// <summary>
        /// Remove all the items that are currently cached.
        /// </summary>
        public void Clear()
        {
            cache.Clear();
        }

        /// <summary>
        /// Gets the number of items that are currently cached.
        /// </summary>
        public int TotalItems()
        {
            // This equals the number of Add calls that succeeded, less the entries removed since
            // the last Clear.
            return cache.Keys.Count;
        }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheProvider"/> class.
        /// </summary>
        public CacheProvider()
        {

        }

        #endregion
    }
}
