/*
 * Integer status codes for service calls, covering connectivity, device registration and
 * subscription, licensing, sessions and tokens, rights, work item updates and lookups. Most values
 * run upward from 110. The set mixes failures with non-failures such as RequestSuccess and
 * LookupNotModified, so being listed here does not make a code an error.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.ErrorConstants
{
    /// <summary>
    /// Constants for service proxies Error codes
    /// </summary>
    [DebuggerNonUserCode]
    public static class ServiceProviderErrorConstants
    {
        /// <summary>
        /// Zero is the default int, so a status variable that was never assigned reads as no
        /// connectivity.
        /// </summary>
        public const int NoInternetConnectivity = 0;
        public const int InvalidServerPath = 99;
        public const int UnknownError = 100;
        public const int DeviceRegistrationInfoNotFound = 110;
        public const int FailToSaveDeviceRegistrationInfo = 111;
        public const int DeviceSubscriptionInfoNotFound = 112;
        public const int FailToSaveDeviceSubscriptionInfo = 113;
        public const int UserIdPasswordProviderWrong = 114;
        public const int IsNotValidMobileUser = 115;
        public const int ErrorWhileRetrieveDeviceRegInfo = 116;
        public const int ErrorWhileRetrieveDeviceSubsInfo = 117;
        /// <summary>
        /// Success is 118, not zero, so callers cannot test for success by comparing with zero.
        /// </summary>
        public const int RequestSuccess = 118;
        public const int InvalidSessionToken = 119;
        public const int MobileLicenseIsNotActivatedAtServer = 120;
        public const int TotalNumberOfUserLicenseExceed = 121;
        public const int DeviceBlocked = 122;
        public const int RequestDataNullOrEmpty = 123;
        public const int VirtualActorDisabled = 124;
        public const int IsCoreLicenseValid = 125;
        public const int ErrorWhileUpdateWorkItem = 126;
        public const int ServiceNotAvailable = 127;
        public const int UserBasedLicenseViolation = 128;
        public const int CoreLicenseDEActivated = 129;
        public const int ServerConnectionFailed = 130;
        public const int NoFillFormRights = 131;
        public const int CannotActOnWorkItem = 133;
        public const int SettingsNotCleared = 134;
        public const int UnableToAcquireLicense = 135;
        public const int LookupNotModified = 138;
        public const int ItemInConflict = 139;
        public const int UserCannotFillFormOrViewWorkItems = 142;
        public const int ConnectionTimedOut = 144;
        /// <summary>
        /// 150 and 151 stand apart from the 110 to 144 run; 143 and 145 to 149 are unused here, and
        /// 145 to 148 are form geolocation codes.
        /// </summary>
        public const int TokenExpired = 150;
        public const int InvalidServerPathWorkTasksProPlus = 151;
    }
}
