// Stand-in for Mono.Android's Android.OS: Bundle, Build, Environment (storage under the device's data
// folder), StatFs (the real volume) and IParcelable.
namespace Android.OS
{
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;

    /// <summary>Marks objects that can travel in an Intent or a Bundle.</summary>
    public interface IParcelable { }

    /// <summary>A key/value map (saved state, extras, managed configuration).</summary>
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> map;

        public Bundle() { this.map = new Dictionary<string, object>(); }
        public Bundle(Bundle b) { this.map = b == null ? new Dictionary<string, object>() : new Dictionary<string, object>(b.map); }

        public bool IsEmpty => this.map.Count == 0;
        public bool ContainsKey(string key) => this.map.ContainsKey(key);
        public bool GetBoolean(string key) => this.Get(key, false);
        public int GetInt(string key) => this.Get(key, 0);
        public string GetString(string key) => this.Get<string>(key, null);
        public IParcelable GetParcelable(string key) => this.Get<IParcelable>(key, null);
        public IParcelable[] GetParcelableArray(string key) => this.Get<IParcelable[]>(key, null);
        public void PutBoolean(string key, bool value) => this.map[key] = value;
        public void PutInt(string key, int value) => this.map[key] = value;
        public void PutString(string key, string value) => this.map[key] = value;
        public void PutParcelable(string key, IParcelable value) => this.map[key] = value;
        public void PutParcelableArray(string key, IParcelable[] value) => this.map[key] = value;
        public override string ToString() => "Bundle[{" + string.Join(", ", this.map.Select(e => e.Key + "=" + e.Value)) + "}]";

        /// <summary>A missing key or a value of another type gives the default, as on Android.</summary>
        private T Get<T>(string key, T defaultValue) => this.map.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
    }

    public enum BuildVersionCodes { R = 30 }

    /// <summary>Device and OS description; settable by the device program.</summary>
    public static class Build
    {
        public static string Model { get; set; } = "Work Tasks device stand-in";

        public static class VERSION
        {
            public static string Release { get; set; } = "11";
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.R;
        }
    }

    /// <summary>Shared storage: an emulated "sdcard" folder inside the device's data folder, mounted unless a test sets another state.</summary>
    public class Environment : Java.Lang.Object
    {
        public static string DirectoryDownloads => "Download";
        public static string DirectoryPictures => "Pictures";
        public static string ExternalStorageState { get; set; } = "mounted";
        public static bool IsExternalStorageEmulated => true;
        public static bool IsExternalStorageRemovable => false;

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Application.Folder(Application.SdCard), type ?? string.Empty);
    }

    /// <summary>Space on the volume holding a path.</summary>
    public class StatFs : Java.Lang.Object
    {
        private const long BlockSize = 4096;
        private readonly System.IO.DriveInfo drive;

        public StatFs(string path)
        {
            if (!System.IO.Directory.Exists(path) && !System.IO.File.Exists(path))
            {
                throw new System.ArgumentException("Invalid path: " + path);
            }

            this.drive = new System.IO.DriveInfo(path);
        }

        public long BlockSizeLong => BlockSize;
        public long FreeBlocksLong => this.drive.TotalFreeSpace / BlockSize;
    }
}
