/*
 * Sends a user's session requests to a web API: registration/authentication, log-off, clearing
 * settings on the server and setting the notification sound. Every request follows the same path:
 * WebApiCommunication builds headers from the cryptography provider and the configuration, builds
 * the URL from a route template, and sends the request with a timeout read from the persistence
 * provider. A success body is parsed as JSON, and it counts only when its StatusCode is
 * Constants.NET_06000118_ACTIONCOMPLETED. All other outcomes become WorkTasksException, except
 * cancellation, which passes through unchanged. The persistence provider is shared state: it
 * supplies the timeout and the connectivity flag, and it receives the offline-support flag after
 * authentication.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Extensions;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using QuasaBex.WorkTasks.ServiceProvider.Resources;

#pragma warning disable 1591

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// Holds no per-call state beyond the two injected providers, so one instance can serve each of
    /// the request methods.
    /// </summary>
    public class UserServiceProvider : IUserServiceProvider, IDisposable
    {
        /// <summary>
        /// Passed into every header build, and cleared by Dispose.
        /// </summary>
        private ICryptographyProvider cryptographyProvider;
        /// <summary>
        /// Key/value store read for "WorkTasks_Timeout" and "WorkTasks_IsConnectedToServer" and
        /// written for "WorkTasks_IsOfflineSupportEnabledFromCentralConfig".
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// The persistence provider is checked first, so when both arguments are null the exception
        /// names persistenceProvider.
        /// </summary>
        public UserServiceProvider(IPersistenceProvider persistenceProvider, ICryptographyProvider cryptographyProvider)
        {
            if (persistenceProvider == null)
            {
                throw new ArgumentNullException(nameof(persistenceProvider), "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;

            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException(nameof(cryptographyProvider), "ICryptoProvider cannot be null.");
            }

            this.cryptographyProvider = cryptographyProvider;
        }

        /// <summary>
        /// POSTs registrationData to the users route and maps the server's reply into a
        /// RegistrationResultData; a null configuration returns null without any request being
        /// made.
        /// </summary>
        public async Task<RegistrationResultData> AuthenticateUser(ConfigurationData configuration, RegistrationData registrationData, CancellationToken cancellationToken)
        {
            if (configuration == null)
            {
                return null;
            }

            try
            {
                var webApiHeaders = WebApiCommunication.CreateWebApiHeaders(cryptographyProvider, configuration);
                var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/users", configuration);
                // Identity-manager configurations always get 120; otherwise the stored
                // "WorkTasks_Timeout" value is used, with 60 as the fallback given to
                // ToIntOrDefault.
                var timeout = configuration.IsArchestraIdentityManager ? 120 : persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60);
                var response = await WebApiCommunication.ExecutePost(new Uri(url), registrationData, webApiHeaders, cancellationToken, timeout);

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);

                    // A success status with no body is still treated as a communication failure,
                    // and the response is attached to the exception.
                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
                    }

                    var responseResource = JsonConvert.DeserializeObject<UserRegistrationResource>(responseBody);

                    // The HTTP status can be a success while the server's own status code reports
                    // a failure, so that code becomes the exception's code.
                    if (responseResource.StatusCode is not Constants.NET_06000118_ACTIONCOMPLETED)
                    {
                        throw new WorkTasksException(responseResource.StatusCode);
                    }

                    // The stored flag is the inverse of the reply: the key is set to "True" only
                    // when the server explicitly reports false, and any other value removes it.
                    if (responseResource.IsOfflineSupportEnabled is false)
                    {
                        persistenceProvider.SetValue("WorkTasks_IsOfflineSupportEnabledFromCentralConfig", true.ToString());
                    }
                    else
                    {
                        persistenceProvider.RemoveValue("WorkTasks_IsOfflineSupportEnabledFromCentralConfig");
                    }

                    // Each right is a bit test on UserRights; for example, with only the FillForms
                    // and Queue bits set, HasFillFormRights and HasQueueRights are true and
                    // HasWorkItemRights is false. The two feature flags count as enabled unless
                    // the server sends an explicit false, and an empty UserName in the reply falls
                    // back to the name that was sent.
                    return new RegistrationResultData
                    {
                        ProductName = responseResource.ProductName,
                        ProductVersion = responseResource.ProductVersion,
                        FarmId = responseResource.FarmId,
                        SessionToken = responseResource.SessionToken,
                        DeviceSubscriptionId = responseResource.DeviceSubscriptionId,
                        HasFillFormRights = ((int)responseResource.UserRights & (int)UserRightCodes.FillForms) is not 0,
                        HasWorkItemRights = ((int)responseResource.UserRights & (int)UserRightCodes.WorkItems) is not 0,
                        HasQueueRights = ((int)responseResource.UserRights & (int)UserRightCodes.Queue) is not 0,
                        BadgeCount = responseResource.BadgeCount,
                        ServiceBusMetadata = responseResource.ServiceBusMetadata,
                        RefreshTokenMetadata = responseResource.RefreshTokenMetadata,
                        AutoLogOffDuration = responseResource.AutoLogOffDuration,
                        IsOfflineSupportEnabled = responseResource.IsOfflineSupportEnabled is not false,
                        IsRefreshOnWorkItemSubmissionEnabled = responseResource.IsRefreshOnWorkItemSubmissionEnabled is not false,
                        Timeout = responseResource.Timeout,
                        UserName = string.IsNullOrEmpty(responseResource.UserName) ? registrationData.UserName : responseResource.UserName,
                    };
                }
                else if (response.StatusCode is HttpStatusCode.Unauthorized)
                {
                    // On a 401, a body that parses as an integer becomes the exception code; for
                    // example, a body of "1234" throws WorkTasksException(1234). Otherwise control
                    // falls through to the generic communication error.
                    var responseBody = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(responseBody) && int.TryParse(responseBody, out int statusCode))
                    {
                        throw new WorkTasksException(statusCode);
                    }
                }
                else if (response.StatusCode is HttpStatusCode.Forbidden)
                {
                    // A 403 gets its own code instead of the generic communication error.
                    throw new WorkTasksException(Constants.NET_06000135_UNAUTHORIZEDAPPLICATION);
                }

                // Reached for any other non-success status, and for a 401 whose body is empty or
                // not numeric.
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
            }
            catch (WorkTasksException)
            {
                // Rethrown as is, so codes set above are not wrapped again by the general catch
                // below.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Cancellation is kept distinct from communication failures so that callers can
                // tell a cancelled request apart from a failed one.
                throw;
            }
            catch (Exception exception)
            {
                // Anything else, such as a JSON parse error or a bad URI, is wrapped with only its
                // message under the communication error code.
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, exception.Message);
            }
        }

        /// <summary>
        /// Sends a DELETE to the log-off route and returns true only when the server reports
        /// NET_06000118_ACTIONCOMPLETED; a null configuration returns false without a request.
        /// Unlike AuthenticateUser, it always uses the stored timeout.
        /// </summary>
        public async Task<bool> LogOffUser(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (configuration == null)
            {
                return false;
            }

            try
            {
                var webApiHeaders = WebApiCommunication.CreateWebApiHeaders(cryptographyProvider, configuration);
                var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/users/logoff", configuration);
                var response = await WebApiCommunication.ExecuteDelete(new Uri(url), webApiHeaders, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
                    }

                    // Only the shared base fields are needed here, since the reply carries just a
                    // status code.
                    var responseResource = JsonConvert.DeserializeObject<AppResourceBase>(responseBody);

                    if (responseResource.StatusCode is not Constants.NET_06000118_ACTIONCOMPLETED)
                    {
                        throw new WorkTasksException(responseResource.StatusCode);
                    }

                    return true;
                }
                else if (response.StatusCode is HttpStatusCode.Unauthorized)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(responseBody) && int.TryParse(responseBody, out int statusCode))
                    {
                        throw new WorkTasksException(statusCode);
                    }
                }

                // Unlike the other methods, this final throw does not attach the response.
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR);
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, exception.Message);
            }
        }

        /// <summary>
        /// Sends a DELETE to the clear route. The connectivity flag is checked before the
        /// null-configuration check, so while offline even a null configuration throws instead of
        /// returning false.
        /// </summary>
        public async Task<bool> ClearSettings(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            // Convert.ToBoolean turns a missing (null) value into false, which counts as offline.
            // A stored value other than "True" or "False" makes it throw a FormatException, which
            // escapes unwrapped because it is raised outside the try block.
            if (Convert.ToBoolean(persistenceProvider.GetValue("WorkTasks_IsConnectedToServer"), CultureInfo.InvariantCulture) is false)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.NoInternetConnectivity);
            }

            if (configuration == null)
            {
                return false;
            }

            try
            {
                var webApiHeaders = WebApiCommunication.CreateWebApiHeaders(cryptographyProvider, configuration);
                var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/users/clear", configuration);
                var response = await WebApiCommunication.ExecuteDelete(new Uri(url), webApiHeaders, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
                    }

                    var responseResource = JsonConvert.DeserializeObject<AppResourceBase>(responseBody);

                    if (responseResource.StatusCode is not Constants.NET_06000118_ACTIONCOMPLETED)
                    {
                        throw new WorkTasksException(responseResource.StatusCode);
                    }

                    return true;
                }
                else if (response.StatusCode is HttpStatusCode.Unauthorized)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);
                    // As in AuthenticateUser, a numeric 401 body becomes the exception code, and
                    // anything else falls through to the generic error below.
                    if (!string.IsNullOrEmpty(responseBody) && int.TryParse(responseBody, out int statusCode))
                    {
                        throw new WorkTasksException(statusCode);
                    }
                }

                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, exception.Message);
            }
        }

        /// <summary>
        /// Sends soundName as the body of a PUT to the notification-sound route and returns true
        /// when the server confirms the action; a null configuration returns false.
        /// </summary>
        public async Task<bool> UpdateNotificationSound(ConfigurationData configuration, string soundName, CancellationToken cancellationToken)
        {
            if (configuration == null)
            {
                return false;
            }

            try
            {
                var webApiHeaders = WebApiCommunication.CreateWebApiHeaders(cryptographyProvider, configuration);
                var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/notificationsound", configuration);
                var response = await WebApiCommunication.ExecutePut(new Uri(url), soundName, webApiHeaders, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await WebApiCommunication.GetResponseBody(response);

                    if (string.IsNullOrEmpty(responseBody))
                    {
                        throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
                    }

                    var responseResource = JsonConvert.DeserializeObject<AppResourceBase>(responseBody);

                    if (responseResource.StatusCode is not Constants.NET_06000118_ACTIONCOMPLETED)
                    {
                        throw new WorkTasksException(responseResource.StatusCode);
                    }

                    return true;
                }

                // This method has no 401 handling, so every non-success status, including 401 and
                // 403, lands here with the response attached.
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, response);
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new WorkTasksException(Constants.NET_06000130_COMMUNICATIONERROR, exception.Message);
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern and tells the garbage collector not to run a
        /// finalizer for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the cryptography reference is released; the persistence provider stays assigned.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                cryptographyProvider = null;
            }
        }
    }
}
