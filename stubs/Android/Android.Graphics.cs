// Stand-in for Mono.Android's Android.Graphics: Typeface loaded from the app's assets folder, Bitmap.
namespace Android.Graphics
{
    using Android.Content.Res;

    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap() { }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        public static Bitmap DecodeResource(Resources res, int id) => new Bitmap();
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface() { }

        /// <summary>Reads a font from the assets folder; a missing asset throws, as on a phone.</summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            string file = mgr.PathOf(path);
            if (!System.IO.File.Exists(file))
            {
                throw new System.IO.FileNotFoundException("Font asset not found " + path, file);
            }

            return new Typeface();
        }
    }
}
