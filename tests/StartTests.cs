/*
 * Drives the app's start on the Android activity host end to end, from a launched splash activity
 * to the main activity with the app page loaded, and checks what the start leaves behind. Each
 * test gets a new instance, so the constructor points Application.DataDirectory at a fresh temp
 * folder, and Dispose uninitializes App.Current and deletes that folder. Every test therefore
 * starts from an uninitialized app with no stored data. The host's events are static, so the first
 * test subscribes inside try and unsubscribes in finally, keeping its handlers out of later tests.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Webkit;
using QuasaBex.WorkTasks.BindingDataTypes;
using QuasaBex.WorkTasks.Droid;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.ViewModels;
using QuasaBex.WorkTasks.ViewModels.ViewModels;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The start of the app on the Android stand-in: splash, initialization, main activity, page and
    /// MainController. The stand-in's activity host and data folder are process-wide, so these run alone.
    /// </summary>
    [Collection(StartTests.Collection)]
    public sealed class StartTests : IDisposable
    {
        /// <summary>
        /// Both the Collection attribute on this class and ActivityHostCollection's
        /// CollectionDefinition use this name, which puts them in one collection that xUnit runs
        /// without parallelization.
        /// </summary>
        public const string Collection = "Activity host";

        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens, so each test instance gets a
        /// folder name of its own and files from one test cannot reach the next.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wt-start-" + Guid.NewGuid().ToString("N"));

        public StartTests()
        {
            // Set before any test body runs, so whatever the app stores under
            // Application.DataDirectory lands in this per-test folder.
            Application.DataDirectory = this.folder;
        }

        public void Dispose()
        {
            // Uninitialize runs before the folder is deleted. The second test shows a repeated
            // call is harmless, so this is fine even when a test already uninitialized the app.
            App.Current.Uninitialize();
            // The recursive delete removes the folder together with everything the test wrote into
            // it.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public async Task SplashStartsMainActivityWithThePageAndMainController()
        {
            // TrySetResult keeps only the first result, so later page loads are ignored and the
            // test inspects the first page the host reports.
            var loaded = new TaskCompletionSource<(WebView View, string Url, bool Loaded)>();
            // Collects every script the host evaluates, so later steps can wait for one with
            // TryTake or scan all of them afterwards.
            var scripts = new BlockingCollection<string>();
            var closed = new TaskCompletionSource<bool>();
            // The handlers are kept in locals so that finally can remove the same delegate
            // instances it added.
            Action<WebView, string, bool> onLoaded = (view, url, ok) => loaded.TrySetResult((view, url, ok));
            Action<WebView, string, IValueCallback> onScript = (view, script, callback) => scripts.Add(script);
            Action onClosed = () => closed.TrySetResult(true);
            ActivityHost.PageLoaded += onLoaded;
            ActivityHost.ScriptEvaluated += onScript;
            ActivityHost.AllActivitiesFinished += onClosed;
            try
            {
                // Launching the splash activity is the only trigger. The rest of the chain must
                // follow on its own, and the wait below fails after 60 seconds if no page loads.
                ActivityHost.Launch(typeof(SplashActivity));

                (WebView page, string url, bool ok) = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
                Assert.True(ok);
                Assert.Equal("file:///android_asset/app.html", url);
                Assert.IsType<MainActivity>(ActivityHost.CurrentActivity);
                Assert.True(App.Current.Initialized);
                Assert.False(App.Current.ActivityResetRequired);
                // The page exposes the navigator under the name MainController, and it must be the
                // very object held in Navigator.DefaultInstance.
                var controller = Assert.IsType<Navigator>(page.JavascriptInterfaces["MainController"]);
                Assert.Same(Navigator.DefaultInstance, controller);

                // What app.html does once loaded: the state machine starts at MAIN and the page binds to its view model.
                controller.Ready();
                // Waits up to 30 seconds for the first script that follows Ready.
                Assert.True(scripts.TryTake(out string script, TimeSpan.FromSeconds(30)), "the page was told no state");
                Assert.Equal("window.onStateChanged('MAIN')", script);
                // The view model's Id, turned into a string, must equal the peer identifier of
                // what GetCurrentViewModel returns. This shows the page and the state machine
                // refer to the same object.
                Assert.Equal(App.Current.StateManager.CurrentState.ViewModel.Id.ToString(), controller.GetCurrentViewModel().GetPeerIdentifier());

                // The sign-in redirect's code is taken, not loaded; a foreign host goes to the browser even with a trusted name in its URL.
                bool[] handled = null;
                // Navigate runs on the host through Invoke. Both calls must return true, yet the
                // page stays on app.html, and the first URL's code value "abc" becomes the
                // authorization code.
                ActivityHost.Invoke(() => handled = new[] { page.Navigate("https://www.worktasksprodummy.com/?code=abc"), page.Navigate("https://foreign.example/?to=www.worktasksprodummy.com") });
                Assert.Equal(new[] { true, true }, handled);
                Assert.Equal("file:///android_asset/app.html", page.Url);
                Assert.Equal("abc", App.Current.SecurityService.AuthorizationCode);

                // A camera app that returns data with its result still hands the captured picture to the file input.
                var input = new FileInput();
                // Opens the file chooser with the FileInput as its callback. The result then
                // arrives as Result.Ok with an intent whose data is a content URI.
                ActivityHost.Invoke(() => page.WebChromeClient.OnShowFileChooser(page, input, new WebChromeClient.FileChooserParams(null, true)));
                ActivityHost.DeliverActivityResult(Result.Ok, new Intent().SetData(Android.Net.Uri.Parse("content://camera/1")));
                // The empty Invoke acts as a barrier, so the delivered result has been handled
                // before input.Value is read.
                ActivityHost.Invoke(() => { });
                Assert.Contains("/Pictures/IMG_", Assert.Single(Assert.IsType<Android.Runtime.JavaArray>(input.Value).Items).ToString());

                // A nullable double keeps its exponent; a proxy the page disposed forwards no more changes of its object.
                var reading = new Reading { Value = 1.2345678901234567E+20 };
                var proxy = new BindingProxy(reading);
                string peer = proxy.GetPeerIdentifier();
                Assert.True(proxy.HasBindables());
                Assert.Equal("1.23456789012346E+20", proxy.GetNullablePropertyValue("Value"));
                // After DisposeObject, Raise fires the change event again. The empty Invoke lets
                // any resulting script run, and no collected script may mention the proxy's peer
                // identifier.
                proxy.DisposeObject();
                reading.Raise();
                ActivityHost.Invoke(() => { });
                Assert.DoesNotContain(scripts, text => text.Contains(peer, StringComparison.Ordinal));
            }
            finally
            {
                // Finishing the current activity must lead to AllActivitiesFinished. The wait
                // fails after 30 seconds otherwise, and the handlers are still removed.
                ActivityHost.Invoke(() => ActivityHost.CurrentActivity?.Finish());
                await closed.Task.WaitAsync(TimeSpan.FromSeconds(30));
                ActivityHost.PageLoaded -= onLoaded;
                ActivityHost.ScriptEvaluated -= onScript;
                ActivityHost.AllActivitiesFinished -= onClosed;
            }

            // Once the last activity has closed, the app must be uninitialized and the navigator's
            // default instance cleared.
            Assert.False(App.Current.Initialized);
            Assert.Null(Navigator.DefaultInstance);
        }

        [Fact]
        public async Task UninitializeAfterACancelledStartLeavesTheAppReadyToStartAgain()
        {
            App app = App.Current;
            using (var cancel = new CancellationTokenSource())
            {
                // The token is already cancelled when InitializeAsync starts, so the call must
                // report false.
                cancel.Cancel();
                Assert.False(await app.InitializeAsync(string.Empty, cancel.Token));
            }

            // Uninitialize after the failed start must leave StateManager and SecurityService
            // null, and a later InitializeAsync must succeed from that state.
            app.Uninitialize();
            Assert.False(app.Initialized);
            Assert.Null(app.StateManager);
            Assert.Null(app.SecurityService);

            Assert.True(await app.InitializeAsync(string.Empty, CancellationToken.None));
            Assert.NotNull(app.StateManager);
            Assert.NotNull(app.RFIDReader);
            app.Uninitialize();
            // The second call on an already uninitialized app must not throw.
            app.Uninitialize();
            Assert.False(app.Initialized);
        }

        [Fact]
        public async Task EveryHelpPageTheScreensOpenIsInTheAssets()
        {
            Assert.True(await App.Current.InitializeAsync(string.Empty, CancellationToken.None));
            var help = new HelpViewModel(App.Current.SecurityService, null);
            // GetValue(null) reads each init-only static field of ContextSensitiveHelpConstants.
            // Loading it must give a CurrentHelpPage that exists as a file under AssetsDirectory,
            // and the failure message names the field and the page.
            foreach (FieldInfo page in typeof(ContextSensitiveHelpConstants).GetFields().Where(field => field.IsInitOnly))
            {
                help.Load(page.GetValue(null));
                Assert.True(File.Exists(Path.Combine(Application.AssetsDirectory, help.CurrentHelpPage)), page.Name + ": " + help.CurrentHelpPage);
            }
        }
    }

    /// <summary>
    /// What a page's file input is given.
    /// </summary>
    internal sealed class FileInput : Java.Lang.Object, IValueCallback
    {
        /// <summary>
        /// Null until OnReceiveValue runs, and after that the last value passed.
        /// </summary>
        public Java.Lang.Object Value { get; private set; }

        public void OnReceiveValue(Java.Lang.Object value) => this.Value = value;
    }

    /// <summary>
    /// A child object that tells of its changes.
    /// </summary>
    internal sealed class Reading : INotifyPropertyChange
    {
        public event PropertyChangedEventHandler PropertyChangedEvent;

        [BindableMember]
        public double? Value { get; set; }

        /// <summary>
        /// Raises the event for Value whether or not it changed, so the test can cause a
        /// notification whenever it needs one.
        /// </summary>
        public void Raise() => this.PropertyChangedEvent?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Value)));
    }

    /// <summary>
    /// Tests on the activity host run after all others, one at a time.
    /// </summary>
    [CollectionDefinition(StartTests.Collection, DisableParallelization = true)]
    public sealed class ActivityHostCollection
    {
    }
}
