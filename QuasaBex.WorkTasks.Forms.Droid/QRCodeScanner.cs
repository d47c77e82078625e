using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using QuasaBex.WorkTasks.Interfaces.Forms;

namespace QuasaBex.WorkTasks.Forms.Droid
{
    /// <summary>
    /// Scans QR codes with the device's scanner app: the scan intent is started through the main
    /// activity, whose activity result carries the code read.
    /// </summary>
    public sealed class QRCodeScanner : IQRCodeScanner
    {
        /// <summary>
        /// The scan intent action and the result extra holding the text read.
        /// </summary>
        private const string ScanAction = "com.google.zxing.client.android.SCAN";
        private const string ScanResultExtra = "SCAN_RESULT";

        /// <summary>
        /// Request code of the scan; 1 and 2 are the chrome client's file and camera choosers.
        /// </summary>
        private const int ScanRequestCode = 3;

        /// <summary>
        /// Gets or sets the main activity that starts the scan (set by the activity on create).
        /// </summary>
        public object MainActivity { get; set; }

        /// <summary>
        /// Starts the scanner app and blocks until it returns, so it must not be called on the UI
        /// thread that delivers the result. Answers with the code read, or null when the scan was
        /// cancelled or no app can scan.
        /// </summary>
        public string ScanCode()
        {
            var activity = (QuasaBex.WorkTasks.Droid.MainActivity)this.MainActivity;
            var intent = new Intent(QRCodeScanner.ScanAction);

            // MainActivity swallows a missing target activity, which would leave the scan waiting.
            if (intent.ResolveActivity(activity.PackageManager) == null)
            {
                return null;
            }

            var scan = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            activity.StartActivity(intent, QRCodeScanner.ScanRequestCode, (requestCode, resultCode, data) =>
            {
                scan.TrySetResult(resultCode == Result.Ok && data != null ? data.GetStringExtra(QRCodeScanner.ScanResultExtra) : null);
            });

            return scan.Task.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
