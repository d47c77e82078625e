namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    /// <summary>
    /// Interface to abstract device specific information from platform specific implementation.
    /// </summary>
    public interface IDeviceInfoProvider
    {
        #region Properties

        string DeviceName { get; }

        string DeviceId { get; }

        string OSVersion { get; }

        string OSType { get; }

        string OSName { get; }

        string PushNotificationToken { get; }

        /// <summary>
        /// Location of the local database file on this device.
        /// </summary>
        string DatabasePath { get; }

        long TotalAvailableMemory { get; }

        #endregion
        /// <summary>
        /// At Runtime, we want to show the Badge Count on the Home Screen icon.
        /// This is useful for connection where we do not have push notification capability.
        /// </summary>
        /// <param name="badgeCount">Badge count to be displayed</param>
        void SetBadgeCount(int badgeCount);

        /// <summary>
        /// At Runtime, we want to clear off the badge without waiting for revalidating credential with custom registration app.
        /// </summary>
        void ClearBadgeCount();

        /// <summary>
        /// Called when sync happens after resume.
        /// As setting status bar hidden and show status bar leads to delayed response, this method is called.
        /// </summary>
        void ShowStatusBar();

        /// <summary>
        /// Plays the given notification tone on the device.
        /// </summary>
        void PlayNotificationSound(string tone);
    }
}
