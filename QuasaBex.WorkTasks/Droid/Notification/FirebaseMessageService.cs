/*
 * Turns incoming Firebase messages into a local notification that opens MainActivity, with the
 * message's data pairs as intent extras. The notification text comes from the message's
 * notification body. If reading that body throws, as when the message has no notification payload,
 * the text falls back to the data entry keyed "message". After the notification is posted, work
 * items are refreshed unless the security service reports a throttle in progress.
 */
namespace QuasaBex.WorkTasks.Droid.Notification
{
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using AndroidX.Core.App;
    using Firebase.Messaging;

    [ExcludeFromCodeCoverage]
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseMessageService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            string messageBody = string.Empty;
            base.OnMessageReceived(message);
            try
            {
                this.SendNotification(message.GetNotification().Body, message.Data);
            }
            catch
            {
                // The loop keeps the value of the "message" key; if that entry is missing or
                // empty, no notification is posted.
                foreach (var key in message.Data.Keys)
                {
                    if (key == "message")
                    {
                        messageBody = message.Data[key];
                    }
                }

                if (!string.IsNullOrEmpty(messageBody))
                {
                    this.SendNotification(messageBody, message.Data);
                }
            }
        }

        private void SendNotification(string messageBody, System.Collections.Generic.IDictionary<string, string> data)
        {
            try
            {
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                // Each data pair becomes a string extra on the intent.
                foreach (var key in data.Keys)
                {
                    intent.PutExtra(key, data[key]);
                }

                // Request code 100 with OneShot gives a pending intent that can be used only once.
                var pendingIntent = PendingIntent.GetActivity(this, 100, intent, PendingIntentFlags.OneShot);

                var notificationBuilder = new NotificationCompat.Builder(this, "worktaskspro_notification_channel")
                                              .SetSmallIcon(Resource.Drawable.notification)
                                              .SetLargeIcon(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.icon))
                                              .SetContentTitle(messageBody)
                                              .SetContentText(string.Empty)
                                              .SetAutoCancel(true)
                                              .SetDefaults((int)NotificationDefaults.All)
                                              .SetContentIntent(pendingIntent);

                var notificationManager = NotificationManagerCompat.From(this);

                // The fixed ID 100 means each new notification replaces the one still showing from
                // this service.
                notificationManager.Notify(100 /* ID of notification */, notificationBuilder.Build());
                // Work items are refreshed only after the notification is posted. Any exception
                // here, including one from the refresh, is swallowed by the empty catch.
                if (!App.Current.SecurityService.IsThrottleInProgress)
                {
                    App.Current.SecurityService.UpdateWorkItemsOnReceivingNotification();
                }
            }
            catch
            {
            }
        }
    }
}
