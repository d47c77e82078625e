/*
 * Declares asynchronous queue operations: fetching queue items, then acting on one work item named
 * by workflow and work item id strings by picking, recalling, putting back, moving, allocating to
 * a virtual actor or changing priority. Every action returns a string and takes the configuration
 * and a cancellation token.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IQueueServiceProvider : IDisposable
    {
        Task<IEnumerable<QueueData>> GetQueueItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<string> PickWorkItemAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken);

        Task<string> RecallWorkItemAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken);

        Task<string> PutBackWorkItemInSameQueueAsync(ConfigurationData configuration, string workflow, string workItemId, CancellationToken cancellationToken);

        /// <summary>
        /// The target queue is given by queueId; PutBackWorkItemInSameQueueAsync covers the
        /// same-queue case and takes no queue id.
        /// </summary>
        Task<string> MoveWorkItemToDifferentQueueAsync(ConfigurationData configuration, string workflow, string workItemId, string queueId, CancellationToken cancellationToken);

        Task<string> AllocateQueueItemAsync(ConfigurationData configuration, string workflow, string workItemId, string virtualActorId, CancellationToken cancellationToken);

        /// <summary>
        /// Priority is a plain int, and the interface sets no range for it.
        /// </summary>
        Task<string> ChangePriorityLevelAsync(ConfigurationData configuration, string workflow, string workItemId, int priority, CancellationToken cancellationToken);
    }
}
