/*
 * Declares the central session service: it holds the active IUserSession and many session,
 * platform and token properties, runs log-on, log-off and settings calls, and manages the timers
 * for auto log-off and connectivity checks. Its events let subscribers react to timer expiry,
 * connectivity, refresh requests, permission and camera problems, cache clearing, errors and
 * access token changes. It also exposes the persistence provider, database creation, upgrade and
 * clearing, draft handling, and battery and memory thresholds.
 */
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Security
{
    public interface ISecurityService : IDisposable
    {
        #region Events

        event EventHandler AutoLogOffTimeElapsed;

        event EventHandler CheckConnectivity;

        event EventHandler RefreshWorkItem;

        event EventHandler PermissionNotAvailable;

        event EventHandler CameraUnavailable;

        event EventHandler GalleryPermissionUnavailable;

        event EventHandler CameraPermissionUnavailable;

        event EventHandler ClearCache;

        event EventHandler LogOntoMelnovoConnectAndAim;

        event EventHandler ShowErrorMessage;

        event EventHandler AttachmentViewErrorHandler;

        event EventHandler AccessTokenValueChanged;

        #endregion

        #region Properties

        IUserSession ActiveSession { get; }

        DateTime LastSyncTime { get; set; }

        /// <summary>
        /// Write-only: the sync start can be set but, unlike LastSyncTime, not read back through
        /// this interface.
        /// </summary>
        DateTime SyncStartTime { set; }

        bool IsSubmissionInProgress { get; set; }

        bool IsThrottleInProgress { get; set; }

        string IdToken { get; set; }

        bool IsMelnovoConnect { get; }

        string AuthorizationCode { get; set; }

        string TemporarySingleSignInUrl { get; set; }

        string TemporarySingleSignInUrlForUwp { get; set; }

        /// <summary>
        /// Read-only, as are ActiveSession, LogLevel and PersistenceProvider, so callers cannot
        /// assign these through the interface.
        /// </summary>
        bool IsAzureActiveDirectory { get; }

        bool IsUniversalWindowsPlatform { get; set; }

        bool IsiOS { get; set; }

        bool ShowManageAccount { get; set; }

        string AttachmentFileName { get; set; }

        string AttachmentFileData { get; set; }

        /// <summary>
        /// Write-only, like SyncStartTime.
        /// </summary>
        bool AttachmentViewError { set; }

        string MelnovoConnectRedirectionUrl { get; set ; }

        /// <summary>
        /// A string rather than the Log.LogLevel enum, so comparing it with the enum needs a
        /// conversion.
        /// </summary>
        string LogLevel { get; }

        string ClientId { get; set; }

        string ClientSecret { get; set; }

        string PushNotificationToken { get; set; }

        string SessionToken { get; set; }

        string CodeVerifier { get; set; }

        string AppName { get; set; }

        bool IsWorkTasksProPlus { get; }

        bool IsQueueEnabled { get; set; }

        bool OfflineAttachmentSupport { get; set; }

        IPersistenceProvider PersistenceProvider { get; }

        #endregion

        string ReadFarmKey();

        void WriteEncryptedFarmKey(string farmKeyValue);

        Task<RegistrationResultData> LogOn(ConfigurationData configuration, CancellationToken cancellationToken);

        /// <summary>
        /// forceLogOff comes after the cancellation token, while the other members here end with
        /// the token.
        /// </summary>
        Task<bool> LogOff(ConfigurationData configuration, CancellationToken cancellationToken, bool forceLogOff);

        /// <summary>
        /// Takes no ConfigurationData, unlike the matching IUserServiceProvider call.
        /// </summary>
        Task<bool> ClearSettings(CancellationToken cancellationToken);

        Task<bool> UpdateNotificationSound(string soundName, CancellationToken cancellationToken);

        ConfigurationData UserSessionConfigurationData();

        bool IsUserSessionActive();

        /// <summary>
        /// Both this and the next member drop the active session; this one also clears persisted
        /// values, the next one the session token.
        /// </summary>
        void ClearPersistedValuesAndRemoveActiveSession();

        void ClearSessionTokenAndRemoveActiveSession();

        Task RenewServiceBusToken(CancellationToken cancellationToken);

        bool IsDemoMode();

        Task CreateOrUpgradeDatabaseAsync();

        Task ClearDatabaseAsync();

        void UpdateLandingInstanceForm(FillFormData landingInstanceForm);

        void UpdateFillFormLabel(string fillFormLabel);

        void UpdateProductVersionForActiveSession(string productVersion);

        void ClearAutoLogOffTimer();

        void ClearTimerForConnectivity();

        bool IsAutoLogOffTimeElapsed();

        bool IsSubscriptionToAutoLogOffTimerRequired();

        /// <summary>
        /// Takes the due time as a TimeSpan and pairs with ClearAutoLogOffTimer,
        /// IsAutoLogOffTimeElapsed and the AutoLogOffTimeElapsed event.
        /// </summary>
        void InitializeAutoLogOffTimer(TimeSpan dueTime);

        /// <summary>
        /// Called when the app resumes.
        /// </summary>
        void Resume();

        bool IsSaveAsDraftEnabled();

        bool IsSentItemsEnabled();

        Task DeleteDraftsAndClearDraftsCount();

        /// <summary>
        /// The battery threshold is an int, while available memory and its threshold are longs.
        /// </summary>
        int BatteryThresholdLevel();

        long TotalAvailableMemory();

        long MemoryThresholdLevel();

        /// <summary>
        /// Pairs with ClearTimerForConnectivity and the CheckConnectivity event.
        /// </summary>
        void InitializeConnectivityCheckTimer();

        /// <summary>
        /// Asynchronous server check, alongside the synchronous IsConnected.
        /// </summary>
        Task<bool> IsConnectedToServer();

        bool IsConnected();

        void UpdateWorkItemsOnReceivingNotification();

        bool ShowInboxInGroups();

        void CheckTokenRenewalSubscriptionAndRenewToken();

        void PromptPermissionNotAvailable();

        void CameraNotFoundMessageDisplay();

        void InitializeApplicationCache();

        void GalleryPermissionNotAvailable();

        void CameraPermissionNotAvailable();

        Task RenewAccessTokenIfExpired();
    }
}
