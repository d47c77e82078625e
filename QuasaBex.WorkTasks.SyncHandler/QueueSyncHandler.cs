namespace QuasaBex.WorkTasks.SyncHandler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;

    /// <summary>
    /// Queue sync handler implementation class.
    /// </summary>
    public class QueueSyncHandler : IQueueSyncHandler
    {
        /// <summary>
        /// The security service
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The queue service provider
        /// </summary>
        private IQueueServiceProvider queueServiceProvider;

        private ICacheProvider cacheProvider;
        private ILog log;
        /// <summary>
        /// Both DAOs come from the factory in the constructor and are owned by this handler:
        /// Dispose disposes them.
        /// </summary>
        private IDao<QueueData> queueDao;
        private IDao<QueueWorkItemData> queueWorkItemDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueSyncHandler" /> class.
        /// Constructor with dependencies.
        /// </summary>
        /// <param name="daoFactory">IDao factory for queue data and queue work item data.</param>
        /// <param name="securityService">The security service.</param>
        /// <param name="queueServiceProvider">The queue service provider.</param>
        /// <param name="cacheProvider">Representing a cache provider.</param>
        /// <param name="logProvider">Representing a log provider.</param>
        /// <exception cref="ArgumentNullException">
        /// IDao factory cannot be null.
        /// or
        /// ISecurityService cannot be null.
        /// or
        /// IQueueServiceProvider cannot be null.
        /// </exception>
        public QueueSyncHandler(IDaoFactory daoFactory, ISecurityService securityService, IQueueServiceProvider queueServiceProvider, ICacheProvider cacheProvider, ILogProvider logProvider)
        {
            if (null == daoFactory)
            {
                throw new ArgumentNullException("daoFactory");
            }
            this.queueWorkItemDao = daoFactory.CreateDao<QueueWorkItemData>();
            this.queueDao = daoFactory.CreateDao<QueueData>();

            if (null == securityService)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }
            else
            {
                this.securityService = securityService;
            }
            if (null == queueServiceProvider)
            {
                throw new ArgumentNullException("queueServiceProvider", "IQueueServiceProvider cannot be null.");
            }
            else
            {
                this.queueServiceProvider = queueServiceProvider;
            }
            if (null == cacheProvider)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }
            else
            {
                this.cacheProvider = cacheProvider;
            }
            if (null == logProvider)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }
            else
            {
                this.log = logProvider.GetLogger("QueueSyncHandler");
            }
        }

        /// <summary>
        /// Syncs the queue items.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        public async Task<IEnumerable<QueueData>> SyncQueueItems(CancellationToken cancellationToken)
        {
            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();

            this.log.LogInformation("Getting queue data list from server {0}", configurationData.ServerPath);

            // The server is queried before any local data is deleted, so a failed or cancelled
            // request leaves the stored queues and work items in place.
            IEnumerable<QueueData> queues = await this.queueServiceProvider.GetQueueItemsAsync(configurationData, cancellationToken);

            // Queue work items are cleared even when the server returns null or no queues, so the
            // local work item table then ends empty.
            await this.DeleteQueueWorkItemsInDatabase(cancellationToken);
            if (null != queues && queues.Any())
            {
                foreach (var data in queues)
                {
                    foreach (var workItem in data.WorkItemDataList ?? Enumerable.Empty<QueueWorkItemData>())
                    {
                        // Each work item is tagged with the Id of the queue it came in. For
                        // example, a queue with Id 7 holding three items gives three rows with
                        // QueueId 7.
                        workItem.QueueId = data.Id;
                    }
                    // Inserted one queue at a time; a queue with a null or empty work item list
                    // adds no rows.
                    await this.InsertQueueWorkItemsInDatabase(data.WorkItemDataList, cancellationToken);
                }
            }
            // Runs for null or empty results too, which clears the queue table and the cache
            // entry.
            await this.UpdateQueueItemsInDatabaseAndCache(queues, cancellationToken);

            // The same sequence that was stored and cached is returned, null included.
            return queues;
        }

        /// <summary>
        /// Updates the queue items in database and cache.
        /// </summary>
        /// <param name="queueDataList">The queue data list.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateQueueItemsInDatabaseAndCache(IEnumerable<QueueData> queueDataList, CancellationToken cancellationToken)
        {
            // The table and cache are replaced, not merged. Both are cleared first, so if the
            // insert fails the table is left empty and the cache holds no queue entry.
            await this.queueDao.DeleteAllAsync(cancellationToken);
            // Same key as the Add below; a different key here would leave the previous list
            // cached.
            this.cacheProvider.Remove<string>("WorkTasksCache_Queue");

            if (null != queueDataList && queueDataList.Any())
            {
                // Only a non-empty list is cached; after an empty or null result the key is absent
                // rather than holding an empty list.
                await this.queueDao.InsertAsync(queueDataList, cancellationToken);

                /// Add the list to the cache
                this.cacheProvider.Add("WorkTasksCache_Queue", queueDataList);
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Insert a list of queue workitems in the database
        /// </summary>
        /// <param name="queueWorkItemList">The queue workitem list.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        private async Task InsertQueueWorkItemsInDatabase(IEnumerable<QueueWorkItemData> queueWorkItemList, CancellationToken cancellationToken)
        {
            // Null or empty lists skip the DAO call entirely.
            if (null != queueWorkItemList && queueWorkItemList.Any())
            {
                await this.queueWorkItemDao.InsertAsync(queueWorkItemList, cancellationToken);
            }
        }

        /// <summary>
        /// Deletes the queue work item.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        private async Task DeleteQueueWorkItemsInDatabase(CancellationToken cancellationToken)
        {
            await this.queueWorkItemDao.DeleteAllAsync(cancellationToken);
        }

        /// <summary>
        /// Executes in two distinct scenarios.
        /// <para>
        /// 1. If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// </para>
        /// <para>
        /// 2. If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </para>
        /// </summary>
        /// <param name="disposing">If true managed and unmanaged resources should be disposed, if false only unmanaged resources should be disposed.</param>
        private void Dispose(bool disposing)
        {
            // Only the DAOs, created by this handler, are disposed; the injected services are only
            // released, unlike OutboxSyncHandler, which disposes its security service.
            if (true == disposing)
            {
                //// Free other state (managed objects).
                this.securityService = null;
                this.queueServiceProvider = null;
                this.cacheProvider = null;
                this.log = null;
                if (null != this.queueDao)
                {
                    this.queueDao.Dispose();
                    this.queueDao = null;
                }
                if (null != this.queueWorkItemDao)
                {
                    this.queueWorkItemDao.Dispose();
                    this.queueWorkItemDao = null;
                }
            }
        }
    }
}
