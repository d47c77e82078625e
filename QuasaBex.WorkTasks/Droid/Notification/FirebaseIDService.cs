/*
 * Receives Firebase instance ID token refresh events and stores the refreshed token in the
 * security service's persistence provider under a fixed key.
 */
using Android.App;
using Firebase.Iid;

namespace QuasaBex.WorkTasks.Droid.Notification
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class FirebaseIDService : FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {
            // Get updated InstanceID token.
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token)
        {
            // The token is stored as read, with no check for null or empty.
            App.Current.SecurityService.PersistenceProvider.SetValue("WorkTasks_GCMRegistrationToken", token);
        }
    }
}
