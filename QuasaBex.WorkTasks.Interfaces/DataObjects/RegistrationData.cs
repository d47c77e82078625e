/*
 * Carrier of device, operating system, push-notification, account and connection values, with no
 * behavior and no serialization attributes, so any serializer sees the property names exactly as
 * written.
 */
using System;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    public class RegistrationData
    {
        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string DeviceIMEINumber { get; set; }

        public string OSName { get; set; }

        public string OSVersion { get; set; }

        public string OSType { get; set; }

        public string PushNotificationRegistrationId { get; set; }

        public string NotificationSound { get; set; }

        public bool IsBlocked { get; set; }

        /// <summary>
        /// Nullable, so a missing time stays distinct from DateTime.MinValue.
        /// </summary>
        public DateTime? BlockNotificationSendDateTime { get; set; }

        public string Application { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string ProviderName { get; set; }

        public string ConnectionName { get; set; }

        public string SharedAccessSignatureToken { get; set; }

        public string ListenerName { get; set; }

        public string DeviceUICulture { get; set; }
    }
}
