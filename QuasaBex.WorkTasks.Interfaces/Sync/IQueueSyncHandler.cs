/*
 * Declares a disposable handler that syncs queue items and returns the resulting queue data, with
 * cancellation supported.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace QuasaBex.WorkTasks.Interfaces.Sync
{
    public interface IQueueSyncHandler : IDisposable
    {
         Task<IEnumerable<QueueData>> SyncQueueItems(CancellationToken cancellationToken);
    }
}
