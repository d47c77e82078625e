// Stand-in for Xamarin.Essentials' platform calls: AppInfo, Platform, Launcher (opening a file starts
// the phone's viewer: printed) and SecureStorage (a JSON file in the device's data folder).
namespace Xamarin.Essentials
{
    using System;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Preferences;

    public static class AppInfo
    {
        public static string Name => Application.Label;
    }

    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }

        /// <summary>Essentials keeps no permission requests of its own here.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public static void OnResume() { }
    }

    public class ReadOnlyFile
    {
        public ReadOnlyFile(string fullPath) { this.FullPath = fullPath; }

        public string FullPath { get; }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        /// <summary>Opens the file in the phone's viewer app (an ACTION_VIEW intent).</summary>
        public static Task OpenAsync(OpenFileRequest request)
        {
            try
            {
                string path = request?.File?.FullPath ?? throw new ArgumentNullException(nameof(request));
                if (!System.IO.File.Exists(path))
                {
                    throw new System.IO.FileNotFoundException("File not found", path);
                }

                Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(path).AbsoluteUri)).AddFlags(ActivityFlags.NewTask));
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }
    }

    /// <summary>Settings kept in shared_prefs/PACKAGE.xamarinessentials.json; they survive a restart.</summary>
    public static class SecureStorage
    {
        private static string StoreFile => JsonFileStore.PrefsFile(Application.Context.PackageName + ".xamarinessentials");

        /// <summary>The stored value; null when the key is absent.</summary>
        public static Task<string> GetAsync(string key)
        {
            CheckKey(key);
            return Task.FromResult(JsonFileStore.Read(StoreFile).TryGetValue(key, out string value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            CheckKey(key);
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            JsonFileStore.Update(StoreFile, values => values[key] = value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => JsonFileStore.Update(StoreFile, values => values.Remove(key));

        public static void RemoveAll() => JsonFileStore.Update(StoreFile, values =>
        {
            values.Clear();
            return true;
        });

        private static void CheckKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
        }
    }
}
