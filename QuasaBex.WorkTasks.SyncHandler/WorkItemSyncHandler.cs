namespace QuasaBex.WorkTasks.SyncHandler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.Dal.Dao;
    using QuasaBex.WorkTasks.Framework.Configuration;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;

    /// <summary>
    /// Work item sync handler implementation class: brings the inbox from the server into the
    /// database and the cache, keeps the attachments of the inbox for offline use, and sends the
    /// work items acted on offline.
    /// </summary>
    public class WorkItemSyncHandler : IWorkItemSyncHandler
    {
        /// <summary>
        /// The security service
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The work item service provider
        /// </summary>
        private IWorkItemServiceProvider workItemServiceProvider;

        private ICacheProvider cacheProvider;
        private ICryptographyProvider cryptographyProvider;
        private ILog log;

        /// <summary>
        /// The DAOs come from the factory in the constructor and are owned by this handler:
        /// Dispose disposes them.
        /// </summary>
        private IDao<WorkItemData> workItemDao;
        private IDao<WorkItemSubmissionData> workItemSubmissionDao;
        private IDao<FormAttachmentData> formAttachmentDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemSyncHandler" /> class.
        /// Constructor with dependencies.
        /// </summary>
        /// <param name="daoFactory">IDao factory for work items, work item submissions and attachments.</param>
        /// <param name="securityService">The security service.</param>
        /// <param name="workItemServiceProvider">The work item service provider.</param>
        /// <param name="cacheProvider">Representing a cache provider.</param>
        /// <param name="cryptographyProvider">Encrypts the submissions before they are stored.</param>
        /// <param name="logProvider">Representing a log provider.</param>
        /// <exception cref="ArgumentNullException">A dependency is null.</exception>
        public WorkItemSyncHandler(IDaoFactory daoFactory, ISecurityService securityService, IWorkItemServiceProvider workItemServiceProvider, ICacheProvider cacheProvider, ICryptographyProvider cryptographyProvider, ILogProvider logProvider)
        {
            if (null == daoFactory)
            {
                throw new ArgumentNullException("daoFactory");
            }

            this.workItemDao = daoFactory.CreateDao<WorkItemData>();
            this.workItemSubmissionDao = daoFactory.CreateDao<WorkItemSubmissionData>();
            this.formAttachmentDao = daoFactory.CreateDao<FormAttachmentData>();

            if (null == securityService)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }
            else
            {
                this.securityService = securityService;
            }
            if (null == workItemServiceProvider)
            {
                throw new ArgumentNullException("workItemServiceProvider", "IWorkItemServiceProvider cannot be null.");
            }
            else
            {
                this.workItemServiceProvider = workItemServiceProvider;
            }
            if (null == cacheProvider)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }
            else
            {
                this.cacheProvider = cacheProvider;
            }
            if (null == cryptographyProvider)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }
            else
            {
                this.cryptographyProvider = cryptographyProvider;
            }
            if (null == logProvider)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }
            else
            {
                this.log = logProvider.GetLogger("WorkItemSyncHandler");
            }
        }

        /// <summary>
        /// Syncs the work items: the server's list replaces the stored one and the cached one. In
        /// demo mode nothing is asked of the server; the stored (demo) list is handed on.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The work items, as a list; empty, never null.</returns>
        public async Task<IEnumerable<WorkItemData>> SyncWorkItems(CancellationToken cancellationToken)
        {
            if (this.securityService.IsDemoMode())
            {
                await this.UpdateWorkItemsCache(cancellationToken);
                return this.cacheProvider.Get<string, IEnumerable<WorkItemData>>(CacheKeys.WorkItems).ToList();
            }

            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            this.log.LogInformation("Getting work item list from server {0}", configurationData.ServerPath);
            WorkItemsResultData result = await this.workItemServiceProvider.GetWorkItemsAsync(configurationData, cancellationToken);

            List<WorkItemData> workItemList = result == null || result.WorkItemDataList == null ? new List<WorkItemData>() : result.WorkItemDataList.ToList();
            if (result != null && !string.IsNullOrEmpty(result.ProductVersion))
            {
                this.securityService.UpdateProductVersionForActiveSession(result.ProductVersion);
            }

            await this.UpdateWorkItemsInDatabaseAndCache(workItemList, cancellationToken);
            this.log.LogInformation("{0} work items fetched from server", workItemList.Count);

            return workItemList;
        }

        /// <summary>
        /// Replaces the stored work items and the cached ones with the given list.
        /// </summary>
        /// <param name="workItemList">The work items.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateWorkItemsInDatabaseAndCache(IEnumerable<WorkItemData> workItemList, CancellationToken cancellationToken)
        {
            List<WorkItemData> workItems = workItemList == null ? new List<WorkItemData>() : workItemList.ToList();

            // The table is replaced, not merged; the DAO stores encrypted copies, so the list
            // itself stays readable for the cache.
            await this.workItemDao.DeleteAllAsync(cancellationToken);
            if (workItems.Any())
            {
                await this.workItemDao.InsertAsync(workItems, cancellationToken);
            }

            this.cacheProvider.Remove<string>(CacheKeys.WorkItems);
            this.cacheProvider.Add<string, IEnumerable<WorkItemData>>(CacheKeys.WorkItems, workItems);
        }

        /// <summary>
        /// Stores a work item acted on while offline in the outbox; it is encrypted like every
        /// stored submission.
        /// </summary>
        /// <param name="workItemSubmissionData">The work item submission.</param>
        /// <returns>A Task.</returns>
        public async Task InsertWorkItemSubmissionData(WorkItemSubmissionData workItemSubmissionData)
        {
            await this.workItemSubmissionDao.InsertAsync(workItemSubmissionData.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
        }

        /// <summary>
        /// Sends the work items of the outbox that are not in conflict. A sent one leaves the
        /// outbox and the inbox; one the server refuses (its own message, code 133 or 139) stays in
        /// the outbox marked as in conflict. Other errors stop the sending.
        /// </summary>
        /// <returns>A Task.</returns>
        public async Task SubmitOutboxWorkItemsAsync()
        {
            IList<WorkItemSubmissionData> pendingSubmissions = await ((WorkItemSubmissionDao)this.workItemSubmissionDao).GetAllValidOutboxWorkItemsAsync(CancellationToken.None);
            if (!pendingSubmissions.Any())
            {
                return;
            }

            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            int submittedCount = 0;
            try
            {
                foreach (WorkItemSubmissionData submission in pendingSubmissions)
                {
                    bool isInConflict;
                    try
                    {
                        // An empty reply means success; any other text is the server's refusal.
                        string reply = await this.workItemServiceProvider.ActOnWorkItem(configurationData, submission, CancellationToken.None);
                        isInConflict = !string.IsNullOrEmpty(reply);
                    }
                    catch (WorkTasksException exception) when (exception.ErrorCode == ServiceProviderErrorConstants.ItemInConflict || exception.ErrorCode == ServiceProviderErrorConstants.CannotActOnWorkItem)
                    {
                        isInConflict = true;
                    }

                    if (isInConflict)
                    {
                        this.log.LogInformation("Work item with Id '{0}' is in conflict", submission.WorkItemId);
                        submission.ItemInConflict = true;
                        await this.workItemSubmissionDao.UpdateAsync(submission.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
                    }
                    else
                    {
                        await this.workItemSubmissionDao.DeleteByIdAsync(submission.Id, CancellationToken.None);
                        await this.workItemDao.DeleteByIdAsync(submission.WorkItemId, CancellationToken.None);
                        submittedCount++;
                    }
                }
            }
            finally
            {
                if (submittedCount > 0)
                {
                    FillFormSyncHandler.DecreaseOutboxCount(this.cacheProvider, submittedCount);
                    await this.UpdateWorkItemsCache(CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Reads the stored work items into the cache, newest first.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateWorkItemsCache(CancellationToken cancellationToken)
        {
            IList<WorkItemData> storedWorkItems = await this.workItemDao.GetAllAsync(cancellationToken);
            List<WorkItemData> workItems = storedWorkItems == null ? new List<WorkItemData>() : storedWorkItems.OrderByDescending(workItem => workItem.Timestamp).ToList();

            this.cacheProvider.Remove<string>(CacheKeys.WorkItems);
            this.cacheProvider.Add<string, IEnumerable<WorkItemData>>(CacheKeys.WorkItems, workItems);
        }

        /// <summary>
        /// Keeps the attachments of the inbox for offline use, when offline attachments are on:
        /// attachments not stored yet are fetched, stored ones the inbox no longer has are removed.
        /// The progress delta is reported once with the number of attachments, the percentage once
        /// per attachment.
        /// </summary>
        /// <param name="callbackActionForUpdatingProgressDelta">Takes the number of attachments; may be null.</param>
        /// <param name="callbackActionForUpdatingSyncPercentage">Called after each attachment; may be null.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task SyncAttachmentsForWorkItems(Action<int> callbackActionForUpdatingProgressDelta, Action callbackActionForUpdatingSyncPercentage, CancellationToken cancellationToken)
        {
            if (!this.securityService.OfflineAttachmentSupport || this.securityService.IsDemoMode())
            {
                return;
            }

            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            WorkItemAttachmentResultData result = await this.workItemServiceProvider.GetAttachmentsForWorkItemsAsync(configurationData, cancellationToken);
            List<FormAttachmentData> attachments = result == null || result.WorkItemAttachmentDataList == null ? new List<FormAttachmentData>() : result.WorkItemAttachmentDataList.ToList();

            // Stored attachments the inbox still has are kept; the others are removed.
            IList<FormAttachmentData> storedAttachments = await ((FormAttachmentDao)this.formAttachmentDao).GetAllAsyncForInbox(cancellationToken);
            List<Guid> keptIds = storedAttachments.Where(stored => !string.IsNullOrEmpty(stored.FileData) && attachments.Any(attachment => attachment.Id == stored.Id)).Select(stored => stored.Id).ToList();
            List<Guid> removedIds = storedAttachments.Select(stored => stored.Id).Except(keptIds).ToList();
            if (removedIds.Any())
            {
                await this.formAttachmentDao.DeleteByIdAsync(removedIds, cancellationToken);
            }

            if (attachments.Any() && null != callbackActionForUpdatingProgressDelta)
            {
                callbackActionForUpdatingProgressDelta(attachments.Count);
            }

            var fetchedAttachments = new List<FormAttachmentData>();
            foreach (FormAttachmentData attachment in attachments)
            {
                if (!keptIds.Contains(attachment.Id))
                {
                    WorkItemAttachmentResultData attachmentResult = await this.workItemServiceProvider.GetAttachmentData(configurationData, attachment, cancellationToken);
                    FormAttachmentData attachmentData = attachmentResult == null ? null : attachmentResult.WorkItemAttachmentData;
                    if (attachmentData != null && !string.IsNullOrEmpty(attachmentData.FileData))
                    {
                        fetchedAttachments.Add(new FormAttachmentData
                        {
                            Id = attachment.Id,
                            FileName = string.IsNullOrEmpty(attachmentData.FileName) ? attachment.FileName : attachmentData.FileName,
                            FilePath = string.IsNullOrEmpty(attachmentData.FilePath) ? attachment.FilePath : attachmentData.FilePath,
                            FileData = attachmentData.FileData,
                            StorageType = attachment.StorageType,
                            Settings = attachment.Settings,
                            IsInbox = 1
                        });
                    }
                    else
                    {
                        this.log.LogError("Attachment '{0}' could not be fetched", attachment.FileName);
                    }
                }

                if (null != callbackActionForUpdatingSyncPercentage)
                {
                    callbackActionForUpdatingSyncPercentage();
                }
            }

            if (fetchedAttachments.Any())
            {
                await this.formAttachmentDao.InsertAsync(fetchedAttachments, cancellationToken);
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
            // Only the DAOs, created by this handler, are disposed; the injected services are
            // shared and only released.
            if (true == disposing)
            {
                //// Free other state (managed objects).
                this.securityService = null;
                this.workItemServiceProvider = null;
                this.cacheProvider = null;
                this.cryptographyProvider = null;
                this.log = null;
                if (null != this.workItemDao)
                {
                    this.workItemDao.Dispose();
                    this.workItemDao = null;
                }
                if (null != this.workItemSubmissionDao)
                {
                    this.workItemSubmissionDao.Dispose();
                    this.workItemSubmissionDao = null;
                }
                if (null != this.formAttachmentDao)
                {
                    this.formAttachmentDao.Dispose();
                    this.formAttachmentDao = null;
                }
            }
        }
    }
}
