// Stand-in for Mono.Android's Java.Lang.Object, Java.IO (File and streams on the real file system),
// Java.Net.URI and Java.Interop's [Export] attribute.
namespace Java.Lang
{
    using System;
    using System.Threading;

    /// <summary>Base of every platform type and of the app's bridge objects.</summary>
    public class Object : IDisposable
    {
        private int disposed;

        /// <summary>Releases the object once; later calls do nothing.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing) { }

        /// <summary>A managed array handed where a Java object is expected (e.g. Uri[] to a value callback).</summary>
        public static implicit operator Object(Object[] value) => value == null ? null : new Android.Runtime.JavaArray(value);
    }
}

namespace Java.Net
{
    /// <summary>A URI as made by File.ToURI.</summary>
    public class URI : Java.Lang.Object
    {
        private readonly string text;

        public URI(string str) { this.text = str ?? throw new System.ArgumentNullException(nameof(str)); }

        /// <summary>The local path of a file: URI.</summary>
        internal string FilePath => new System.Uri(this.text).LocalPath;

    }
}

namespace Java.IO
{
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>java.io.IOException (not a System.IO.IOException).</summary>
    public class IOException : System.Exception
    {
        public IOException(string message) : base(message) { }
        public IOException(string message, System.Exception innerException) : base(message, innerException) { }
    }

    /// <summary>A path on this machine's file system.</summary>
    public class File : Java.Lang.Object
    {
        private readonly string path;

        public File(string pathname) { this.path = Normalize(pathname ?? throw new System.ArgumentNullException(nameof(pathname))); }
        public File(string parent, string child) : this(parent == null ? child : parent + "/" + child) { }
        public File(File parent, string child) : this(parent?.path, child) { }
        public File(Java.Net.URI uri) : this(uri.FilePath) { }

        public static string Separator => "/";
        public string AbsolutePath => System.IO.Path.IsPathRooted(this.path) ? this.path : System.IO.Path.Combine(Directory.GetCurrentDirectory(), this.path);
        public string CanonicalPath => Normalize(System.IO.Path.GetFullPath(this.AbsolutePath));
        public bool IsDirectory => Directory.Exists(this.path);

        /// <summary>Size in bytes of the volume holding the file; 0 when the path does not exist.</summary>
        public long TotalSpace
        {
            get
            {
                try { return this.Exists() ? new DriveInfo(this.AbsolutePath).TotalSize : 0; }
                catch (System.Exception) { return 0; }
            }
        }

        public bool Exists() => System.IO.File.Exists(this.path) || Directory.Exists(this.path);

        public bool CreateNewFile()
        {
            if (this.Exists())
            {
                return false;
            }

            try
            {
                using (new FileStream(this.path, FileMode.CreateNew)) { }
                return true;
            }
            catch (System.IO.IOException ex)
            {
                throw new IOException(ex.Message, ex);
            }
        }

        /// <summary>Deletes a file or an empty directory.</summary>
        public bool Delete()
        {
            try
            {
                if (System.IO.File.Exists(this.path))
                {
                    System.IO.File.Delete(this.path);
                    return true;
                }

                if (Directory.Exists(this.path) && !Directory.EnumerateFileSystemEntries(this.path).Any())
                {
                    Directory.Delete(this.path);
                    return true;
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
            }

            return false;
        }

        /// <summary>Names of the entries of a directory; null for anything else.</summary>
        public string[] List() => Directory.Exists(this.path) ? Directory.EnumerateFileSystemEntries(this.path).Select(System.IO.Path.GetFileName).ToArray() : null;

        /// <summary>Creates the directory when its parent exists.</summary>
        public bool Mkdir()
        {
            string parent = System.IO.Path.GetDirectoryName(this.AbsolutePath);
            return !this.Exists() && parent != null && Directory.Exists(parent) && this.TryCreateDirectory();
        }

        public bool Mkdirs() => !this.Exists() && this.TryCreateDirectory();

        public Java.Net.URI ToURI() => new Java.Net.URI(new System.Uri(this.AbsolutePath + (this.IsDirectory ? "/" : string.Empty)).AbsoluteUri);

        public override string ToString() => this.path;

        private static string Normalize(string value)
        {
            string result = Regex.Replace(value, "/+", "/");
            return result.Length > 1 ? result.TrimEnd('/') : result;
        }

        private bool TryCreateDirectory()
        {
            try
            {
                Directory.CreateDirectory(this.path);
                return true;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>A byte sink.</summary>
    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer);
        public abstract void Close();

        protected override void Dispose(bool disposing)
        {
            this.Close();
            base.Dispose(disposing);
        }
    }

    /// <summary>Writes a file, replacing its content.</summary>
    public class FileOutputStream : OutputStream
    {
        private FileStream stream;

        public FileOutputStream(File file)
        {
            try
            {
                this.stream = new FileStream(file.AbsolutePath, FileMode.Create, FileAccess.Write);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                throw new IOException(ex.Message, ex);
            }
        }

        public override void Write(byte[] buffer) => (this.stream ?? throw new IOException("Stream Closed")).Write(buffer, 0, buffer.Length);

        public override void Close()
        {
            this.stream?.Dispose();
            this.stream = null;
        }
    }
}

namespace Java.Interop
{
    using System;

    /// <summary>Exposes a method to Java (and so to page script) under a name.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { }
    }
}
