/*
 * Backs the queue screen: it loads queue data from the cache, refreshes it through the queue sync
 * handler, and sends pick, recall, move, allocate and priority requests for the selected work item
 * to the queue service provider. Load records the state the screen came from and copies the
 * session's permissions and labels. Initialize then shows the cached data and raises
 * InitializeComplete only when the user arrived from one of five known states while online and
 * outside demo mode. queueDataList is the shared state: QueueItems and the work-item lookup both
 * read it, and each action looks up the item's workflow name there before calling the service.
 * Results and errors reach the view through PickWorkItemMessage and ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;


namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    [MapsToState("QUEUE")]
    public class QueueViewModel : ViewModelBase
    {
        #region Fields

        private readonly IQueueSyncHandler queueSyncHandler;
        private readonly IQueueServiceProvider queueServiceProvider;


        /// <summary>
        /// Holds the last queue list taken from the cache or the sync handler; QueueItems and
        /// GetWorkItem both read it, and it stays null until one of them supplies data.
        /// </summary>
        private IEnumerable<QueueData> queueDataList;

        private readonly ISecurityService securityService;

        private readonly ICacheProvider cacheProvider;

        private readonly ILog log;

        /// <summary>
        /// Holds the text form of the context given to Load; Initialize compares it with state
        /// names, and a null context keeps the earlier value.
        /// </summary>
        private string previousState;
        #endregion

        #region Constructor

        /// <summary>
        /// Each dependency except outboxSyncHandler is checked for null here and throws
        /// ArgumentNullException with its parameter name; outboxSyncHandler goes only to the base
        /// class. The log provider is not kept, only a logger named after this class.
        /// </summary>
        public QueueViewModel(ISecurityService securityService, ICacheProvider cacheProvider, ILogProvider logProvider, IQueueSyncHandler queueSyncHandler, IOutboxSyncHandler outboxSyncHandler, IQueueServiceProvider queueServiceProvider) : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (securityService == null)
            {
                throw new ArgumentNullException(nameof(securityService), "ISecurityService cannot be null.");
            }
            this.securityService = securityService;

            if (cacheProvider == null)
            {
                throw new ArgumentNullException(nameof(cacheProvider), "ICacheProvider cannot be null.");
            }
            this.cacheProvider = cacheProvider;

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider), "ILogProvider cannot be null.");
            }
            this.log = logProvider.GetLogger(nameof(QueueViewModel));

            if (queueSyncHandler == null)
            {
                throw new ArgumentNullException(nameof(queueSyncHandler), "IQueueSyncHandler cannot be null.");
            }
            this.queueSyncHandler = queueSyncHandler;

            if (queueServiceProvider == null)
            {
                throw new ArgumentNullException(nameof(queueServiceProvider), "IQueueServiceProvider cannot be null.");
            }
            this.queueServiceProvider = queueServiceProvider;
        }

        #endregion


        #region Properties

        #region Bindable

        /// <summary>
        /// Auto-properties like this one raise no change notifications on their own, so the code
        /// calls OnPropertyChanged with the property name after setting them.
        /// </summary>
        [BindableMember(BindingType.OneWay)]
        public bool InitializeComplete { get; set; }

        /// <summary>
        /// Holds the outcome text of the last queue action: the service's own message when it
        /// returns one, or a localized success text when it returns null or empty.
        /// </summary>
        [BindableMember(BindingType.OneWay)]
        public string PickWorkItemMessage { get; set; }

        /// <summary>
        /// Must be a Guid string, because GetWorkItem compares it through new Guid(workItemId); a
        /// null or malformed value throws inside the action methods and ends in the unknown-error
        /// message.
        /// </summary>
        [BindableMember(BindingType.OneWay)]
        public string SelectedWorkItemId { get; set; }

        /// <summary>
        /// The view is notified about this property through OnHardwareBackFromQueueWorkItemListing,
        /// which raises the change without assigning a value.
        /// </summary>
        [BindableMember(BindingType.OneWay)]
        public bool OnHardwareBack { get; set; }

        /// <summary>
        /// Builds a new array on every read, sorted by queue name with the default string comparer
        /// and wrapped in QueueItem. For example, names "Returns" and "Approvals" come back as
        /// Approvals then Returns. The getter returns null rather than an empty array when no list
        /// has been loaded.
        /// </summary>
        [BindableMember(BindingType.OneWay)]
        public QueueItem[] QueueItems
        {
            get
            {
                if (queueDataList != null)
                {
                    return queueDataList.OrderBy(item => item.Name)
                        .Select(item => new QueueItem(item))
                        .ToArray();
                }
                return null;
            }
        }

        #endregion

        #endregion

        #region Methods

        #region ViewModel overrides

        /// <summary>
        /// Fills the session-derived bindable values the view binds to, and stores the context's
        /// text as previousState for Initialize to compare.
        /// </summary>
        public override void Load(object context)
        {
            if (context != null)
            {
                previousState = context.ToString();
            }

            // Outside demo mode every permission and label comes from the active session. In demo
            // mode all three permissions are granted and LandingInstanceFormTitle is left
            // untouched.
            if (!IsDemoMode)
            {
                LoggedInUserName = securityService.ActiveSession.UserName;
                UserCanViewWorkItems = securityService.ActiveSession.UserCanViewWorkItems;
                UserCanViewQueue = securityService.ActiveSession.UserCanViewQueue;
                UserCanFillForm = securityService.ActiveSession.UserCanFillForm;
                // A session without a landing form yields an empty title instead of dereferencing
                // null.
                LandingInstanceFormTitle = securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;

                var fillFormsLabel = securityService.ActiveSession.FillFormLabel;
                // A null or empty custom label falls back to the localized FillForms text.
                FillFormLabel = string.IsNullOrEmpty(fillFormsLabel) ? LocalizationManager.GetLocalizedString("FillForms") : fillFormsLabel;
            }
            else
            {
                LoggedInUserName = DemoLoggedInUserName;
                UserCanViewWorkItems = true;
                UserCanFillForm = true;
                UserCanViewQueue = true;
                FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            }
            SubscribeToConnectivityChange();
        }
        #endregion

        #region Bindable methods

        /// <summary>
        /// Shows cached data first, then chooses between signalling InitializeComplete and just
        /// hiding the loader; all four conditions must hold for the first. Example: arriving from
        /// DRAFTS while connected, not in demo mode and within the log-off time sets
        /// InitializeComplete, while arriving from HELP only hides the loader.
        /// </summary>
        [BindableMember(BindingType.AllOptions)]
        public void Initialize()
        {
            LoadQueueDataFromCache();

            // This value is read once and reused for both checks below, so the two decisions
            // agree.
            var isAutoLogOffTimeElapsed = securityService.IsAutoLogOffTimeElapsed();

            if ((previousState == "FILLFORM" || previousState == "MAIN" || previousState == "DASHBOARDFORM" || previousState == "DRAFTS"
                || previousState == "WORKITEM") && !IsDemoMode && !isAutoLogOffTimeElapsed && IsConnected)
            {
                InitializeComplete = true;

                OnPropertyChanged("InitializeComplete");
            }
            else
            {
                ShowLoader = false;
            }

            if (isAutoLogOffTimeElapsed)
            {
                // An elapsed log-off time restarts the timer with a zero interval. This runs after
                // the InitializeComplete decision, which has already excluded this case.
                securityService.InitializeAutoLogOffTimer(TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Demo mode skips the sync and only hides the loader. Otherwise a fresh token source
        /// replaces the inherited one before the refresh starts.
        /// </summary>
        [BindableMember(BindingType.AllOptions)]
        public async void UpdateQueueListing()
        {
            if (IsDemoMode)
            {
                ShowLoader = false;
                return;
            }

            CancellationTokenSource = new CancellationTokenSource();
            // ContinueWith hides the loader after any outcome: success, failure or cancellation.
            // Because UpdateQueueListingAsync catches its own exceptions, nothing is thrown back
            // into this async void method.
            await UpdateQueueListingAsync(CancellationTokenSource.Token).ContinueWith(prevTask => { ShowLoader = false; });
        }

        [BindableMember(BindingType.AllOptions)]
        public override void Done()
        {
            // Completes the state with no result object.
            OnStateCompleted(null);
        }

        [BindableMember(BindingType.AllOptions)]
        public void OnHardwareBackFromQueueWorkItemListing()
        {
            OnPropertyChanged("OnHardwareBack");
        }

        [BindableMember(BindingType.AllOptions)]
        public void ShowContextHelp()
        {
            // Passes the queue help topic constant as the argument for the HELP state.
            OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Queue);
        }

        [BindableMember(BindingType.AllOptions)]
        public async void PickWorkItem()
        {
            // Each action replaces the shared CancellationTokenSource before its request. On
            // cancellation, the helper's catch block checks IsCancellationRequested on whichever
            // source is current at that moment.
            CancellationTokenSource = new CancellationTokenSource();
            await PickWorkItemAsync(SelectedWorkItemId);
        }


        [BindableMember(BindingType.AllOptions)]
        public async void RecallWorkItem()
        {
            CancellationTokenSource = new CancellationTokenSource();
            await RecallWorkItemAsync(SelectedWorkItemId);
        }

        [BindableMember(BindingType.AllOptions)]
        public async void MoveWorkItemToDifferentQueue(string queueId)
        {
            CancellationTokenSource = new CancellationTokenSource();
            await MoveWorkItemToDifferentQueueAsync(SelectedWorkItemId, queueId);
        }

        [BindableMember(BindingType.AllOptions)]
        public async void AllocateQueueItem(string virtualActorId)
        {
            CancellationTokenSource = new CancellationTokenSource();
            await AllocateQueueItemAsync(SelectedWorkItemId, virtualActorId);
        }

        [BindableMember(BindingType.AllOptions)]
        public async void ChangePriorityLevel(string priority)
        {
            CancellationTokenSource = new CancellationTokenSource();
            // The priority arrives as text from the view and must be a whole number; anything else
            // is parsed inside the method's error handling and shows the error for code 100.
            await ChangePriorityLevelAsync(SelectedWorkItemId, priority);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// All five actions share this flow. It finds the cached item to get its workflow name and
        /// calls the service with the session configuration and current token. A null or empty
        /// reply counts as success, and any other text is taken as the service's error message; the
        /// view is then notified. Failures are mapped to ErrorMessage by exception type and hide
        /// the loader, while the success path leaves ShowLoader as it is.
        /// </summary>
        async Task PickWorkItemAsync(string workItemId)
        {
            try
            {
                log.LogInformation("Picking work item with Id '{0}'", workItemId);

                var queueWorkItemData = GetWorkItem(workItemId);

                var configurationData = securityService.UserSessionConfigurationData();
                PickWorkItemMessage = await queueServiceProvider.PickWorkItemAsync(configurationData, queueWorkItemData.WorkflowName, workItemId, CancellationTokenSource.Token);

                // The service reports failure by returning text, so an empty reply means success
                // and is replaced with the localized success message.
                if (string.IsNullOrEmpty(PickWorkItemMessage))
                {
                    log.LogInformation("Work item with Id '{0}' picked successfully", workItemId);

                    PickWorkItemMessage = LocalizationManager.GetLocalizedString("Queue_Pick_SuccessMessage");
                }
                else
                {
                    log.LogError("Error while picking work item with Id '{0}' '{1}'", workItemId, PickWorkItemMessage);
                }

                // Raised for both the success text and the service's error text, so the view shows
                // either one.
                OnPropertyChanged("PickWorkItemMessage");
            }
            catch (WorkTasksException exception)
            {
                // A WorkTasksException carries its own error code, and that code selects the
                // message.
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while picking work item with Id '{0}' '{1}'", workItemId, ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;

                // A cancelled task with no cancellation requested on the token source is treated
                // as a timeout; a requested cancellation ends quietly with no message.
                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                // Any other exception, including a failed Guid conversion in GetWorkItem, shows
                // the generic unknown-error message and logs the exception itself.
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);

                log.LogError(error, "Error while picking work item with Id '{0}'", workItemId);

                ShowLoader = false;
            }
        }


        /// <summary>
        /// Follows the same flow as PickWorkItemAsync through the service's recall call and with
        /// the recall success text; the result also goes to PickWorkItemMessage.
        /// </summary>
        async Task RecallWorkItemAsync(string workItemId)
        {
            try
            {
                log.LogInformation("Recalling work item with Id '{0}'", workItemId);

                var queueWorkItemData = GetWorkItem(workItemId);

                var configurationData = securityService.UserSessionConfigurationData();
                PickWorkItemMessage = await queueServiceProvider.RecallWorkItemAsync(configurationData, queueWorkItemData.WorkflowName, workItemId, CancellationTokenSource.Token);
                
                if (string.IsNullOrEmpty(PickWorkItemMessage))
                {
                    log.LogInformation("Work item with Id '{0}' recalled successfully", workItemId);

                    PickWorkItemMessage = LocalizationManager.GetLocalizedString("Queue_Recall_SuccessMessage");
                }
                else
                {
                    log.LogError("Error while recalling work item with Id '{0}' '{1}'", workItemId, PickWorkItemMessage);
                }

                OnPropertyChanged("PickWorkItemMessage");
            }
            catch (WorkTasksException exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while recalling work item with Id '{0}' '{1}'", workItemId, ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;

                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);

                log.LogError(error, "Error while recalling work item with Id '{0}'", workItemId);

                ShowLoader = false;
            }
        }

        /// <summary>
        /// Follows the same flow as PickWorkItemAsync, passing the target queueId unchanged to the
        /// service.
        /// </summary>
        async Task MoveWorkItemToDifferentQueueAsync(string workItemId, string queueId)
        {
            try
            {
                log.LogInformation("Moving work item with Id '{0}' to Queue with Id '{1}'", workItemId, queueId);

                var queueWorkItemData = GetWorkItem(workItemId);

                var configurationData = securityService.UserSessionConfigurationData();
                PickWorkItemMessage = await queueServiceProvider.MoveWorkItemToDifferentQueueAsync(configurationData, queueWorkItemData.WorkflowName, workItemId, queueId, CancellationTokenSource.Token);
                if (string.IsNullOrEmpty(PickWorkItemMessage))
                {
                    log.LogInformation("Work item with Id '{0}' moved successfully to Queue with Id '{1}'", workItemId, queueId);

                    PickWorkItemMessage = LocalizationManager.GetLocalizedString("Queue_MovedToDifferentQueue_SuccessMessage");
                }
                else
                {
                    log.LogError("Error while moving work item with Id '{0}' '{1}'", workItemId, PickWorkItemMessage);
                }

                OnPropertyChanged("PickWorkItemMessage");
            }
            catch (WorkTasksException exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while moving work item with Id '{0}' '{1}'", workItemId, ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;

                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);

                log.LogError(error, "Error while moving work item with Id '{0}'", workItemId);

                ShowLoader = false;
            }
        }

        /// <summary>
        /// Follows the same flow as PickWorkItemAsync, passing virtualActorId to the service as the
        /// user who receives the item.
        /// </summary>
        async Task AllocateQueueItemAsync(string workItemId, string virtualActorId)
        {
            try
            {
                log.LogInformation("Allocating queue item with Id '{0}' to User with Id '{1}'", workItemId, virtualActorId);

                var queueWorkItemData = GetWorkItem(workItemId);

                var configurationData = securityService.UserSessionConfigurationData();
                PickWorkItemMessage = await queueServiceProvider.AllocateQueueItemAsync(configurationData, queueWorkItemData.WorkflowName, workItemId, virtualActorId, CancellationTokenSource.Token);
                if (string.IsNullOrEmpty(PickWorkItemMessage))
                {
                    log.LogInformation("Queue item with Id '{0}' successfully allocated to User with Id '{1}'", workItemId, virtualActorId);

                    PickWorkItemMessage = LocalizationManager.GetLocalizedString("Queue_Allocate_SuccessMessage");
                }
                else
                {
                    log.LogError("Error while allocating queue item with Id '{0}' '{1}'", workItemId, PickWorkItemMessage);
                }

                OnPropertyChanged("PickWorkItemMessage");
            }
            catch (WorkTasksException exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while allocating queue item with Id '{0}' '{1}'", workItemId, ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;

                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);

                log.LogError(error, "Error while allocating queue item with Id '{0}'", workItemId);

                ShowLoader = false;
            }
        }

        /// <summary>
        /// Follows the same flow as PickWorkItemAsync. The priority text goes through int.Parse
        /// inside the try, so "3" is sent as 3, while "high" or an empty string throws and reaches
        /// the general catch with the unknown-error message.
        /// </summary>
        async Task ChangePriorityLevelAsync(string workItemId, string priority)
        {
            try
            {
                log.LogInformation("Changing priority of queue item with Id '{0}' to '{1}'", workItemId, priority);

                var queueWorkItemData = GetWorkItem(workItemId);

                var configurationData = securityService.UserSessionConfigurationData();
                PickWorkItemMessage = await queueServiceProvider.ChangePriorityLevelAsync(configurationData, queueWorkItemData.WorkflowName, workItemId, int.Parse(priority), CancellationTokenSource.Token);
                if (string.IsNullOrEmpty(PickWorkItemMessage))
                {
                    log.LogInformation("Priority of queue item with Id '{0}' successfully changed to '{1}'", workItemId, priority);

                    PickWorkItemMessage = LocalizationManager.GetLocalizedString("Queue_SetPriority_SuccessMessage");
                }
                else
                {
                    log.LogError("Error while changing priority of queue item with Id '{0}' '{1}'", workItemId, PickWorkItemMessage);
                }

                OnPropertyChanged("PickWorkItemMessage");
            }
            catch (WorkTasksException exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while changing priority of queue item with Id '{0}' '{1}'", workItemId, ErrorMessage);

                ShowLoader = false;
            }
            catch (TaskCanceledException)
            {
                ShowLoader = false;

                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);

                log.LogError(error, "Error while changing priority of queue item with Id '{0}'", workItemId);

                ShowLoader = false;
            }
        }

        /// <summary>
        /// Flattens the work items of every queue that has any and returns the first whose Id
        /// equals the parsed workItemId. It returns null when nothing matches or no list is loaded.
        /// The id string is parsed with new Guid inside the predicate, so a malformed id throws on
        /// the first item compared, and queues without items are never reached.
        /// </summary>
        QueueWorkItemData GetWorkItem(string workItemId)
        {
            if (queueDataList != null && queueDataList.Any())
            {
                return queueDataList.Where(queueData => queueData.WorkItemDataList != null && queueData.WorkItemDataList.Any())
                                .SelectMany(queueData => queueData.WorkItemDataList)
                                .FirstOrDefault(queueWorkItemData => queueWorkItemData.Id == new Guid(workItemId));
            }
            return null;
        }

        void LoadQueueDataFromCache()
        {
            log.LogInformation("Getting queue data list from cache");

            // Reads the list stored under the WorkTasksCache_Queue key.
            var queueDataListFromCache = cacheProvider.Get<string, IEnumerable<QueueData>>("WorkTasksCache_Queue");
            // A missing or empty cache entry leaves the current list and raises no change, so an
            // earlier list stays on screen.
            if (queueDataListFromCache != null && queueDataListFromCache.Any())
            {
                queueDataList = queueDataListFromCache;

                OnPropertyChanged("QueueItems");
            }

            // Counts zero for a missing entry; Count() enumerates the sequence again.
            log.LogInformation("{0} queue data items fetched from cache", queueDataListFromCache == null ? 0 : queueDataListFromCache.Count());

            // Initialize repeats this same elapsed-time check right after calling this method.
            if (securityService.IsAutoLogOffTimeElapsed())
            {
                securityService.InitializeAutoLogOffTimer(TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Replaces the list only when the queue feature is enabled for the session; otherwise
        /// nothing changes and no notification is raised. Whatever the sync returns becomes the
        /// list, including null, in which case QueueItems also reads null. Errors set ErrorMessage
        /// but leave hiding the loader to the caller's continuation.
        /// </summary>
        async Task UpdateQueueListingAsync(CancellationToken cancellationToken)
        {
            try
            {

                if (securityService.IsQueueEnabled)
                {
                     queueDataList =  await queueSyncHandler.SyncQueueItems(cancellationToken);

                    OnPropertyChanged("QueueItems");
                }
            }
            catch (WorkTasksException exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);

                log.LogError("Error while fetching queue items '{0}'", ErrorMessage);
            }
            catch (TaskCanceledException)
            {
                // Uses the same timeout rule as the action methods: only a cancellation not
                // requested through the token source produces the timed-out message.
                if (!CancellationTokenSource.IsCancellationRequested)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception error)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                log.LogError(error, "Error while fetching queue items");
            }
        }

        #endregion

        #endregion
    }
}
