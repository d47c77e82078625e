using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using QuasaBex.WorkTasks.Framework;

namespace QuasaBex.WorkTasks.Droid
{
    [ExcludeFromCodeCoverage]
    [Activity(Label = "Work Tasks Pro", MainLauncher = true, Icon = "@drawable/icon", Theme = "@style/splash", ConfigurationChanges = ConfigChanges.Mcc | ConfigChanges.Mnc | ConfigChanges.Locale | ConfigChanges.Touchscreen | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.FontScale, NoHistory = true)]
    public class SplashActivity : Activity
    {
        /// <summary>
        /// The splash duration, in milliseconds.
        /// </summary>
        private const int MinSplashDuration = 2000;
        /// <summary>
        /// The cancel token source.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// The Application Name text view.
        /// </summary>
        private TextView appName;
        /// <summary>
        /// The application version text view.
        /// </summary>
        private TextView appVersion;
        /// <summary>
        /// The font path
        /// </summary>
        private string fontPath = "fonts/Roboto/Roboto-Regular.ttf";
        /// <summary>
        /// The typeface
        /// </summary>
        private Typeface typeFace;
        /// <summary>
        /// Determines whether app has already been initialized, so that if the splash activity
        /// is re-launched, it skips the initialization routine.
        /// </summary>
        private bool appInitialized;

        /// <summary>
        /// On device configuration change
        /// </summary>
        /// <param name="newConfig"> new Configuration</param>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // The activity declares it handles these configuration changes itself, so it is not
            // recreated and the layout must be re-inflated here to pick up resources for the new
            // configuration.
            base.OnConfigurationChanged(newConfig);
            SetContentView(Resource.Layout.Splash);
            this.DisplayAppVersion();
        }

        /// <summary>
        /// Called when the activity is created.
        /// </summary> 
        /// <param name="savedInstanceState">The saved instance state.</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Runs before base.OnCreate so any state left from an earlier launch is cleared before
            // initialization starts again.
            App.Reset();
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Splash);
            this.DisplayAppVersion();

            this.cancelTokenSource = new CancellationTokenSource();

            // The same token also cancels the delay, so destroying the activity early ends both
            // tasks and lets the continuation run.
            Task<bool> initTask = App.Current.InitializeAsync(string.Empty, this.cancelTokenSource.Token);

            // Create a task that signifies if the minimum time has passed for the splash.
            Task delay = Task.Delay(SplashActivity.MinSplashDuration, this.cancelTokenSource.Token);

            // Set the context for the continue to run on the UI thread.
            Task.Factory.ContinueWhenAll(new Task[] { initTask, delay }, OnInitializeComplete, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// OnDestroy override.
        /// </summary>
        protected override void OnDestroy()
        {
            // Only an unfinished initialization is cancelled and undone; once startup succeeded,
            // the app state belongs to MainActivity and must not be torn down here.
            if (!this.appInitialized)
            {
                //if destroy is called before App is initialized, cancel the token source, and perform the complementary unintialize logic so to
                //prevent leaks.
                this.cancelTokenSource.Cancel();
                App.Current.Uninitialize();
            }
            // The source is disposed on every path, so it must not be used after OnDestroy.
            this.cancelTokenSource.Dispose();
            this.cancelTokenSource = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Reset the application cache on app launch
        /// </summary>
        private static void ResetApplicationCache()
        {
            App.Current.StateManager.ResetApplicationCache();
        }

        /// <summary>
        /// Called when initialization of the app is complete. Will be called even if destroy was called on the activity.
        /// </summary>
        /// <param name="tasks">The initialization tasks that were provided.</param>
        private void OnInitializeComplete(Task[] tasks)
        {
            // The continuation runs even after the activity was destroyed, because it was
            // scheduled with CancellationToken.None; starting an activity from a destroyed one
            // must be avoided.
            if (this.IsDestroyed)
            {
                return;
            }

            // Result is read only after both tasks are done, so it does not block. A failed or
            // cancelled initialization gives false; InitializeAsync's task never faults.
            if ((tasks[0] as Task<bool>).Result)
            {
                // Set before starting MainActivity so the OnDestroy that follows Finish does not
                // uninitialize the app.
                this.appInitialized = true;
                ResetApplicationCache();
                StartActivity(typeof(MainActivity));
            }

            // If the initialize failed, we should still run the finish.
            Finish();
        }

        /// <summary>
        /// Displays the application version
        /// </summary>
        private void DisplayAppVersion()
        {
            appVersion = FindViewById<TextView>(Resource.Id.appVersion);
            appName = FindViewById<TextView>(Resource.Id.appName);

            // The font is loaded again on every call, because the views are re-inflated each time
            // the configuration changes.
            this.typeFace = Typeface.CreateFromAsset(Android.App.Application.Context.Assets, this.fontPath);
            appName.Typeface = typeFace;
            appVersion.Typeface = typeFace;
        }
    }
}
