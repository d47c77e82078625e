// Stand-in for Mono.Android's Android.Preferences: the app's default shared preferences, kept as a JSON
// file in the device's data folder (shared_prefs/PACKAGE_preferences.json) so they survive a restart.
namespace Android.Preferences
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using Android.App;
    using Android.Content;

    public class PreferenceManager : Java.Lang.Object
    {
        /// <summary>
        /// Each call builds a new object that rereads the JSON file on every access, where Android
        /// caches one instance and keeps its values in memory.
        /// </summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => new SharedPreferences(JsonFileStore.PrefsFile(context.PackageName + "_preferences"));

        private sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
        {
            private readonly string file;

            public SharedPreferences(string file) { this.file = file; }

            public IDictionary<string, object> All => JsonFileStore.Read(this.file).ToDictionary(e => e.Key, e => (object)e.Value);

            public ISharedPreferencesEditor Edit() => new Editor(this.file);

            public string GetString(string key, string defValue) => JsonFileStore.Read(this.file).TryGetValue(key, out string value) ? value : defValue;
        }

        /// <summary>A Clear is kept until Commit writes it.</summary>
        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly string file;
            private bool clear;

            public Editor(string file) { this.file = file; }

            public ISharedPreferencesEditor Clear()
            {
                this.clear = true;
                return this;
            }

            /// <summary>
            /// Only a pending Clear is applied here, and the file is rewritten even when nothing
            /// changed; a failed write throws, where Android's Commit returns false.
            /// </summary>
            public bool Commit() => JsonFileStore.Update(this.file, values =>
            {
                if (this.clear)
                {
                    values.Clear();
                }

                return true;
            });
        }
    }

    /// <summary>String maps kept as JSON files; every write replaces the file whole.</summary>
    internal static class JsonFileStore
    {
        private static readonly object Gate = new object();

        public static string PrefsFile(string name) => Path.Combine(Application.Folder("shared_prefs").AbsolutePath, name + ".json");

        public static Dictionary<string, string> Read(string file)
        {
            lock (Gate)
            {
                return ReadLocked(file);
            }
        }

        public static T Update<T>(string file, Func<Dictionary<string, string>, T> change)
        {
            lock (Gate)
            {
                Dictionary<string, string> values = ReadLocked(file);
                T result = change(values);
                string temp = file + ".tmp";
                System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
                System.IO.File.Move(temp, file, true);
                return result;
            }
        }

        private static Dictionary<string, string> ReadLocked(string file) =>
            System.IO.File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(file)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();
    }
}
