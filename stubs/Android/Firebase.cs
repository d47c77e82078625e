// Stand-in for Firebase Cloud Messaging (Firebase.Iid, Firebase.Messaging): the registration token
// (set by the device), topic subscriptions (printed) and the services a push message reaches
// (ActivityHost.DeliverPushMessage / RefreshToken).
namespace Firebase.Iid
{
    using Android.App;

    public class FirebaseInstanceId : Java.Lang.Object
    {
        private FirebaseInstanceId() { }

        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>The push registration token; null until the device gives one.</summary>
        public string Token { get; set; }
    }

    public class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh() { }
    }
}

namespace Firebase.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Android.App;

    public class FirebaseMessaging : Java.Lang.Object
    {
        private readonly HashSet<string> topics = new HashSet<string>();

        private FirebaseMessaging() { }

        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public object SubscribeToTopic(string topic)
        {
            lock (this.topics)
            {
                if (this.topics.Add(topic))
                {
                    Console.WriteLine("[android] subscribed to push topic " + topic);
                }
            }

            return Task.CompletedTask;
        }
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    /// <summary>A push message: data payload and, unless data-only, a notification.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification notification;

        public RemoteMessage(IDictionary<string, string> data, string notificationBody)
        {
            this.Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
            this.notification = notificationBody == null ? null : new Notification(notificationBody);
        }

        public IDictionary<string, string> Data { get; }

        /// <summary>Null for a data-only message.</summary>
        public Notification GetNotification() => this.notification;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string body) { this.Body = body; }

            public string Body { get; }
        }
    }
}
