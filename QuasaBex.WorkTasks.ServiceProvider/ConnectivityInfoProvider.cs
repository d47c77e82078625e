using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.ServiceProvider.Communication;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// The class will provide connectivity info information.
    /// </summary>
    public class ConnectivityInfoProvider : IConnectivityInfoProvider
    {
        /// <summary>
        /// The param will hold the reference of cryptography provider instance.
        /// </summary>
        private ICryptographyProvider cryptographyProvider;

        /// <summary>
        /// The param will hold the reference of log provider instance.
        /// </summary>
        private ILog log;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectivityInfoProvider"/> class.
        /// </summary>
        /// <param name="cryptographyProvider">The cryptography provider instance.</param>
        /// <param name="logProvider">The log provider instance.</param>
        public ConnectivityInfoProvider(ICryptographyProvider cryptographyProvider, ILogProvider logProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptoProvider cannot be null.");
            }

            this.cryptographyProvider = cryptographyProvider;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            this.log = logProvider.GetLogger("ConnectivityInfoProvider");
        }

        /// <summary>
        /// It gets the connectivity status to server, to determine the communication channel for dynamic client setup.
        /// </summary>
        /// <param name="configuration">The configuration data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns true when url successfully connected.</returns>
        public async Task<bool> GetConnectivityStatusToServer(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            // A null configuration throws before the try block, so it reaches the caller instead
            // of becoming false.
            if (configuration == null)
            {
                throw new WorkTasksException(WorkTasksException.ExceptionType.InvalidProcessClientConfigurationData);
            }

            // Every failure inside this block ends as false. The WorkTasksException thrown below
            // for a bad body or a 403 is caught by the first handler and only logged.
            try
            {
                var webApiHeaders = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
                var url = new Uri(WebApiCommunication.BuildUrl("/{entityname}/api/ping", configuration));

                HttpResponseMessage response = await WebApiCommunication.ExecuteGet(url, webApiHeaders, cancellationToken, 60);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await WebApiCommunication.GetResponseBody(response);

                    // A success code alone is not enough. The body must contain this exact text,
                    // compared case-sensitively.
                    if (!responseBody.Contains("Connection successful."))
                    {
                        throw new WorkTasksException(WorkTasksException.ExceptionType.EmptyResponseFromIdentityServer, response);
                    }

                    return true;
                }
                else
                {
                    // A 404 is still reported as connected. Any other failure code except 403
                    // gives false without logging.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return true;
                    }

                    // A 403 is logged through the WorkTasksException handler before false is
                    // returned, rather than returning false silently.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new WorkTasksException(WorkTasksException.ExceptionType.ServerDisconnectedFromProcess, response);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (WorkTasksException exp)
            {
                log.LogError(exp, "Error Details : ");
                return false;
            }
            catch (Exception exp)
            {
                // Anything else, such as a network error, timeout or cancellation, is logged with
                // this message and also gives false.
                log.LogError(exp, "Server Connection Failed");
                return false;
            }
        }

        /// <summary>
        /// The method will do the dispose.
        /// </summary>
        public void Dispose()
        {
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
            if (disposing)
            {
                // After disposal this field is null, and later calls pass null to the header
                // builder.
                this.cryptographyProvider = null;
            }
        }
    }
}
