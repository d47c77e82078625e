/*
 * Carries plain settable values with no logic of its own, so each property holds its type's
 * default (null for strings and the repository list, Guid.Empty for the Guids, false for the
 * flags) until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// The server, account and sign-in values a service provider call works with.
    /// </summary>
    [DebuggerNonUserCode]
    public class ConfigurationData
    {
        public string ServerPath { get; set; }

        public IEnumerable<RepositoryData> RepositoryList { get; set; }

        public string Repository { get; set; }

        public string Provider { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// SessionToken and DeviceSubscriptionId are non-nullable Guids, so an unset value reads as
        /// Guid.Empty rather than null.
        /// </summary>
        public Guid SessionToken { get; set; }

        public string DeviceId { get; set; }

        public Guid DeviceSubscriptionId { get; set; }

        public string SharedAccessSignatureToken { get; set; }

        public string ListenerName { get; set; }

        public string ProductVersion { get; set; }

        public string IdentityServerUrl { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string CodeVerifier { get; set; }

        public string AuthorizationCode { get; set; }

        public string ApplicationRedirectionPath { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// The two identity flags are set independently; nothing here stops both being true.
        /// </summary>
        public bool IsAzureActiveDirectory { get; set; }

        public bool IsArchestraIdentityManager { get; set; }
    }
}
