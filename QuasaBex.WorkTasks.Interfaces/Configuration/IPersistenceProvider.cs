/*
 * Declares a string key-value store with per-key set, get and remove, remove-all, a preferences
 * upgrade, and separate app-default accessors.
 */
using System;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IPersistenceProvider : IDisposable
    {
        void SetValue(string key, string value);

        string GetValue(string key);

        void RemoveValue(string key);

        void RemoveAll();

        void UpgradePreferences();

        void SetAppDefaultValue(string key, string value);

        string GetAppDefaultValue(string key);
    }
}
