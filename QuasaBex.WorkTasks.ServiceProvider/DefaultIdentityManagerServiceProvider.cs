/*
 * Obtains and renews OAuth tokens and checks access tokens for the identity manager. The two token
 * methods share one flow: build form fields from ConfigurationData by client type, post them to
 * one of three token endpoints picked from IdentityServerUrl, and deserialize a non-empty success
 * body into IdentityManagerTokenData. RenewAccessToken posts configuration.RefreshToken and, for
 * clients with a CodeVerifier, also configuration.AccessToken. IsTokenExpired downloads the
 * server's OpenID discovery document and checks a JWT's signature and lifetime against its signing
 * keys. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.ServiceProvider.Communication;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// The class will provide methods properties and events to interact with identity manager services.
    /// </summary>
    public class DefaultIdentityManagerServiceProvider : IIdentityManagerServiceProvider
    {
        /// <summary>
        /// The method gets an access token using authorization code.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="configuration">The configuration data.</param>
        /// <returns>Returns access token route.</returns>
        public async Task<IdentityManagerTokenData> GetAccessTokenUsingAuthorizationCode(
            CancellationToken cancellationToken,
            ConfigurationData configuration)
        {
            if (configuration == null)
            {
                // A null configuration yields a null result instead of an exception, so callers
                // must check the returned token data for null.
                return null;
            }

            // Exactly one of the three branches below assigns this, and IsAzureActiveDirectory is
            // tested first. So an Azure AD configuration never sends client_secret or
            // code_verifier, even if both are set.
            Dictionary<string, string> arguments;

            if (configuration.IsAzureActiveDirectory)
            {
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "client_id", configuration.ClientId },
                    { "code", configuration.AuthorizationCode },
                    { "redirect_uri", configuration.ApplicationRedirectionPath }
                };
            }
            else if (string.IsNullOrEmpty(configuration.CodeVerifier))
            {
                // An empty or null CodeVerifier marks a confidential client, which proves itself
                // with client_secret instead of a PKCE verifier.
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "client_id", configuration.ClientId },
                    { "client_secret", configuration.ClientSecret },
                    { "code", configuration.AuthorizationCode },
                    { "redirect_uri", configuration.ApplicationRedirectionPath }
                };
            }
            else
            {
                // A PKCE client sends code_verifier in place of client_secret. The server checks
                // it against the challenge sent when the authorization code was issued.
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "client_id", configuration.ClientId },
                    { "code_verifier", configuration.CodeVerifier },
                    { "code", configuration.AuthorizationCode },
                    { "redirect_uri", configuration.ApplicationRedirectionPath }
                };
            }

            try
            {
                HttpResponseMessage response;

                if (configuration.IsAzureActiveDirectory)
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/token"), new FormUrlEncodedContent(arguments), cancellationToken, 60);
                }
                else if (configuration.IdentityServerUrl.StartsWith("https://signin."))
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/oauth/token"), new FormUrlEncodedContent(arguments), cancellationToken, 300);
                }
                else
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/connect/token"), new FormUrlEncodedContent(arguments), cancellationToken, 300);
                }

                // A success status with a non-empty body is the only path that returns token data.
                // Every other outcome ends in an exception.
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await WebApiCommunication.GetResponseBody(response);

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, response);
                    }

                    return JsonConvert.DeserializeObject<IdentityManagerTokenData>(responseBody);
                }

                // A non-success status raises the same exception type as an empty body. The catch
                // below rethrows it unchanged, so callers cannot tell the two cases apart by type.
                throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, response);
            }
            catch (WorkTasksException)
            {
                // WorkTasksException and TaskCanceledException pass through untouched.
                // Cancellation and timeouts therefore reach the caller as themselves, not wrapped.
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exp)
            {
                // Any other failure is wrapped with only the original message, dropping its stack
                // trace. Examples are a malformed URI, a transport error, or JSON that does not
                // match IdentityManagerTokenData.
                throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, exp.Message);
            }
        }

        /// <summary>
        /// The method get renewing the access token.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="configuration">The configuration data.</param>
        /// <returns>Returns a new access token.</returns>
        public async Task<IdentityManagerTokenData> RenewAccessToken(
            CancellationToken cancellationToken,
            ConfigurationData configuration)
        {
            if (configuration == null)
            {
                return null;
            }

            // Same three client types as the authorization-code flow. The grant is refresh_token,
            // and no authorization code or redirect path is sent.
            Dictionary<string, string> arguments;

            if (configuration.IsAzureActiveDirectory)
            {
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", configuration.ClientId },
                    { "refresh_token", configuration.RefreshToken }
                };
            }
            else if (string.IsNullOrEmpty(configuration.CodeVerifier))
            {
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", configuration.ClientId },
                    { "client_secret", configuration.ClientSecret },
                    { "refresh_token", configuration.RefreshToken }
                };
            }
            else
            {
                // Scenario : CodeVerifier has a value but not a confidential client
                // We need to send the client id, the refresh token and the previous access token to receive a new token.
                arguments = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", configuration.ClientId },
                    { "refresh_token", configuration.RefreshToken },
                    { "previous_token", configuration.AccessToken }
                };
            }

            try
            {
                HttpResponseMessage response;

                // Endpoint choice and timeouts match GetAccessTokenUsingAuthorizationCode exactly;
                // a change to one should be mirrored in the other.
                if (configuration.IsAzureActiveDirectory)
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/token"), new FormUrlEncodedContent(arguments), cancellationToken, 60);
                }
                else if (configuration.IdentityServerUrl.StartsWith("https://signin."))
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/oauth/token"), new FormUrlEncodedContent(arguments), cancellationToken, 300);
                }
                else
                {
                    response = await WebApiCommunication.ExecutePost(new Uri(configuration.IdentityServerUrl + "/connect/token"), new FormUrlEncodedContent(arguments), cancellationToken, 300);
                }

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await WebApiCommunication.GetResponseBody(response);

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, response);
                    }

                    return JsonConvert.DeserializeObject<IdentityManagerTokenData>(responseBody);
                }
                else
                {
                    // Unlike the authorization-code flow, a rejected refresh is reported as
                    // RefreshTokenFailed. Callers can use this to tell a refused refresh from a
                    // missing response.
                    throw new WorkTasksException(WorkTasksException.ExceptionType.RefreshTokenFailed, response);
                }
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exp)
            {
                // Unexpected errors are wrapped as EmptyResponseFromIdentityServer, as in the
                // authorization-code flow, not as RefreshTokenFailed.
                throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, exp.Message);
            }
        }

        /// <summary>
        /// The method validates the token's signature and lifetime.
        /// </summary>
        /// <param name="identityServer">The identity server name.</param>
        /// <param name="accessToken">The access token to be validated.</param>
        /// <returns>Returns true when the token passes validation.</returns>
        public async Task<bool> IsTokenExpired(string identityServer, string accessToken)
        {
            // An empty token or server returns false without any network call. The method returns
            // result.IsValid, so true means the token passed the signature and lifetime checks.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(identityServer))
            {
                return false;
            }

            // Load OpenId configuration
            // HTTPS is required unless the configured identity server itself is plain HTTP.
            var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(identityServer + "/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever { RequireHttps = identityServer.StartsWith("https", StringComparison.OrdinalIgnoreCase) });
            // Fetches the discovery document and its signing keys. This part sits outside any
            // try/catch, so network or parse failures propagate to the caller.
            var config = await configurationManager.GetConfigurationAsync().ConfigureAwait(false);

            // Configure validation rules
            var validationParameters = new TokenValidationParameters
            {
                ValidateAudience = false,
                ValidateIssuer = false,
                IssuerSigningKeyResolver = (token, securityToken, identifier, parameters) => config.SigningKeys,
                ValidateLifetime = true
            };

            // The resolver ignores the token's key identifier and offers every key from discovery.
            // Audience and issuer are not checked, so only the signature and the expiry and
            // not-before times decide the result.
            var handler = new JwtSecurityTokenHandler();
            var result = await handler.ValidateTokenAsync(accessToken, validationParameters).ConfigureAwait(false);

            return result.IsValid;
        }

        /// <summary>
        /// The method will do the dispose.
        /// </summary>
        public void Dispose()
        {
            // The class holds no fields, so Dispose(bool) has nothing to release. The call pair
            // just follows the standard dispose pattern.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The method will do the dispose.
        /// </summary>
        /// <param name="disposing">indicates the dispose call is invoked by user
        /// and any referenced object/exposed method can be accessed.</param>
        private void Dispose(bool disposing)
        {
        }
    }
}
