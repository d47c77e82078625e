using System.Diagnostics;
using QuasaBex.WorkTasks.Interfaces.Configuration;

namespace QuasaBex.WorkTasks.Framework.Configuration
{
    /// <summary>
    /// Device Information Provider
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class DeviceInfoProviderBase : IDeviceInfoProvider
    {
        /// <summary>
        /// Gets Device Name
        /// </summary>
        public abstract string DeviceName { get; }

        /// <summary>
        /// Gets Device Id
        /// </summary>
        public abstract string DeviceId { get; }

        /// <summary>
        /// Gets Device OS Version
        /// </summary>
        public abstract string OSVersion { get; }

        /// <summary>
        /// Gets Device OS Type
        /// </summary>
        public abstract string OSType { get; }

        /// <summary>
        /// Gets Device OS Name
        /// </summary>
        public abstract string OSName { get; }

        /// <summary>
        /// Gets Device Push Notification Token
        /// </summary>
        public abstract string PushNotificationToken { get; }

        /// <summary>
        /// Gets Database Path
        /// </summary>
        public abstract string DatabasePath { get; }

        /// <summary>
        /// Total Available Memory in bytes available in the Device
        /// </summary>
        public abstract long TotalAvailableMemory { get; }

        /// <summary>
        /// Sets badge count for ios device
        /// </summary>
        /// <param name="badgeCount">Badge Count</param>
        public abstract void SetBadgeCount(int badgeCount);

        /// <summary>
        /// Clear badge count for ios device
        /// </summary>
        public abstract void ClearBadgeCount();

        /// <summary>
        /// Show status bar on top on ios device
        /// </summary>
        public abstract void ShowStatusBar();

        /// <summary>
        /// Plays notification sound
        /// </summary>
        /// <param name="tone">input for identifying sound type</param>
        public abstract void PlayNotificationSound(string tone);
    }
}
