/*
 * Supplies in-memory replacements for the persistence, logging and NFC tag event interfaces, so
 * view models can be driven without a device. Settings live in one concurrent dictionary, the
 * logger keeps only error format strings, and the tag source raises its event only when a test
 * calls it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Forms;
using QuasaBex.WorkTasks.Interfaces.Log;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// Settings kept in memory, for tests of parts that run without the Android stand-in.
    /// </summary>
    internal sealed class MemoryPersistence : IPersistenceProvider
    {
        /// <summary>
        /// A concurrent dictionary lets different threads read and write settings without a lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public void SetValue(string key, string value) => this.values[key] = value;

        /// <summary>
        /// A missing key yields null instead of throwing, so an unset setting reads as null.
        /// </summary>
        public string GetValue(string key) => this.values.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// TryRemove makes removing an absent key a no-op.
        /// </summary>
        public void RemoveValue(string key) => this.values.TryRemove(key, out _);

        public void RemoveAll() => this.values.Clear();

        public void UpgradePreferences()
        {
        }

        /// <summary>
        /// App defaults share the same dictionary under a "Default_" prefix, so
        /// SetAppDefaultValue("X", v) is also visible through GetValue("Default_X").
        /// </summary>
        public void SetAppDefaultValue(string key, string value) => this.SetValue("Default_" + key, value);

        public string GetAppDefaultValue(string key) => this.GetValue("Default_" + key);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A logger that writes nowhere and keeps the error messages it is given.
    /// </summary>
    internal sealed class TestLog : ILogProvider, ILog
    {
        /// <summary>
        /// Only LogError adds entries, and it stores the format string as given, without applying
        /// the arguments.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Every log source gets this same instance, so all errors collect in one list.
        /// </summary>
        public ILog GetLogger(string logSource) => this;

        public ILog GetLogger() => this;

        public void LogError(Exception ex, string messageFormat, params object[] args) => this.Errors.Add(messageFormat);

        public void LogError(string messageFormat, params object[] args) => this.Errors.Add(messageFormat);

        public void LogWarning(Exception ex, string messageFormat, params object[] args)
        {
        }

        public void LogInformation(string messageFormat, params object[] args)
        {
        }

        public void LogSyncTime(string messageFormat, params object[] args)
        {
        }

        public void ResetLogLevel()
        {
        }

        /// <summary>
        /// Reports success at once without removing anything.
        /// </summary>
        public Task<bool> PurgeOldLogs(int maximumNumberOfLogs) => Task.FromResult(true);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Raises tags as the main activity does for each NFC intent.
    /// </summary>
    internal sealed class TagSource : INotifyResponseReceived
    {
        public event EventHandler<RFIDResponseEventArgs> OnResponseReceived;

        /// <summary>
        /// True once any handler is attached, so a test can check that a scan has subscribed before
        /// raising a tag.
        /// </summary>
        public bool Listening => this.OnResponseReceived != null;

        /// <summary>
        /// Handlers run synchronously on the caller's thread, and with no subscriber nothing
        /// happens.
        /// </summary>
        public void Raise(RFIDResponseEventArgs args) => this.OnResponseReceived?.Invoke(this, args);
    }
}
