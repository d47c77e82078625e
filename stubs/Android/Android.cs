// Stand-in for Mono.Android's root namespace "Android": the manifest permission names the app asks for.
namespace Android
{
    /// <summary>Manifest constants.</summary>
    public static class Manifest
    {
        /// <summary>Permission names, as in AndroidManifest.xml.</summary>
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
