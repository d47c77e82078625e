/*
 * Describes the state a signed-in session exposes: server and repository selection, user and
 * device identity, permission flags, shared-access-signature credentials, and sync and login
 * settings. Most members are read-only here, while a writable subset, including the session token,
 * sync time, access and refresh tokens and several feature flags, can be changed by any holder of
 * the interface.
 */
using System;
using System.Collections.Generic;
using QuasaBex.WorkTasks.Interfaces.DataObjects;


namespace QuasaBex.WorkTasks.Interfaces.Security
{
    public interface IUserSession
    {
        string ServerPath { get; }

        /// <summary>
        /// Exposed as a sequence, so this contract offers enumeration but no add or remove.
        /// </summary>
        IEnumerable<RepositoryData> RepositoryList { get; }

        string Repository { get; }

        string Provider { get; }

        string UserName { get; }

        Guid SessionToken { get; set; }

        string DeviceId { get; }

        Guid DeviceSubscriptionId { get; }

        bool UserCanFillForm { get; }

        bool UserCanViewWorkItems { get; }

        bool UserCanViewQueue { get; }

        FillFormData LandingInstanceForm { get; set; }

        string SharedAccessSignatureToken { get; }

        string SharedAccessSignatureRefreshToken { get; }

        string SharedAccessSignatureTokenRenewalService { get; }

        /// <summary>
        /// Writable, although the token values declared beside it are get-only.
        /// </summary>
        DateTime SharedAccessSignatureGeneratedDateTime { get; set; }

        string SharedAccessSignatureClientSecret { get; }

        string SharedAccessSignatureKeyName { get; }

        string SharedAccessSignatureKeyValue { get; }

        string ServiceBusName { get; }

        string ListenerName { get; }

        DateTime LastSyncDateTime { get; set; }

        string ProductVersion { get; set; }

        bool IsOfflineSupportEnabled { get; set; }

        bool IsRefreshOnWorkItemSubmissionEnabled { get; set; }

        string AccessToken { get; set; }

        bool IsMelnovoConnect { get; set; }

        string RefreshToken { get; set; }

        string FillFormLabel { get; set; }

        bool IsAzureActiveDirectory { get; set; }

        bool IsArchestraIdentityManager { get; set; }

        string AttachmentFileData { get; set; }
    }
}
