/*
 * Calls a web API for queue work: one GET that lists queue items, and six PATCH calls that each
 * act on a single work item named by workflow and work item id. Every method follows the same
 * path. It rejects a null configuration, builds headers from the cryptography provider and the
 * configuration, and fills a URL template. It then sends the request with a timeout read from the
 * persistence provider, and maps the HTTP status and the server's own StatusCode field to a return
 * value or a WorkTasksException. The two constructor providers are the only shared state, and
 * Dispose clears the cryptography provider, so every request belongs before Dispose.
 */
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Extensions;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using QuasaBex.WorkTasks.ServiceProvider.Resources;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// Implementation of IQueueServiceProvider.
    /// </summary>
    public class QueueServiceProvider : IQueueServiceProvider, IDisposable
    {
        /// <summary>
        /// Handed to CreateWebApiHeaders on every request; it is the only field Dispose changes,
        /// setting it to null.
        /// </summary>
        private ICryptographyProvider cryptographyProvider;
        /// <summary>
        /// Read on every request for the WorkTasks_Timeout value; Dispose leaves it in place.
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Both providers are required. When both are null the cryptography check runs first, so
        /// the exception names cryptographyProvider.
        /// </summary>
        public QueueServiceProvider(ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException(nameof(cryptographyProvider), "ICryptoProvider cannot be null.");
            }

            this.cryptographyProvider = cryptographyProvider;

            if (persistenceProvider == null)
            {
                throw new ArgumentNullException(nameof(persistenceProvider), "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Retrieves all the queue items.
        /// </summary>
        public async Task<IEnumerable<QueueData>> GetQueueItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            // The null check sits before the try block, so UnknownError reaches the caller as
            // thrown and is never rewrapped by the catch clauses below.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                // Headers are built anew for each call from the configuration passed in, so a
                // changed configuration takes effect on the next request.
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // The template carries only the {entityname} placeholder, which goes to BuildUrl
                // together with the configuration; the listing needs no further substitution.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue", configuration));
                // The timeout is the persisted WorkTasks_Timeout value, with 60 as the default
                // handed to ToIntOrDefault. Every method repeats this lookup, so a newly stored
                // value applies from the next call.
                var response = await WebApiCommunication.ExecuteGet(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                // This listing throws on far fewer failures than the other methods. HTTP errors
                // other than 401 and 403, and a 401 whose body is not an integer, all fall through
                // to the empty list at the end.
                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    // A success status with an empty body still counts as a connection failure,
                    // and the response is attached to the exception.
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var queueResource = JsonConvert.DeserializeObject<QueueResource>(responseValue);
                    // A server StatusCode other than RequestSuccess yields an empty list, so a
                    // refusal and an empty queue both reach the caller as no items.
                    if (queueResource.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        return new List<QueueData>();
                    }

                    // ToList copies the items into a new list. If the JSON held no queue list,
                    // this call throws, and the generic catch turns that into
                    // ServerConnectionFailed.
                    return queueResource.QueueDataList.ToList();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // On 401 the body may carry a numeric error code. For example, a body of "7"
                    // becomes WorkTasksException(7), while an empty or non-numeric body is ignored
                    // here.
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // A 403 maps to error code 135 whatever the body holds.
                    throw new WorkTasksException(135);
                }

                // Reached for statuses other than success, 401 and 403, and for a 401 without a
                // numeric body.
                return new List<QueueData>();
            }
            catch (WorkTasksException)
            {
                // Codes raised inside the try pass through unchanged; without this clause the
                // generic catch below would replace them with ServerConnectionFailed.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Cancellation reaches the caller as TaskCanceledException rather than as a
                // connection failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a JSON parse error or an invalid URI, becomes
                // ServerConnectionFailed carrying only the original message.
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Pick work item.
        /// </summary>
        public async Task<string> PickWorkItemAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken)
        {
            // Pick, recall, put back, move, allocate and change priority share this body and
            // differ only in the URL template and its placeholders. This check stays outside the
            // try, so UnknownError is thrown as is.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // BuildUrl sees the whole template, and Replace then fills {workflow} and
                // {workitemid} in its result with the raw strings, unescaped. For example,
                // workflow W1 and item 42 give a path ending /queue/W1/42/pick. A null argument
                // makes Replace drop the placeholder, leaving an empty path segment.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/pick",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId));

                // The pick goes out as a PATCH with no body argument, under the same persisted
                // timeout as the listing.
                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    // Even on HTTP success the body must be present, because the server's verdict
                    // is inside it.
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    // The body is read as an AppErrorResource whatever the outcome; only
                    // StatusCode and ErrorDescription are used.
                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);

                    // A StatusCode of RequestSuccess skips this block and leads to the
                    // empty-string return below. Otherwise a non-empty ErrorDescription becomes
                    // the result, so a non-empty string means the server declined the pick.
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            return errorDescription;
                        }
                        else
                        {
                            // With no description, the server's own StatusCode becomes the
                            // exception's code.
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A numeric 401 body becomes the exception's code. Any other 401 body is a
                    // connection failure with the response attached, where the listing would
                    // return an empty list.
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // A 403 maps to code 135 here as in every method of this class.
                    throw new WorkTasksException(135);
                }
                else
                {
                    // Every other non-success status, for example 404 or 500, throws
                    // ServerConnectionFailed with the response.
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // Reached only when the server reported RequestSuccess, so an empty string is the
                // success result.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                // Keeps the codes chosen above instead of letting the generic catch overwrite
                // them.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Cancellation passes through unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions surface as ServerConnectionFailed with the original message.
                // This includes a body of literal null, which deserializes to null and fails when
                // StatusCode is read.
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Release a work item for another user to pick up.
        /// </summary>
        public async Task<string> RecallWorkItemAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken)
        {
            // Same flow as the pick against the recall endpoint: an empty string on success, the
            // server's ErrorDescription when it declines, and WorkTasksException for everything
            // else.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // Only {workflow} and {workitemid} are substituted, so this URL differs from the
                // pick URL only in its last segment.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/recall",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId));

                // The recall is sent as a PATCH under the persisted timeout.
                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        // An empty success body means the server's verdict is unknown, so it is
                        // reported as a connection failure.
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // A declined recall returns the server's text rather than throwing, so
                            // callers have to check for a non-empty result.
                            return errorDescription;
                        }
                        else
                        {
                            // A decline without text is raised under the server's code.
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    // A 401 without a numeric body is a connection failure carrying the response.
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new WorkTasksException(135);
                }
                else
                {
                    // Statuses outside success, 401 and 403 end here.
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // An empty string means the server accepted the recall.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wraps unexpected exceptions the same way as the pick.
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Put back the work item to the same queue from we picked up.
        /// </summary>
        public async Task<string> PutBackWorkItemInSameQueueAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken)
        {
            // Same flow as the pick against the putbackinsamequeue endpoint. No queue id is sent,
            // so the target queue is not part of the request.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // For example, workflow W1 and item 42 give a path ending
                // /queue/W1/42/putbackinsamequeue.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/putbackinsamequeue",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId));

                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // Returned text signals that the server refused the put-back.
                            return errorDescription;
                        }
                        else
                        {
                            // A refusal without text is raised under the server's code.
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    // A 401 without a numeric code is a connection failure.
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new WorkTasksException(135);
                }
                else
                {
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // An empty string means the item was put back.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Move work item to different queue.
        /// </summary>
        public async Task<string> MoveWorkItemToDifferentQueueAsync(ConfigurationData configuration, string workflow, string workItemId, string queueId, CancellationToken cancellationToken)
        {
            // Same flow as the pick, with a third path value naming the target queue.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // Three placeholders are filled in turn. For example, workflow W1, item 42 and
                // queue Q7 give a path ending /queue/W1/42/Q7/movetodifferentqueue.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/{queueid}/movetodifferentqueue",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId).Replace("{queueid}", queueId));

                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // Returned text means the server declined the move.
                            return errorDescription;
                        }
                        else
                        {
                            // Without a description, the server's StatusCode is thrown as the
                            // error code.
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new WorkTasksException(135);
                }
                else
                {
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // An empty string means the move was accepted.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Allocate work item to a specific user.
        /// </summary>
        public async Task<string> AllocateQueueItemAsync(ConfigurationData configuration, string workflow, string workItemId, string virtualActorId, CancellationToken cancellationToken)
        {
            // Same flow as the pick; the receiving user is given as a virtual actor id in the
            // path.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // For example, workflow W1, item 42 and actor A5 give a path ending
                // /queue/W1/42/A5/allocate.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/{virtualactorid}/allocate",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId).Replace("{virtualactorid}", virtualActorId));

                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // Returned text means the server declined the allocation.
                            return errorDescription;
                        }
                        else
                        {
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new WorkTasksException(135);
                }
                else
                {
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // An empty string means the allocation was accepted.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        /// <summary>
        /// Change Priority Level
        /// </summary>
        public async Task<string> ChangePriorityLevelAsync(ConfigurationData configuration, string workflow, string workItemId, int priority, CancellationToken cancellationToken)
        {
            // Same flow as the pick; the new priority travels in the path, not in a request body.
            if (configuration == null)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.UnknownError);
            }

            try
            {
                WebApiHeaders headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);

                // priority.ToString() formats with the current culture. For example, 3 gives a
                // path ending /queue/W1/42/3/changepriority, and -1 gives a segment of -1; no
                // range check happens here.
                var uri = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/mobile/queue/{workflow}/{workitemid}/{priority}/changepriority",
                    configuration).Replace("{workflow}", workflow).Replace("{workitemid}", workItemId).Replace("{priority}", priority.ToString()));

                var response = await WebApiCommunication.ExecutePatch(uri, headers, cancellationToken, persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

                if (response.IsSuccessStatusCode)
                {
                    string responseValue = await WebApiCommunication.GetResponseBody(response);
                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var errorResponse = JsonConvert.DeserializeObject<AppErrorResource>(responseValue);
                    if (errorResponse.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        string errorDescription = errorResponse.ErrorDescription;
                        if (!string.IsNullOrEmpty(errorDescription))
                        {
                            // Returned text means the server declined the priority change.
                            return errorDescription;
                        }
                        else
                        {
                            throw new WorkTasksException(errorResponse.StatusCode);
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    string errorResponseValue = await WebApiCommunication.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(errorResponseValue))
                    {
                        int statusCode;
                        if (int.TryParse(errorResponseValue, out statusCode))
                        {
                            throw new WorkTasksException(statusCode);
                        }
                    }

                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new WorkTasksException(135);
                }
                else
                {
                    throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                }

                // An empty string means the new priority was accepted.
                return string.Empty;
            }
            catch (WorkTasksException)
            {
                throw;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, ex.Message);
            }
        }

        public void Dispose()
        {
            // Runs the cleanup in Dispose(bool) and then suppresses finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only this reference is cleared, and neither provider has Dispose called on it.
                // Later calls would hand a null provider to CreateWebApiHeaders. A second Dispose
                // repeats the same assignment.
                cryptographyProvider = null;
            }
        }
    }
}
