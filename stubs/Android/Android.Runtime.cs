// Stand-in for Mono.Android's Android.Runtime: the unhandled-exception hook, [GeneratedEnum] and the
// wrapper a managed array becomes when it is handed over as a Java object.
namespace Android.Runtime
{
    using System;

    /// <summary>Raised for exceptions that escape work on the UI thread.</summary>
    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>Offers the exception to the handlers; true when one marked it handled.</summary>
        internal static bool Raise(Exception exception)
        {
            EventHandler<RaiseThrowableEventArgs> handlers = UnhandledExceptionRaiser;
            if (handlers == null)
            {
                return false;
            }

            var args = new RaiseThrowableEventArgs();
            handlers(null, args);
            return args.Handled;
        }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    /// <summary>A Java array of objects (what Object[] converts to), e.g. the Uri[] a file chooser returns.</summary>
    public sealed class JavaArray : Java.Lang.Object
    {
        public JavaArray(Java.Lang.Object[] items) { this.Items = items; }
        public Java.Lang.Object[] Items { get; }
    }
}
