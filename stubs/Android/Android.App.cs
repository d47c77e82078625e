// Stand-in for Mono.Android's Android.App: Activity (lifecycle driven by ActivityHost on one UI thread),
// Application (the installed app's context and data folder), Service, notifications and the
// [Activity]/[Service]/[IntentFilter] attributes.
namespace Android.App
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Android.Content;
    using Android.Content.PM;
    using Android.Content.Res;
    using Android.OS;
    using Android.Views;

    public enum Result { Canceled = 0, Ok = -1 }

    public enum NotificationDefaults { All = -1 }

    public enum NotificationImportance { Default = 3 }

    [Flags]
    public enum PendingIntentFlags { OneShot = 1073741824 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public string Theme { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }
    }

    /// <summary>The installed app: its context, data folder, assets folder and version.</summary>
    public class Application : ContextWrapper
    {
        internal const string PackageId = "com.jaldemex.worktaskspro";
        internal const string Label = "Work Tasks Pro";
        internal const string SdCard = "sdcard";
        private static readonly Application Instance = new Application();

        public static Context Context => Instance;

        /// <summary>The installed app's data folder (set by the device before the launcher activity starts).</summary>
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "worktaskspro-device");

        /// <summary>The app's assets folder: file:///android_asset/x maps to it.</summary>
        public static string AssetsDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");

        public static string VersionName { get; set; } = "1.0";

        /// <summary>A folder under the data folder, created if absent.</summary>
        internal static Java.IO.File Folder(params string[] parts)
        {
            string path = Path.Combine(new[] { DataDirectory }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public class Service : ContextWrapper { }

    /// <summary>A screen. The app overrides the lifecycle methods; ActivityHost calls them on the UI thread.</summary>
    public class Activity : ContextWrapper
    {
        private readonly Dictionary<int, View> views = new Dictionary<int, View>();
        private bool hasContent;

        public Intent Intent { get; set; }
        public bool IsDestroyed { get; private set; }
        public bool IsFinishing { get; private set; }

        public virtual void OnBackPressed() => this.Finish();
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>Ends the activity; OnDestroy follows on the UI thread.</summary>
        public void Finish()
        {
            this.IsFinishing = true;
            ActivityHost.Post(() => ActivityHost.FinishNow(this));
        }

        /// <summary>OnDestroy, then a new instance of the activity is created with a saved-state bundle.</summary>
        public void Recreate() => ActivityHost.Post(() => ActivityHost.RecreateNow(this));

        /// <summary>Asks the user; the answer arrives later through OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode) => ActivityHost.RequestPermissions(this, permissions, requestCode);

        public bool ShouldShowRequestPermissionRationale(string permission) => ActivityHost.ShouldShowRationale(permission);

        /// <summary>Starts another app's activity; its result comes back through OnActivityResult.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) => ActivityHost.StartForResult(this, intent, requestCode);

        public void RunOnUiThread(Action action)
        {
            if (ActivityHost.IsUiThread)
            {
                action();
            }
            else
            {
                ActivityHost.Post(action);
            }
        }

        /// <summary>Inflates a layout: its views are made on demand by FindViewById.</summary>
        public void SetContentView(int layoutResID)
        {
            this.hasContent = true;
            this.views.Clear();
        }

        /// <summary>The view with this id in the inflated layout (one view of type T per id).</summary>
        public T FindViewById<T>(int id) where T : View
        {
            if (!this.hasContent)
            {
                return null;
            }

            if (!this.views.TryGetValue(id, out View view))
            {
                view = (View)Activator.CreateInstance(typeof(T), this);
                this.views[id] = view;
            }

            return (T)view;
        }

        internal void PerformCreate(Bundle savedInstanceState) => this.OnCreate(savedInstanceState);
        internal void PerformStart() => this.OnStart();
        internal void PerformRestart() => this.OnRestart();
        internal void PerformResume() => this.OnResume();
        internal void PerformNewIntent(Intent intent) => this.OnNewIntent(intent);
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => this.OnActivityResult(requestCode, resultCode, data);

        internal void PerformDestroy()
        {
            this.IsFinishing = true;
            this.OnDestroy();
            this.IsDestroyed = true;
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
    }

    public class Notification : Java.Lang.Object
    {
        internal Notification(string channelId, string title, string text)
        {
            this.ChannelId = channelId;
            this.Title = title;
            this.Text = text;
        }

        public string ChannelId { get; }
        public string Title { get; }
        public string Text { get; }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            this.Id = id;
            this.Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    /// <summary>The status bar: keeps the channels (one per id).</summary>
    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();
        private readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        private NotificationManager() { }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (this.channels)
            {
                this.channels.TryAdd(channel.Id, channel);
            }
        }

        internal string ChannelName(string id)
        {
            lock (this.channels)
            {
                return this.channels.TryGetValue(id ?? string.Empty, out NotificationChannel channel) ? channel.Name : id;
            }
        }
    }

    /// <summary>An intent to start later (the notification's tap action).</summary>
    public class PendingIntent : Java.Lang.Object
    {
        private PendingIntent() { }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }
}
