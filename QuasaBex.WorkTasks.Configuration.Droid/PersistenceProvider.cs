/*
 * Keeps string key-value settings on Android in Xamarin.Essentials SecureStorage, with an
 * in-memory dictionary in front of it. Writes go to the cache first and then to storage. A read is
 * served from the cache when the key is there; otherwise it is loaded from storage and cached.
 * Null and empty values are written as marker strings and turned back into null or empty on read.
 * Each storage call runs under one lock and blocks until the async SecureStorage call finishes.
 */
using Android.Content;
using Xamarin.Essentials;
using System;
using Android.App;
using Android.Preferences;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using QuasaBex.WorkTasks.Framework.Configuration;
using QuasaBex.WorkTasks.Interfaces.Configuration;

namespace QuasaBex.WorkTasks.Configuration.Droid {

    [ExcludeFromCodeCoverage]
    public class PersistenceProvider : IPersistenceProvider, IDisposable {

        #region Private Members

        /// <summary>
        /// These markers are written in place of empty or null values, so a stored null and a
        /// stored empty string can still be told apart on read.
        /// </summary>
        private const string EmptyValue = "#@#Empty#@#";
        private const string NullValue = "#@#Null#@#";

        /// <summary>
        /// Only the SecureStorage calls run under this lock; the cache dictionary is read and
        /// written outside it.
        /// </summary>
        private object storageAccessLock = new object();

        private Dictionary<string, string> persistenceCache = new Dictionary<string, string>();
        
        #endregion

        #region Constructor
        public PersistenceProvider() {
        }

        #endregion
        /// <summary>
        /// The cache is set before the storage write, so later reads get the new value from the
        /// cache even when the storage write throws and the exception is discarded.
        /// </summary>
        public void SetValue(string key, string value) {

            // Added for caching
            if (this.persistenceCache.ContainsKey(key)) {
                this.persistenceCache[key] = value;
            } else {
                this.persistenceCache.Add(key, value);
            }

            this.SetValueToSecureStorage(key, value);
        }


        /// <summary>
        /// Only the first read of a key reaches storage. For a key never stored, GetAsync yields
        /// null, so null is cached and returned on this and every later call.
        /// </summary>
        public string GetValue(string key) {
            string result = string.Empty;
            try {
                // Check the cache first
                if (this.persistenceCache.ContainsKey(key)) {
                    result = this.persistenceCache[key];
                    return result;
                } else {
                    // Then if the cache does not have then check the storage
                    string tempResult = this.GetValueFromSecureStorage(key);
                    // The value is cached as storage returned it, null included. Any exception
                    // here or in the lookup lands in the catch, which returns an empty string.
                    this.persistenceCache.Add(key, tempResult);
                    result = tempResult;
                }

            } catch (Exception exp) {
                _ = exp.Message;
                result = string.Empty;
            }

            return result;
        }


        /// <summary>
        /// A null or empty key does nothing; removing a key that is not in the cache is harmless.
        /// </summary>
        public void RemoveValue(string key) {
            if (!string.IsNullOrEmpty(key)) {
                this.persistenceCache.Remove(key);
                this.RemoveValueFromSecureStorage(key);
            }
        }


        /// <summary>
        /// Only the keys in SharedPreferencesKeys.SessionKeys are cleared. Their cache entries
        /// become empty strings instead of being removed, so later reads return "" without going to
        /// storage.
        /// </summary>
        public void RemoveAll() {
            foreach (string key in SharedPreferencesKeys.SessionKeys) {
                this.persistenceCache[key] = string.Empty;
                this.RemoveValueFromSecureStorage(key);
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
        }

        #region Private Method
        private void SetValueToSecureStorage(string key, string value) {
            try {
                lock (this.storageAccessLock) {
                    if (value == null)
                        value = PersistenceProvider.NullValue;
                    else if (value == string.Empty)
                        value = PersistenceProvider.EmptyValue;

                    // The caller waits while SetAsync runs on a thread-pool task, and the lock is
                    // held the whole time.
                    Task.Run(async () => {
                        await SecureStorage.SetAsync(key, value);
                    }).Wait();
                }
            } catch (Exception exp) {
                _ = exp.Message;
            }
        }

        private string GetValueFromSecureStorage(string key) {
            try {
                lock (this.storageAccessLock) {
                    var value = Task.Run(async () => {
                        return await SecureStorage.GetAsync(key);
                    }).GetAwaiter().GetResult();

                    // Turns the markers written by SetValueToSecureStorage back into null or
                    // empty.
                    if (value == PersistenceProvider.NullValue)
                        value = null;
                    else if (value == PersistenceProvider.EmptyValue)
                        value = string.Empty;

                    return value;
                }
            } catch (Exception exp) {
                _ = exp.Message;
                return string.Empty;
            }
        }

        private void RemoveValueFromSecureStorage(string key) {
            if (!string.IsNullOrEmpty(key)) {
                lock (this.storageAccessLock) {
                    SecureStorage.Remove(key);
                }
            }
        }

        private void RemoveAllFromSecureStorage() {
            lock (this.storageAccessLock) {
                SecureStorage.RemoveAll();
            }
        }

        /// <summary>
        /// Copies each entry of the default SharedPreferences into SecureStorage as a string, then
        /// clears the preferences and commits. If there are no entries, nothing changes. The cache
        /// is not touched.
        /// </summary>
        public void UpgradePreferences() {
            using (ISharedPreferences sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context)) {
                if (sharedPreferences.All.Keys.Count>0) {
                    foreach (string str in sharedPreferences.All.Keys) {
                        SecureStorage.SetAsync(str, sharedPreferences.GetString(str, null)).GetAwaiter().GetResult();
                    }

                    using (ISharedPreferencesEditor sharedPreferenceEditor = sharedPreferences.Edit()) {
                        sharedPreferenceEditor.Clear();
                        sharedPreferenceEditor.Commit();
                    }
                }
                sharedPreferences.Dispose();
            }
        }
        #endregion

        #region Build Types


        public void SetAppDefaultValue(string key, string value)
        {

        }

        public string GetAppDefaultValue(string key)
        {
          return "1";
        }
        #endregion
    }
}
