/*
 * Fetches the repository list from the server synchronously. Before returning the repositories, it
 * records the server's product version and settings text in the persistence provider. The
 * persistence provider is the only state, and Dispose does nothing.
 */
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using QuasaBex.WorkTasks.ServiceProvider.Resources;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// Implementation of IRepositoryServiceProvider.
    /// </summary>
    public class RepositoryServiceProvider : IRepositoryServiceProvider, IDisposable
    {
        /// <summary>
        /// Written by GetRepositoryList with the product version and settings returned by the
        /// server.
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        public RepositoryServiceProvider(IPersistenceProvider persistenceProvider)
        {
            if (persistenceProvider == null)
            {
                throw new ArgumentNullException(nameof(persistenceProvider), "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Retrieve repository list from server
        /// </summary>
        public IEnumerable<RepositoryData> GetRepositoryList(ConfigurationData configuration)
        {
            // Unlike the queue methods, a null configuration throws ArgumentNullException, not
            // WorkTasksException.
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration), "ConfigurationData cannot be null.");
            }

            try
            {
                // Sent without headers and with a fixed timeout of 60, to ServerPath plus
                // /api/repositories rather than through BuildUrl. Blocking on Result wraps any
                // failure in AggregateException, so even a WorkTasksException raised during the
                // call reaches the generic catch and becomes ServerConnectionFailed.
                var response = Task.Run(() => WebApiCommunication.ExecuteGet(new Uri(configuration.ServerPath + "/api/repositories"), null, default(CancellationToken), 60)).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseValue = Task.Run(() => WebApiCommunication.GetResponseBody(response)).Result;

                    if (string.IsNullOrEmpty(responseValue))
                    {
                        throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
                    }

                    var repositoryResource = JsonConvert.DeserializeObject<RepositoryResource>(responseValue);
                    // A server-level failure throws with the server's code, where the queue
                    // listing would return an empty list.
                    if (repositoryResource.StatusCode != ServiceProviderErrorConstants.RequestSuccess)
                    {
                        throw new WorkTasksException(repositoryResource.StatusCode);
                    }

                    // Each value is stored only when non-empty, so an earlier stored value
                    // survives a response that omits it.
                    if (!string.IsNullOrEmpty(repositoryResource.ProductVersion))
                    {
                        persistenceProvider.SetValue("WorkTasks_ProductVersion", repositoryResource.ProductVersion);
                    }

                    if (!string.IsNullOrEmpty(repositoryResource.Settings))
                    {
                        persistenceProvider.SetValue("WorkTasks_ServerTempSettingsKey", repositoryResource.Settings);
                    }

                    // Copies the repositories into a new list; a missing list makes the
                    // constructor throw, which is wrapped as ServerConnectionFailed.
                    return new List<RepositoryData>(repositoryResource.Repositories);
                }

                // Any non-success HTTP status, 401 and 403 included, is a connection failure.
                throw new WorkTasksException(ServiceProviderErrorConstants.ServerConnectionFailed, response);
            }
            catch (WorkTasksException)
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
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
        }
    }
}
