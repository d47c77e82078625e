/*
 * Backs the work item inbox: it holds an in-memory list of work items, filled first from the cache
 * and then by server sync, plus a separate list of server search results. Both are exposed to the
 * UI with any item that has a pending outbox submission filtered out. UI commands flag, submit,
 * search, page in older items and put items back in a queue; each creates a fresh
 * CancellationTokenSource and calls a private async method that reports most failures through
 * ErrorMessage and raises property-change notifications. The security service's RefreshWorkItem
 * event starts a background reload, and isWorkItemGettingSynced together with the throttle flag
 * keep it from overlapping a sync the user started. Initialize relies on Load having recorded the
 * previous state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;
using System.Threading;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// The view model is tagged with the WORKITEM state name; the state names it navigates to or
    /// compares against (CONFIGURATION, DASHBOARDFORM, HELP and the previous-state list in
    /// Initialize) are plain strings inside this class.
    /// </summary>
    [MapsToState("WORKITEM")]
    public class WorkItemViewModel : ViewModelBase
    {
        private readonly IWorkItemSyncHandler workItemSyncHandler;
        private readonly IQueueSyncHandler queueSyncHandler;
        private readonly IFillFormSyncHandler fillFormSyncHandler;
        private readonly IWorkItemServiceProvider workItemServiceProvider;
        private readonly IQueueServiceProvider queueServiceProvider;
        /// <summary>
        /// The main list behind WorkItems. LoadWorkItemFromCache, LoadWorkItemsAsync and
        /// LoadOlderWorkItemsAsync replace it, and DeleteWorkItemFromDatabaseAndCache narrows it
        /// with a deferred Where, so it may be a lazy query rather than a materialized collection.
        /// </summary>
        private IEnumerable<WorkItemData> workItems;
        /// <summary>
        /// Results of the last server search, set only by SearchWorkItemsAsync; GetWorkItem falls
        /// back to this list when an id is not in the main list.
        /// </summary>
        private IEnumerable<WorkItemData> searchedWorkItems;

        private readonly ISecurityService securityService;
        private readonly ICacheProvider cacheProvider;
        private readonly ILog log;
        /// <summary>
        /// State name passed as the Load context, read by Initialize to decide whether to signal a
        /// fresh sync or just show the cached list.
        /// </summary>
        private string previousState;
        /// <summary>
        /// Used for flag updates, single deletes and bulk inserts of the work item table.
        /// </summary>
        private readonly WorkItemDao workItemDao;
        /// <summary>
        /// Read by the WorkItems and SearchedWorkItems getters to hide items that already have a
        /// submission waiting in the outbox.
        /// </summary>
        private readonly IDao<WorkItemSubmissionData> workItemSubmissionDao;
        /// <summary>
        /// Lets Dispose detach the RefreshWorkItem handler once, even if Dispose runs more than
        /// once.
        /// </summary>
        private bool handlerForRefreshingWorkItemAttached = false;
        /// <summary>
        /// Set by the LoadWorkItems command before a user-started sync and cleared in the finally
        /// block of LoadWorkItemsAsync; while it is true, RefreshWorkItem does nothing.
        /// </summary>
        private bool isWorkItemGettingSynced;
        private readonly IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Each dependency is null-checked in turn and throws ArgumentNullException with its
        /// parameter name; daoFactory is checked and used first, so both DAOs are created before
        /// any other argument is validated.
        /// </summary>
        public WorkItemViewModel(IDaoFactory daoFactory, IWorkItemSyncHandler workItemSyncHandler, IQueueSyncHandler queueSyncHandler, IFillFormSyncHandler fillFormSyncHandler, IWorkItemServiceProvider workItemServiceProvider, IQueueServiceProvider queueServiceProvider, ISecurityService securityService, ICacheProvider cacheProvider, ILogProvider logProvider, IOutboxSyncHandler outboxSyncHandler, IPersistenceProvider persistenceProvider): base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }
            // Retrieved with an as cast, so the field holds the concrete WorkItemDao the factory
            // returns for WorkItemData.
            this.workItemDao = daoFactory.CreateDao<WorkItemData>() as WorkItemDao;
            this.workItemSubmissionDao = daoFactory.CreateDao<WorkItemSubmissionData>();

            if (workItemSyncHandler == null)
            {
                throw new ArgumentNullException("workItemSyncHandler", "IWorkItemSyncHandler cannot be null.");
            }
            this.workItemSyncHandler = workItemSyncHandler;

            if (queueSyncHandler == null)
            {
                throw new ArgumentNullException("queueSyncHandler", "IQueueSyncHandler cannot be null.");
            }
            this.queueSyncHandler = queueSyncHandler;

            if (fillFormSyncHandler == null)
            {
                throw new ArgumentNullException("fillFormSyncHandler", "IFillFormSyncHandler cannot be null.");
            }
            this.fillFormSyncHandler = fillFormSyncHandler;

            if (workItemServiceProvider == null)
            {
                throw new ArgumentNullException("workItemServiceProvider", "IWorkItemServiceProvider cannot be null.");
            }
            this.workItemServiceProvider = workItemServiceProvider;

            if (queueServiceProvider == null)
            {
                throw new ArgumentNullException("queueServiceProvider", "IQueueServiceProvider cannot be null.");
            }
            this.queueServiceProvider = queueServiceProvider;

            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }
            this.securityService = securityService;

            if (cacheProvider == null)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }
            this.cacheProvider = cacheProvider;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }
            // Only the logger is kept from logProvider; the provider itself is handed to the base
            // class.
            this.log = logProvider.GetLogger("WorkItemViewModel");

            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }
            this.persistenceProvider = persistenceProvider;

            //Subscribe to events
            securityService.RefreshWorkItem += RefreshWorkItem;
            // Recorded so Dispose removes the RefreshWorkItem subscription made on the line above.
            handlerForRefreshingWorkItemAttached = true;
        }

        #region Binding Properties  
        /// <summary>
        /// Gets the work items.
        /// </summary>
        /// <value>
        /// The work items.
        /// </value>
        [BindableMember]
        public WorkItemInfo[] WorkItems
        {
            // Returns null until workItems has been set, which the UI gets as a missing list
            // rather than an empty one.
            get
            {
                if (workItems != null)
                {
                    // Blocks on the DAO's async read each time the property is read, so every UI
                    // binding refresh queries the submission table again.
                    var pendingWorkItemSubmissionData = this.workItemSubmissionDao.GetAllAsync(CancellationToken.None).Result.ToList();
                    List<Guid> pendingWorkItemSubmissionId = pendingWorkItemSubmissionData.Select(item => item.WorkItemId).ToList();
                    if (pendingWorkItemSubmissionId == null || pendingWorkItemSubmissionId.Count == 0)
                    {
                        return workItems.Select(item => new WorkItemInfo(item)).ToArray();
                    }
                    else
                    {
                        // With pending submissions present, matching items are dropped and the
                        // rest sorted newest first by Timestamp. Example: items A (10:00), B
                        // (11:00), C (12:00) with a pending submission for B give C, A. With none
                        // pending, the first branch keeps the stored order.
                        return workItems.Where(item => !pendingWorkItemSubmissionId.Contains(item.Id)).OrderByDescending(item => item.Timestamp).Select(item => new WorkItemInfo(item)).ToArray();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the searched work items.
        /// </summary>
        /// <value>
        /// The searched work items.
        /// </value>
        [BindableMember]
        public WorkItemInfo[] SearchedWorkItems
        {
            get
            {
                // Returns null until a search has completed.
                if (searchedWorkItems != null)
                {
                    var pendingWorkItemSubmissionData = this.workItemSubmissionDao.GetAllAsync(CancellationToken.None).Result.ToList();
                    List<Guid> pendingWorkItemSubmissionId = pendingWorkItemSubmissionData.Select(item => item.WorkItemId).ToList();
                    if (pendingWorkItemSubmissionId == null || pendingWorkItemSubmissionId.Count == 0)
                    {
                        return searchedWorkItems.Select(item => new WorkItemInfo(item)).ToArray();
                    }
                    else
                    {
                        // Applies the same pending-submission filter as WorkItems, but keeps the
                        // server's order instead of sorting by Timestamp.
                        return this.searchedWorkItems.Where(item => !pendingWorkItemSubmissionId.Contains(item.Id)).Select(item => new WorkItemInfo(item)).ToArray();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [update flag success].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [update flag success]; otherwise, <c>false</c>.
        /// </value>
        [BindableMember]
        public bool UpdateFlagSuccess { get; set; }

        /// <summary>
        /// Gets or sets the act on work item message.
        /// </summary>
        /// <value>
        /// The act on work item message.
        /// </value>
        [BindableMember]
        public string ActOnWorkItemMessage { get; set; }

        /// <summary>
        /// Gets or sets the put back work item in same queue success message.
        /// </summary>
        /// <value>
        /// The put back work item in same queue message.
        /// </value>
        [BindableMember]
        public string PutBackWorkItemInSameQueueMessage { get; set; }

        /// <summary>
        /// Gets or sets the type of the work item category.
        /// </summary>
        /// <value>
        /// The type of the work item category.
        /// </value>
        [BindableMember]
        public WorkItemCategoryType WorkItemCategoryType { get; internal set; }

        /// <summary>
        /// Gets or sets the work item button clicked.
        /// </summary>
        /// <value>
        /// The work item button clicked.
        /// </value>
        [BindableMember]
        public string WorkItemButtonClicked { get; set; }

        /// <summary>
        /// Gets or sets the work item comments.
        /// </summary>
        /// <value>
        /// The work item comments.
        /// </value>
        [BindableMember]
        public string WorkItemComments { get; set; }

        /// <summary>
        /// True when the last page loaded was full, i.e. its count equals the configured page size
        /// or 50 by default; the UI can then offer LoadOlderWorkItems.
        /// </summary>
        [BindableMember]
        public bool LoadMoreWorkItemsEnabled { get; set; }

        [BindableMember]
        public string SharedAccessSignatureToken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether initialize process is complete or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if initialize is complete; otherwise, <c>false</c>.
        /// </value>
        [BindableMember]
        public bool InitializeComplete { get; set; }

        /// <summary>
        /// Raised to true in LoadWorkItemsAsync just before attachments are synced for offline use.
        /// </summary>
        [BindableMember]
        public bool ShowWorkItemAttachmentUpdatingMessage { get; set; }

        /// <summary>
        /// Gets a value indicating whether [is refresh on work item submission enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is refresh on work item submission enabled]; otherwise, <c>false</c>.
        /// </value>
        [BindableMember]
        public bool IsRefreshOnWorkItemSubmissionEnabled
        {
            get
            {
                // Checks that a session is active before reading ActiveSession, so the property is
                // false rather than failing when no one is logged in.
                return securityService.IsUserSessionActive() && securityService.ActiveSession.IsRefreshOnWorkItemSubmissionEnabled;
            }
        }
        [BindableMember]
        public bool ShowInGroups
        {
            get
            {
                // Computed on every read from the security service, so it reflects the current
                // setting without a stored copy.
                return securityService.ShowInboxInGroups();
            }
        }

        [BindableMember]
        public string SortOrder
        {
            get
            {
                // Any non-empty stored value reads back as "-Priority"; a missing or empty value
                // reads back as an empty string. Example: setting "Priority" stores it, and the
                // getter then returns "-Priority".
                string storedSortOrder = persistenceProvider.GetValue("WorkTasks_WorkItemSortOrder");
                if (!string.IsNullOrEmpty(storedSortOrder))
                {
                    return "-Priority";
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                // An empty or null value removes the key rather than storing an empty string,
                // which the getter treats the same way.
                if (string.IsNullOrEmpty(value))
                {
                    persistenceProvider.RemoveValue("WorkTasks_WorkItemSortOrder");
                }
                else
                {
                    persistenceProvider.SetValue("WorkTasks_WorkItemSortOrder", value);
                }
            }
        }
        #endregion

        #region ViewModelBase Methods
        /// <summary>
        /// This method is called when this UserControl should load using
        /// a context object.
        /// </summary>
        /// <param name="context">An object used when loading the UserControl.</param>
        public override void Load(object context)
        {
            if (context != null)
            {
                // Kept as text so Initialize can compare it with state names such as FILLFORM or
                // DASHBOARDFORM.
                previousState = context.ToString();
            }

            // Each Load resets the category to all items and turns off load-more until
            // LoadWorkItemFromCache or a sync recomputes it.
            WorkItemCategoryType = WorkItemCategoryType.AllItems;
            this.LoadMoreWorkItemsEnabled = false;
            this.UserCanViewWorkItems = true;
            
            // Outside demo mode, user name and permissions come from the active session; demo mode
            // uses fixed values and grants both fill-form and queue access.
            if (!this.IsDemoMode)
            {
                this.LoggedInUserName = securityService.ActiveSession.UserName;

                this.UserCanFillForm = securityService.ActiveSession.UserCanFillForm;
                this.UserCanViewQueue = securityService.ActiveSession.UserCanViewQueue;
                // A session without a landing instance form gets an empty title rather than null.
                this.LandingInstanceFormTitle = securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;

                string fillFormLabel = securityService.ActiveSession.FillFormLabel;
                // Falls back to the localized "FillForms" text when the session gives no custom
                // label.
                this.FillFormLabel = string.IsNullOrEmpty(fillFormLabel) ? LocalizationManager.GetLocalizedString("FillForms") : fillFormLabel;
            }
            else
            {
                this.LoggedInUserName = DemoLoggedInUserName;
                this.UserCanFillForm = true;
                this.UserCanViewQueue = true;
                this.FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            }

            // Called last, after the session-derived properties are set.
            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// This method is called when the UserControl is no longer needed.
        /// Cleanup all resources such as event/message/timer subscriptions and ViewModels in this step.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public override void Done()
        {
            this.OnStateCompleted(null);
        }

        /// <summary>
        /// Method binds to UI and called when form is loaded
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void Initialize()
        {
            // The manage-account request is consumed here: the flag is cleared before switching to
            // CONFIGURATION, so the next Initialize shows the list.
            if (securityService.ShowManageAccount)
            {
                securityService.ShowManageAccount = false;
                OnStateCompleted("CONFIGURATION");
            }
            else
            {
                // The cached list is shown first so the screen has content before any sync
                // finishes or is skipped.
                LoadWorkItemFromCache();
                var autoLogOff = securityService.IsAutoLogOffTimeElapsed();

                // Only when returning from one of these states (DASHBOARDFORM only if refresh on
                // submission is on), outside demo mode, online and without an elapsed auto
                // log-off, does InitializeComplete get raised; otherwise the cached list stays as
                // shown and the loader is hidden.
                if ((previousState == "FILLFORM" ||
                    previousState == "MAIN" ||
                    previousState == "DRAFTS" ||
                    previousState == "QUEUE" ||
                    previousState == "SETTINGS" ||
                    (previousState == "DASHBOARDFORM" && IsRefreshOnWorkItemSubmissionEnabled)) &&
                    !this.IsDemoMode && !autoLogOff && this.IsConnected)
                {
                    this.InitializeComplete = true;
                    OnPropertyChanged("InitializeComplete");
                }
                else
                {
                    if (previousState == "DASHBOARDFORM")
                    {
                        // The detail form may have left a work item to drop. It is removed from
                        // the store and cache only on this path; when the first branch runs
                        // instead, LoadWorkItemsAsync clears the same key after its sync.
                        WorkItemData workItemToBeRemoved = cacheProvider.Get<string, WorkItemData>("WorkTasksCache_InvokeFormWorkItemToBeRemoved");
                        if (workItemToBeRemoved != null)
                        {
                            await DeleteWorkItemFromDatabaseAndCache(workItemToBeRemoved.Id);
                            cacheProvider.Remove<string>("WorkTasksCache_InvokeFormWorkItemToBeRemoved");
                        }
                    }
                    this.ShowLoader = false;
                }

                if(autoLogOff)
                {
                    // An elapsed auto log-off restarts the timer with a zero interval; this runs
                    // after either branch above.
                    securityService.InitializeAutoLogOffTimer(TimeSpan.Zero);
                }
            }
        }

        /// <summary>
        /// Load work items
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void LoadWorkItems()
        {
            // Demo mode, a throttle in progress or a sync already running all end the command at
            // once, with the loader hidden.
            if (this.IsDemoMode || securityService.IsThrottleInProgress || isWorkItemGettingSynced)
            {
                this.ShowLoader = false;
                return;
            }

            // Set before the await so a RefreshWorkItem event arriving during the sync is skipped;
            // LoadWorkItemsAsync clears it in its finally block.
            this.isWorkItemGettingSynced = true;
            await LoadWorkItems(false);
        }

        [BindableMember(BindingType.Command)]
        public async void UpdateWorkItemFlag(string workItemId)
        {
            // The continuation runs whether the update succeeded, failed or was cancelled, so the
            // loader is always hidden afterwards.
            CancellationTokenSource = new CancellationTokenSource();
            await UpdateWorkItemFlagAsync(workItemId).ContinueWith((prevTask) =>
            {
                this.ShowLoader = false;
            });
        } 

        /// <summary>
        /// Act on work item asynchronous method
        /// </summary>
        /// <param name="workItemId">The work item.</param>
        [BindableMember(BindingType.Command)]
        public async void ActOnWorkItem(string workItemId)
        {
            // The token is taken from the new source here, so a later command that replaces
            // CancellationTokenSource does not change the token this submission uses.
            this.CancellationTokenSource = new CancellationTokenSource();
            await ActOnWorkItemAsync(workItemId, this.CancellationTokenSource.Token);
        }

        [BindableMember(BindingType.Command)]
        public async void SearchWorkItems(string searchText)
        {
            // The new source is created even in demo mode, where the command returns before any
            // search.
            this.CancellationTokenSource = new CancellationTokenSource();
            if (this.IsDemoMode)
            {
                this.ShowLoader = false;
                return;
            }

            // The private method catches its own errors, and the continuation then hides the
            // loader in every case.
            await this.SearchWorkItemsAsync(searchText, this.CancellationTokenSource.Token).ContinueWith((prevTask) =>
            {
                this.ShowLoader = false;
            });
        }

        [BindableMember(BindingType.Command)]
        public async void LoadOlderWorkItems()
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            // The continuation hides the loader whether or not older items were found or an error
            // was caught.
            await this.LoadOlderWorkItemsAsync(this.CancellationTokenSource.Token).ContinueWith((prevTask) =>
            {
                this.ShowLoader = false;
            });
        }

        [BindableMember(BindingType.Command)]
        public async void PutBackWorkItemInSameQueue(string workItemId)
        {
            // UpdateWorkItemFlag and PutBackWorkItemInSameQueueAsync read
            // CancellationTokenSource.Token when they call the server, not a token passed in.
            CancellationTokenSource = new CancellationTokenSource();
            await PutBackWorkItemInSameQueueAsync(workItemId);
        }

        /// <summary>
        /// Trigger show context help action
        /// </summary>
        [BindableMember(BindingType.Command)]
        public void ShowContextHelp()
        {
            // Opens help for the work items topic by changing state, not by completing this one.
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.WorkItems);
        }

        /// <summary>
        /// Trigger show form detail view action
        /// </summary>
        /// <param name="workItemId">The work item.</param>
        [BindableMember(BindingType.Command)]
        public void ShowFormDetailView(string workItemId)
        {
            // GetWorkItem searches the main list first, then the search results.
            WorkItemData selectedWorkItem = GetWorkItem(workItemId);

            // An item with no invoke form id cannot open the detail view, so an unavailable-form
            // error is shown instead of navigating.
            if (selectedWorkItem.InvokeFormId == Guid.Empty)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(FormsErrorConstants.FormUnavailable);
            }
            else
            {
                // The target state carries the item id after a colon. Example: an item with id
                // 3f2a...c1 completes with "DASHBOARDFORM:3f2a...c1".
                this.OnStateCompleted("DASHBOARDFORM:" + selectedWorkItem.Id);
            }
        }

        [BindableMember(BindingType.Command)]
        public void ClearWorkItemSearchCache()
        {
            // Clears only the cached invoke-form subset of search results; searchedWorkItems in
            // memory is kept.
            cacheProvider.Remove<string>("WorkTasksCache_WorkItemsSearched");
        }
        #endregion

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The handler is detached only on explicit disposal and only if the constructor
            // attached it.
            if (disposing && this.handlerForRefreshingWorkItemAttached)
            {
                securityService.RefreshWorkItem -= RefreshWorkItem;
                handlerForRefreshingWorkItemAttached = false;
            }

            base.Dispose(disposing);
        }

        #region Private Methods

        /// <summary>
        /// Runs on the security service's RefreshWorkItem event. It returns at once while a
        /// user-started sync is running; otherwise it reloads silently and then clears the throttle
        /// flag.
        /// </summary>
        private async void RefreshWorkItem(object sender, EventArgs e)
        {
            if (!this.isWorkItemGettingSynced)
            {
                // The continuation clears the throttle even when the load was skipped or failed.
                // This matters because, on this path, isWorkItemGettingSynced is false and the
                // finally in LoadWorkItemsAsync leaves the throttle alone.
                await LoadWorkItems(true).ContinueWith((prevTask) => 
                {
                    securityService.IsThrottleInProgress = false;
                });
            }
        }

        private async Task LoadWorkItems(bool isReceivedFromNotification)
        {
            // Replaces the shared token source, so a notification-driven reload gets a new token
            // as well.
            this.CancellationTokenSource = new CancellationTokenSource();

            // Skips only a notification arriving while a sync is already running. The command
            // path, with isWorkItemGettingSynced true and isReceivedFromNotification false, passes
            // this check.
            if(!(this.isWorkItemGettingSynced && isReceivedFromNotification))
            {
                // A user-started load is blocked by an active throttle, but a notification load
                // runs through it. Example: throttle on and notification true gives a sync;
                // throttle on and notification false gives none.
                if (!securityService.IsThrottleInProgress || isReceivedFromNotification)
                {
                    await LoadWorkItemsAsync(this.CancellationTokenSource.Token, isReceivedFromNotification).ContinueWith((prevTask) =>
                    {
                        ShowLoader = false;
                    });
                }
            }
        }

        /// <summary>
        /// Sets CanPutBackInSameQueue on each non-Information item from the access rights of the
        /// cached queue that lists the same id, changing the items in place and returning the same
        /// reference. When several queues list the item, the last match wins.
        /// </summary>
        private IEnumerable<WorkItemData> UpdateWorkItemCollectionWithQueueRightsAndActions(IEnumerable<WorkItemData> workItemCollection)
        {
            // A null or empty collection, or a missing or empty queue cache, is returned
            // unchanged.
            if (workItemCollection != null && workItemCollection.Any())
            {
                IEnumerable<QueueData> filteredQueueCollection = cacheProvider.Get<string, IEnumerable<QueueData>>("WorkTasksCache_Queue");

                if (filteredQueueCollection != null && filteredQueueCollection.Any())
                {
                    foreach (WorkItemData workItem in workItemCollection)
                    {
                        if (workItem.ActivityName != "Information")
                        {
                            foreach (QueueData keyItem in filteredQueueCollection)
                            {
                                if (keyItem.WorkItemDataList != null && keyItem.WorkItemDataList.Any())
                                {
                                    foreach (QueueWorkItemData queueWorkItem in keyItem.WorkItemDataList)
                                    {
                                        if (workItem.Id == queueWorkItem.Id)
                                        {
                                            workItem.CanPutBackInSameQueue = keyItem.AccessRightsData.CanPutBackInSameQueue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return workItemCollection;
        }

        private void LoadWorkItemFromCache()
        {
            this.log.LogInformation("Getting work item list from cache");
            IEnumerable<WorkItemData> cachedWorkItemCollection = this.cacheProvider.Get<string, IEnumerable<WorkItemData>>("WorkTasksCache_WorkItems");

            if (cachedWorkItemCollection != null)
            {
                // Cached items get queue rights applied before WorkItems is raised, so put-back
                // buttons reflect the cached queues.
                this.workItems = this.UpdateWorkItemCollectionWithQueueRightsAndActions(cachedWorkItemCollection);
                this.OnPropertyChanged("WorkItems");

                string syncAllWorkItems = persistenceProvider.GetValue("WorkTasks_SyncAllWorkItems");
                bool validValue;
                // When all work items are synced at once there are no older pages, so load-more is
                // turned off.
                if (!string.IsNullOrEmpty(syncAllWorkItems) && bool.TryParse(syncAllWorkItems, out validValue) && validValue)
                {
                    this.LoadMoreWorkItemsEnabled = false;
                }
                else
                {
                    string workItemsToSyncString = persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");
                    int result;
                    // Load-more is on only when the cached count equals the configured page size.
                    // Example: a setting of 25 with 25 items enables it; 30 items disable it.
                    if (!string.IsNullOrEmpty(workItemsToSyncString) && int.TryParse(workItemsToSyncString, out result))
                    {
                        this.LoadMoreWorkItemsEnabled = this.workItems.Count() == result;
                    }
                    else
                    {
                        // Without a valid page-size setting the default page of 50 is used:
                        // exactly 50 cached items enable load-more.
                        this.LoadMoreWorkItemsEnabled = this.workItems.Count() == 50;
                    }
                }

                this.OnPropertyChanged("LoadMoreWorkItemsEnabled");
            }

            // Logs zero when the cache had no list; in that case workItems and load-more are left
            // as they were.
            this.log.LogInformation("{0} work item fetched from cache", cachedWorkItemCollection == null ? 0 : cachedWorkItemCollection.Count());
        }

        private async Task LoadWorkItemsAsync(CancellationToken cancellationToken, bool isReceivedFromNotification)
        {
            try
            {
                // Work items are synced first, and queues next when queues are enabled, both
                // before the queue-rights pass below reads the queue cache.
                var workItemList = await this.workItemSyncHandler.SyncWorkItems(cancellationToken);

                if (securityService.IsQueueEnabled)
                {
                    await this.queueSyncHandler.SyncQueueItems(cancellationToken);
                }

                // Attachments are synced only for an active session with offline support, and the
                // attachment message is raised before the sync starts.
                if (securityService.IsUserSessionActive() && securityService.ActiveSession.IsOfflineSupportEnabled)
                {
                    this.ShowWorkItemAttachmentUpdatingMessage = true;
                    this.OnPropertyChanged("ShowWorkItemAttachmentUpdatingMessage");

                    await this.workItemSyncHandler.SyncAttachmentsForWorkItems(null, null, cancellationToken);

                    // A fixed one-second pause follows the attachment sync before the list is
                    // updated.
                    await Task.Delay(1000);
                }

                this.workItems = this.UpdateWorkItemCollectionWithQueueRightsAndActions(workItemList);
                // Only items newer than the last sync time have their invoke forms synced, and
                // items without invoke form metadata are dropped before the handler is called.
                IEnumerable<WorkItemData> invokeFormWorkItemCollection = this.workItems.Where(x => x.Timestamp > this.securityService.LastSyncTime);
                if (invokeFormWorkItemCollection != null && invokeFormWorkItemCollection.Any())
                {
                    IEnumerable<FillFormData> invokeFormDataCollection = invokeFormWorkItemCollection.Where(x => x.InvokeFormMetadata != null).Select(x => x.InvokeFormMetadata);
                    await this.fillFormSyncHandler.SyncDeltaInvokeForms(invokeFormDataCollection, cancellationToken);
                }

                string syncAllWorkItems = persistenceProvider.GetValue("WorkTasks_SyncAllWorkItems");
                // Same load-more rule as LoadWorkItemFromCache, applied to the freshly synced
                // list.
                if (!string.IsNullOrEmpty(syncAllWorkItems) && bool.TryParse(syncAllWorkItems, out bool validValue) && validValue)
                {
                    this.LoadMoreWorkItemsEnabled = false;
                }
                else
                {
                    string workItemsToSyncString = persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");
                    if (!string.IsNullOrEmpty(workItemsToSyncString) && int.TryParse(workItemsToSyncString, out int result))
                    {
                        this.LoadMoreWorkItemsEnabled = this.workItems.Count() == result;
                    }
                    else
                    {
                        this.LoadMoreWorkItemsEnabled = this.workItems.Count() == 50;
                    }
                }

                this.OnPropertyChanged("LoadMoreWorkItemsEnabled");

                this.OnPropertyChanged("WorkItems");

                // Runs only after a successful sync, so a failed sync leaves the pending
                // invoke-form removal for Initialize to handle later.
                cacheProvider.Remove<string>("WorkTasksCache_InvokeFormWorkItemToBeRemoved");
            }
            catch (WorkTasksException workTasksException)
            {
                // Errors from a notification-driven reload are only logged; the user sees an error
                // only for a load they started.
                if (!isReceivedFromNotification)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                    this.log.LogError("Error while fetching work items '{0}'", this.ErrorMessage);
                }

                this.log.LogError(workTasksException, "LoadWorkItemsAsync method, Error Message : " + workTasksException.Message);
            }
            catch (TaskCanceledException)
            {
                // A cancellation not requested through this token is treated as a timeout; a
                // requested one is silent.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                if (!isReceivedFromNotification)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                    this.log.LogError(ex, "Error while fetching work items");
                }
                this.log.LogError(ex, "LoadWorkItemsAsync method, Error Message : " + ex.Message);
            }
            finally
            {
                // Only a user-started sync set the flag, so only that path clears it and the
                // throttle here; notification reloads rely on RefreshWorkItem's continuation.
                if (this.isWorkItemGettingSynced)
                {
                    this.isWorkItemGettingSynced = false;
                    securityService.IsThrottleInProgress = false;
                }
            }
        }

        private async Task UpdateWorkItemFlagAsync(string workItemId)
        {
            try
            {
                this.log.LogInformation("Updating flag for work item with Id '{0}'", workItemId);

                // The item is looked up before the server call, and in demo mode it is toggled
                // locally without a call.
                WorkItemData selectedWorkItem = GetWorkItem(workItemId);

                if (!this.IsDemoMode)
                {
                    ConfigurationData configurationData = securityService.UserSessionConfigurationData();
                    // The server's boolean result decides whether the local flag is toggled below.
                    this.UpdateFlagSuccess = await this.workItemServiceProvider.UpdateWorkItemFlag(configurationData, selectedWorkItem, this.CancellationTokenSource.Token);
                }
                else
                {
                    // Demo mode has no server call: the flag is toggled and saved below.
                    this.UpdateFlagSuccess = true;
                }

                if (this.UpdateFlagSuccess)
                {
                    this.log.LogInformation("Flag for work item with Id '{0}' updated successfully", workItemId);

                    // The flag is flipped locally only after success, then written to the store
                    // and the cache is rebuilt, so a later cache load shows the same state.
                    selectedWorkItem.IsFlagged = !selectedWorkItem.IsFlagged;
                    await this.workItemDao.UpdateWorkItemFlagAsync(selectedWorkItem, CancellationToken.None);
                    await this.workItemSyncHandler.UpdateWorkItemsCache(CancellationToken.None);

                    // UpdateFlagSuccess is raised only on success; a false result leaves the UI
                    // without a change notice.
                    this.OnPropertyChanged("UpdateFlagSuccess");
                }
            }
            catch (WorkTasksException workTasksException)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                this.log.LogError("Error while updating flag for work item with Id '{0}' '{1}'", workItemId, this.ErrorMessage);
            }
            catch (TaskCanceledException)
            {
                // Checks the shared source, which is the one this method's server call used unless
                // another command replaced it in the meantime.
                if (!this.CancellationTokenSource.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while updating flag for work item with Id '{0}'", workItemId);
            }
        }

        /// <summary>
        /// Returns null when the id is in neither list. A string that is not a valid Guid makes the
        /// Guid constructor throw FormatException, and it is parsed again for each item compared.
        /// </summary>
        private WorkItemData GetWorkItem(string workItemId)
        {
            WorkItemData workItem = null;

            if (this.workItems != null && this.workItems.Any())
            {
                workItem = this.workItems.FirstOrDefault(item => item.Id == new Guid(workItemId));
            }

            if (workItem == null && this.searchedWorkItems != null && this.searchedWorkItems.Any())
            {
                workItem = this.searchedWorkItems.FirstOrDefault(item => item.Id == new Guid(workItemId));
            }

            return workItem;
        }

        /// <summary>
        /// Act on work item asynchronous method
        /// </summary>
        /// <param name="workItemId">The work item.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        private async Task ActOnWorkItemAsync(string workItemId, CancellationToken cancellationToken)
        {
            this.log.LogInformation("Submitting work item with Id '{0}'", workItemId);

            WorkItemData selectedWorkItem = GetWorkItem(workItemId);

            // Null comments are normalized to an empty string so the submission never carries null
            // comments.
            if (string.IsNullOrEmpty(this.WorkItemComments))
            {
                this.WorkItemComments = string.Empty;
            }

            WorkItemSubmissionData workItemSubmissionData = null;
            if (selectedWorkItem != null)
            {
                // The submission is a snapshot of the item plus the chosen button and comments,
                // stamped in UTC and marked as not in conflict.
                workItemSubmissionData = new WorkItemSubmissionData()
                {
                    WorkItemId = selectedWorkItem.Id,
                    Subject = selectedWorkItem.Subject,
                    Body = selectedWorkItem.Body,
                    WorkflowName = selectedWorkItem.WorkflowName,
                    ButtonClicked = this.WorkItemButtonClicked,
                    Comments = this.WorkItemComments,
                    ItemInConflict = false,
                    UpdatedDateTime = DateTime.UtcNow    
                };
            }

            try
            {
                if (workItemSubmissionData != null)
                {
                    if (!this.IsDemoMode)
                    {
                        // Going offline is raised as NoInternetConnectivity so the catch below
                        // stores the submission in the outbox instead of failing.
                        if (!this.IsConnected)
                        {
                            throw new WorkTasksException(ServiceProviderErrorConstants.NoInternetConnectivity);
                        }
                        ConfigurationData configurationData = securityService.UserSessionConfigurationData();

                        // An empty message from the server means success; a non-empty one is shown
                        // as is, and the item stays in the list.
                        this.ActOnWorkItemMessage = await this.workItemServiceProvider.ActOnWorkItem(configurationData, workItemSubmissionData, cancellationToken);
                    }
                    else
                    {
                        // Demo mode has no server, so the item is removed locally and the empty
                        // message leads into the success branch.
                        await DeleteWorkItemFromDatabaseAndCache(selectedWorkItem.Id);
                        this.ActOnWorkItemMessage = string.Empty;
                        this.OnPropertyChanged("WorkItems");
                    }

                    if (string.IsNullOrEmpty(this.ActOnWorkItemMessage))
                    {
                        if (selectedWorkItem.ActivityName == "Approval")
                        {
                            // For approvals, the Approved button gives the approve message and any
                            // other button gives the reject message.
                            var successMessage = this.WorkItemButtonClicked == "Approved" ? "WorkItem_Approval_ApproveSuccessMessage" : "WorkItem_Approval_RejectSuccessMessage";

                            this.ActOnWorkItemMessage = Localization.LocalizationManager.GetLocalizedString(successMessage);
                        }
                        else
                        {
                            this.ActOnWorkItemMessage = Localization.LocalizationManager.GetLocalizedString("WorkItem_Information_RemoveSuccessMessage");
                        }

                        // When refresh on submission is on, the item stays until the next sync
                        // removes it; otherwise it is deleted from the store and cache at once.
                        if (!this.IsRefreshOnWorkItemSubmissionEnabled)
                        {
                            await DeleteWorkItemFromDatabaseAndCache(selectedWorkItem.Id);
                            this.OnPropertyChanged("WorkItems");
                        }
                        
                    }

                    this.WorkItemComments = string.Empty;

                    this.OnPropertyChanged("ActOnWorkItemMessage");
                    this.OnPropertyChanged("WorkItemComments");
                }
                else
                {
                    // A work item id found in neither list produces the cannot-act message, not a
                    // submission.
                    this.ActOnWorkItemMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.CannotActOnWorkItem);
                    this.WorkItemComments = string.Empty;

                    this.OnPropertyChanged("ActOnWorkItemMessage");
                    this.OnPropertyChanged("WorkItemComments");
                }
            }
            catch (WorkTasksException workTasksException)
            {
                if (workTasksException.ErrorCode == ServiceProviderErrorConstants.NoInternetConnectivity)
                {
                    // The outbox count is raised and the submission stored; the WorkItems getter
                    // then hides the item because it now has a pending submission.
                    this.OutboxCount += 1;
                    await this.workItemSyncHandler.InsertWorkItemSubmissionData(workItemSubmissionData);
                    this.ActOnWorkItemMessage = Localization.LocalizationManager.GetLocalizedString("WorkItem_Submission_Queued");
                    this.WorkItemComments = string.Empty;

                    this.OnPropertyChanged("ActOnWorkItemMessage");
                    this.OnPropertyChanged("WorkItemComments");
                    this.OnPropertyChanged("WorkItems");
                }
                else if(workTasksException.ErrorCode == ServiceProviderErrorConstants.CannotActOnWorkItem)
                {
                    // This error is shown through ActOnWorkItemMessage like a server reply, not
                    // through ErrorMessage, and the loader is not reset here.
                    this.ActOnWorkItemMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                    this.WorkItemComments = string.Empty;

                    this.OnPropertyChanged("ActOnWorkItemMessage");
                    this.OnPropertyChanged("WorkItemComments");
                }
                else
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                    this.log.LogError("Error while submitting work item with Id '{0}' '{1}'", workItemId, this.ErrorMessage);

                    this.ShowLoader = false;
                }
            }
            catch (TaskCanceledException)
            {
                // A timeout, not a requested cancellation, gets the timed-out message; the loader
                // is hidden either way.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }

                this.ShowLoader = false;
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while submitting work item with Id '{0}'", workItemId);

                this.ShowLoader = false;
            }
        }

        private async Task DeleteWorkItemFromDatabaseAndCache(Guid workItemId)
        {
            try
            {
                // The store row goes first; if that throws, the in-memory list and cache are left
                // unchanged and the error is only logged.
                await this.workItemDao.DeleteByIdAsync(workItemId, CancellationToken.None);
                
                // A deferred Where, evaluated each time workItems is read, so the removed id stays
                // filtered out of later reads.
                this.workItems = this.workItems.Where(workItem => workItem.Id != workItemId);
                // The cache is rebuilt after the delete, so LoadWorkItemFromCache will not bring
                // the item back.
                await this.workItemSyncHandler.UpdateWorkItemsCache(CancellationToken.None);
            }
            catch (Exception ex)
            {
                this.log.LogError(ex, "Error while removing workitem with id '{0};", workItemId);
            }
        }

        private async Task SearchWorkItemsAsync(string searchText, CancellationToken cancellationToken)
        {
            try
            {
                ConfigurationData configurationData = securityService.UserSessionConfigurationData();
                this.log.LogInformation("Getting work item list from server {0} matching search key '{1}'", configurationData.ServerPath, searchText);
                var searchedWorkItemCollection = await this.workItemServiceProvider.SearchWorkItemsAsync(configurationData, searchText, cancellationToken);
                // Search results get the same queue rights as the main list, so put-back works on
                // searched items.
                this.searchedWorkItems = this.UpdateWorkItemCollectionWithQueueRightsAndActions(searchedWorkItemCollection);
                // Gets the raw server collection; its items were already updated in place by the
                // line above.
                this.UpdateSearchedWorkItemCacheForInvokeForm(searchedWorkItemCollection);

                this.log.LogInformation("{0} work items fetched from server matching search key '{1}'", (this.searchedWorkItems == null ? 0 : this.searchedWorkItems.Count()), searchText);
                this.OnPropertyChanged("SearchedWorkItems");
            }
            catch (WorkTasksException workTasksException)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                this.log.LogError("Error while fetching work items '{0}'", this.ErrorMessage);
                this.log.LogError(workTasksException, "SearchWorkItemsAsync method, Error Message : " + workTasksException.Message);
            }
            catch (TaskCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while fetching work items");
                this.log.LogError(ex, "SearchWorkItemsAsync method, Error Message : " + ex.Message);
            }
        }

        private async Task LoadOlderWorkItemsAsync(CancellationToken cancellationToken)
        {
            try
            {
                ConfigurationData configurationData = securityService.UserSessionConfigurationData();
                this.log.LogInformation("Getting work item list from server {0}", configurationData.ServerPath);
                // Uses the timestamp of the last item in the current list as the cutoff. If
                // workItems is empty, Last throws InvalidOperationException, which the general
                // catch turns into the unknown-error message.
                var olderWorkItemCollection = await this.workItemServiceProvider.GetOlderWorkItemsAsync(configurationData, this.workItems.Last().Timestamp, cancellationToken);

                this.log.LogInformation("{0} work items fetched from server", olderWorkItemCollection == null ? 0 : olderWorkItemCollection.Count());
                if (olderWorkItemCollection != null && olderWorkItemCollection.Any())
                {
                    // As in a full sync, only items newer than the last sync time have their
                    // invoke forms synced.
                    IEnumerable<WorkItemData> invokeFormWorkItemCollection = olderWorkItemCollection.Where(x => x.Timestamp > this.securityService.LastSyncTime);
                    if (invokeFormWorkItemCollection != null && invokeFormWorkItemCollection.Any())
                    {
                        IEnumerable<FillFormData> invokeFormDataCollection = invokeFormWorkItemCollection.Where(x => x.InvokeFormMetadata != null).Select(x => x.InvokeFormMetadata);
                        await this.fillFormSyncHandler.SyncDeltaInvokeForms(invokeFormDataCollection, cancellationToken);
                    }

                    // Older items are written to the store and the cache before they are appended
                    // in memory. This keeps a later LoadWorkItemFromCache consistent with what is
                    // shown. InsertAsync replaces every stored row, so the shown items go with them.
                    await this.workItemDao.InsertAsync(this.workItems.Concat(olderWorkItemCollection), cancellationToken);

                    // Rebuilds the cache after the insert, before the in-memory list is changed
                    // below.
                    await this.workItemSyncHandler.UpdateWorkItemsCache(cancellationToken);
                    string itemCounts = persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");

                    int result;
                    if(!string.IsNullOrEmpty(itemCounts) && int.TryParse(itemCounts, out result))
                    {
                        // Load-more stays on only if this page came back full. Example: with a
                        // page size of 25, 25 older items keep it on and 10 turn it off.
                        this.LoadMoreWorkItemsEnabled = olderWorkItemCollection.Count() == result;
                    }
                    else
                    {
                        this.LoadMoreWorkItemsEnabled = olderWorkItemCollection.Count() == 50;
                    }

                    // Queue rights are applied to the combined list, so the new items get put-back
                    // rights as well.
                    this.workItems = this.UpdateWorkItemCollectionWithQueueRightsAndActions(this.workItems.Concat(olderWorkItemCollection));
                    
                    this.OnPropertyChanged("WorkItems");
                }
                else
                {
                    // An empty or null page means there is nothing older, so load-more is turned
                    // off without touching the list.
                    this.LoadMoreWorkItemsEnabled = false;
                }

                this.OnPropertyChanged("LoadMoreWorkItemsEnabled");
            }
            catch (WorkTasksException workTasksException)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                this.log.LogError("Error while fetching work items '{0}'", this.ErrorMessage);
                this.log.LogError(workTasksException, "LoadOlderWorkItemsAsync method, Error Message : " + workTasksException.Message);
            }
            catch (TaskCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while fetching work items");
                this.log.LogError(ex, "LoadOlderWorkItemsAsync method, Error Message : " + ex.Message);
            }
        }

        private void UpdateSearchedWorkItemCacheForInvokeForm(IEnumerable<WorkItemData> workItemCollection)
        {
            try
            {
                // Cleared first so results of an earlier search never remain; a search with no
                // results leaves the key absent.
                cacheProvider.Remove<string>("WorkTasksCache_WorkItemsSearched");
                if (workItemCollection != null && workItemCollection.Any())
                {
                    // Only Invoke Form items are cached, as a deferred query over the search
                    // collection.
                    cacheProvider.Add<string, IEnumerable<WorkItemData>>("WorkTasksCache_WorkItemsSearched", workItemCollection.Where(x => x.ActivityName == "Invoke Form"));
                }
            }
            catch
            {
                // Cache failures are logged and swallowed so the search results are still shown.
                this.log.LogError("Work Item from search could not be added to cache");
            }
        }

        /// Put back workitem in same queue, asynchronous method.
        /// <param name="workItemId">The work item.</param>
        /// <returns></returns>
        private async Task PutBackWorkItemInSameQueueAsync(string workItemId)
        {
            try
            {
                this.log.LogInformation("Putting the work item with Id '{0}' back in same queue", workItemId);

                WorkItemData selectedWorkItem = GetWorkItem(workItemId);

                ConfigurationData configurationData = securityService.UserSessionConfigurationData();
                // Sends the workflow name and the id string as given; an empty reply means
                // success.
                PutBackWorkItemInSameQueueMessage = await this.queueServiceProvider.PutBackWorkItemInSameQueueAsync(configurationData, selectedWorkItem.WorkflowName, workItemId, CancellationTokenSource.Token);

                // Success replaces the empty reply with the localized success message, and a
                // non-empty reply is kept as the error text; the property is raised in both cases.
                if (string.IsNullOrEmpty(this.PutBackWorkItemInSameQueueMessage))
                {
                    this.log.LogInformation("Work item with Id '{0}' was put back in same queue successfully", workItemId);
                    this.PutBackWorkItemInSameQueueMessage = Localization.LocalizationManager.GetLocalizedString("Queue_PutBackInSameQueue_SuccessMessage");
                }
                else
                {
                    this.log.LogError("Error while putting the work item with Id '{0}' back in same queue. Error: '{1}'", workItemId, this.PutBackWorkItemInSameQueueMessage);
                }
                OnPropertyChanged("PutBackWorkItemInSameQueueMessage");
            }
            catch (WorkTasksException workTasksException)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                this.log.LogError("Error while putting the work item with Id '{0}' back in same queue. Error: '{1}'", workItemId, this.ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;
                // Cancellation through the shared source is silent, and any other cancellation is
                // reported as a timeout.
                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while putting the work item with Id '{0}' back in same queue", workItemId);

                ShowLoader = false;
            }
        }
        #endregion
    }
}
