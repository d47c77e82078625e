// Stand-in for Mono.Android's Android.Net: Uri (kept as the string it was made from) and Http.SslError.
namespace Android.Net
{
    using Android.OS;

    /// <summary>A URI as Android passes it around (navigation URLs, picked files, content:// URIs).</summary>
    public class Uri : Java.Lang.Object, IParcelable
    {
        private readonly string text;

        private Uri(string text) { this.text = text; }

        /// <summary>The decoded path (for a file: or FileProvider content: URI, the file's absolute path).</summary>
        public string Path => System.Uri.TryCreate(this.text, System.UriKind.Absolute, out System.Uri uri) ? System.Uri.UnescapeDataString(uri.AbsolutePath) : null;

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new System.ArgumentNullException(nameof(uriString)));

        public override string ToString() => this.text;
    }
}

namespace Android.Net.Http
{
    public class SslError : Java.Lang.Object { }
}
