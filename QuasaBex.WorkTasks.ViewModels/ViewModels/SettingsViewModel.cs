/*
 * A settings screen view model that keeps most preferences as strings in the persistence provider,
 * reading them again on every get and writing them back on every set. Boolean settings are stored
 * through bool.ToString() as "True" or "False", but each getter picks its own default for a
 * missing value. The flags ending in FromManagedSource or FromCentralConfig are read-only and only
 * test whether their key holds any value at all. Offline attachment support, the queue switch and
 * the session's offline flag live on the security service instead. Bound actions clear outbox,
 * draft and sent data through DAOs created by the factory in the constructor, preview or change
 * the notification sound, open context help, and complete the state.
 */
namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Plugin.Battery;
    using QuasaBex.WorkTasks.Dal.Dao;
    using QuasaBex.WorkTasks.Framework;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;
    using QuasaBex.WorkTasks.Localization;

    /// <summary>
    /// Only the log level list is held in memory; each bound property reaches the persistence
    /// provider or the security service again on every read.
    /// </summary>
    [MapsToState("SETTINGS")]
    public class SettingsViewModel : ViewModelBase
    {
        private readonly IPersistenceProvider persistenceProvider;

        private readonly ISecurityService securityService;

        private readonly IDeviceInfoProvider deviceInfoProvider;

        private readonly ILogProvider logProvider;

        /// <summary>
        /// Filled through an as cast in the constructor, so it holds null if the factory returns an
        /// IDao of a different class.
        /// </summary>
        private readonly FormAttachmentDao formAttachmentDao;

        private readonly FormSubmissionDao formSubmissionDao;

        private readonly IDao<FormInvokeWorkflowData> formInvokeWorkflowDao;

        private readonly IDao<WorkItemSubmissionData> workItemSubmissionDao;

        /// <summary>
        /// Filled once in the constructor with the numeric value of each LogLevel member, written
        /// as an invariant-culture string, so a member whose value is 2 appears as "2".
        /// </summary>
        private IList<string> logLevels = new List<string>();

        /// <summary>
        /// securityService and logProvider reach the base constructor before the null checks below
        /// run. cacheProvider and outboxSyncHandler are passed on without a check here. The log
        /// level list is built before daoFactory is checked, so a null factory throws only after
        /// that loop.
        /// </summary>
        public SettingsViewModel(
            IPersistenceProvider persistenceProvider,
            ISecurityService securityService,
            ILogProvider logProvider,
            IDeviceInfoProvider deviceInfoProvider,
            IDaoFactory daoFactory,
            ICacheProvider cacheProvider,
            IOutboxSyncHandler outboxSyncHandler)
            : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;

            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;

            if (deviceInfoProvider == null)
            {
                throw new ArgumentNullException("deviceInfoProvider", "IDeviceInfoProvider cannot be null.");
            }

            this.deviceInfoProvider = deviceInfoProvider;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.logProvider = logProvider;

            // Enum.GetValues returns the members sorted by underlying value, which sets the order
            // of LoggingLevelList.
            foreach (var level in Enum.GetValues(typeof(LogLevel)))
            {
                var value = (int)level;
                this.logLevels.Add(value.ToString(CultureInfo.InvariantCulture));
            }

            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }

            this.formAttachmentDao = daoFactory.CreateDao<FormAttachmentData>() as FormAttachmentDao;

            this.formSubmissionDao = daoFactory.CreateDao<FormSubmissionData>() as FormSubmissionDao;

            this.formInvokeWorkflowDao = daoFactory.CreateDao<FormInvokeWorkflowData>();
            this.workItemSubmissionDao = daoFactory.CreateDao<WorkItemSubmissionData>();
        }

        /// <summary>
        /// ToArray builds a new array on each read, so a caller cannot change the stored list
        /// through it.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public string[] LoggingLevelList
        {
            get
            {
                return this.logLevels.ToArray();
            }
        }

        /// <summary>
        /// The selected value is the raw stored string, matched against the numeric strings in
        /// LoggingLevelList.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public string SelectedLoggingLevelList
        {
            get
            {
                return this.persistenceProvider.GetValue("WorkTasks_SelectedLogLevel");
            }

            set
            {
                // A null assignment, such as a cleared selection, is ignored, so the stored level
                // is kept and the log provider is not reset.
                if (value != null)
                {
                    this.persistenceProvider.SetValue("WorkTasks_SelectedLogLevel", value);
                    // Called only after the new level has been stored.
                    this.logProvider.ResetLogLevel();
                }
            }
        }

        /// <summary>
        /// Defaults to false: a missing, empty or "False" value gives false, and any other string,
        /// "true" in lower case included, gives true.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsSaveAsDraftEnabled
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_IsSaveAsDraftEnabled");

                if (string.IsNullOrEmpty(value) || value == "False")
                {
                    return false;
                }

                return true;
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_IsSaveAsDraftEnabled", value.ToString());

                // A change notification, named SaveAsDraftEnabled, is raised only when the setting
                // is turned off; turning it on raises none.
                if (!value)
                {
                    this.OnPropertyChanged("SaveAsDraftEnabled");
                }
            }
        }

        /// <summary>
        /// Defaults to true: a missing, empty or "True" value gives true, and any other string
        /// gives false, so a stored "true" in lower case reads as false.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsSentItemsEnabled
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_IsSentItemsEnabled");
                if (string.IsNullOrEmpty(value) || value == "True")
                {
                    return true;
                }

                return false;
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_IsSentItemsEnabled", value.ToString());

                if (!value)
                {
                    this.OnPropertyChanged("SentItemsEnabled");
                }
            }
        }

        /// <summary>
        /// Uses the same defaults as IsSentItemsEnabled: missing, empty or "True" reads as true.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool OfflineSupport
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_IsOfflineSupportEnabled");
                if (string.IsNullOrEmpty(value) || value == "True")
                {
                    return true;
                }

                return false;
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_IsOfflineSupportEnabled", value.ToString());
                // The active session gets the new value as well, so it does not have to read the
                // stored key again; this assumes ActiveSession is not null.
                securityService.ActiveSession.IsOfflineSupportEnabled = value;

                // Turning offline support off also turns offline attachment support off, which
                // raises its own notification, and then notifies OfflineSupport. Turning it on
                // leaves attachment support unchanged and raises nothing.
                if (!value)
                {
                    this.OfflineAttachmentSupport = false;
                    this.OnPropertyChanged("OfflineSupport");
                }
            }
        }

        /// <summary>
        /// Kept on the security service rather than in the persistence provider; every set raises a
        /// notification, whether or not the value changed.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool OfflineAttachmentSupport
        {
            get
            {
                return this.securityService.OfflineAttachmentSupport;
            }

            set
            {
                this.securityService.OfflineAttachmentSupport = value;
                this.OnPropertyChanged("OfflineAttachmentSupport");
            }
        }

        /// <summary>
        /// A prefix test on the stored version string, for example "6.0.3" gives true and "5.2"
        /// gives false. Any string starting with 6 or 7 passes, "60" included.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsWorkflowManagement2019OrLater
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_ProductVersion");
                return !string.IsNullOrEmpty(value)
                    && (value.StartsWith("6", StringComparison.OrdinalIgnoreCase) ||
                        value.StartsWith("7", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Narrower than the check above: "6.1.0" and "7.0" give true, "6.0.3" gives false, and
        /// "6.10" gives true because it also starts with "6.1".
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsWorkflowManagement2019U1OrLater
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_ProductVersion");
                return !string.IsNullOrEmpty(value)
                    && (value.StartsWith("6.1", StringComparison.OrdinalIgnoreCase) ||
                        value.StartsWith("7", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Defaults to false, like IsSaveAsDraftEnabled, and the setter raises no change
        /// notification.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool ShowInboxInGroups
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_ShowInboxInGroups");

                if (string.IsNullOrEmpty(value) || value == "False")
                {
                    return false;
                }

                return true;
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_ShowInboxInGroups", value.ToString());
            }
        }

        /// <summary>
        /// Same default-false parsing as ShowInboxInGroups; the setter stores "True" or "False" and
        /// notifies nothing.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool SyncAllWorkItems
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_SyncAllWorkItems");

                if (string.IsNullOrEmpty(value) || value == "False")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_SyncAllWorkItems", value.ToString());
            }
        }

        /// <summary>
        /// The value is stored and returned as a raw string with no parsing or range check; the
        /// same holds for the three string settings that follow.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public string WorkItemsToSync
        {
            get
            {
                return this.persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_WorkItemsToSync", value);
            }
        }

        [BindableMember(BindingType.Property)]
        public string ItemsToSyncForLookup
        {
            get
            {
                return this.persistenceProvider.GetValue("WorkTasks_ItemsToSyncForLookupAndDataGrid");
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_ItemsToSyncForLookupAndDataGrid", value);
            }
        }

        [BindableMember(BindingType.Property)]
        public string BatteryThresholdValueForSync
        {
            get
            {
                return this.persistenceProvider.GetValue("WorkTasks_BatteryThresholdValueForSync");
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_BatteryThresholdValueForSync", value);
            }
        }

        [BindableMember(BindingType.Property)]
        public string MemoryThresholdValueForSync
        {
            get
            {
                return this.persistenceProvider.GetValue("WorkTasks_MemoryThresholdValueForSync");
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_MemoryThresholdValueForSync", value);
            }
        }

        /// <summary>
        /// Read-only here; it changes through UpdateNotificationSound. A missing or empty stored
        /// value reads as "default".
        /// </summary>
        [BindableMember(BindingType.Property)]
        public string NotificationSound
        {
            get
            {
                var value = this.persistenceProvider.GetValue("WorkTasks_NotificationSound");

                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }

                return "default";
            }
        }

        /// <summary>
        /// True whenever the key holds any non-empty string, so even a stored "False" gives true.
        /// The other FromManagedSource flags and IsOfflineSupportEnabledFromCentralConfig below
        /// follow the same rule, each with its own key.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool SaveAsDraftFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_IsSaveAsDraftsEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool SentItemsFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_IsSentItemsEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool IsOfflineSupportEnabledFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_IsOfflineSupportEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool IsOfflineAttachmentSupportEnabledFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_IsOfflineAttachmentSupportEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool IsSaveSettingsEnabledFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsSaveSettingsEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool IsOfflineSupportEnabledFromCentralConfig
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsOfflineSupportEnabledFromCentralConfig")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool BatteryThresholdFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_BatteryThresholdValueForSyncFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool QueueEnabledFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_QueueEnabledFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// On the first read the battery is probed once and the answer is stored. Later reads parse
        /// the stored value and do not probe again.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsBatteryPresent
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsBatteryPresentInDevice")))
                {
                    // A device that reports 0 percent at that first read is recorded as having no
                    // battery, and that result is kept until the key is cleared.
                    if (CrossBattery.Current.RemainingChargePercent > 0)
                    {
                        this.persistenceProvider.SetValue("WorkTasks_IsBatteryPresentInDevice", true.ToString());
                        return true;
                    }

                    this.persistenceProvider.SetValue("WorkTasks_IsBatteryPresentInDevice", false.ToString());
                    return false;
                }

                // Convert.ToBoolean accepts "True" or "False" in any case. Any other stored text
                // throws a FormatException.
                return Convert.ToBoolean(
                    this.persistenceProvider.GetValue("WorkTasks_IsBatteryPresentInDevice"),
                    CultureInfo.InvariantCulture);
            }
        }

        [BindableMember(BindingType.Property)]
        public bool MemoryThresholdFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(
                    this.persistenceProvider.GetValue("WorkTasks_MemoryThresholdValueForSyncFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool ShowInboxInGroupsFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_ShowInboxInGroupsFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool SyncAllWorkItemsFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_SyncAllWorkItemsFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool ItemsToSyncForLookupFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_ItemsToSyncForLookupAndDataGridFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        [BindableMember(BindingType.Property)]
        public bool WorkItemsToSyncFromManagedSource
        {
            get
            {
                if (string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_WorkItemsToSyncFromManagedSource")))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Defaults to true. Unlike the other getters, the first read of a missing value also
        /// writes "True" back, so reading this property can change storage.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool SaveSettings
        {
            get
            {
                if (!string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_SaveSettings")))
                {
                    // A stored value that is neither "True" nor "False", ignoring case, makes
                    // Convert.ToBoolean throw a FormatException.
                    return Convert.ToBoolean(
                        this.persistenceProvider.GetValue("WorkTasks_SaveSettings"),
                        CultureInfo.InvariantCulture);
                }
                else
                {
                    this.persistenceProvider.SetValue("WorkTasks_SaveSettings", true.ToString());
                    return true;
                }
            }

            set
            {
                this.persistenceProvider.SetValue("WorkTasks_SaveSettings", value.ToString());
            }
        }

        /// <summary>
        /// Passes straight through to the security service and raises no change notification.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public bool IsQueueEnabled
        {
            get
            {
                return securityService.IsQueueEnabled;
            }

            set
            {
                securityService.IsQueueEnabled = value;
            }
        }

        /// <summary>
        /// In demo mode both permissions are granted whatever the session says. Otherwise they are
        /// copied from the active session. The view model then subscribes to connectivity changes.
        /// </summary>
        public override void Load(object context)
        {
            this.UserCanFillForm = this.IsDemoMode || this.securityService.ActiveSession.UserCanFillForm;
            this.UserCanViewWorkItems = this.IsDemoMode || this.securityService.ActiveSession.UserCanViewWorkItems;
            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// async void, so callers cannot await it. Form submissions are filtered through
        /// GetAllAsyncForOutbox and deleted by id. The other three DAOs are then cleared with
        /// DeleteAllAsync, with no filter here. The steps run in order, and a failure skips every
        /// step after it. ShowLoader is cleared after either path.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public async void DeleteAllOutboxItems()
        {
            try
            {
                var toDelete = await formSubmissionDao.GetAllAsyncForOutbox(CancellationToken.None);
                // A null or empty result skips the delete by id, but the three DeleteAllAsync
                // calls still run.
                if (toDelete != null && toDelete.Any())
                {
                    await formSubmissionDao.DeleteByIdAsync(toDelete.Select(item => item.Id), CancellationToken.None);
                }

                await workItemSubmissionDao.DeleteAllAsync(CancellationToken.None);
                await formInvokeWorkflowDao.DeleteAllAsync(CancellationToken.None);
                await formAttachmentDao.DeleteAllAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // A failed read or delete is shown with the general error code instead of being
                // rethrown from the async void caller.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
            }

            // Runs after success and after the handled error alike, so the loader never stays
            // visible.
            this.ShowLoader = false;
        }

        /// <summary>
        /// Delegates entirely to the security service. No exception is caught here, so any error
        /// reaches the caller.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public void DeleteAllDrafts()
        {
            this.securityService.DeleteDraftsAndClearDraftsCount();
        }

        /// <summary>
        /// async void; an error from the read or the delete is caught below and shown as an error
        /// message. This action does not change ShowLoader.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public async void DeleteAllSentItems()
        {
            try
            {
                var toDelete = await this.formSubmissionDao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Submitted, CancellationToken.None);
                // Only submissions with Submitted status are removed; a null or empty result skips the
                // delete call.
                if (toDelete != null && toDelete.Any())
                {
                    // ToList turns the ids into a list before the delete call, unlike the outbox
                    // path, which passes the lazy Select.
                    await this.formSubmissionDao.DeleteByIdAsync(toDelete.Select(item => item.Id).ToList(), CancellationToken.None);
                }
            }
            catch (Exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
            }
        }

        /// <summary>
        /// Maps each known screen name to its help constant and moves to the HELP state. A null or
        /// unmatched name matches no case and does nothing.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public void ShowContextHelp(string screen)
        {
            switch (screen)
            {
                case "Settings":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Settings);
                    break;
                case "Logging":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Logging);
                    break;
                case "Sync":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Sync);
                    break;
                case "Threshold":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Threshold);
                    break;
                case "InboxSettings":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.InboxSettings);
                    break;
                case "Notification":
                    this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Notification);
                    break;
            }
        }

        [BindableMember(BindingType.Action)]
        public override void Done()
        {
            // Completes the state with false.
            this.OnStateCompleted(false);
        }

        /// <summary>
        /// Only plays the sound as a preview; nothing is stored and the security service is not
        /// called.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public void SelectNotificationSound(string sound)
        {
            this.deviceInfoProvider.PlayNotificationSound(sound);
        }

        /// <summary>
        /// Each call replaces CancellationTokenSource with a new source; the previous one is
        /// neither cancelled nor disposed here. The helper handles its own exceptions, so
        /// ShowLoader is always cleared after the await.
        /// </summary>
        [BindableMember(BindingType.Action)]
        public async void UpdateNotificationSound(string soundName)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            await this.UpdateNotificationSoundAsync(soundName, this.CancellationTokenSource.Token);
            this.ShowLoader = false;
        }

        /// <summary>
        /// In demo mode the service call is skipped and counted as a success. The sound is stored
        /// only when the result is true. A false result leaves the old value and shows no error.
        /// </summary>
        private async Task UpdateNotificationSoundAsync(
            string soundName,
            CancellationToken cancellationToken)
        {
            try
            {
                bool result;
                if (IsDemoMode)
                {
                    result = true;
                }
                else
                {
                    result = await securityService.UpdateNotificationSound(soundName, cancellationToken);
                }

                if (result)
                {
                    persistenceProvider.SetValue("WorkTasks_NotificationSound", soundName);
                }

                // Raised on success and on a false result alike, so the binding reads
                // NotificationSound again and shows the stored sound, the old one when the update
                // failed.
                OnPropertyChanged("NotificationSound");
            }
            catch (WorkTasksException exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException is shown as a timeout only when this call's own token
                // was not cancelled. A cancellation requested through the token stays silent.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception)
            {
                // Any other exception is shown as the general unknown-error message.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
            }
        }
    }
}
