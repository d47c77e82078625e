using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// ViewModel for Outbox View in "OUTBOX" state
    /// </summary>
    [MapsToState("OUTBOX")]
    public class OutboxViewModel : ViewModelBase
    {
        #region Private Members

        private ISecurityService securityService;

        private ILog log;

        private int pendingItemCount = -1;

        private IEnumerable<FormSubmissionData> pendingFormSubmissions;

        private IEnumerable<WorkItemSubmissionData> pendingWorkItemSubmissions;

        private IEnumerable<FormInvokeWorkflowData> pendingInvokeWorkflowRequests;

        private IEnumerable<FormAttachmentData> pendingAttachments;

        private List<Guid> selectedItems;

        private FormAttachmentDao formAttachmentDao;

        private FormSubmissionDao formSubmissionDao;

        private IDao<FormInvokeWorkflowData> formInvokeWorkflowDao;

        private IDao<WorkItemSubmissionData> workItemSubmissionDao;

        #endregion Private Members
        #region CTOR

        /// <summary>
        /// Initializes a new instance of the <see cref="OutboxViewModel"/> class
        /// </summary>
        /// <param name="daoFactory">Data access object factory reference</param>
        /// <param name="securityService">Security service to check for the Active Session</param>
        /// <param name="logProvider">Log provider reference</param>
        /// <param name="cacheProvider">Cache provider reference</param>
        /// <param name="outboxSyncHandler">OutboxSyncHandler reference</param>
        public OutboxViewModel(
            IDaoFactory daoFactory, ISecurityService securityService, ILogProvider logProvider, ICacheProvider cacheProvider, IOutboxSyncHandler outboxSyncHandler)
            : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }

            // The 'as' casts yield null if the factory returns another implementation, which only
            // shows up later as a NullReferenceException when the DAO is used.
            this.formAttachmentDao = daoFactory.CreateDao<FormAttachmentData>() as FormAttachmentDao;
            this.formSubmissionDao = daoFactory.CreateDao<FormSubmissionData>() as FormSubmissionDao;
            this.formInvokeWorkflowDao = daoFactory.CreateDao<FormInvokeWorkflowData>();
            this.workItemSubmissionDao = daoFactory.CreateDao<WorkItemSubmissionData>();

            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            this.log = logProvider.GetLogger("OutboxViewModel");
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets List of Pending Form submission
        /// </summary>
        [BindableMember(BindingType.Read)]
        public QuasaBex.WorkTasks.ViewModels.ViewModelItems.FormSubmissionItem[] PendingFormSubmissions
        {
            get
            {
                if (this.pendingFormSubmissions != null)
                {
                    // Newest first by update time; each item is marked selected when its id is in
                    // the current selection. Returns null until the first load.
                    return this.pendingFormSubmissions.OrderByDescending(item => item.UpdatedDateTime).Select(item => new ViewModelItems.FormSubmissionItem(item, selectedItems != null && selectedItems.Contains(item.Id))).ToArray();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets List of Pending Work item submission
        /// </summary>
        [BindableMember(BindingType.Read)]
        public QuasaBex.WorkTasks.ViewModels.ViewModelItems.WorkItemSubmissionItem[] PendingWorkItemSubmissions
        {
            get
            {
                if (this.pendingWorkItemSubmissions != null)
                {
                    return this.pendingWorkItemSubmissions.OrderByDescending(item => item.UpdatedDateTime).Select(item => new ViewModelItems.WorkItemSubmissionItem(item, selectedItems != null && selectedItems.Contains(item.Id))).ToArray();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets List of Pending Invoke Workflow requests
        /// </summary>
        [BindableMember(BindingType.Read)]
        public QuasaBex.WorkTasks.ViewModels.ViewModelItems.FormInvokeWorkflowItem[] PendingInvokeWorkflowRequests
        {
            get
            {
                if (this.pendingInvokeWorkflowRequests != null)
                {
                    return this.pendingInvokeWorkflowRequests.OrderByDescending(item => item.UpdatedDateTime).Select(item => new ViewModelItems.FormInvokeWorkflowItem(item, selectedItems != null && selectedItems.Contains(item.Id))).ToArray();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets List of Pending Attachments
        /// </summary>
        [BindableMember(BindingType.Read)]
        public QuasaBex.WorkTasks.ViewModels.ViewModelItems.FormAttachmentItem[] PendingAttachments
        {
            get
            {
                if (this.pendingAttachments != null)
                {
                    // Attachments keep storage order, unlike the other lists, which sort by update
                    // time.
                    return this.pendingAttachments.Select(item => new ViewModelItems.FormAttachmentItem(item, selectedItems != null && selectedItems.Contains(item.Id))).ToArray();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a submission is in progress
        /// </summary>
        [BindableMember(BindingType.Read)]
        public bool IsSubmissionInProgress { get; set; }
        #endregion
        #region Public Methods

        /// <summary>
        /// Completes the current state
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public override void Done()
        {
            this.OnStateCompleted(null);
        }

        /// <summary>
        /// Called when the view is about to be shown
        /// </summary>
        /// <param name="context">The context object passed by the previous view/state</param>
        public override void Load(object context)
        {
            // Demo mode grants every permission and skips the active session entirely.
            if (!IsDemoMode)
            {
                LoggedInUserName = this.securityService.ActiveSession.UserName;
                UserCanFillForm = this.securityService.ActiveSession.UserCanFillForm;
                UserCanViewWorkItems = this.securityService.ActiveSession.UserCanViewWorkItems;
                UserCanViewQueue = this.securityService.ActiveSession.UserCanViewQueue;
                // A missing landing form gives an empty title rather than null.
                LandingInstanceFormTitle = this.securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : this.securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;
                var fillformlabel = this.securityService.ActiveSession.FillFormLabel;
                // Falls back to the localized default label when the session supplies none.
                FillFormLabel = string.IsNullOrEmpty(fillformlabel) ? LocalizationManager.GetLocalizedString("FillForms") : fillformlabel;                
            }
            else
            {
                LoggedInUserName = DemoLoggedInUserName;
                UserCanFillForm = true;
                UserCanViewWorkItems = true;
                UserCanViewQueue = true;
                FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            } 

            // A new selection list is created on every load, so selections do not carry over
            // between visits.
            this.selectedItems = new List<Guid>();
            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// View initializer
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public async void Initialize()
        {
            try
            {
                // Resets to -1 so the monitoring loop does an initial load even if an earlier run
                // left the count at 0.
                this.pendingItemCount = -1;
                // The monitor runs as a background task; StartNew hands back the loop's own task
                // at the loop's first wait (the store's reads finish at once, so after the first
                // load), so the loader is hidden while polling goes on.
                await Task.Factory.StartNew(() => this.StartMonitoringDatabase());
            }
            catch (Exception)
            {
                // Eat up all exceptions
            }

            this.ShowLoader = false;
        }

        /// <summary>
        /// Method to Mark/unmark the items in Outbox List.
        /// </summary>
        /// <param name="itemId">Item id for which the selection should be toggled</param>
        [BindableMember(BindingType.Invoke)]
        public void ToggleSelection(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }

            // Throws FormatException if the id is not a valid Guid text.
            var guidItemId = new Guid(itemId);

            // Toggles membership so each id is in the selection at most once.
            if (this.selectedItems.Contains(guidItemId))
            {
                this.selectedItems.Remove(guidItemId);
            }
            else
            {
                this.selectedItems.Add(guidItemId);
            }
        }

        /// <summary>
        /// Change state to FormDetailView page
        /// </summary>
        /// <param name="formSubmissionId">FormSubmissionId</param>
        [BindableMember(BindingType.Invoke)]
        public void ShowFormDetailView(string formSubmissionId)
        {
            // The detail state is chosen by a "DASHBOARDFORM:" prefix followed by the submission
            // id.
            OnStateCompleted("DASHBOARDFORM:" + formSubmissionId);
        }

        /// <summary>
        /// Method to Delete Pending/Failed form submission/Work item client side submission
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public async void DeleteOutboxItems()
        {
            try
            {
                log.LogInformation("Deleting outbox items from database");

                await this.DeleteOutboxItemsByIdAsync();

                // Selection is cleared only after the deletes finish, since they read this list; a
                // failure leaves the selection in place.
                selectedItems.Clear();
                await this.UpdatePendingSubmissionList();
                log.LogInformation("Outbox items deleted successfully");
                this.ShowLoader = false;
            }
            catch (Exception e)
            {
                // Any failure during delete or refresh shows the generic error for code 100 and
                // leaves ShowLoader unchanged.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                log.LogError(e, "Error while deleting outbox items");
            }
        }

        /// <summary>
        /// Method to Delete all Pending/Failed form submission/Work item client side submission
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public void DeleteAllOutboxItems()
        {
            // Selects every pending item across all four lists, replacing any partial selection;
            // each list must already have been loaded, since a null list throws here.
            this.selectedItems = this.pendingFormSubmissions.Select(item => item.Id).ToList();
            this.selectedItems.AddRange(this.pendingWorkItemSubmissions.Select(item => item.Id).ToList());
            this.selectedItems.AddRange(this.pendingInvokeWorkflowRequests.Select(item => item.Id).ToList());
            this.selectedItems.AddRange(this.pendingAttachments.Select(item => item.Id).ToList());

            // Deletion runs in the background and this method returns at once; DeleteOutboxItems
            // is async void, so its errors surface only through its own catch.
            Task.Factory.StartNew(() => DeleteOutboxItems());
        }
        /// <summary>
        /// Show context help for Outbox page
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Outbox);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Method to Delete Outbox Items By Id
        /// </summary>
        private async Task DeleteOutboxItemsByIdAsync()
        {
            // Lowers the badge count before the deletes run so the UI reflects them at once; the
            // refresh that follows replaces it with the real total.
            this.OutboxCount -= selectedItems.Count;
            // The same id list goes to every table, so each table removes only the rows whose ids
            // it holds and ignores the rest.
            await this.formSubmissionDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
            await this.workItemSubmissionDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
            await this.formInvokeWorkflowDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
            await this.formAttachmentDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
        }

        /// <summary>
        /// Method to get all FormSubmissionData
        /// </summary>
        /// <returns>All FormSubmissionData</returns>
        private async Task<IEnumerable<FormSubmissionData>> GetAllFormSubmissionDataAsync()
        {
            return await this.formSubmissionDao.GetAllAsyncForOutbox(CancellationToken.None);
        }

        /// <summary>
        /// Method to get all WorkItemSubmissionData
        /// </summary>
        /// <returns>All WorkItemSubmissionData</returns>
        private async Task<IEnumerable<WorkItemSubmissionData>> GetAllWorkItemSubmissionDataAsync()
        {
            return await this.workItemSubmissionDao.GetAllAsync(CancellationToken.None);
        }

        /// <summary>
        /// Method to get all FormInvokeWorkflowData
        /// </summary>
        /// <returns>All FormInvokeWorkflowData</returns>
        private async Task<IEnumerable<FormInvokeWorkflowData>> GetAllFormInvokeWorkflowData()
        {
            return await this.formInvokeWorkflowDao.GetAllAsync(CancellationToken.None);
        }

        /// <summary>
        /// Method to get all FormAttachmentData
        /// </summary>
        /// <returns>All FormAttachmentData</returns>
        private async Task<IEnumerable<FormAttachmentData>> GetAllFormAttachmentData()
        {
            return await this.formAttachmentDao.GetAllAsyncForOutbox(CancellationToken.None);
        }

        /// <summary>
        /// Method to update all pending submission lists
        /// </summary>
        /// <returns>Task to await</returns>
        private async Task UpdatePendingSubmissionList()
        {
            try
            {
                this.pendingFormSubmissions = await this.GetAllFormSubmissionDataAsync();
                // The first list sets the count and each later list adds to it; a null or empty
                // result counts as 0. Example: 2 forms, 1 work item, 0 requests, 3 attachments
                // give 6.
                this.pendingItemCount = this.pendingFormSubmissions != null && this.pendingFormSubmissions.Any() ? this.pendingFormSubmissions.Count() : 0;
                // Each list raises its change notice as soon as it is loaded, so the view fills in
                // one section at a time.
                this.OnPropertyChanged("PendingFormSubmissions");

                this.pendingWorkItemSubmissions = await this.GetAllWorkItemSubmissionDataAsync();
                this.pendingItemCount += this.pendingWorkItemSubmissions != null && this.pendingWorkItemSubmissions.Any() ? this.pendingWorkItemSubmissions.Count() : 0;
                this.OnPropertyChanged("PendingWorkItemSubmissions");

                this.pendingInvokeWorkflowRequests = await this.GetAllFormInvokeWorkflowData();
                this.pendingItemCount += this.pendingInvokeWorkflowRequests != null && this.pendingInvokeWorkflowRequests.Any() ? this.pendingInvokeWorkflowRequests.Count() : 0;
                this.OnPropertyChanged("PendingInvokeWorkflowRequests");

                this.pendingAttachments = await this.GetAllFormAttachmentData();
                this.pendingItemCount += this.pendingAttachments != null && this.pendingAttachments.Any() ? this.pendingAttachments.Count() : 0;
                this.OnPropertyChanged("PendingAttachments");

                // Overwrites any estimate made while deleting with the count freshly read from
                // storage.
                this.OutboxCount = this.pendingItemCount;
            }
            catch (Exception)
            {
                // Eat up all the exception
            }
        }

        /// <summary>
        /// Method to start monitoring the database for submission list changes
        /// </summary>
        /// <returns>Task to await</returns>
        private async Task StartMonitoringDatabase()
        {
            try
            {
                // Loops until a refresh finds zero pending items; -1 means "not yet loaded", so
                // the loop always runs at least once and exits only after a count of exactly 0 has
                // been stored.
                while (this.pendingItemCount != 0)
                {
                    // Refreshes on the first pass (count -1) and again only when a submission has
                    // just finished, i.e. the service reports no submission while this view still
                    // shows one in progress. No reload happens while a submission is running.
                    if ((!securityService.IsSubmissionInProgress && (securityService.IsSubmissionInProgress != this.IsSubmissionInProgress) && this.pendingItemCount != -1) || this.pendingItemCount == -1)
                    {
                        await this.UpdatePendingSubmissionList();
                    }

                    // Syncs the bound flag after the refresh check above, because that check
                    // compares against the old value to detect the end of a submission; updating
                    // it first would hide that transition.
                    if (this.securityService.IsSubmissionInProgress != this.IsSubmissionInProgress)
                    {
                        this.IsSubmissionInProgress = this.securityService.IsSubmissionInProgress;
                        this.OnPropertyChanged("IsSubmissionInProgress");
                    }

                    // Polls every two seconds; the loop holds no cancellation, so it runs until
                    // the outbox is empty or an exception ends it.
                    await Task.Delay(2000);
                }
            }
            catch (Exception)
            {
                // Eat up all exceptions
            }
        }

        #endregion

    }
}
