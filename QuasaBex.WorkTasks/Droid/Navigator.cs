namespace QuasaBex.WorkTasks.Droid
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;
    using Android.Webkit;
    using Java.Interop;
    using QuasaBex.WorkTasks.BindingDataTypes;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.ViewModels;

    /// <summary>
    /// Joins the state manager and the page: page script reaches it as the global
    /// <c>MainController</c>, and it tells the page of every state transition and property change.
    /// </summary>
    public class Navigator : Java.Lang.Object, IUINavigator
    {
        #region Variables

        /// <summary>
        /// The state the state machine starts at.
        /// </summary>
        private const string InitialState = "MAIN";

        /// <summary>
        /// Guards the default instance.
        /// </summary>
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// The navigator of the main activity.
        /// </summary>
        private static Navigator defaultInstance;

        /// <summary>
        /// Guards the current state and proxy.
        /// </summary>
        private readonly object synchronization = new object();

        /// <summary>
        /// The activity whose UI thread runs the calls into the page.
        /// </summary>
        private MainActivity mainActivity;

        /// <summary>
        /// The web view showing the page.
        /// </summary>
        private WebView webView;

        /// <summary>
        /// The proxy of the current state's view model, handed to the page.
        /// </summary>
        private BindingProxy currentProxy;

        /// <summary>
        /// The name of the current state.
        /// </summary>
        private string currentState;

        /// <summary>
        /// Whether the state machine was started by this navigator.
        /// </summary>
        private bool started;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Navigator"/> class.
        /// </summary>
        /// <param name="mainActivity">The main activity.</param>
        /// <param name="webView">The web view showing the page.</param>
        private Navigator(MainActivity mainActivity, WebView webView)
        {
            this.mainActivity = mainActivity;
            this.webView = webView;
        }

        /// <summary>
        /// Gets the navigator of the main activity; null before one is created or after a reset.
        /// </summary>
        public static Navigator DefaultInstance
        {
            get
            {
                lock (InstanceLock)
                {
                    return defaultInstance;
                }
            }
        }

        #region Instance

        /// <summary>
        /// Creates the navigator of a main activity and makes it the default instance. The activity
        /// then runs on the current application, so no reset of it is pending any more.
        /// </summary>
        /// <param name="mainActivity">The main activity.</param>
        /// <param name="webView">The web view showing the page.</param>
        /// <returns>The new navigator.</returns>
        public static Navigator CreateInstance(MainActivity mainActivity, WebView webView)
        {
            var navigator = new Navigator(mainActivity, webView);
            lock (InstanceLock)
            {
                defaultInstance = navigator;
            }

            App.Current.ActivityResetRequired = false;
            return navigator;
        }

        /// <summary>
        /// Drops the default instance and the proxy it handed to the page.
        /// </summary>
        public static void Reset()
        {
            Navigator navigator;
            lock (InstanceLock)
            {
                navigator = defaultInstance;
                defaultInstance = null;
            }

            if (navigator != null)
            {
                navigator.ReleaseProxy();
            }
        }

        #endregion

        #region Page exports

        /// <summary>
        /// Called by the page once it has loaded: starts the state machine at MAIN the first time;
        /// a reloaded page is told the current state again.
        /// </summary>
        [Export("ready")]
        [JavascriptInterface]
        public void Ready()
        {
            string state;
            lock (this.synchronization)
            {
                state = this.currentState;
                if (!this.started)
                {
                    this.started = true;
                    state = null;
                }
            }

            if (state == null)
            {
                App.Current.StateManager.Start(this, Navigator.InitialState);
            }
            else
            {
                this.RunStateChangedInPage(state);
            }
        }

        /// <summary>
        /// Called by the page to bind to the view model of the current state.
        /// </summary>
        /// <returns>The proxy of the current view model (its id is the view model's id), or null.</returns>
        [Export("getCurrentViewModel")]
        [JavascriptInterface]
        public BindingProxy GetCurrentViewModel()
        {
            lock (this.synchronization)
            {
                return this.currentProxy;
            }
        }

        #endregion

        #region IUINavigator

        /// <summary>
        /// The application has no locator (menu) view model, so there is nothing to attach.
        /// </summary>
        /// <param name="locatorViewModel">The locator view model.</param>
        public void SetLocator(IViewModel locatorViewModel)
        {
        }

        /// <summary>
        /// Shows a state: its view model becomes the page's current view model, and the page is told.
        /// </summary>
        /// <param name="viewModel">The view model of the state.</param>
        /// <param name="state">The state name.</param>
        public void TransitionToState(IViewModel viewModel, string state)
        {
            BindingProxy previous;
            lock (this.synchronization)
            {
                previous = this.currentProxy;
                this.currentProxy = new BindingProxy(viewModel) { Id = viewModel.Id };
                this.currentState = state;
            }

            if (previous != null)
            {
                previous.Dispose();
            }

            this.RunStateChangedInPage(state);
        }

        /// <summary>
        /// Tells the page that a property of the current view model changed.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// <param name="propertyName">The property name.</param>
        public void RaisePropertyChanged(IViewModel viewModel, string propertyName)
        {
            this.RaisePropertyChanged(viewModel.Id, propertyName);
        }

        #endregion

        /// <summary>
        /// Tells the page that a property of the object behind the proxy with this id changed.
        /// </summary>
        /// <param name="peerId">The proxy id (getPeerIdentifier).</param>
        /// <param name="propertyName">The property name.</param>
        public void RaisePropertyChanged(Guid peerId, string propertyName)
        {
            this.RunInPage(string.Format(
                CultureInfo.InvariantCulture,
                "window.onPropertyChanged({0}, {1})",
                Navigator.Quote(peerId.ToString()),
                Navigator.Quote(propertyName)));
        }

        /// <summary>
        /// The back key does what the current view model's Done does (it completes the screen; on
        /// MAIN it ends the application). Runs off the UI thread, as a call from the page would.
        /// </summary>
        public void OnBackTriggered()
        {
            BindingProxy proxy;
            lock (this.synchronization)
            {
                proxy = this.currentProxy;
            }

            ViewModelBase viewModel = proxy?.BindingTarget as ViewModelBase;
            if (viewModel != null)
            {
                Task.Run(() => viewModel.Done());
            }
        }

        /// <summary>
        /// Releases the proxy and stops being the default instance.
        /// </summary>
        /// <param name="disposing">True when called from Dispose.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (InstanceLock)
                {
                    if (defaultInstance == this)
                    {
                        defaultInstance = null;
                    }
                }

                this.ReleaseProxy();
                this.mainActivity = null;
                this.webView = null;
            }

            base.Dispose(disposing);
        }

        #region Helpers

        /// <summary>
        /// Runs a call into the page on the UI thread.
        /// </summary>
        /// <param name="script">The script.</param>
        private void RunInPage(string script)
        {
            MainActivity activity = this.mainActivity;
            if (activity == null)
            {
                return;
            }

            activity.RunOnUiThread(() =>
            {
                WebView view = this.webView;
                if (view != null)
                {
                    view.EvaluateJavascript(script, null);
                }
            });
        }

        /// <summary>
        /// Tells the page that the current state changed.
        /// </summary>
        /// <param name="state">The state name.</param>
        private void RunStateChangedInPage(string state)
        {
            this.RunInPage(string.Format(CultureInfo.InvariantCulture, "window.onStateChanged({0})", Navigator.Quote(state)));
        }

        /// <summary>
        /// Drops the current proxy.
        /// </summary>
        private void ReleaseProxy()
        {
            BindingProxy proxy;
            lock (this.synchronization)
            {
                proxy = this.currentProxy;
                this.currentProxy = null;
                this.currentState = null;
            }

            if (proxy != null)
            {
                proxy.Dispose();
            }
        }

        /// <summary>
        /// Quotes a text as a JavaScript string literal.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>The literal.</returns>
        private static string Quote(string text)
        {
            return Newtonsoft.Json.JsonConvert.ToString(text ?? string.Empty, '\'');
        }

        #endregion
    }
}
