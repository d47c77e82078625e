using System.Collections.Concurrent;
using QuasaBex.WorkTasks.Interfaces.Configuration;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// Settings kept in memory, for tests of parts that run without the Android stand-in.
    /// </summary>
    internal sealed class MemoryPersistence : IPersistenceProvider
    {
        private readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public void SetValue(string key, string value) => this.values[key] = value;

        public string GetValue(string key) => this.values.TryGetValue(key, out var value) ? value : null;

        public void RemoveValue(string key) => this.values.TryRemove(key, out _);

        public void RemoveAll() => this.values.Clear();

        public void UpgradePreferences()
        {
        }

        public void SetAppDefaultValue(string key, string value) => this.SetValue("Default_" + key, value);

        public string GetAppDefaultValue(string key) => this.GetValue("Default_" + key);

        public void Dispose()
        {
        }
    }
}
