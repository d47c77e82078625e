// Stand-in for Mono.Android's Android.Provider: MediaStore names and Settings.Secure's ANDROID_ID (made
// once per device data folder and kept there).
namespace Android.Provider
{
    using System;
    using System.IO;
    using Android.App;
    using Android.Content;

    public sealed class MediaStore : Java.Lang.Object
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        private MediaStore() { }
    }

    public sealed class Settings : Java.Lang.Object
    {
        private Settings() { }

        public sealed class Secure : Java.Lang.Object
        {
            public const string AndroidId = "android_id";
            private static readonly object Gate = new object();

            private Secure() { }

            public static string GetString(ContentResolver resolver, string name)
            {
                // Only android_id is answered in this stub; Android also returns the values of
                // other secure settings.
                if (name != AndroidId)
                {
                    return null;
                }

                lock (Gate)
                {
                    string file = System.IO.Path.Combine(Application.Folder().AbsolutePath, "android_id");
                    if (!System.IO.File.Exists(file))
                    {
                        System.IO.File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
                    }

                    return System.IO.File.ReadAllText(file).Trim();
                }
            }
        }
    }
}
