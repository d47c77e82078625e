using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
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
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;
using Xamarin.Essentials;

namespace QuasaBex.WorkTasks.ViewModels
{
    /// <summary>
    /// Base View Model which provides handling of GET and SET operations
    /// </summary>
    public abstract class ViewModelBase : IViewModel, IDisposable
    {
        #region Constants
        #region Public Constants
        public const string DemoLoggedInUserName = "Guest";
        #endregion
        #endregion

        #region Private Fields
        /// <summary>
        /// Static, so one semaphore is shared by every view model instance; connectivity checks
        /// raised for several screens run one at a time rather than each syncing the outbox at
        /// once.
        /// </summary>
        private static SemaphoreSlim @lock = new SemaphoreSlim(1, 1);
        private IPersistenceProvider persistenceProvider;
        private ISecurityService securityService;
        private ILog log;
        private ICacheProvider cacheProvider;
        private IOutboxSyncHandler outboxSyncHandler;
        private string stateName;
        private ApplicationStateInfo appStateInfo;
        private IDictionary<string, string> cachedValues = new Dictionary<string, string>();
        private bool showLoader;
        private string errorMessage;
        private bool handlerAttached;
        private bool handlerAttachedForConnectivity;
        private bool handlerAttachedForPermissionUnavailableEvent;
        private bool handlerAttachedForCameraUnavailableEvent;
        private bool handlerAttachedForGalleryPermissionUnavailableEvent;
        private bool handlerAttachedForCameraPermissionUnavailableEvent;
        private bool handlerAttachedForReLogOnForMelnovoConnectAndAim;
        private bool handlerAttachedToShowErrorMessage;
        private bool handlerAttachedToShowAttachmentError;
        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        protected ViewModelBase() : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        /// <param name="persistenceProvider">The persistence provider.</param>
        protected ViewModelBase(IPersistenceProvider persistenceProvider)
        {
            this.Id = Guid.NewGuid();
            this.persistenceProvider = persistenceProvider;
            // The state name comes only from MapsToStateAttribute; without the attribute the state
            // name stays null and persistence is unavailable to this instance.
            MapsToStateAttribute mapsToState = this.GetType().GetTypeInfo().GetCustomAttribute<MapsToStateAttribute>();
            if (mapsToState != null)
            {
                // The locator is shown for every LocatorState except None.
                if (mapsToState.LocatorState != LocatorState.None)
                {
                    this.ShowLocator = true;
                }

                this.stateName = mapsToState.MappedState;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        /// <param name="securityService">The security service.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="cacheProvider">The cache provider.</param>
        /// <param name="outboxSyncHandler">The outbox sync handler.</param>
        protected ViewModelBase(ISecurityService securityService, ILogProvider logProvider, ICacheProvider cacheProvider, IOutboxSyncHandler outboxSyncHandler) : this(null)
        {
            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;
            if (logProvider != null)
            {
                this.log = logProvider.GetLogger("ViewModelBase");
            }

            if (cacheProvider != null)
            {
                this.cacheProvider = cacheProvider;
            }

            if (outboxSyncHandler != null)
            {
                this.outboxSyncHandler = outboxSyncHandler;
            }

            // The auto log-off handler is attached only when the service asks for it; each flag
            // records an attachment so Dispose detaches exactly what was attached.
            if (this.securityService.IsSubscriptionToAutoLogOffTimerRequired())
            {
                this.securityService.AutoLogOffTimeElapsed += this.HandleAutoLogOff;
                this.handlerAttached = true;
            }

            this.securityService.PermissionNotAvailable += this.PermissionNotAvailableHandler;
            this.handlerAttachedForPermissionUnavailableEvent = true;
            this.securityService.CameraUnavailable += this.CameraUnavailableHandler;
            this.handlerAttachedForCameraUnavailableEvent = true;
            this.securityService.GalleryPermissionUnavailable += this.GalleryPermissionUnavailableHandler;
            this.handlerAttachedForGalleryPermissionUnavailableEvent = true;
            this.securityService.CameraPermissionUnavailable += this.CameraPermissionUnavailableHandler;
            this.handlerAttachedForCameraPermissionUnavailableEvent = true;
            this.securityService.LogOntoMelnovoConnectAndAim += this.LogOnHandler;
            this.handlerAttachedForReLogOnForMelnovoConnectAndAim = true;
            this.securityService.ShowErrorMessage += this.ShowErrorMessage;
            this.handlerAttachedToShowErrorMessage = true;
            this.securityService.AttachmentViewErrorHandler += this.AttachmentViewError;
            this.handlerAttachedToShowAttachmentError = true;
            if (this.IsiOS)
            {
                this.securityService.AppName = AppInfo.Name;
            }
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Event to track changes to properties and let the underlying display framework (platform UI) notify subscribers of changes 
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;        

        /// <summary>
        /// State transition event
        /// </summary>
        public virtual event EventHandler<StateChangeEventArgs> StateChanged;


        /// <summary>
        /// State completion event
        /// </summary>
        public virtual event EventHandler<StateCompleteEventArgs> StateCompleted;

        #endregion

        #region Properties
        /// <summary>
        /// Identifies whether platform is iOS native or not for downloaded files - Share Sheet
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsiOS
        {
            get 
            {
                securityService.IsiOS = OperatingSystem.IsIOS();
                return OperatingSystem.IsIOS();
            }
        }

        [BindableMember(BindingType.Get)]
        public bool IsUWP
        {
            get 
            {
                return securityService.IsUniversalWindowsPlatform;
            }
        }

        /// <summary>
        /// Gets the view model identifier.
        /// </summary>
        /// <value>View model identifier</value>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets or sets the instance of cancellation token.
        /// </summary>
        /// <value>The instance of cancellation token.</value>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        [BindableMember(BindingType.Get)]
        public string LoggedInUserName { get; set; }

        [BindableMember(BindingType.Get)]
        public string LandingInstanceFormTitle { get; set; }

        [BindableMember(BindingType.Get)]
        public bool UserCanFillForm { get; set; }

        [BindableMember(BindingType.Get)]
        public string FillFormLabel { get; set; }

        [BindableMember(BindingType.Get)]
        public bool UserCanViewWorkItems { get; set; }

        [BindableMember(BindingType.Get)]
        public bool UserCanViewQueue { get; set; }

        [BindableMember(BindingType.Get)]
        public bool IsQueueOptionEnabled
        {
            get
            {
                // Returns false when there is no security service; the other members here use the
                // service without a null check.
                return securityService != null ? securityService.IsQueueEnabled : false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device is connected to the Internet.
        /// </summary>
        /// <value>A value indicating whether the device is connected to the Internet.</value>
        [BindableMember(BindingType.Get)]
        public bool IsConnected
        {
            get
            {
                return securityService.IsConnected();
            }
        }

        /// <summary>
        /// Gets a value indicating whether offline support is enabled or not.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsOfflineSupportEnabled
        {
            get
            {
                // The && binds tighter than ||, so demo mode enables offline support even without
                // an active session.
                return securityService.IsUserSessionActive() && securityService.ActiveSession.IsOfflineSupportEnabled ||
                    IsDemoMode;
            }
        }

        /// <summary>
        /// Gets a value indicating whether offline attachment support is enabled or not.
        /// </summary>
        /// <value>
        /// <c> true if it is enabled; otherwise, <c> false.</c>
        /// </value>
        [BindableMember(BindingType.Get)]
        public bool IsOfflineAttachmentSupportEnabled
        {
            get
            {
                return securityService.IsUserSessionActive() && securityService.OfflineAttachmentSupport;
            }
        }

        /// <summary>
        /// Gets a value indicating whether user is running the application in demo mode.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsDemoMode
        {
            get
            {
                return securityService.IsDemoMode();
            }
        }

        [BindableMember(BindingType.Get)]
        public bool SaveAsDraftEnabled
        {
            get
            {
                return securityService.IsSaveAsDraftEnabled();
            }
        }

        [BindableMember(BindingType.Get)]
        public bool SentItemsEnabled
        {
            get
            {
                return securityService.IsSentItemsEnabled();
            }
        }

        [BindableMember(BindingType.Get)]
        public int DraftCount
        {
            get
            {
                // A missing, unparsable, zero or negative cached value reads as 0.
                string draftCount = cacheProvider.Get<string, string>("WorkTasksCache_DraftCount");
                int value;
                if (!string.IsNullOrEmpty(draftCount) && int.TryParse(draftCount, out value) && value > 0)
                {
                    return value;
                }
                return 0;
            }
            set
            {
                cacheProvider.Remove<string>("WorkTasksCache_DraftCount");
                // Negative counts are stored as 0, for example -3 is stored as "0"; the invariant
                // culture keeps the text parsable by int.TryParse in any locale.
                if (value < 0)
                {
                    value = 0;
                }

                cacheProvider.Add<string, string>("WorkTasksCache_DraftCount", value.ToString(CultureInfo.InvariantCulture));
                OnPropertyChanged(nameof(this.DraftCount));
            }
        }

        [BindableMember(BindingType.Get)]
        public int OutboxCount
        {
            get
            {
                // A missing, unparsable, zero or negative cached value reads as 0.
                string outboxCount = cacheProvider.Get<string, string>("WorkTasksCache_OutboxCount");
                int value;
                if (!string.IsNullOrEmpty(outboxCount) && int.TryParse(outboxCount, out value) && value > 0)
                {
                    return value;
                }
                return 0;
            }
            set
            {
                cacheProvider.Remove<string>("WorkTasksCache_OutboxCount");
                // Negative counts are stored as 0; the old entry is removed before the new one is
                // added.
                if (value < 0)
                {
                    value = 0;
                }

                cacheProvider.Add<string, string>("WorkTasksCache_OutboxCount", value.ToString(CultureInfo.InvariantCulture));
                OnPropertyChanged(nameof(this.OutboxCount));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the locator is shown for the state.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool ShowLocator { get; protected set; }

        [BindableMember(BindingType.Get)]
        public string LocalizedString { get; private set; }

        [BindableMember(BindingType.Get)]
        public bool ShowLoader
        {
            get
            {
                return this.showLoader;
            }
            set
            {
                this.showLoader = value;
                OnPropertyChanged(nameof(this.ShowLoader));
            }
        }

        [BindableMember(BindingType.Get)]
        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }

            set
            {
                this.errorMessage = value;
                OnPropertyChanged(nameof(this.ErrorMessage));
            }
        }

        [BindableMember(BindingType.Get)]
        public bool IsWorkTasksProPlus
        {
            get
            {
                return securityService.IsWorkTasksProPlus;
            }
        }

        /// <summary>
        /// Gets a value indicating whether to show an auto logoff message to the user
        /// when connectivity is re-established and the auto logoff timer has already elapsed.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool AutoLogOffMessage { get; set; }

        [BindableMember(BindingType.Get)]
        public bool CameraUnavailable { get; set; }

        [BindableMember(BindingType.Get)]
        public bool PermissionNotAvailableMessage { get; set; }

        [BindableMember(BindingType.Get)]
        public bool GalleryPermissionNotAvailableMessage { get; set; }

        [BindableMember(BindingType.Get)]
        public bool CameraPermissionNotAvailableMessage { get; set; }

        [BindableMember(BindingType.Get)]
        public bool LogOntoMelnovoConnectOrAim { get; set; }

        [BindableMember(BindingType.Get)]
        public bool ShowAttachmentErrorMessage { get; set; }

        [BindableMember(BindingType.Get)]
        public bool ShowTokenExpiredReLoginMessage { get; set; }

        /// <summary>
        /// IdToken provided by the external provider for using it for uploading/downloading/viewing and submitting/saving an eFrom instance or forms links.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string IdToken
        {
            get
            {
                return this.securityService.IdToken;
            }

            set
            {
                securityService.IdToken = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether it is MelnovoConnect provider or not.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsMelnovoConnect
        {
            get
            {
                return securityService.IsMelnovoConnect;
            }
        }

        [BindableMember(BindingType.Get)]
        public FormLinkItem[] FormLinksInfo
        {
            get
            {
                // Returns null when no form links are cached, as opposed to an empty array when
                // none have a title.
                IEnumerable<FormLinkData> formLinksDataFromCache = cacheProvider.Get<string, IEnumerable<FormLinkData>>("WorkTasksCache_FormLinks");
                if (formLinksDataFromCache != null)
                {
                    // The active session must exist whenever form links are cached.
                    FillFormData fillFormData = securityService.ActiveSession.LandingInstanceForm;
                    if (fillFormData != null)
                    {
                        // Links without a title are dropped, and the link whose title matches the
                        // landing instance form is left out; the rest are ordered by MenuOrder.
                        return formLinksDataFromCache.Where(item => !string.IsNullOrEmpty(item.FormLinkTitle) && item.FormLinkTitle != fillFormData.FormLinkTitle).OrderBy(item => item.MenuOrder).Select(item => new FormLinkItem(item)).ToArray();
                    }

                    return formLinksDataFromCache.Where(item => !string.IsNullOrEmpty(item.FormLinkTitle)).OrderBy(item => item.MenuOrder).Select(item => new FormLinkItem(item)).ToArray();
                }

                return null;
            }
        }

        #endregion Properties

        #region Properties - Private

        /// <summary>
        /// Gets a value indicating whether the current state is active, that is, the current state is the one to which the data is being pushed.
        /// </summary>
        protected virtual bool IsActive
        {
            // True only when LoadContext has supplied state info whose current state equals the
            // state name mapped to this view model.
            get { return this.appStateInfo != null && this.appStateInfo.CurrentState == this.stateName; }
        }

        #endregion Properties - Private

        #region Bindable Functions

        [BindableMember(BindingType.Invoke)]
        public void ShowFillFormList()
        {
            OnStateCompleted("FILLFORM");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowQueue()
        {
            OnStateCompleted("QUEUE");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowWorkItemList()
        {
            OnStateCompleted("WORKITEM");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowConfiguration()
        {
            OnStateCompleted("CONFIGURATION");
        }

        [BindableMember(BindingType.Invoke)]
        public void InitiateSync()
        {
            OnStateCompleted("SYNCHANDLER");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowDashboardForm()
        {
            OnStateCompleted("DASHBOARDFORM");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowOutbox()
        {
            OnStateCompleted("OUTBOX");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowSentItems()
        {
            OnStateCompleted("SENTITEMS");
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowDrafts()
        {
            OnStateCompleted("DRAFTS");
        }

        /// <summary>
        /// Shows the context sensitive help.
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public void ShowHelp()
        {
            OnStateChanged("HELP", null, ContextSensitiveHelpConstants.AppMenu);
        }

        /// <summary>
        /// Shows the settings.
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public void ShowApplicationSettings()
        {
            OnStateChanged("SETTINGS", null);
        }

        /// <summary>
        /// Loads the localized string for the specified label.
        /// </summary>
        /// <param name="label">The label to lookup in the JSON strings for localization.</param>
        [BindableMember(BindingType.Invoke)]
        public void LoadLocalizedString(string label)
        {
            this.LocalizedString = Utility.GetLocalizedJsonString(label);
        }

        /// <summary>
        /// Logs off the user from the current session.
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public async void LogOff(string forceLogOff)
        {
            // A new token source for every log off; CancelOperation cancels this one.
            this.CancellationTokenSource = new CancellationTokenSource();
            bool isForceLogOff;
            // "0" and "1" are accepted as well as "True" and "False" in any letter case; any other
            // text makes Convert.ToBoolean throw FormatException.
            if (forceLogOff.Equals("0"))
            {
                isForceLogOff = false;
            }
            else if (forceLogOff.Equals("1"))
            {
                isForceLogOff = true;
            }
            else
            {
                isForceLogOff = Convert.ToBoolean(forceLogOff, CultureInfo.InvariantCulture);
            }

            await this.PerformLogOffAsync(this.CancellationTokenSource.Token, isForceLogOff);
            // The loader is hidden whatever the outcome, because PerformLogOffAsync catches its
            // own exceptions.
            this.ShowLoader = false;
        }

        /// <summary>
        /// Cancels the any pending operation such as validation or saving of values entered.
        /// </summary>
        [BindableMember(BindingType.Invoke)]
        public void CancelOperation()
        {
            if (this.CancellationTokenSource != null)
            {
                this.CancellationTokenSource.Cancel();
                // The source is cleared after cancelling, so a second call does nothing; the token
                // already handed to the log off stays cancelled.
                this.CancellationTokenSource = null;
            }
        }

        [BindableMember(BindingType.Invoke)]
        public void ShowFormLinkDetailView(string formLinkId)
        {
            if (this.cacheProvider != null)
            {
                // Expects the form-link list to be cached and formLinkId to be a GUID string;
                // Guid.Parse throws FormatException otherwise.
                FormLinkData selectedFormLinkData = this.cacheProvider.Get<string, IEnumerable<FormLinkData>>("WorkTasksCache_FormLinks").FirstOrDefault(formLinks => formLinks.Id == Guid.Parse(formLinkId));
                if (selectedFormLinkData != null)
                {
                    // The result has four colon-separated parts, for example "DASHBOARDFORM:<form
                    // id>:FormLink:<form link id>".
                    this.OnStateCompleted("DASHBOARDFORM" + ":" + selectedFormLinkData.FormId.ToString() + ":" + "FormLink" + ":" + formLinkId);
                }
            }
        }

        /// <summary>
        /// Sets the error message explicitly.
        /// </summary>
        /// <param name="value">The value of the property, which contains the error message.</param>
        public void SetErrorMessageWithoutCallingOnPropertyChanged(string value)
        {
            // Bound views are not told of this value until ErrorMessage is next set through its
            // property or a notice is raised for it.
            this.errorMessage = value;
        }

        /// <summary>
        /// Unsubscribes from connectivity change.
        /// </summary>
        /// <param name="isTimerRequired">if set to <c>true</c> [is timer required].</param>
        public void UnsubscribeToConnectivityChange(bool isTimerRequired)
        {
            if (this.handlerAttachedForConnectivity)
            {
                this.securityService.CheckConnectivity -= this.CheckForConnectivityChange;
                this.handlerAttachedForConnectivity = false;
            }

            // The connectivity timer is cleared only when the caller no longer needs it; the
            // handler is detached in either case.
            if (!isTimerRequired)
            {
                this.securityService.ClearTimerForConnectivity();
            }
        }
        #endregion Bindable functions

        #region Public Methods

        /// <summary>
        /// Performs the application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Loads the context into the current view model.
        /// </summary>
        /// <param name="context">The context to load.</param>
        /// <param name="loadFromCache">if set to <c>true</c> property values which were persisted on a state-by-state basis will be retrieved from cache.</param>
        /// <param name="appInfo">All states' info along with information about current state.</param>
        public void LoadContext(StateContext context, bool loadFromCache, ApplicationStateInfo appInfo)
        {
            // The order matters: persisted values are read into cachedValues before Load so that
            // Load can use GetFromCache, and are removed from persistence afterwards, so a
            // persisted value serves a single load of the state.
            this.cachedValues.Clear();
            this.appStateInfo = appInfo;
            if (loadFromCache)
            {
                // When loadFromCache is false, cachedValues stays empty, so GetFromCache returns
                // null for every key during Load.
                LoadOrResetCache(false);
            }

            Load(context == null ? null : context.Context);
            // Runs whether or not the cache was read, so values persisted for this state are
            // always dropped once Load returns.
            LoadOrResetCache(true);
        }
        /// <summary>
        /// Loads the passed in context to the ViewModel.
        /// </summary>
        /// <param name="context">Context information for View Model load.</param>
        public virtual void Load(object context)
        {
        }

        /// <summary>
        /// Reloads this instance.
        /// </summary>
        public virtual void Reload()
        {
        }

        /// <summary>
        /// Is Called to register when a child has returned.
        /// </summary>
        /// <param name="callbackKey">Unique key as registered by parent view model.</param>
        /// <param name="result">Return value of the child task.</param>
        public void ChildCompleted(string callbackKey, object result)
        {
            OnChildCompleted(callbackKey, result);
        }

        /// <summary>
        /// Called on task completion.
        /// </summary>
        public virtual void Done()
        {
            // Completes the state with a null result.
            OnStateCompleted(null);
        }

        /// <summary>
        /// Commands the specified command name.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        public virtual void OnCommand(string commandName)
        {
        }

        /// <summary>
        /// Subscribes to connectivity change.
        /// </summary>
        public async void SubscribeToConnectivityChange()
        {
            // A fresh server check and an IsConnected notice come before the handler is attached,
            // so the first change event compares against an up-to-date value.
            await this.securityService.IsConnectedToServer();
            OnPropertyChanged("IsConnected");
            this.securityService.CheckConnectivity += CheckForConnectivityChange;
            this.handlerAttachedForConnectivity = true;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Performs state-transition by raising event.
        /// </summary>
        /// <param name="stateToTransition">The state to transition to.</param>
        /// <param name="callbackKey">The callback key signifying a handler is expected for the invoked state.</param>
        internal void OnStateChanged(string stateToTransition, string callbackKey)
        {
            this.OnStateChanged(stateToTransition, callbackKey, null);
        }

        /// <summary>
        /// Performs state-transition by raising event.
        /// </summary>
        /// <param name="stateToTransition">The state to transition to.</param>
        /// <param name="callbackKey">The callback key signifying a handler is expected for the invoked state.</param>
        /// <param name="additionalParameter">Anything extra to be passed off.</param>
        internal void OnStateChanged(string stateToTransition, string callbackKey, object additionalParameter)
        {
            this.OnStateChanged(this, stateToTransition, callbackKey, additionalParameter);
        }

        /// <summary>
        /// Performs state-transition by raising event.
        /// </summary>
        /// <param name="sender">The sender of the state change event.</param>
        /// <param name="stateToTransition">The state to transition to.</param>
        /// <param name="callbackKey">The callback key signifying a handler is expected for the invoked state.</param>
        /// <param name="additionalParameter">Anything extra to be passed off.</param>
        internal void OnStateChanged(object sender, string stateToTransition, string callbackKey, object additionalParameter)
        {
            if (this.StateChanged != null)
            {
                // A null additional parameter yields a null context rather than an empty
                // StateContext.
                this.StateChanged.Invoke(sender, new StateChangeEventArgs(stateToTransition, callbackKey, additionalParameter == null ? null : new StateContext(additionalParameter)));
            }
        }

        /// <summary>
        /// Actions to perform on return from device settings screen.
        /// </summary>
        /// <param name="state">Parameter asked for by the settings screen to ensure proper actions are performed.</param>
        internal virtual void OnDeviceSettingsDone(object state)
        {
            // Only a bool false completes the state, passing false as the result; true and
            // non-bool values are ignored.
            if (state != null && state is bool)
            {
                var cancelled = (bool)state;
                if (!cancelled)
                {
                    OnStateCompleted(cancelled);
                }
            }
        }

        /// <summary>
        /// Releases the event subscriptions held by this instance.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release managed resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // An instance built without a security service has no handler flags set and keeps the
            // timer, so none of these steps reaches the service.
            if (disposing)
            {
                // Passing true keeps the connectivity timer running; only this instance's handler
                // is detached.
                this.UnsubscribeToConnectivityChange(disposing);
            }

            if (disposing && this.handlerAttached)
            {
                this.securityService.AutoLogOffTimeElapsed -= this.HandleAutoLogOff;
                this.handlerAttached = false;
            }

            if (disposing && this.handlerAttachedForPermissionUnavailableEvent)
            {
                this.securityService.PermissionNotAvailable -= this.PermissionNotAvailableHandler;
                this.handlerAttachedForPermissionUnavailableEvent = false;
            }

            if (disposing && this.handlerAttachedForCameraUnavailableEvent)
            {
                this.securityService.CameraUnavailable -= this.CameraUnavailableHandler;
                this.handlerAttachedForCameraUnavailableEvent = false;
            }

            if (disposing && this.handlerAttachedForGalleryPermissionUnavailableEvent)
            {
                this.securityService.GalleryPermissionUnavailable -= this.GalleryPermissionUnavailableHandler;
                this.handlerAttachedForGalleryPermissionUnavailableEvent = false;
            }

            if (disposing && this.handlerAttachedForCameraPermissionUnavailableEvent)
            {
                this.securityService.CameraPermissionUnavailable -= this.CameraPermissionUnavailableHandler;
                this.handlerAttachedForCameraPermissionUnavailableEvent = false;
            }

            if (disposing && this.handlerAttachedForReLogOnForMelnovoConnectAndAim)
            {
                this.securityService.LogOntoMelnovoConnectAndAim -= this.LogOnHandler;
                this.handlerAttachedForReLogOnForMelnovoConnectAndAim = false;
            }

            if (disposing && this.handlerAttachedToShowErrorMessage)
            {
                this.securityService.ShowErrorMessage -= this.ShowErrorMessage;
                this.handlerAttachedToShowErrorMessage = false;
            }

            if (disposing && this.handlerAttachedToShowAttachmentError)
            {
                this.securityService.AttachmentViewErrorHandler -= this.AttachmentViewError;
                this.handlerAttachedToShowAttachmentError = false;
            }

            if (disposing && this.securityService != null)
            {
                // Disposing any view model clears the throttle flag on the shared security
                // service.
                this.securityService.IsThrottleInProgress = false;
            }
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Camera unavailable Event Handler
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void CameraUnavailableHandler(object sender, EventArgs e)
        {
            // The notice flags are auto-properties that raise nothing themselves, so each handler
            // raises the change; this class only ever sets them to true.
            this.CameraUnavailable = true;
            OnPropertyChanged("CameraUnavailable");
        }

        /// <summary>
        /// Gallery Permission unavailable Event Handler
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void GalleryPermissionUnavailableHandler(object sender, EventArgs e)
        {
            this.GalleryPermissionNotAvailableMessage = true;
            OnPropertyChanged("GalleryPermissionNotAvailableMessage");
        }

        /// <summary>
        /// Camera Permission unavailable Event Handler
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void CameraPermissionUnavailableHandler(object sender, EventArgs e)
        {
            this.CameraPermissionNotAvailableMessage = true;
            OnPropertyChanged("CameraPermissionNotAvailableMessage");
        }

        /// <summary>
        /// Permission unavailable Event Handler
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e.</param>
        private void PermissionNotAvailableHandler(object sender, EventArgs e)
        {
            this.PermissionNotAvailableMessage = true;
            OnPropertyChanged("PermissionNotAvailableMessage");
        }

        private void LogOnHandler(object sender, EventArgs e)
        {
            OnPropertyChanged("AuthorizationCode");
            this.LogOntoMelnovoConnectOrAim = true;
            OnPropertyChanged("LogOntoMelnovoConnectOrAim");
        }
        
        private async void ShowErrorMessage(object sender, EventArgs e)
        {
            // The expired sign-in notice is raised 5000 ms after the event.
            await Task.Delay(5000);
            this.ShowTokenExpiredReLoginMessage = true;
            OnPropertyChanged("ShowTokenExpiredReLoginMessage");
        }

        private void AttachmentViewError(object sender, EventArgs e)
        {
            this.ShowAttachmentErrorMessage = true;
            OnPropertyChanged("ShowAttachmentErrorMessage");
        }

        /// <summary>
        /// Loads the values marked to persist for the stateName.
        /// </summary>
        /// <param name="isReset">If it is a sanitization call after load.</param>
        private void LoadOrResetCache(bool isReset)
        {
            // Without a persistence provider or a mapped state name, nothing is read or removed.
            if (this.persistenceProvider == null || string.IsNullOrWhiteSpace(this.stateName))
            {
                return;
            }

            // The entry stored under the state name is a comma-separated list of the keys
            // persisted for that state; for example "b,a" means the values live under "b" and "a".
            var cacheString = this.persistenceProvider.GetValue(this.stateName);
            if (!string.IsNullOrWhiteSpace(cacheString))
            {
                var keysArr = cacheString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (keysArr != null && keysArr.Length > 0)
                {
                    foreach (var key in keysArr)
                    {
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            if (isReset)
                            {
                                this.persistenceProvider.RemoveValue(key);
                            }
                            else
                            {
                                // AddToPersistence keeps each key in the list once, and
                                // cachedValues is cleared before this runs, so each key is added a
                                // single time.
                                this.cachedValues.Add(key, this.persistenceProvider.GetValue(key));
                            }
                        }
                    }
                }
            }

            // The key list of the state is removed even when it was empty or missing.
            if (isReset)
            {
                this.persistenceProvider.RemoveValue(this.stateName);
            }
        }

        /// <summary>
        /// Checks for connectivity change.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private async void CheckForConnectivityChange(object sender, EventArgs e)
        {
            // The semaphore is released in the finally block, so a failing server check or outbox
            // sync does not block later connectivity checks on any screen.
            await @lock.WaitAsync();
            try
            {
                // The value known before the server check is compared with the server result, and
                // nothing is raised, synced or renewed unless the two differ.
                bool currentValueForIsConnected = this.IsConnected;
                bool isConnected = await this.securityService.IsConnectedToServer();
                if (currentValueForIsConnected != isConnected)
                {
                    OnPropertyChanged("IsConnected");
                    if (isConnected)
                    {
                        // On reconnecting after the auto log-off time has elapsed, the notice is
                        // shown and the outbox is not synced; otherwise a sync runs only when no
                        // submission is already in progress.
                        if (this.securityService.IsAutoLogOffTimeElapsed())
                        {
                            this.AutoLogOffMessage = true;
                            OnPropertyChanged("AutoLogOffMessage");
                        }
                        else if (this.outboxSyncHandler != null && this.securityService != null && !this.securityService.IsSubmissionInProgress)
                        {
                            await this.outboxSyncHandler.SyncOutboxItems();
                        }
                        // Token renewal is checked on every switch back to connected, whether or
                        // not the outbox was synced.
                        this.securityService.CheckTokenRenewalSubscriptionAndRenewToken();
                    }
                }
            }
            finally
            {
                @lock.Release();
            }
        }

        /// <summary>
        /// Handles the Auto log-off timer elapsed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void HandleAutoLogOff(object sender, EventArgs e)
        {
            // While connected the notice is raised at once; while offline only the timer is
            // cleared, and the notice is left to the connectivity check when the connection
            // returns.
            if (this.IsConnected)
            {
                this.AutoLogOffMessage = true;
                OnPropertyChanged("AutoLogOffMessage");
            }
            else
            {
                if (this.securityService != null)
                {
                    this.securityService.ClearAutoLogOffTimer();
                }
            }
        }

        /// <summary>
        /// Performs the log off operation.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="forceLogOff">if set to <c>true</c> [force log off].</param>
        /// <returns>A task which executes asynchronously.</returns>
        private async Task PerformLogOffAsync(CancellationToken cancellationToken, bool forceLogOff)
        {
            try
            {
                this.log.LogInformation("Connecting to server to log off user");
                ConfigurationData configData = this.securityService.UserSessionConfigurationData();
                if (await this.securityService.LogOff(configData, cancellationToken, forceLogOff))
                {
                    this.log.LogInformation("User logged out of the application successfully");
                    this.ShowLoader = false;
                    bool isADUserProviderLogOff = false;
                    IUserSession session = this.securityService.ActiveSession;
                    if (session != null)
                    {
                        try
                        {
                            // The repository and provider are matched by instance name against the
                            // values held by the active session.
                            RepositoryData activeRepository = session.RepositoryList.FirstOrDefault(item => item.InstanceName == session.Repository);
                            ProviderData activeProvider = activeRepository == null ? null : activeRepository.ProviderList.FirstOrDefault(item => item.InstanceName == session.Provider);
                            // A provider with a redirect URL sends the user to the configuration
                            // state with a null argument; all other cases go to LOGIN.
                            isADUserProviderLogOff = activeProvider != null && !string.IsNullOrEmpty(activeProvider.RedirectUrl);
                        }
                        catch (ArgumentNullException)
                        {
                            isADUserProviderLogOff = false;
                        }
                    }

                    OnStateCompleted(isADUserProviderLogOff == true ? "CONFIGURATION:NULL" : "LOGIN");                    
                }
            }
            catch (WorkTasksException exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
                this.log.LogError(exception, "Error while logging off user");
            }
            catch (TaskCanceledException)
            {
                // A cancellation requested through CancelOperation ends quietly; a
                // TaskCanceledException without such a request sets error code 144.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception exception)
            {
                // Any other failure sets the generic error code 100.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(exception, "Error while logging off user");
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Called when a property is updated to allow two-way binding so the calling UI infrastructure can update bound controls appropriately
        /// </summary>
        /// <param name="propertyName">Name of property for notification to occur on</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // Raised synchronously on the calling thread.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Performs state-transition as completed by raising event.
        /// </summary>
        /// <param name="result">The result to be passed off to the parent state.</param>
        protected void OnStateCompleted(object result)
        {
            if (this.StateCompleted != null)
            {
                this.StateCompleted.Invoke(this, new StateCompleteEventArgs(result));
            }
        }

        /// <summary>
        /// Performs actions when a child completes its tasks or no longer needs to be displayed to the user.
        /// </summary>
        /// <param name="callbackKey">Unique key as registered by parent view model.</param>
        /// <param name="result">Return value of the child task.</param>
        protected virtual void OnChildCompleted(string callbackKey, object result)
        {
        }


        /// <summary>
        /// Add the sent value for setting in persistence later when the state is left.
        /// </summary>
        /// <param name="key">Identified for the item to persist.</param>
        /// <param name="value">Value of the item to persist.</param>
        protected void AddToPersistence(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                // An empty or whitespace key is rejected as well as null.
                throw new ArgumentNullException("key");
            }

            if (this.persistenceProvider == null)
            {
                throw new NotSupportedException("Persistence provider does not exist");
            }

            // Keys are listed under the state name, so persistence needs a mapped state.
            if (string.IsNullOrWhiteSpace(this.stateName))
            {
                throw new NotSupportedException("Persistence not supported without state information");
            }

            // The value is written even when the key is already listed, so a second call for the
            // same key replaces the stored value.
            persistenceProvider.SetValue(key, value);

            // A new key goes in front of the existing list: with "a,b" stored, adding "c" stores
            // "c,a,b", and adding "a" again leaves the list unchanged.
            List<string> keysAry = new List<string> { key };
            var cacheString = this.persistenceProvider.GetValue(this.stateName);
            if (cacheString != null)
            {
                var keysArr = cacheString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (keysArr != null && keysArr.Length > 0)
                {
                    if (keysArr.Contains(key))
                    {
                        return;
                    }
                    else
                    {
                        keysAry.AddRange(keysArr);
                    }
                }
            }

            this.persistenceProvider.SetValue(this.stateName, string.Join(",", keysAry));
        }

        /// <summary>
        /// Removes the Persistence for the specified key.
        /// </summary>
        /// <param name="key">Identified for the item to persist.</param>
        protected void RemovePersistence(string key)
        {
            // Only the value is removed; the key stays in the state's key list until LoadContext
            // resets it.
            this.persistenceProvider.RemoveValue(key);
        }

        /// <summary>
        /// Gets the cached value.
        /// </summary>
        /// <param name="key">The key for the value to be retrieved</param>
        /// <returns>Cached value</returns>
        protected string GetFromCache(string key)
        {
            // Returns null both for a key that was not loaded and for a key whose persisted value
            // was null.
            if (this.cachedValues.ContainsKey(key))
            {
                return this.cachedValues[key];
            }

            return null;
        }
        #endregion
    }
}
