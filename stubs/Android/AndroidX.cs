// Stand-in for AndroidX.Core: NotificationCompat/NotificationManagerCompat (a posted notification is
// printed), ContextCompat.CheckSelfPermission (the host's permission state) and FileProvider URIs.
namespace AndroidX.Core.App
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Graphics;

    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly string channelId;
            private string title;
            private string text;

            public Builder(Context context, string channelId) { this.channelId = channelId; }

            /// <summary>
            /// These setters ignore their argument in this stub, unlike AndroidX, where each one is
            /// stored on the built notification.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetLargeIcon(Bitmap icon) => this;
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Notification Build() => new Notification(this.channelId, this.title, this.text);
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        private static readonly NotificationManagerCompat Instance = new NotificationManagerCompat();

        private NotificationManagerCompat() { }

        public static NotificationManagerCompat From(Context context) => Instance;

        /// <summary>Shows the notification (replacing one with the same id): printed on the console.</summary>
        public void Notify(int id, Notification notification) =>
            Console.WriteLine("[android] notification " + id + " (" + NotificationManager.Instance.ChannelName(notification.ChannelId) + "): " + notification.Title + (string.IsNullOrEmpty(notification.Text) ? string.Empty : " - " + notification.Text));
    }
}

namespace AndroidX.Core.Content
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;

    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission) => ActivityHost.IsPermissionGranted(permission) ? Permission.Granted : Permission.Denied;
    }

    public class FileProvider : Java.Lang.Object
    {
        /// <summary>content://AUTHORITY/ABSOLUTE-PATH for the app's provider (Uri.Path gives the file back).</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            if (authority != context.PackageName + ".provider")
            {
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            }

            // AndroidX maps the file through the configured path roots and throws for a file
            // outside them; this stub accepts any file and puts its absolute path after the
            // authority.
            return Android.Net.Uri.Parse("content://" + authority + new Uri(file.AbsolutePath).AbsolutePath);
        }
    }
}
