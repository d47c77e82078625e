using System;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Server reply to registration: session token, rights flags, service bus and token data, and
    /// client policy settings.
    /// </summary>
    [DebuggerNonUserCode]
    public class RegistrationResultData
    {
        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        public string FarmId { get; set; }

        public Guid SessionToken { get; set; }

        public Guid DeviceSubscriptionId { get; set; }

        public int BadgeCount { get; set; }

        /// <summary>
        /// Does this user have Fill Form Rights.
        /// This is true if we have Invokable Forms.
        /// </summary>        
        public bool HasFillFormRights { get; set; }

        public bool HasWorkItemRights { get; set; }

        public bool HasQueueRights { get; set; }

        /// <summary>
        /// This is used for registration of device with service bus.
        /// </summary>
        public ServiceBusData ServiceBusMetadata { get; set; }

        /// <summary>
        /// This is used to pass the OAuth or Shared Identity Authentication Token.
        /// </summary>
        public TokenData RefreshTokenMetadata { get; set; }

        /// <summary>
        /// Units are not fixed here; the consumer of this value decides them.
        /// </summary>
        public int AutoLogOffDuration { get; set; }

        public bool IsOfflineSupportEnabled { get; set; }

        public bool IsRefreshOnWorkItemSubmissionEnabled { get; set; }
        
        /// <summary>
        /// Nullable so that "not supplied" can be told apart from zero.
        /// </summary>
        public int? Timeout { get; set; }

        public string UserName { get; set; }
    }
}
