/*
 * Provides the Android application object as one lazily created instance and lets it be torn down
 * and rebuilt. Current builds the instance on first read. Reset uninitializes it, drops it and
 * resets the navigator, then reads Current again so that a fresh instance exists with
 * ActivityResetRequired set.
 */
using System.Diagnostics.CodeAnalysis;

using AndroidX.Core.Content;

using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.InputMethods;
using Android.Webkit;

using Xamarin.Essentials;

using Java.IO;
using static Android.Webkit.WebChromeClient;


namespace QuasaBex.WorkTasks.Droid
{
    using Portable;

    /// <summary>
    /// Represents the customizations required to enable the application on an Android platform.
    /// </summary>
    [SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "Implements interface methods.")]
    [SuppressMessage("Design", "RCS1175:Unused 'this' parameter.", Justification = "Implements interface methods.")]
    public sealed class App : AppBase
    {
        private static App app = null;
        private static readonly object lockInstance = new object();

        private App() : base() { }

        /// <summary>
        /// Gets the singleton instance of the application.
        /// </summary>
        public static App Current
        {
            get
            {
                // The outer check skips the lock once the instance exists, and the inner check
                // stops a thread that waited on the lock from creating a second one.
                if (app is null)
                {
                    lock (lockInstance)
                    {
                        if (app is null)
                        {
                            app = new App();
                        }
                    }
                }
                return app;
            }
        }

        internal static void Reset()
        {
            if (app is null)
            {
                return;
            }

            app.Uninitialize();
            app = null;
            Navigator.Reset();

            // Because app was set to null above, this read of Current creates the new instance, so
            // the flag lands on it and not on the instance just uninitialized.
            Current.ActivityResetRequired = true;
        }
    }
}
