/*
 * Declares the disposable work-item sync contract: fetching work items, writing them to database
 * and cache, recording and submitting outbox submissions, refreshing the cache, and syncing
 * attachments.
 */
using System;
using System.Net.Http;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace QuasaBex.WorkTasks.Interfaces.Sync
{
    public interface IWorkItemSyncHandler : IDisposable
    { 
        Task<IEnumerable<WorkItemData>> SyncWorkItems(CancellationToken cancellationToken);

        Task UpdateWorkItemsInDatabaseAndCache(IEnumerable<WorkItemData> workItemList,  CancellationToken cancellationToken);

        Task InsertWorkItemSubmissionData(WorkItemSubmissionData workItemSubmissionData);

        Task SubmitOutboxWorkItemsAsync();

        Task UpdateWorkItemsCache(CancellationToken cancellationToken);
		
        /// <summary>
        /// Reports progress through an integer delta callback and a parameterless percentage
        /// callback, the fill-form sync shape without the message callback.
        /// </summary>
        Task SyncAttachmentsForWorkItems(Action<int> callbackActionForUpdatingProgressDelta, Action callbackActionForUpdatingSyncPercentage, CancellationToken cancellationToken);
    }
}
