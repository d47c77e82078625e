/*
 * Integer error codes for device and form failures: camera, NFC, form availability, QR scanning
 * and geolocation.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.ErrorConstants
{
    /// <summary>
    /// Constants for Iform Error codes
    /// </summary>
    [DebuggerNonUserCode]
    public static class FormsErrorConstants
    {
        /// <summary>
        /// These fill gaps in ServiceProviderErrorConstants, for example 132 between 131 and 133,
        /// so the two sets share no value.
        /// </summary>
        public const int CameraAppDisabled = 132;
        /// <summary>
        /// 137, and 136 below, are also SQLiteErrorConstants.DatabaseCreationFailed and
        /// UnableToOpenConnection, so a raw number only means something together with its class.
        /// </summary>
        public const int CameraPermissionDenied = 137;
        public const int NearFieldCommunicationDisabled = 136;
        public const int FormUnavailable = 140;
        public const int InvalidQRCodeScanned = 141;
        public const int GeolocationAccessDenied = 145;
        public const int GeolocationErrorUnknown = 146;
        public const int GeolocationUnavailable = 147;
        public const int GeolocationTimeout = 148;
    }
}
