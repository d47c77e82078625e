using System;

namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    /// <summary>
    /// Represents a quick response service
    /// </summary>
    public interface IQRCodeScanner : IDisposable
    {
        /// <summary>
        /// Property to get the instance of Main Activity
        /// </summary>
        Object MainActivity { get; set; }

        /// <summary>
        /// Method to scan the QR Code using mobile devices
        /// </summary>
        string ScanCode();
    }
}
