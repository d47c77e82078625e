// Stand-in for Mono.Android's Android.Content (+ .PM, .Res): Context with the installed app's real
// folders, package info and system services; Intent and its extras; shared preferences; managed
// configuration (RestrictionsManager).
namespace Android.Content
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;
    using Android.Content.PM;
    using Android.Content.Res;
    using Android.OS;

    [Flags]
    public enum ActivityFlags { ClearTop = 67108864, NewTask = 268435456 }

    public enum FileCreationMode { Private = 0 }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    /// <summary>Access to the installed app's folders, package, assets and services.</summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string RestrictionsService = "restrictions";

        public Context ApplicationContext => Application.Context;
        public AssetManager Assets => AssetManager.Instance;
        public ContentResolver ContentResolver => ContentResolver.Instance;
        public PackageManager PackageManager => PackageManager.Instance;
        public Resources Resources => Resources.Instance;
        public string PackageName => Application.PackageId;

        // Folders as on a phone: data/app_NAME; the app-specific external folders under the
        // emulated sdcard (sdcard/Android/data/PACKAGE/...). Created on access; the external files
        // folder is null while shared storage is not mounted.
        public Java.IO.File ExternalCacheDir => Application.Folder(Application.SdCard, "Android", "data", Application.PackageId, "cache");
        public Java.IO.File GetDir(string name, FileCreationMode mode) => Application.Folder("app_" + name);
        public Java.IO.File GetExternalFilesDir(string type) => Android.OS.Environment.ExternalStorageState != "mounted" ? null : Application.Folder(Application.SdCard, "Android", "data", Application.PackageId, "files", type ?? string.Empty);
        /// <summary>
        /// Gives a single entry, null while shared storage is unmounted, whereas Android gives one
        /// entry per shared storage volume.
        /// </summary>
        public Java.IO.File[] GetExternalFilesDirs(string type) => new[] { this.GetExternalFilesDir(type) };

        /// <summary>
        /// Only the notification and restrictions names give a service in this stub, and any other
        /// name gives null, whereas Android also returns services for its other defined names.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            NotificationService => NotificationManager.Instance,
            RestrictionsService => RestrictionsManager.Instance,
            _ => null,
        };

        public void StartActivity(Intent intent) => ActivityHost.StartActivity(intent);
        public void StartActivity(Type type) => ActivityHost.StartActivity(new Intent(this, type));
    }

    public class ContextWrapper : Context { }

    public abstract class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new AppContentResolver();

        private sealed class AppContentResolver : ContentResolver { }
    }

    public class ComponentName : Java.Lang.Object { }

    /// <summary>Items picked in a chooser (several files).</summary>
    public class ClipData : Java.Lang.Object
    {
        private readonly List<Item> items = new List<Item>();

        /// <summary>
        /// The label and MIME types are ignored in this stub, while Android keeps them as the
        /// clip's description.
        /// </summary>
        public ClipData(string label, string[] mimeTypes, Item item) { this.items.Add(item); }

        public int ItemCount => this.items.Count;
        public Item GetItemAt(int index) => this.items[index];
        public void AddItem(Item item) => this.items.Add(item);

        public class Item : Java.Lang.Object
        {
            public Item(Android.Net.Uri uri) { this.Uri = uri; }
            public Android.Net.Uri Uri { get; }
        }
    }

    /// <summary>A request to start an activity: action, data, type, flags, extras, target.</summary>
    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly List<string> categories = new List<string>();
        private readonly Bundle extras = new Bundle();

        public Intent() { }
        public Intent(Context packageContext, System.Type type) { this.TargetType = type; }
        public Intent(string action) { this.Action = action; }
        public Intent(string action, Android.Net.Uri uri) : this(action) { this.Data = uri; }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public ClipData ClipData { get; set; }

        /// <summary>The app activity this intent starts (explicit intent), if any.</summary>
        internal System.Type TargetType { get; }

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        /// <summary>
        /// Categories are kept in a list, so adding one twice stores it twice, unlike Android,
        /// which keeps them in a set.
        /// </summary>
        public Intent AddCategory(string category)
        {
            this.categories.Add(category);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            this.Flags |= flags;
            return this;
        }

        /// <summary>
        /// Unlike Android, where SetData clears any type set earlier and SetType clears the data,
        /// each setter here leaves the other value as it was.
        /// </summary>
        public Intent SetData(Android.Net.Uri data)
        {
            this.Data = data;
            return this;
        }

        public Intent SetType(string type)
        {
            this.Type = type;
            return this;
        }

        public Intent PutExtra(string name, bool value) => this.Put(() => this.extras.PutBoolean(name, value));
        public Intent PutExtra(string name, string value) => this.Put(() => this.extras.PutString(name, value));
        public Intent PutExtra(string name, IParcelable value) => this.Put(() => this.extras.PutParcelable(name, value));
        public Intent PutExtra(string name, IParcelable[] value) => this.Put(() => this.extras.PutParcelableArray(name, value));
        public string GetStringExtra(string name) => this.extras.GetString(name);
        public IParcelable GetParcelableExtra(string name) => this.extras.GetParcelable(name);
        public IParcelable[] GetParcelableArrayExtra(string name) => this.extras.GetParcelableArray(name);

        /// <summary>The activity that would handle this intent; null when no app on the phone does.</summary>
        public ComponentName ResolveActivity(PackageManager pm) => ActivityHost.CanResolve(this) ? new ComponentName() : null;

        public override string ToString() => "Intent { " + string.Join(" ", new[]
        {
            this.Action == null ? null : "act=" + this.Action,
            this.categories.Count == 0 ? null : "cat=[" + string.Join(",", this.categories) + "]",
            this.Data == null ? null : "dat=" + this.Data,
            this.Type == null ? null : "typ=" + this.Type,
            this.Flags == 0 ? null : "flg=0x" + ((int)this.Flags).ToString("x"),
            this.TargetType == null ? null : "cmp=" + this.TargetType.FullName,
            this.extras.IsEmpty ? null : "(has extras)",
        }.Where(s => s != null)) + " }";

        private Intent Put(System.Action put)
        {
            put();
            return this;
        }
    }

    public interface ISharedPreferences : IDisposable
    {
        IDictionary<string, object> All { get; }
        ISharedPreferencesEditor Edit();
        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor Clear();
        bool Commit();
    }

    /// <summary>Managed configuration (MDM/EMM) pushed to the app.</summary>
    public class RestrictionsManager : Java.Lang.Object
    {
        internal static readonly RestrictionsManager Instance = new RestrictionsManager();

        private RestrictionsManager() { }

        /// <summary>The configuration the device gives the app (empty unless given).</summary>
        public static Bundle ManagedConfiguration { get; set; } = new Bundle();

        public Bundle ApplicationRestrictions => new Bundle(ManagedConfiguration);
    }
}

namespace Android.Content.PM
{
    using System;
    using Android.App;

    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128,
        ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, FontScale = 1073741824,
    }

    public enum LaunchMode { SingleTask = 2 }

    [Flags]
    public enum PackageInfoFlags { }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    /// <summary>Knows the one installed package: this app.</summary>
    public abstract class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new AppPackageManager();

        /// <summary>
        /// The flags are ignored, and only this app's own id is known, so any other package throws
        /// even where Android would find it installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Application.PackageId)
            {
                throw new NameNotFoundException(packageName);
            }

            return new PackageInfo { VersionName = Application.VersionName };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }

        private sealed class AppPackageManager : PackageManager { }
    }
}

namespace Android.Content.Res
{
    using Android.App;

    /// <summary>The app's assets folder.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        private AssetManager() { }

        /// <summary>The file behind an asset path such as "fonts/x.ttf".</summary>
        internal string PathOf(string assetPath) => System.IO.Path.Combine(Application.AssetsDirectory, assetPath.TrimStart('/'));
    }

    public class Configuration : Java.Lang.Object { }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        private Resources() { }
    }
}
