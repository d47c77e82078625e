// Stand-in for Android's activity manager, main looper and permission dialogs: the host the device
// program drives. One UI thread with a SynchronizationContext runs every lifecycle call, back key,
// new intent, activity result and permission answer; the device subscribes to what the app asks of
// the phone (external apps, camera/file chooser, permission dialogs, page script, page loads).
namespace Android.App
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Webkit;
    using Firebase.Iid;
    using Firebase.Messaging;

    public static class ActivityHost
    {
        private static readonly object Sync = new object();
        private static readonly List<Activity> Stack = new List<Activity>();
        private static readonly Dictionary<string, bool> Granted = new Dictionary<string, bool>();
        private static readonly HashSet<string> DeniedOnce = new HashSet<string>();
        private static UiContext ui;
        private static Activity resultActivity;
        private static int resultRequestCode;

        /// <summary>An app started another app's activity (browser, file viewer).</summary>
        public static event Action<Intent> ExternalActivityStarted;

        /// <summary>An activity was started for a result (camera, file chooser): answer with DeliverActivityResult.</summary>
        public static event Action<Intent, int> ActivityForResultStarted;

        /// <summary>The permission dialog is shown; it is answered later with PermissionRequestAnswer.</summary>
        public static event Action<string[]> PermissionsRequested;

        /// <summary>Page script the app runs in a WebView (EvaluateJavascript or a javascript: URL).</summary>
        public static event Action<WebView, string, IValueCallback> ScriptEvaluated;

        /// <summary>A WebView loaded a URL; false when the page could not be loaded (error page).</summary>
        public static event Action<WebView, string, bool> PageLoaded;

        /// <summary>The last activity was destroyed.</summary>
        public static event Action AllActivitiesFinished;

        /// <summary>An exception escaped work on the UI thread.</summary>
        public static event Action<Exception> UnhandledException;

        /// <summary>Actions another app on the phone handles (remove one to have no such app).</summary>
        public static ISet<string> ResolvableActions { get; } = new HashSet<string> { Intent.ActionView, Intent.ActionChooser, Intent.ActionGetContent, "android.media.action.IMAGE_CAPTURE" };

        /// <summary>What the user taps in the permission dialog: true = Allow, false = Deny (default).</summary>
        public static bool PermissionRequestAnswer { get; set; }

        public static bool IsUiThread => ui != null && Thread.CurrentThread == ui.UiThread;

        /// <summary>The activity in front.</summary>
        public static Activity CurrentActivity
        {
            get
            {
                lock (Sync)
                {
                    return Stack.LastOrDefault();
                }
            }
        }

        /// <summary>The WebView made last (the app's page host).</summary>
        public static WebView CurrentWebView { get; internal set; }

        /// <summary>Starts the UI thread (once).</summary>
        public static void Start()
        {
            lock (Sync)
            {
                ui ??= new UiContext();
            }
        }

        /// <summary>Ends the UI thread after the work already queued.</summary>
        public static void Stop() => ui?.Complete();

        /// <summary>Queues work for the UI thread.</summary>
        public static void Post(Action action)
        {
            Start();
            ui.Post(_ => action(), null);
        }

        /// <summary>Runs work on the UI thread and waits for it (inline when already there).</summary>
        public static void Invoke(Action action)
        {
            Start();
            ui.Send(_ => action(), null);
        }

        /// <summary>Starts an activity of the app (the launcher activity, for one).</summary>
        public static void Launch(Type activityType, Intent intent = null) => Post(() => LaunchNow(activityType, intent ?? new Intent(Application.Context, activityType)));

        /// <summary>The back key.</summary>
        public static void PressBack() => Post(() => CurrentActivity?.OnBackPressed());

        /// <summary>An intent for the activity in front (an NFC tag, for one).</summary>
        public static void DeliverNewIntent(Intent intent) => Post(() => CurrentActivity?.PerformNewIntent(intent));

        /// <summary>The result of the activity last started for a result.</summary>
        public static void DeliverActivityResult(Result resultCode, Intent data) => Post(() =>
        {
            Activity activity;
            int requestCode;
            lock (Sync)
            {
                activity = resultActivity;
                requestCode = resultRequestCode;
                resultActivity = null;
            }

            if (activity != null && !activity.IsDestroyed)
            {
                activity.PerformActivityResult(requestCode, resultCode, data);
            }
        });

        /// <summary>Grants or revokes a permission (every permission is granted unless set otherwise).</summary>
        public static void SetPermission(string permission, bool granted)
        {
            lock (Sync)
            {
                Granted[permission] = granted;
                DeniedOnce.Remove(permission);
            }
        }

        public static bool IsPermissionGranted(string permission)
        {
            lock (Sync)
            {
                return !Granted.TryGetValue(permission, out bool granted) || granted;
            }
        }

        /// <summary>A push message for the app's messaging service, delivered on a worker thread.</summary>
        public static Task DeliverPushMessage(Type serviceType, RemoteMessage message) => Task.Run(() => ((FirebaseMessagingService)Activator.CreateInstance(serviceType)).OnMessageReceived(message));

        /// <summary>A new push registration token for the app's instance-id service, delivered on a worker thread.</summary>
        public static Task RefreshToken(Type serviceType, string token)
        {
            FirebaseInstanceId.Instance.Token = token;
            return Task.Run(() => ((FirebaseInstanceIdService)Activator.CreateInstance(serviceType)).OnTokenRefresh());
        }

        internal static bool CanResolve(Intent intent) => intent.TargetType != null || ResolvableActions.Contains(intent.Action);

        internal static void StartActivity(Intent intent)
        {
            if (intent.TargetType != null && typeof(Activity).IsAssignableFrom(intent.TargetType))
            {
                Launch(intent.TargetType, intent);
                return;
            }

            if (!CanResolve(intent))
            {
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }

            Console.WriteLine("[android] started " + intent);
            ExternalActivityStarted?.Invoke(intent);
        }

        internal static void StartForResult(Activity activity, Intent intent, int requestCode)
        {
            if (!CanResolve(intent))
            {
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }

            lock (Sync)
            {
                resultActivity = activity;
                resultRequestCode = requestCode;
            }

            ActivityForResultStarted?.Invoke(intent, requestCode);
        }

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            PermissionsRequested?.Invoke(permissions);
            Post(() =>
            {
                Permission[] results;
                lock (Sync)
                {
                    foreach (string permission in permissions.Where(p => Granted.TryGetValue(p, out bool granted) && !granted))
                    {
                        if (PermissionRequestAnswer)
                        {
                            Granted[permission] = true;
                        }
                        else
                        {
                            DeniedOnce.Add(permission);
                        }
                    }

                    results = permissions.Select(p => IsPermissionGranted(p) ? Permission.Granted : Permission.Denied).ToArray();
                }

                if (!activity.IsDestroyed)
                {
                    activity.OnRequestPermissionsResult(requestCode, permissions, results);
                }
            });
        }

        /// <summary>True for a permission the user denied in the dialog before.</summary>
        internal static bool ShouldShowRationale(string permission)
        {
            lock (Sync)
            {
                return DeniedOnce.Contains(permission);
            }
        }

        internal static void RaiseScript(WebView view, string script, IValueCallback callback) => ScriptEvaluated?.Invoke(view, script, callback);

        internal static void RaisePageLoaded(WebView view, string url, bool loaded) => PageLoaded?.Invoke(view, url, loaded);

        internal static void FinishNow(Activity activity)
        {
            if (activity.IsDestroyed)
            {
                return;
            }

            bool wasTop;
            Activity next;
            lock (Sync)
            {
                wasTop = Stack.LastOrDefault() == activity;
                Stack.Remove(activity);
                next = Stack.LastOrDefault();
            }

            activity.PerformDestroy();
            if (next == null)
            {
                AllActivitiesFinished?.Invoke();
            }
            else if (wasTop)
            {
                next.PerformRestart();
                next.PerformStart();
                next.PerformResume();
            }
        }

        internal static void RecreateNow(Activity old)
        {
            if (old.IsDestroyed)
            {
                return;
            }

            var fresh = (Activity)Activator.CreateInstance(old.GetType());
            fresh.Intent = old.Intent;
            lock (Sync)
            {
                Stack[Stack.IndexOf(old)] = fresh;
            }

            old.PerformDestroy();
            Run(fresh, new Bundle());
        }

        private static void LaunchNow(Type activityType, Intent intent)
        {
            Activity existing;
            lock (Sync)
            {
                existing = Stack.LastOrDefault(a => a.GetType() == activityType && !a.IsFinishing);
            }

            bool singleTask = activityType.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.LaunchMode == LaunchMode.SingleTask);
            if (existing != null && (singleTask || intent.Flags.HasFlag(ActivityFlags.ClearTop)))
            {
                existing.PerformNewIntent(intent);
                return;
            }

            var activity = (Activity)Activator.CreateInstance(activityType);
            activity.Intent = intent;
            lock (Sync)
            {
                Stack.Add(activity);
            }

            Run(activity, null);
        }

        private static void Run(Activity activity, Bundle savedInstanceState)
        {
            activity.PerformCreate(savedInstanceState);
            if (!activity.IsFinishing)
            {
                activity.PerformStart();
            }

            if (!activity.IsFinishing)
            {
                activity.PerformResume();
            }
        }

        private static void Report(Exception exception)
        {
            if (exception is System.Reflection.TargetInvocationException { InnerException: not null } wrapped)
            {
                exception = wrapped.InnerException;
            }

            if (Android.Runtime.AndroidEnvironment.Raise(exception))
            {
                return;
            }

            Console.Error.WriteLine("[android] unhandled exception on the UI thread: " + exception);
            UnhandledException?.Invoke(exception);
        }

        /// <summary>The UI thread's message queue.</summary>
        private sealed class UiContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

            public UiContext()
            {
                this.UiThread = new Thread(this.Loop) { Name = "main", IsBackground = true };
                this.UiThread.Start();
            }

            public Thread UiThread { get; }

            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    this.queue.Add((d, state));
                }
                catch (InvalidOperationException)
                {
                    // The UI thread has ended: the work is dropped, as on a finished process.
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == this.UiThread)
                {
                    d(state);
                    return;
                }

                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    this.queue.Add((_ =>
                    {
                        try
                        {
                            d(state);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        finally
                        {
                            done.Set();
                        }
                    }, null));
                    done.Wait();
                }

                if (error != null)
                {
                    ExceptionDispatchInfo.Throw(error);
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Complete() => this.queue.CompleteAdding();

            private void Loop()
            {
                SetSynchronizationContext(this);
                foreach ((SendOrPostCallback callback, object state) in this.queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception ex)
                    {
                        Report(ex);
                    }
                }
            }
        }
    }
}
