using System;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.Forms;

namespace QuasaBex.WorkTasks.Forms.Droid
{
    /// <summary>
    /// Reads NFC tags through the main activity, which raises every tag it is handed through
    /// <see cref="INotifyResponseReceived"/>; a scan answers with the text of the next tag found.
    /// </summary>
    public sealed class RFIDReader : IRFIDReader
    {
        private readonly object scanLock = new object();

        private INotifyResponseReceived scanSource;

        private TaskCompletionSource<string> pendingScan;

        /// <summary>
        /// Gets or sets the main activity; it raises the tags (set by the activity on create).
        /// </summary>
        public object MainActivity { get; set; }

        /// <summary>
        /// Waits for the next tag the main activity raises and answers with its text: null for an
        /// NDEF tag that is not plain text. Calls made while a scan waits share its answer.
        /// </summary>
        public Task<string> ScanCode()
        {
            lock (this.scanLock)
            {
                if (this.pendingScan == null)
                {
                    // Continuations run off the UI thread that raises the tag.
                    this.pendingScan = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    this.scanSource = (INotifyResponseReceived)this.MainActivity;
                    this.scanSource.OnResponseReceived += this.OnResponseReceived;
                }

                return this.pendingScan.Task;
            }
        }

        /// <summary>
        /// Ends a waiting scan as cancelled.
        /// </summary>
        public void Dispose()
        {
            this.EndScan()?.TrySetCanceled();
            GC.SuppressFinalize(this);
        }

        private void OnResponseReceived(object sender, RFIDResponseEventArgs e)
        {
            if (e.EventType == RFIDResponseEventType.TagFound)
            {
                this.EndScan()?.TrySetResult(e.Response);
            }
        }

        /// <summary>
        /// Stops listening and hands back the waiting scan, if any.
        /// </summary>
        private TaskCompletionSource<string> EndScan()
        {
            lock (this.scanLock)
            {
                var scan = this.pendingScan;
                if (scan != null)
                {
                    this.scanSource.OnResponseReceived -= this.OnResponseReceived;
                    this.scanSource = null;
                    this.pendingScan = null;
                }

                return scan;
            }
        }
    }
}
