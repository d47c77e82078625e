using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using AndroidX.Core.Content;

using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Webkit;

using Android.Util;

using Java.Lang;
using Java.IO;
using Xamarin.Essentials;
using System.IO;

namespace QuasaBex.WorkTasks.Droid
{
    /// <summary>
    /// Represents the Extended web view client.
    /// </summary>
    [SuppressMessage("Design", "RCS1175:Unused 'this' parameter.", Justification = "Implements interface methods.")]
    [ExcludeFromCodeCoverage]
    public class ExtendedWebViewClient : WebViewClient
    {
        private bool clearCache;
        private MainActivity mainActivity;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedWebViewClient"/> class.
        /// </summary>
        /// <param name="mainActivityContext"></param>
        public ExtendedWebViewClient(MainActivity mainActivityContext)
        {
            this.mainActivity = mainActivityContext;
        }

        /// <summary>
        /// Overrides Should Override Url Loading.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            string url = request.Url.ToString();

            if (url.Equals("data:attachment"))
            {
                //stop load to this Data:Attachment URL
                view.StopLoading();
                CreateAndSaveFileFromBase64Url();
                return false;
            }
            else if((url.StartsWith("https://www.worktasksprodummy.com/?code=", StringComparison.Ordinal) || url.StartsWith("https://www.worktasksprodummy.com/#code=", StringComparison.Ordinal)))
            {
                if (!(view.Url.Contains("file:///android_asset/app.html")))
                {
                    //Prevent code from being used twice by wiping out access code in URL
                    view.StopLoading();
                    string singleSignInUrl = url.Replace("https://www.worktasksprodummy.com", "file:///android_asset/app.html#!/configuration");
                    view.LoadUrl(singleSignInUrl);
                }
                else
                {
                    //Wait until after normal configuration is loaded before using code
                    view.StopLoading();
                    App.Current.SecurityService.TemporarySingleSignInUrl = url;
                }

                // The WebView must not go on to load the code URL itself.
                return true;
            }

            // if this is an EndSession. This is triggered if the client session expired. It will also validate if the user wants to log out and return
            // to the login page. If the user want to kog out then the cached navigation urls will be cleaned up and the WebView will navigate to the 
            // EndSession
            if (url.EndsWith("identity/logout", StringComparison.OrdinalIgnoreCase))
            {
                if (!clearCache)
                {
                    // Cache cleaning needs to be done within two navigation calls as the EndSession call with the required id_token is only formatted after the first call has been completed. 
                    // Selecting No will try to redirect you to the relevant page and will not do anything since the cache will be cleaned on the next navigation. Only called once. 
                    clearCache = true;
                }
                else
                {
                    //Clear Cache within WebView as otherwise the client will remember that the EndSession was called.
                    view.ClearCache(true);

                    //Remove all cookies from cache as otherwise the client will remember that the EndSession was called.
                    CookieManager.Instance.RemoveAllCookies(null);
                    CookieManager.Instance.Flush();

                    //Reset flag to allow cache cleaning again.
                    clearCache = false;
                }
            }

            // if the user is trying to logout via the ISAM identity on Cloud then clean the cookies and cache and navigate to their URL
            if (url.EndsWith("identitymanager/account/logout"))
            {
                //Clear Cache within WebView.
                view.ClearCache(true);

                //Remove all cookies from cache.
                CookieManager.Instance.RemoveAllCookies(null);
                CookieManager.Instance.Flush();

                // reset the clear cache flag.
                clearCache = false;
            }

            // if the Url is the app URL file, cloud's logout URL address or cloud's endsession URL address then we want to allow them to navigate within the app;
            // the URL's scheme, host and path are compared, not text anywhere in the URL
            if (System.Uri.TryCreate(url, UriKind.Absolute, out System.Uri target) && ((target.IsFile && target.AbsolutePath.StartsWith("/android_asset/", StringComparison.Ordinal)) || target.Host == "www.worktasksprodummy.com" || target.AbsolutePath.EndsWith("identitymanager/account/logout") || target.AbsolutePath.Contains("/connect/endsession")))
            {
                return false;
            }

            // for all other URLs, allow the user to navigate to the new URL through an external browser such as DuckDuckGo, Chrome, etc
            Android.Net.Uri uri = Android.Net.Uri.Parse(url);
            Intent intent = new Intent(Intent.ActionView, uri);
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
            return true;
        }

        /// <summary>
        /// Overrides on Received SslError.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="handler"></param>
        /// <param name="error"></param>
        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            handler.Cancel();
        }

        /// <summary>
        /// Overrides on Received Error.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="request"></param>
        /// <param name="error"></param>
        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }

        /// <summary>
        /// Creates and Save File From Base64 Url
        /// </summary>
        private async void CreateAndSaveFileFromBase64Url()
        {
            Java.IO.File root = Application.Context.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads);
            string fileName = App.Current.SecurityService.AttachmentFileName;
            string fileData = App.Current.SecurityService.AttachmentFileData;
            #pragma warning disable CA1031
            try
            {
                if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(fileData))
                {
                    Java.IO.File file = new Java.IO.File(root, fileName);
                    string rootPath = root.CanonicalPath + Java.IO.File.Separator;
                    if (!file.CanonicalPath.StartsWith(rootPath, StringComparison.Ordinal))
                    {
                        App.Current.SecurityService.AttachmentViewError = true;
                        return;
                    }

                    if (!root.Exists())
                    {
                        root.Mkdirs();
                    }

                    if (!file.Exists())
                    {
                        file.CreateNewFile();
                    }

                    byte[] bytes = Android.Util.Base64.Decode(fileData, Base64Flags.Default);
                    using (Java.IO.OutputStream outputStream = new Java.IO.FileOutputStream(file))
                    {
                        outputStream.Write(bytes);
                        outputStream.Close();
                    }

                    await Xamarin.Essentials.Launcher.OpenAsync(new OpenFileRequest()
                    {
                        File = new ReadOnlyFile(file.AbsolutePath)
                    });
                }
                else
                {
                    App.Current.SecurityService.AttachmentViewError = true;
                    return;
                }
            }
            catch
            {
                App.Current.SecurityService.AttachmentViewError = true;
            }
            #pragma warning restore CA1031
        }
    }
}
