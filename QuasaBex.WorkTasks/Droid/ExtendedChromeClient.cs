/*
 * Lets a WebView page pick files or take a photo. OnShowFileChooser stores the page's callback in
 * message and checks camera and storage permissions. It then starts a camera intent, a gallery
 * intent or a chooser that combines both, through MainActivity. OnActivityResult hands the
 * resulting URIs back to that callback and clears it. The captured image file is static, so it is
 * shared by every instance and stays set after a request ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using AndroidX.Core.Content;

using Android.App;
using Android.Content;
using Android.Provider;
using Android.Runtime;
using Android.Webkit;

namespace QuasaBex.WorkTasks.Droid
{

    /// <summary>
    /// Represents the Extended chrome client.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ExtendedChromeClient : WebChromeClient
    {
        /// <summary>
        /// Request codes passed to MainActivity.StartActivity; OnActivityResult compares against
        /// them to tell gallery results from camera results.
        /// </summary>
        private static int filechooser = 1;
        private static int camerachooser = 2;
        private static Java.IO.File cameraCapturedImageFile;
        private IValueCallback message;
        private MainActivity mainActivity;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedChromeClient"/> class.
        /// </summary>
        /// <param name="mainActivityContext"></param>
        public ExtendedChromeClient(MainActivity mainActivityContext)
        {
            mainActivity = mainActivityContext;
        }

        /// <summary>
        /// Overrides on Show File Chooser.
        /// </summary>
        /// <param name="webView"></param>
        /// <param name="filePathCallback"></param>
        /// <param name="fileChooserParams"></param>
        /// <returns></returns>
        #pragma warning disable CA2016 // Incorrectly raised in net5.0: https://github.com/dotnet/roslyn-analyzers/issues/3836
        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        #pragma warning restore CA2016
        {
            message = filePathCallback;
            Intent cameraIntent = null;
            Intent galleryIntent = null;
            bool cameraPermission = mainActivity.CheckCameraPermission();
            bool storagePermission = mainActivity.CheckStoragePermission();

            // This fails only when the request asks for no capture, names no accept type, and both
            // permissions are denied; returning false tells the WebView that no callback will
            // follow.
            if (!fileChooserParams.IsCaptureEnabled && !cameraPermission && string.IsNullOrEmpty(fileChooserParams.GetAcceptTypes()[0]) && !storagePermission)
            {
                mainActivity.PermissionNotAvailable();
                return false;
            }

            #pragma warning disable CA1031 
            if (cameraPermission)
            {
                // Names the photo as a JPEG stamped with the current UTC time, down to the second.
                string filename = string.Format(CultureInfo.CurrentCulture, "IMG_{0}.jpg", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.CurrentCulture));

                // Without storage permission the image goes to the external cache directory; with
                // it, the image goes to the app's external Pictures directory.
                if (!storagePermission)
                {
                    cameraCapturedImageFile = new Java.IO.File(Application.Context.ExternalCacheDir.AbsolutePath, filename);
                }
                else
                {
                    cameraCapturedImageFile = new Java.IO.File(Application.Context.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures), filename);
                }

                cameraIntent = new Intent(MediaStore.ActionImageCapture);

                // The output location is attached only when some activity can handle the capture
                // intent; the camera then writes the full image through a FileProvider content URI
                // rather than a raw file path.
                if (cameraIntent.ResolveActivity(Application.Context.PackageManager) != null)
                {
                    cameraIntent.PutExtra(MediaStore.ExtraOutput, FileProvider.GetUriForFile(Application.Context.ApplicationContext, "com.jaldemex.worktaskspro.provider", new Java.IO.File(cameraCapturedImageFile.ToURI())));
                }
            }

            if (storagePermission)
            {
                // Built from the page's own chooser parameters, then limited to openable content
                // and allowed to return several items.
                galleryIntent = fileChooserParams.CreateIntent();
                galleryIntent.AddCategory(Intent.CategoryOpenable);
                galleryIntent.PutExtra(Intent.ExtraAllowMultiple, true);
            }

            if (!fileChooserParams.IsCaptureEnabled && string.IsNullOrEmpty(fileChooserParams.GetAcceptTypes()[0]))
            {
                if (cameraPermission)
                {
                    if (storagePermission)
                    {
                        Intent chooserIntent = Intent.CreateChooser(galleryIntent, "File Chooser");
                        chooserIntent.PutExtra(Intent.ExtraInitialIntents, new Intent[] { cameraIntent });
                        mainActivity.StartActivity(chooserIntent, filechooser, OnActivityResult);
                    }
                    else
                    {
                        mainActivity.StartActivity(cameraIntent, camerachooser, OnActivityResult);
                    }
                }
                else
                {
                    mainActivity.StartActivity(galleryIntent, filechooser, OnActivityResult);
                }
            }
            else if (fileChooserParams.IsCaptureEnabled)
            {
                if (cameraPermission)
                {
                    mainActivity.StartActivity(cameraIntent, camerachooser, OnActivityResult);
                }
                else
                {
                    mainActivity.CameraPermissionNotAvailable();
                    return false;

                }
            }
            else if (!string.IsNullOrEmpty(fileChooserParams.GetAcceptTypes()[0]))
            {
                if (storagePermission)
                {
                    mainActivity.StartActivity(galleryIntent, filechooser, OnActivityResult);
                }
                else
                {
                    mainActivity.GalleryPermissionNotAvailable();
                    return false;
                }
            }

            // The stored callback is answered later, from OnActivityResult.
            return true;

            #pragma warning restore CA1031
        }

        private void OnActivityResult(int requestCode, Result resultCode, Intent intentData)
        {
            // Returns the files picked through the file chooser or the image captured by the camera
            // to the web view callback that requested them. A camera result is the captured file,
            // whatever data the camera app returns.
            if (requestCode == filechooser && intentData != null && (intentData.Data != null || intentData.ClipData != null))
            {
                if (requestCode == filechooser)
                {
                    // With no pending callback, the picked items are dropped.
                    if (message == null)
                    {
                        return;
                    }

                    var imageList = new List<Android.Net.Uri>();

                    // checking for multiple files
                    if (intentData.ClipData != null)
                    {
                        // Several selections arrive as ClipData items; Data is used only when
                        // ClipData is absent.
                        for (int i = 0; i < intentData.ClipData.ItemCount; i++)
                        {
                            var item = intentData.ClipData.GetItemAt(i);
                            imageList.Add(item.Uri);
                        }
                    }
                    else
                    {
                        imageList.Add(intentData.Data);
                    }

                    // Clearing message keeps a later result from reaching a callback that has
                    // already been answered.
                    message.OnReceiveValue(imageList.ToArray());
                    message = null;
                }
            }
            else
            {
                // This branch also runs for a gallery request that returned no data, such as a
                // cancel: if a captured file is on record, ParseResult gets the non-OK result code
                // and yields null, which the WebView treats as nothing chosen.
                Android.Net.Uri[] results = null;
                if (cameraCapturedImageFile != null)
                {
                    Android.Net.Uri downloadUri = FileProvider.GetUriForFile(Application.Context.ApplicationContext, "com.jaldemex.worktaskspro.provider", new Java.IO.File(cameraCapturedImageFile.ToURI()));
                    Intent dataIntent = new Intent();
                    dataIntent.SetData(downloadUri);
                    results = FileChooserParams.ParseResult((int)resultCode, dataIntent);
                }
                message.OnReceiveValue(results);
                message = null;
            }
        }
    }
}
