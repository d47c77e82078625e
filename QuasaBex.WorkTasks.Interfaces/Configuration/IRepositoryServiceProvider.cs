using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    /// <summary>
    /// Returns a plain sequence rather than a task and takes no cancellation token.
    /// </summary>
    public interface IRepositoryServiceProvider : IDisposable
    {
        IEnumerable<RepositoryData> GetRepositoryList(ConfigurationData configuration);
    }
}
