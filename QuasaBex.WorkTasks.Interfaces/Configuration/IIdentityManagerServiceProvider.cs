/*
 * Declares how an identity service client gets an access token from an authorization code, renews
 * it, and checks whether a token has expired; the token methods take the CancellationToken before
 * the configuration.
 */
using System;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IIdentityManagerServiceProvider : IDisposable
    {
        Task<IdentityManagerTokenData> GetAccessTokenUsingAuthorizationCode(CancellationToken cancellationToken, ConfigurationData configuration);

        Task<IdentityManagerTokenData> RenewAccessToken(CancellationToken cancellationToken, ConfigurationData configuration);

        /// <summary>
        /// Takes no configuration or cancellation token, only the server and token strings.
        /// </summary>
        Task<bool> IsTokenExpired(string identityServer, string accessToken); 
    }
}
