/*
 * Renews a shared access signature token by posting the request data to a fixed path under the
 * service URL and deserializing the JSON reply into TokenData. Every failure reaches the caller as
 * a WorkTasksException with SystemUnavailable.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// Represents an ServiceBusTokenHandler for shared access signature tokens.
    /// </summary>
    public class SharedAccessSignatureServiceBusTokenHandler : IServiceBusTokenHandler
    {
        public async Task<TokenData> RenewToken(string serviceUrl, 
            ServiceBusTokenRequestData serviceBusTokenRequestData,
            CancellationToken cancellationToken)
        {
            try
            {
                // The path is joined by plain concatenation, so a serviceUrl ending in a slash
                // produces a doubled slash.
                HttpResponseMessage response =
                    await WebApiCommunication.ExecutePost(new Uri(serviceUrl + "/api/servicebustoken" ), serviceBusTokenRequestData, null, cancellationToken, 60);

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await WebApiCommunication.GetResponseBody(response);

                    // A successful status with an empty body counts as unavailability instead of
                    // yielding a null token.
                    if (string.IsNullOrEmpty(responseString))
                        throw new WorkTasksException(WorkTasksErrorCode.SystemUnavailable, response);
                    
                    return  JsonConvert.DeserializeObject<TokenData>(responseString);
                }

                throw new WorkTasksException(WorkTasksErrorCode.SystemUnavailable, response);
            }
            catch (WorkTasksException)
            {
                // Rethrown unchanged so exceptions raised above keep their response instead of
                // being wrapped twice.
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions, such as a malformed URL, bad JSON or cancellation, are wrapped
                // with only their message kept.
                throw new WorkTasksException(WorkTasksErrorCode.SystemUnavailable, exception.Message);
            }
        }
    }
}
