using System;
using System.Threading;
using System.Threading.Tasks;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    /// <summary>
    /// Interface for checking connectivity to the server.
    /// </summary>
    public interface IConnectivityInfoProvider : IDisposable
    {
        /// <summary>
        /// Querying Server DataSource availability.
        /// </summary>
        /// <returns>true if server DataSource is reachable from current machine.</returns>
        Task<bool> GetConnectivityStatusToServer(ConfigurationData configuration, CancellationToken cancellationToken);
    }
}
