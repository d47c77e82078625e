/*
 * Defines the string keys under which the app's settings, tokens and flags are looked up, each
 * value being "WorkTasks_" followed by a name. Only the string value matters at run time, and
 * several values differ from their constant's name: PushRegistrationToken is
 * "WorkTasks_GCMRegistrationToken", Key is "WorkTasks_ServerKey" and FarmKey is
 * "WorkTasks_WorkTasksKey". Renaming a constant is therefore harmless, but changing a value means
 * entries written under the old string are no longer found under the new one. Many keys come in
 * pairs, a base key plus a "FromManagedSource" twin with a different value. SessionKeys groups a
 * subset of these constants into one array, and DebuggerNonUserCode makes the debugger step over
 * the class.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Framework.Configuration
{
    /// <summary>
    /// Central Mapping for Preference Keys
    /// </summary>
    [DebuggerNonUserCode]
    public static class SharedPreferencesKeys
    {
        /// <summary>
        /// WorkTasks_Eula
        /// </summary>
        public const string Eula = "WorkTasks_Eula";

        /// <summary>
        /// WorkTasks_SessionToken
        /// </summary>
        public const string SessionToken = "WorkTasks_SessionToken";

        /// <summary>
        /// WorkTasks_ServerPath
        /// </summary>
        public const string ServerPath = "WorkTasks_ServerPath";

        /// <summary>
        /// WorkTasks_RepositoryList
        /// </summary>
        public const string RepositoryList = "WorkTasks_RepositoryList";

        /// <summary>
        /// WorkTasks_RepositoryData
        /// </summary>
        public const string RepositoryData = "WorkTasks_RepositoryData";

        /// <summary>
        /// WorkTasks_Repository
        /// </summary>
        public const string Repository = "WorkTasks_Repository";

        /// <summary>
        /// WorkTasks_Provider
        /// </summary>
        public const string Provider = "WorkTasks_Provider";

        /// <summary>
        /// WorkTasks_UserName
        /// </summary>
        public const string UserName = "WorkTasks_UserName";

        /// <summary>
        /// WorkTasks_DeviceId
        /// </summary>
        public const string DeviceId = "WorkTasks_DeviceId";

        /// <summary>
        /// WorkTasks_DeviceSubscriptionId
        /// </summary>
        public const string DeviceSubscriptionId = "WorkTasks_DeviceSubscriptionId";

        /// <summary>
        /// WorkTasks_CanFillForm
        /// </summary>
        public const string UserCanFillForm = "WorkTasks_CanFillForm";

        /// <summary>
        /// WorkTasks_CanViewWorkItems
        /// </summary>
        public const string UserCanViewWorkItems = "WorkTasks_CanViewWorkItems";

        /// <summary>
        /// WorkTasks_CanViewQueue
        /// </summary>
        public const string UserCanViewQueue = "WorkTasks_CanViewQueue";

        /// <summary>
        /// WorkTasks_GCMRegistrationToken
        /// </summary>
        public const string PushRegistrationToken = "WorkTasks_GCMRegistrationToken";

        /// <summary>
        /// WorkTasks_LandingInstanceForm
        /// </summary>
        public const string LandingInstanceForm = "WorkTasks_LandingInstanceForm";

        /// <summary>
        /// WorkTasks_HasExternalStorage
        /// </summary>
        public const string HasExternalStorage = "WorkTasks_HasExternalStorage";

        /// <summary>
        /// WorkTasks_SelectedLogLevel
        /// </summary>
        public const string SelectedLogLevel = "WorkTasks_SelectedLogLevel";

        /// <summary>
        /// WorkTasks_LastLogCreationDate
        /// </summary>
        public const string LastLogCreationDate = "WorkTasks_LastLogCreationDate";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureToken
        /// </summary>
        public const string SharedAccessSignatureToken = "WorkTasks_SharedAccessSignatureToken";

        /// <summary>
        /// WorkTasks_IsDemoMode
        /// </summary>
        public const string IsDemoMode = "WorkTasks_IsDemoMode";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureRefreshToken
        /// </summary>
        public const string SharedAccessSignatureRefreshToken = "WorkTasks_SharedAccessSignatureRefreshToken";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureTokenRenewalService
        /// </summary>
        public const string SharedAccessSignatureTokenRenewalService = "WorkTasks_SharedAccessSignatureTokenRenewalService";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureGeneratedDateTime
        /// </summary>
        public const string SharedAccessSignatureGeneratedDateTime = "WorkTasks_SharedAccessSignatureGeneratedDateTime";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureClientSecret
        /// </summary>
        public const string SharedAccessSignatureClientSecret = "WorkTasks_SharedAccessSignatureClientSecret";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureClientId
        /// </summary>
        public const string SharedAccessSignatureClientId = "WorkTasks_SharedAccessSignatureClientId";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureKeyName
        /// </summary>
        public const string SharedAccessSignatureKeyName = "WorkTasks_SharedAccessSignatureKeyName";

        /// <summary>
        /// WorkTasks_SharedAccessSignatureKeyValue
        /// </summary>
        public const string SharedAccessSignatureKeyValue = "WorkTasks_SharedAccessSignatureKeyValue";

        /// <summary>
        /// WorkTasks_ServiceBusName
        /// </summary>
        public const string ServiceBusName = "WorkTasks_ServiceBusName";

        /// <summary>
        /// WorkTasks_ListenerName
        /// </summary>
        public const string ListenerName = "WorkTasks_ListenerName";

        /// <summary>
        /// WorkTasks_AutoLogOffDuration
        /// </summary>
        public const string AutoLogOffDuration = "WorkTasks_AutoLogOffDuration";

        /// <summary>
        /// WorkTasks_LastLogOnTime
        /// </summary>
        public const string LastLogOnTime = "WorkTasks_LastLogOnTime";

        /// <summary>
        /// WorkTasks_LastSyncTime
        /// </summary>
        public const string LastSyncTime = "WorkTasks_LastSyncTime";

        /// <summary>
        /// WorkTasks_ItemsToSyncForLookupAndDataGrid
        /// </summary>
        public const string ItemsToSyncForLookup = "WorkTasks_ItemsToSyncForLookupAndDataGrid";

        /// <summary>
        /// WorkTasks_NotificationSound
        /// </summary>
        public const string NotificationSound = "WorkTasks_NotificationSound";

        /// <summary>
        /// WorkTasks_ProductVersion
        /// </summary>
        public const string ProductVersion = "WorkTasks_ProductVersion";

        /// <summary>
        /// WorkTasks_IsSaveAsDraftEnabled
        /// </summary>
        public const string IsSaveAsDraftEnabled = "WorkTasks_IsSaveAsDraftEnabled";

        /// <summary>
        /// WorkTasks_IsSentItemsEnabled
        /// </summary>
        public const string IsSentItemsEnabled = "WorkTasks_IsSentItemsEnabled";

        /// <summary>
        /// WorkTasks_BatteryThresholdValueForSync
        /// </summary>
        public const string BatteryThresholdValueForSync = "WorkTasks_BatteryThresholdValueForSync";

        /// <summary>
        /// WorkTasks_MemoryThresholdValueForSync
        /// </summary>
        public const string MemoryThresholdValueForSync = "WorkTasks_MemoryThresholdValueForSync";

        /// <summary>
        /// WorkTasks_IsConnectedToServer
        /// </summary>
        public const string IsConnectedToServer = "WorkTasks_IsConnectedToServer";

        /// <summary>
        /// WorkTasks_ShowInboxInGroups
        /// </summary>
        public const string ShowInboxInGroups = "WorkTasks_ShowInboxInGroups";

        /// <summary>
        /// WorkTasks_SyncAllWorkItems
        /// </summary>
        public const string SyncAllWorkItems = "WorkTasks_SyncAllWorkItems";

        /// <summary>
        /// WorkTasks_WorkItemsToSync
        /// </summary>
        public const string WorkItemsToSync = "WorkTasks_WorkItemsToSync";

        /// <summary>
        /// WorkTasks_WorkItemSortOrder
        /// </summary>
        public const string WorkItemSortOrder = "WorkTasks_WorkItemSortOrder";

        /// <summary>
        /// WorkTasks_IsConfigurationFromManagedSource
        /// </summary>
        public const string IsConfigurationFromManagedSource = "WorkTasks_IsConfigurationFromManagedSource";

        /// <summary>
        /// WorkTasks_ServerPathFromManagedSource
        /// </summary>
        public const string ServerPathFromManagedSource = "WorkTasks_ServerPathFromManagedSource";

        /// <summary>
        /// WorkTasks_ShowInboxInGroupsFromManagedSource
        /// </summary>
        public const string ShowInboxInGroupsFromManagedSource = "WorkTasks_ShowInboxInGroupsFromManagedSource";

        /// <summary>
        /// WorkTasks_SyncAllWorkItemsFromManagedSource
        /// </summary>
        public const string SyncAllWorkItemsFromManagedSource = "WorkTasks_SyncAllWorkItemsFromManagedSource";

        /// <summary>
        /// WorkTasks_IsSaveAsDraftsEnabledFromManagedSource
        /// </summary>
        public const string IsSaveAsDraftsEnabledFromManagedSource = "WorkTasks_IsSaveAsDraftsEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_IsSentItemsEnabledFromManagedSource
        /// </summary>
        public const string IsSentItemsEnabledFromManagedSource = "WorkTasks_IsSentItemsEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_BatteryThresholdValueForSyncFromManagedSource
        /// </summary>
        public const string BatteryThresholdValueForSyncFromManagedSource = "WorkTasks_BatteryThresholdValueForSyncFromManagedSource";

        /// <summary>
        /// WorkTasks_MemoryThresholdValueForSyncFromManagedSource
        /// </summary>
        public const string MemoryThresholdValueForSyncFromManagedSource = "WorkTasks_MemoryThresholdValueForSyncFromManagedSource";

        /// <summary>
        /// WorkTasks_ItemsToSyncForLookupAndDataGridFromManagedSource
        /// </summary>
        public const string ItemsToSyncForLookupFromManagedSource = "WorkTasks_ItemsToSyncForLookupAndDataGridFromManagedSource";

        /// <summary>
        /// WorkTasks_WorkItemsToSyncFromManagedSource
        /// </summary>
        public const string WorkItemsToSyncFromManagedSource = "WorkTasks_WorkItemsToSyncFromManagedSource";

        /// <summary>
        /// WorkTasks_UserNameFromManagedSource
        /// </summary>
        public const string UserNameFromManagedSource = "WorkTasks_UserNameFromManagedSource";

        /// <summary>
        /// WorkTasks_IsOfflineSupportEnabled
        /// </summary>
        public const string IsOfflineSupportEnabled = "WorkTasks_IsOfflineSupportEnabled";

        /// <summary>
        /// WorkTasks_IsOfflineSupportEnabledFromManagedSource
        /// </summary>
        public const string IsOfflineSupportEnabledFromManagedSource = "WorkTasks_IsOfflineSupportEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_IsOfflineSupportEnabledFromCentralConfig
        /// </summary>
        public const string IsOfflineSupportEnabledFromCentralConfig = "WorkTasks_IsOfflineSupportEnabledFromCentralConfig";

        /// <summary>
        /// WorkTasks_IsRefreshOnWorkItemSubmissionEnabled
        /// </summary>
        public const string IsRefreshOnWorkItemSubmissionEnabled = "WorkTasks_IsRefreshOnWorkItemSubmissionEnabled";

        /// <summary>
        /// WorkTasks_Timeout
        /// </summary>
        public const string Timeout = "WorkTasks_Timeout";

        /// <summary>
        /// WorkTasks_AccessToken
        /// </summary>
        public const string AccessToken = "WorkTasks_AccessToken";

        /// <summary>
        /// WorkTasks_IsBatteryPresentInDevice
        /// </summary>
        public const string IsBatteryPresentInDevice = "WorkTasks_IsBatteryPresentInDevice";

        /// <summary>
        /// WorkTasks_IsSQLiteDataEncrypted
        /// </summary>
        public const string IsSQLiteDataEncrypted = "WorkTasks_IsSQLiteDataEncrypted";

        /// <summary>
        /// WorkTasks_IdToken
        /// </summary>
        public const string IdToken = "WorkTasks_IdToken";

        /// <summary>
        /// WorkTasks_ApplicationRedirectPath
        /// </summary>
        public const string ApplicationRedirectPath = "WorkTasks_ApplicationRedirectPath";

        /// <summary>
        /// WorkTasks_IsMelnovoConnect
        /// </summary>
        public const string IsMelnovoConnect = "WorkTasks_IsMelnovoConnect";

        /// <summary>
        /// WorkTasks_ClientId
        /// </summary>
        public const string ClientId = "WorkTasks_ClientId";

        /// <summary>
        /// WorkTasks_ClientSecret
        /// </summary>
        public const string ClientSecret = "WorkTasks_ClientSecret";

        /// <summary>
        /// WorkTasks_IdentityServerUrl
        /// </summary>
        public const string IdentityServerUrl = "WorkTasks_IdentityServerUrl";

        /// <summary>
        /// WorkTasks_RefreshToken
        /// </summary>
        public const string RefreshToken = "WorkTasks_RefreshToken";

        /// <summary>
        /// WorkTasks_RefreshTokenExpiryTime
        /// </summary>
        public const string RefreshTokenExpiryTime = "WorkTasks_RefreshTokenExpiryTime";

        /// <summary>
        /// WorkTasks_LastAccessTokenGenerationTime
        /// </summary>
        public const string LastAccessTokenGenerationTime = "WorkTasks_LastAccessTokenGenerationTime";

        /// <summary>
        /// WorkTasks_FillFormLabel
        /// </summary>
        public const string FillFormLabel = "WorkTasks_FillFormLabel";

        /// <summary>
        /// WorkTasks_FillFormLabelFromManagedSource
        /// </summary>
        public const string FillFormLabelFromManagedSource = "WorkTasks_FillFormLabelFromManagedSource";

        /// <summary>
        /// WorkTasks_TemporaryUrl
        /// </summary>
        public const string TemporaryMelnovoConnectOrAimUrl = "WorkTasks_TemporaryUrl";

        /// <summary>
        /// WorkTasks_IsAzureActiveDirectory
        /// </summary>
        public const string IsAzureActiveDirectory = "WorkTasks_IsAzureActiveDirectory";

        /// <summary>
        /// WorkTasks_ClientState
        /// </summary>
        public const string ClientState = "WorkTasks_ClientState";

        /// <summary>
        /// WorkTasks_IsUniversalWindowsPlatform
        /// </summary>
        public const string IsUniversalWindowsPlatform = "WorkTasks_IsUniversalWindowsPlatform";

        /// <summary>
        /// WorkTasks_IsArchestraIdentityManager
        /// </summary>
        public const string IsArchestraIdentityManager = "WorkTasks_IsArchestraIdentityManager";

        /// <summary>
        /// WorkTasks_AttachmentFileName
        /// </summary>
        public const string AttachmentFileName = "WorkTasks_AttachmentFileName";

        /// <summary>
        ///  WorkTasks_MelnovoConnectRedirectionUrl
        /// </summary>
        public const string MelnovoConnectRedirectionUrl = "WorkTasks_MelnovoConnectRedirectionUrl";

        /// <summary>
        ///  WorkTasks_AuthorizationCode
        /// </summary>
        public const string AuthorizationCode = "WorkTasks_AuthorizationCode";

        /// <summary>
        /// WorkTasks_IsiOS
        /// </summary>
        public const string IsiOS = "WorkTasks_IsiOS";

        /// <summary>
        /// Sync start time
        /// </summary>
        public const string SyncStartTime = "WorkTasks_SyncStartTime";

        /// <summary>
        /// WorkTasks_SelectedOneDimensionBarcodes
        /// </summary>
        public const string SelectedOneDimensionBarcodes = "WorkTasks_SelectedOneDimensionBarcodes";

        /// <summary>
        /// WorkTasks_SelectedTwoDimensionBarcodes
        /// </summary>
        public const string SelectedTwoDimensionBarcodes = "WorkTasks_SelectedTwoDimensionBarcodes";

        /// <summary>
        /// WorkTasks_ServerKey
        /// </summary>
        public const string Key = "WorkTasks_ServerKey";

        /// <summary>
        /// WorkTasks_ServerSalt
        /// </summary>
        public const string Salt = "WorkTasks_ServerSalt";

        /// <summary>
        /// WorkTasks_ServerTempSettingsKey
        /// </summary>
        public const string TempSettingsKey = "WorkTasks_ServerTempSettingsKey";

        /// <summary>
        /// WorkTasks_WorkTasksKey
        /// </summary>
        public const string FarmKey = "WorkTasks_WorkTasksKey";

        /// <summary>
        /// WorkTasks_CodeVerifier
        /// </summary>
        public const string CodeVerifier = "WorkTasks_CodeVerifier";

        /// <summary>
        /// WorkTasks_SaveSettings
        /// </summary>
        public const string SaveSettings = "WorkTasks_SaveSettings";

        /// <summary>
        /// WorkTasks_AppName 
        /// </summary>
        public const string AppName = "WorkTasks_AppName";

        /// <summary>
        /// WorkTasks_IsSaveSettingsEnabledFromManagedSource 
        /// </summary>
        public const string IsSaveSettingsEnabledFromManagedSource = "WorkTasks_IsSaveSettingsEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_IsQueueEnabled
        /// </summary>
        public const string IsQueueEnabled = "WorkTasks_IsQueueEnabled";

        /// <summary>
        /// WorkTasks_QueueEnabledFromManagedSource
        /// </summary>
        public const string QueueEnabledFromManagedSource = "WorkTasks_QueueEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_IsOfflineAttachmentSupportEnabled
        /// </summary>
        public const string IsOfflineAttachmentSupportEnabled = "WorkTasks_IsOfflineAttachmentSupportEnabled";

        /// <summary>
        /// WorkTasks_IsOfflineAttachmentSupportEnabledFromManagedSource
        /// </summary>
        public const string IsOfflineAttachmentSupportEnabledFromManagedSource = "WorkTasks_IsOfflineAttachmentSupportEnabledFromManagedSource";

        /// <summary>
        /// WorkTasks_ShowManageAccount
        /// </summary>
        public const string ShowManageAccount = "WorkTasks_ShowManageAccount";

        /// <summary>
        /// WorkTasks_SqlState
        /// </summary>
        public const string SqlState = "WorkTasks_SqlState";

        /// <summary>
        /// WorkTasks_IosAppActive
        /// </summary>
        public const string IsAppActive = "WorkTasks_IosAppActive";

        /// <summary>
        /// Gets the list of all current session keys which will be cleared on new session via LogOff event
        /// </summary>
        public static string[] SessionKeys
        {
            // A new array is built on every read, so a caller that changes or reorders the
            // returned array cannot alter what later callers receive, at the cost of one
            // allocation per access.
            get
            {
                // The array holds 34 keys and no duplicates. Only keys named here belong to the
                // session set, so any code that clears entries by walking this array leaves every
                // other key untouched. For example, DeviceId, IdToken, Key, Salt, LastSyncTime and
                // every "FromManagedSource" key, including FillFormLabelFromManagedSource, are not
                // listed, while FillFormLabel is. A new key that must be dropped along with the
                // other session keys has to be added to this list, or it will stay in place.
                return new[] { AccessToken,
                                        RefreshToken,
                                        SessionToken,
                                        ServerPath,
                                        RepositoryList,
                                        RepositoryData,
                                        Repository,
                                        Provider,
                                        UserName,
                                        Eula,
                                        DeviceSubscriptionId,
                                        ServiceBusName,
                                        ListenerName,
                                        PushRegistrationToken,
                                        SharedAccessSignatureGeneratedDateTime,
                                        SharedAccessSignatureRefreshToken,
                                        SharedAccessSignatureToken,
                                        SharedAccessSignatureTokenRenewalService,
                                        SharedAccessSignatureClientSecret,
                                        SharedAccessSignatureClientId,
                                        SharedAccessSignatureKeyName,
                                        SharedAccessSignatureKeyValue,
                                        AuthorizationCode ,
                                        MelnovoConnectRedirectionUrl ,
                                        ClientId ,
                                        ClientSecret ,
                                        IdentityServerUrl,
                                        RefreshTokenExpiryTime,
                                        LastAccessTokenGenerationTime,
                                        ClientState,
                                        CodeVerifier,
                                        ProductVersion,
                                        LandingInstanceForm,
                                        FillFormLabel
                                };
            }
        }
    }
}
