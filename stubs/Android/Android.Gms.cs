// Stand-in for Google Play services (Android.Gms.Common): the availability check, always available here.
namespace Android.Gms.Common
{
    using Android.Content;

    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        private GoogleApiAvailability() { }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

        public bool IsUserResolvableError(int errorCode) => false;
    }
}

namespace Android.Gms.Common.Apis
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public class GoogleApiClient : Java.Lang.Object { }
}
