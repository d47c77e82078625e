using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using System;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.SecurityProvider.Droid
{
    /// <summary>
    /// The values of the signed-in user's session. The security service fills an instance from the
    /// stored settings (at a log-on, and again after a restart) and keeps it while the app runs; the
    /// values the interface leaves read-only are set by the security service only.
    /// </summary>
    public class UserSession : IUserSession
    {
        #region Properties

        /// <summary>
        /// Gets the address of the Work Tasks server, as the user typed it.
        /// </summary>
        public string ServerPath { get; internal set; }

        /// <summary>
        /// Gets the repositories the server offered, each with its sign-in providers.
        /// </summary>
        public IEnumerable<RepositoryData> RepositoryList { get; internal set; }

        /// <summary>
        /// Gets the instance name of the chosen repository.
        /// </summary>
        public string Repository { get; internal set; }

        /// <summary>
        /// Gets the instance name of the chosen sign-in provider.
        /// </summary>
        public string Provider { get; internal set; }

        /// <summary>
        /// Gets the name of the signed-in user.
        /// </summary>
        public string UserName { get; internal set; }

        /// <summary>
        /// Gets or sets the session token; Guid.Empty when nobody is signed in.
        /// </summary>
        public Guid SessionToken { get; set; }

        /// <summary>
        /// Gets the device identifier sent with the log-on.
        /// </summary>
        public string DeviceId { get; internal set; }

        /// <summary>
        /// Gets the subscription the server made for this device and user.
        /// </summary>
        public Guid DeviceSubscriptionId { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the user may fill forms.
        /// </summary>
        public bool UserCanFillForm { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the user may view work items.
        /// </summary>
        public bool UserCanViewWorkItems { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the user may work with queues.
        /// </summary>
        public bool UserCanViewQueue { get; internal set; }

        /// <summary>
        /// Gets or sets the form the user lands on, or null when there is none.
        /// </summary>
        public FillFormData LandingInstanceForm { get; set; }

        /// <summary>
        /// Gets the shared access signature of the service bus listener.
        /// </summary>
        public string SharedAccessSignatureToken { get; internal set; }

        /// <summary>
        /// Gets the refresh token that renews the shared access signature.
        /// </summary>
        public string SharedAccessSignatureRefreshToken { get; internal set; }

        /// <summary>
        /// Gets the address of the service that renews the shared access signature.
        /// </summary>
        public string SharedAccessSignatureTokenRenewalService { get; internal set; }

        /// <summary>
        /// Gets or sets when the shared access signature was made (UTC).
        /// </summary>
        public DateTime SharedAccessSignatureGeneratedDateTime { get; set; }

        /// <summary>
        /// Gets the client secret sent with a renewal of the shared access signature.
        /// </summary>
        public string SharedAccessSignatureClientSecret { get; internal set; }

        /// <summary>
        /// Gets the name of the key the shared access signature is made with.
        /// </summary>
        public string SharedAccessSignatureKeyName { get; internal set; }

        /// <summary>
        /// Gets the value of the key the shared access signature is made with.
        /// </summary>
        public string SharedAccessSignatureKeyValue { get; internal set; }

        /// <summary>
        /// Gets the name of the service bus.
        /// </summary>
        public string ServiceBusName { get; internal set; }

        /// <summary>
        /// Gets the name of the service bus listener.
        /// </summary>
        public string ListenerName { get; internal set; }

        /// <summary>
        /// Gets or sets when the last sync started (UTC).
        /// </summary>
        public DateTime LastSyncDateTime { get; set; }

        /// <summary>
        /// Gets or sets the product version the server reported.
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether data is kept for offline use.
        /// </summary>
        public bool IsOfflineSupportEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the inbox is refreshed from the server after a
        /// work item was acted on.
        /// </summary>
        public bool IsRefreshOnWorkItemSubmissionEnabled { get; set; }

        /// <summary>
        /// Gets or sets the access token of the identity server (single sign-on only).
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user signed in at the identity server.
        /// </summary>
        public bool IsMelnovoConnect { get; set; }

        /// <summary>
        /// Gets or sets the refresh token of the identity server (single sign-on only).
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Gets or sets the caption of the fill form list.
        /// </summary>
        public string FillFormLabel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the identity server is an Azure Active Directory.
        /// </summary>
        public bool IsAzureActiveDirectory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the identity server is an identity manager.
        /// </summary>
        public bool IsArchestraIdentityManager { get; set; }

        /// <summary>
        /// Gets or sets the content (Base64) of the attachment being viewed; kept in memory only.
        /// </summary>
        public string AttachmentFileData { get; set; }

        #endregion
    }
}
