// Stand-in for Mono.Android's Android.Webkit: a WebView without a web engine. It loads asset pages from
// the app's assets folder (a missing asset is an error page), keeps the JavaScript interfaces by name for
// the device, hands page script to the device (ActivityHost.ScriptEvaluated) and routes navigations and
// file-chooser requests to the app's clients.
namespace Android.Webkit
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using Android.App;
    using Android.Content;
    using Android.Views;

    public enum CacheModes { NoCache = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public abstract class WebResourceError : Java.Lang.Object { }

    public class SslErrorHandler : Java.Lang.Object
    {
        public void Cancel() { }
    }

    public class CookieManager : Java.Lang.Object
    {
        private CookieManager() { }

        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>No web engine here, so no cookies are kept: nothing to remove.</summary>
        public void RemoveAllCookies(IValueCallback callback) => callback?.OnReceiveValue(null);

        public void Flush() { }
    }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }

        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public CacheModes CacheMode { get; set; }
        public bool DatabaseEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }

        public void SetAppCacheEnabled(bool flag) { }
        public void SetGeolocationEnabled(bool flag) { }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error) => handler.Cancel();
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

        /// <summary>What an &lt;input type=file&gt; asks for (made by the device).</summary>
        public class FileChooserParams : Java.Lang.Object
        {
            private readonly string[] acceptTypes;

            public FileChooserParams(string[] acceptTypes, bool isCaptureEnabled)
            {
                this.acceptTypes = acceptTypes == null || acceptTypes.Length == 0 ? new[] { string.Empty } : acceptTypes;
                this.IsCaptureEnabled = isCaptureEnabled;
            }

            public bool IsCaptureEnabled { get; }

            /// <summary>The picked file's URI when the result is Ok and carries one; otherwise null.</summary>
            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data) => resultCode == (int)Result.Ok && data?.Data != null ? new[] { data.Data } : null;

            public string[] GetAcceptTypes() => (string[])this.acceptTypes.Clone();

            /// <summary>A GET_CONTENT intent for the accepted types.</summary>
            public Intent CreateIntent() => new Intent(Intent.ActionGetContent).SetType(string.IsNullOrEmpty(this.acceptTypes[0]) ? "*/*" : string.Join(",", this.acceptTypes));
        }
    }

    /// <summary>The view hosting the HTML app.</summary>
    public class WebView : View
    {
        private const string AssetPrefix = "file:///android_asset/";
        private readonly ConcurrentDictionary<string, Java.Lang.Object> interfaces = new ConcurrentDictionary<string, Java.Lang.Object>();
        private bool stopped;

        public WebView(Context context) : base(context) { ActivityHost.CurrentWebView = this; }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient { get; private set; }
        public WebChromeClient WebChromeClient { get; private set; }

        /// <summary>The URL of the current page.</summary>
        public string Url { get; private set; }

        /// <summary>The error of the last load, or null.</summary>
        public WebResourceError LastError { get; private set; }

        /// <summary>The objects page script reaches as window.NAME.</summary>
        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces => this.interfaces;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => this.interfaces[interfaceName] = obj;
        public void RemoveJavascriptInterface(string name) => this.interfaces.TryRemove(name, out _);
        public void SetWebViewClient(WebViewClient client) => this.WebViewClient = client;
        public void SetWebChromeClient(WebChromeClient client) => this.WebChromeClient = client;
        public void StopLoading() => this.stopped = true;

        /// <summary>No HTTP cache is kept without a web engine.</summary>
        public void ClearCache(bool includeDiskFiles) { }

        /// <summary>Hands the script to the device (ActivityHost.ScriptEvaluated).</summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => ActivityHost.RaiseScript(this, script, resultCallback);

        /// <summary>Loads a page: an asset page from the assets folder; javascript: URLs run script.</summary>
        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:", StringComparison.Ordinal))
            {
                this.EvaluateJavascript(url.Substring("javascript:".Length), null);
                return;
            }

            this.Url = url;
            this.LastError = null;
            if (url.StartsWith(AssetPrefix, StringComparison.Ordinal))
            {
                string asset = Uri.UnescapeDataString(url.Substring(AssetPrefix.Length).Split('#', '?')[0]);
                if (!System.IO.File.Exists(Application.Context.Assets.PathOf(asset)))
                {
                    this.LastError = new LoadError();
                    this.WebViewClient?.OnReceivedError(this, new Request(url), this.LastError);
                }
            }

            ActivityHost.RaisePageLoaded(this, url, this.LastError == null);
        }

        /// <summary>A navigation started by the page (link, redirect, location change): the client decides first.</summary>
        public bool Navigate(string url)
        {
            this.stopped = false;
            bool handled = this.WebViewClient != null && this.WebViewClient.ShouldOverrideUrlLoading(this, new Request(url));
            if (!handled && !this.stopped)
            {
                this.LoadUrl(url);
            }

            return handled;
        }

        protected override void Dispose(bool disposing)
        {
            if (ActivityHost.CurrentWebView == this)
            {
                ActivityHost.CurrentWebView = null;
            }

            this.interfaces.Clear();
            base.Dispose(disposing);
        }

        private sealed class Request : IWebResourceRequest
        {
            public Request(string url) { this.Url = Android.Net.Uri.Parse(url); }

            public Android.Net.Uri Url { get; }
        }

        private sealed class LoadError : WebResourceError { }
    }
}
