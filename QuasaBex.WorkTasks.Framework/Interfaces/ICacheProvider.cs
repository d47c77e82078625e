namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Base for all Cache Providers
    /// </summary>
    public interface ICacheProvider
    {
        /// <summary>
        /// Add item to the cache
        /// </summary>
        /// <typeparam name="TKey">Cache Key Type</typeparam>
        /// <typeparam name="TValue">Cache Item Type</typeparam>
        /// <param name="key">Cache Key</param>
        /// <param name="value">Cache Item</param>
        void Add<TKey, TValue>(TKey key, TValue value) where TValue : class;

        /// <summary>
        /// Get item from cache by cache key
        /// </summary>
        /// <typeparam name="TKey">Cache Key Type</typeparam>
        /// <typeparam name="TValue">Cache Item Type</typeparam>
        /// <param name="key">Cache Key</param>
        /// <returns>Found item or Null</returns>
        TValue Get<TKey, TValue>(TKey key) where TValue : class;

        /// <summary>
        /// Removes item from cache
        /// </summary>
        /// <typeparam name="TKey">Cache Key Type</typeparam>
        /// <param name="key">Cache Key</param>
        void Remove<TKey>(TKey key);

        /// <summary>
        /// Removes all items from cache
        /// </summary>
        void Clear();

        /// <summary>
        /// Gets count of all items in cache
        /// </summary>
        /// <returns>Cache Items Count</returns>
        int TotalItems();
    }
}
