namespace QuasaBex.WorkTasks.SyncHandler
{
    using System;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.Sync;

    /// <summary>
    /// Sends queued client data to the server in three steps. It owns the three dependencies passed
    /// in, and Dispose disposes each of them.
    /// </summary>
    public class OutboxSyncHandler : IOutboxSyncHandler
    {
        /// <summary>
        /// The security service
        /// </summary>
        private ISecurityService securityService;
        /// <summary>
        /// The fill form sync handler
        /// </summary>
        private IFillFormSyncHandler fillFormSyncHandler;
        /// <summary>
        /// The work item sync handler
        /// </summary>
        private IWorkItemSyncHandler workItemSyncHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="OutboxSyncHandler"/> class.
        /// </summary>
        /// <param name="securityService">The security service.</param>
        /// <param name="fillFormSyncHandler">The fill form sync handler.</param>
        /// <param name="workItemSyncHandler">The work item sync handler.</param>
        /// <exception cref="ArgumentNullException">ISecurityService cannot be null.
        /// or
        /// IFillFormSyncHandler cannot be null.
        /// or
        /// IWorkItemSyncHandler cannot be null.</exception>
        public OutboxSyncHandler(ISecurityService securityService, IFillFormSyncHandler fillFormSyncHandler, IWorkItemSyncHandler workItemSyncHandler)
        {
            if (null == securityService)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }
            else
            {
                this.securityService = securityService;
            }
            if (null == fillFormSyncHandler)
            {
                throw new ArgumentNullException("fillFormSyncHandler", "IFillFormSyncHandler cannot be null.");
            }
            else
            {
                this.fillFormSyncHandler = fillFormSyncHandler;
            }
            if (null == workItemSyncHandler)
            {
                throw new ArgumentNullException("workItemSyncHandler", "IWorkItemSyncHandler cannot be null.");
            }
            else
            {
                this.workItemSyncHandler = workItemSyncHandler;
            }
        }

        /// <summary>
        /// Syncs the outbox items.
        /// </summary>
        /// <returns>A Task.</returns>
        public async Task SyncOutboxItems()
        {
            // Any exception from the guard or the submissions is caught and dropped. The returned
            // task always completes without fault, and the steps after a failing one are skipped.
            try
            {
                if (this.securityService.IsUserSessionActive() && this.securityService.ActiveSession.IsOfflineSupportEnabled)
                {
                    // Raised before the first await, so the flag stays true across all three
                    // submissions; the finally block lowers it again.
                    this.securityService.IsSubmissionInProgress = true;
                    // Order is fixed: pending form data, then outbox fill forms, then outbox work
                    // items. Each is awaited before the next starts.
                    await this.fillFormSyncHandler.SubmitPendingFormData();
                    await this.fillFormSyncHandler.SubmitOutboxFillFormsAsync();
                    await this.workItemSyncHandler.SubmitOutboxWorkItemsAsync();
                }
            }
            catch (Exception)
            {
                // nothing to do
            }
            finally
            {
                // Also runs when the guard is false, so the flag ends false after every call, even
                // if it was true on entry.
                this.securityService.IsSubmissionInProgress = false;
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
            if (true == disposing)
            {
                //// Free other state (managed objects).
                if (null != this.securityService)
                {
                    this.securityService.Dispose();
                    this.securityService = null;
                }
                // Each field is set to null after disposal, so a second Dispose call disposes
                // nothing twice.
                if (null != this.fillFormSyncHandler)
                {
                    this.fillFormSyncHandler.Dispose();
                    this.fillFormSyncHandler = null;
                }
                if (null != this.workItemSyncHandler)
                {
                    this.workItemSyncHandler.Dispose();
                    this.workItemSyncHandler = null;
                }
            }
        }
    }
}
