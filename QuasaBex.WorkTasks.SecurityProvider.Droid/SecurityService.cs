using Newtonsoft.Json;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Framework.Configuration;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Extensions;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.SecurityProvider.Droid
{
    /// <summary>
    /// Holds the user session, the settings of the app, the auto log-off and connectivity timers
    /// and the token state, and raises the events the view models and the activity listen to.
    /// Values are kept in the persistence provider under the keys of
    /// <see cref="SharedPreferencesKeys"/>, so a new instance (after a restart) finds the session
    /// again. One instance is shared by the whole app.
    /// </summary>
    public class SecurityService : ISecurityService
    {
        #region Constants

        /// <summary>
        /// How often the connectivity timer raises <see cref="CheckConnectivity"/>.
        /// </summary>
        private static readonly TimeSpan ConnectivityCheckInterval = TimeSpan.FromSeconds(30);

        #endregion

        #region Private Members

        private readonly IPersistenceProvider persistenceProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IDeviceInfoProvider deviceInfoProvider;
        private readonly IAppInfoProvider appInfoProvider;
        private readonly IUserServiceProvider userServiceProvider;
        private readonly IConnectivityInfoProvider connectivityInfoProvider;
        private readonly IIdentityManagerServiceProvider identityManagerServiceProvider;
        private readonly IServiceBusTokenHandler serviceBusTokenHandler;
        private readonly IDaoFactory daoFactory;
        private readonly IDatabaseManager databaseManager;
        private readonly ILog log;
        private readonly object timerLock = new object();

        private UserSession activeSession;
        private Timer autoLogOffTimer;
        private Timer connectivityTimer;
        private string attachmentFileData;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityService"/> class. Nothing is read or
        /// started here: the session is restored from the stored values when it is first asked for.
        /// </summary>
        /// <param name="persistenceProvider">The store of the settings and session values.</param>
        /// <param name="cryptographyProvider">Encrypts the stored rows and keeps the farm key.</param>
        /// <param name="cacheProvider">The cache the view models read their lists from.</param>
        /// <param name="deviceInfoProvider">Device name, id, memory and push token.</param>
        /// <param name="appInfoProvider">The app version, which is the database version.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="userServiceProvider">Log-on, log-off, clear settings and notification sound at the server.</param>
        /// <param name="connectivityInfoProvider">Tells whether the server can be reached.</param>
        /// <param name="identityManagerServiceProvider">Access tokens of the single sign-on providers.</param>
        /// <param name="serviceBusTokenHandler">Renews the shared access signature of the service bus.</param>
        /// <param name="daoFactory">Creates the data access objects.</param>
        /// <param name="databaseManager">Creates, upgrades and clears the database.</param>
        public SecurityService(
            IPersistenceProvider persistenceProvider,
            ICryptographyProvider cryptographyProvider,
            ICacheProvider cacheProvider,
            IDeviceInfoProvider deviceInfoProvider,
            IAppInfoProvider appInfoProvider,
            ILogProvider logProvider,
            IUserServiceProvider userServiceProvider,
            IConnectivityInfoProvider connectivityInfoProvider,
            IIdentityManagerServiceProvider identityManagerServiceProvider,
            IServiceBusTokenHandler serviceBusTokenHandler,
            IDaoFactory daoFactory,
            IDatabaseManager databaseManager)
        {
            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }

            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            if (cacheProvider == null)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }

            if (deviceInfoProvider == null)
            {
                throw new ArgumentNullException("deviceInfoProvider", "IDeviceInfoProvider cannot be null.");
            }

            if (appInfoProvider == null)
            {
                throw new ArgumentNullException("appInfoProvider", "IAppInfoProvider cannot be null.");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            if (userServiceProvider == null)
            {
                throw new ArgumentNullException("userServiceProvider", "IUserServiceProvider cannot be null.");
            }

            if (connectivityInfoProvider == null)
            {
                throw new ArgumentNullException("connectivityInfoProvider", "IConnectivityInfoProvider cannot be null.");
            }

            if (identityManagerServiceProvider == null)
            {
                throw new ArgumentNullException("identityManagerServiceProvider", "IIdentityManagerServiceProvider cannot be null.");
            }

            if (serviceBusTokenHandler == null)
            {
                throw new ArgumentNullException("serviceBusTokenHandler", "IServiceBusTokenHandler cannot be null.");
            }

            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory", "IDaoFactory cannot be null.");
            }

            if (databaseManager == null)
            {
                throw new ArgumentNullException("databaseManager", "IDatabaseManager cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
            this.cryptographyProvider = cryptographyProvider;
            this.cacheProvider = cacheProvider;
            this.deviceInfoProvider = deviceInfoProvider;
            this.appInfoProvider = appInfoProvider;
            this.userServiceProvider = userServiceProvider;
            this.connectivityInfoProvider = connectivityInfoProvider;
            this.identityManagerServiceProvider = identityManagerServiceProvider;
            this.serviceBusTokenHandler = serviceBusTokenHandler;
            this.daoFactory = daoFactory;
            this.databaseManager = databaseManager;
            this.log = logProvider.GetLogger("SecurityService");
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by the auto log-off timer when the session time of the user has run out.
        /// </summary>
        public event EventHandler AutoLogOffTimeElapsed;

        /// <summary>
        /// Raised by the connectivity timer, and on resume, so listeners check the server again.
        /// </summary>
        public event EventHandler CheckConnectivity;

        /// <summary>
        /// Raised when a push notification asks for the inbox to be loaded again.
        /// </summary>
        public event EventHandler RefreshWorkItem;

        /// <summary>
        /// Raised when the app lacks a permission it asked for.
        /// </summary>
        public event EventHandler PermissionNotAvailable;

        /// <summary>
        /// Raised when no camera app could take a picture.
        /// </summary>
        public event EventHandler CameraUnavailable;

        /// <summary>
        /// Raised when the gallery permission was refused.
        /// </summary>
        public event EventHandler GalleryPermissionUnavailable;

        /// <summary>
        /// Raised when the camera permission was refused.
        /// </summary>
        public event EventHandler CameraPermissionUnavailable;

        /// <summary>
        /// Raised when the user's files are to go (log-off, clear settings).
        /// </summary>
        public event EventHandler ClearCache;

        /// <summary>
        /// Raised when the single sign-on page handed back an authorization code.
        /// </summary>
        public event EventHandler LogOntoMelnovoConnectAndAim;

        /// <summary>
        /// Raised when the access token could not be renewed, so the user must sign in again.
        /// </summary>
        public event EventHandler ShowErrorMessage;

        /// <summary>
        /// Raised when an attachment could not be shown.
        /// </summary>
        public event EventHandler AttachmentViewErrorHandler;

        /// <summary>
        /// Raised when the access token value changes, so listeners can pick up the new token.
        /// </summary>
        public event EventHandler AccessTokenValueChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the session of the configured user: restored from the stored values when none is
        /// held, and null only while no server is configured. After a log-off it keeps the server,
        /// repository and provider (with an empty session token) so the user can sign in again.
        /// </summary>
        public IUserSession ActiveSession
        {
            get
            {
                if (this.activeSession == null)
                {
                    this.activeSession = this.RestoreSession();
                }

                return this.activeSession;
            }
        }

        /// <summary>
        /// Gets or sets when the last sync started (UTC); DateTime.MinValue before the first sync.
        /// </summary>
        public DateTime LastSyncTime
        {
            get
            {
                return ParseDateTime(this.GetValue(SharedPreferencesKeys.LastSyncTime));
            }

            set
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.LastSyncTime, FormatDateTime(value));
                if (this.activeSession != null)
                {
                    this.activeSession.LastSyncDateTime = value;
                }
            }
        }

        /// <summary>
        /// Sets when the running sync started; the log provider names the sync log after it.
        /// DateTime.MinValue marks that no sync is running.
        /// </summary>
        public DateTime SyncStartTime
        {
            set
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.SyncStartTime, value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the outbox is being sent.
        /// </summary>
        public bool IsSubmissionInProgress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a refresh asked for by a push notification runs.
        /// </summary>
        public bool IsThrottleInProgress { get; set; }

        /// <summary>
        /// Gets or sets the id token of the identity server.
        /// </summary>
        public string IdToken
        {
            get { return this.GetValue(SharedPreferencesKeys.IdToken); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.IdToken, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the user signed in at the identity server.
        /// </summary>
        public bool IsMelnovoConnect
        {
            get { return this.GetFlag(SharedPreferencesKeys.IsMelnovoConnect); }
        }

        /// <summary>
        /// Gets or sets the authorization code the single sign-on page handed back.
        /// </summary>
        public string AuthorizationCode
        {
            get { return this.GetValue(SharedPreferencesKeys.AuthorizationCode); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.AuthorizationCode, value); }
        }

        /// <summary>
        /// Gets or sets the address the single sign-on page redirected to. Setting an address that
        /// carries a "code" takes that code as <see cref="AuthorizationCode"/> and raises
        /// <see cref="LogOntoMelnovoConnectAndAim"/>.
        /// </summary>
        public string TemporarySingleSignInUrl
        {
            get
            {
                return this.GetValue(SharedPreferencesKeys.TemporaryMelnovoConnectOrAimUrl);
            }

            set
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.TemporaryMelnovoConnectOrAimUrl, value);
                string code = GetQueryValue(value, "code");
                if (!string.IsNullOrEmpty(code))
                {
                    this.AuthorizationCode = code;
                    this.Raise(this.LogOntoMelnovoConnectAndAim);
                }
            }
        }

        /// <summary>
        /// Gets or sets the single sign-on address of the Windows app (kept in memory).
        /// </summary>
        public string TemporarySingleSignInUrlForUwp { get; set; }

        /// <summary>
        /// Gets a value indicating whether the identity server is an Azure Active Directory.
        /// </summary>
        public bool IsAzureActiveDirectory
        {
            get { return this.GetFlag(SharedPreferencesKeys.IsAzureActiveDirectory); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the app runs as a Windows app.
        /// </summary>
        public bool IsUniversalWindowsPlatform
        {
            get { return this.GetFlag(SharedPreferencesKeys.IsUniversalWindowsPlatform); }
            set { this.SetFlag(SharedPreferencesKeys.IsUniversalWindowsPlatform, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether downloaded files are shared the iOS way.
        /// </summary>
        public bool IsiOS
        {
            get
            {
                return this.GetFlag(SharedPreferencesKeys.IsiOS);
            }

            set
            {
                // The view models set this on every read, so it is written only when it changes.
                if (this.IsiOS != value)
                {
                    this.SetFlag(SharedPreferencesKeys.IsiOS, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the next inbox opens the account page.
        /// </summary>
        public bool ShowManageAccount
        {
            get { return this.GetFlag(SharedPreferencesKeys.ShowManageAccount); }
            set { this.SetFlag(SharedPreferencesKeys.ShowManageAccount, value); }
        }

        /// <summary>
        /// Gets or sets the name of the attachment to show.
        /// </summary>
        public string AttachmentFileName
        {
            get { return this.GetValue(SharedPreferencesKeys.AttachmentFileName); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.AttachmentFileName, value); }
        }

        /// <summary>
        /// Gets or sets the content (Base64) of the attachment to show; kept in memory only.
        /// </summary>
        public string AttachmentFileData
        {
            get { return this.attachmentFileData; }
            set { this.attachmentFileData = value; }
        }

        /// <summary>
        /// Sets a value telling that an attachment could not be shown; true raises
        /// <see cref="AttachmentViewErrorHandler"/>.
        /// </summary>
        public bool AttachmentViewError
        {
            set
            {
                if (value)
                {
                    this.Raise(this.AttachmentViewErrorHandler);
                }
            }
        }

        /// <summary>
        /// Gets or sets the address the identity server returns to.
        /// </summary>
        public string MelnovoConnectRedirectionUrl
        {
            get { return this.GetValue(SharedPreferencesKeys.MelnovoConnectRedirectionUrl); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.MelnovoConnectRedirectionUrl, value); }
        }

        /// <summary>
        /// Gets the selected log levels (";"-separated).
        /// </summary>
        public string LogLevel
        {
            get { return this.GetValue(SharedPreferencesKeys.SelectedLogLevel); }
        }

        /// <summary>
        /// Gets or sets the client id at the identity server.
        /// </summary>
        public string ClientId
        {
            get { return this.GetValue(SharedPreferencesKeys.ClientId); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.ClientId, value); }
        }

        /// <summary>
        /// Gets or sets the client secret at the identity server.
        /// </summary>
        public string ClientSecret
        {
            get { return this.GetValue(SharedPreferencesKeys.ClientSecret); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.ClientSecret, value); }
        }

        /// <summary>
        /// Gets or sets the push notification token of the device.
        /// </summary>
        public string PushNotificationToken
        {
            get { return this.GetValue(SharedPreferencesKeys.PushRegistrationToken); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.PushRegistrationToken, value); }
        }

        /// <summary>
        /// Gets or sets the session token (Guid text); empty or Guid.Empty when nobody is signed in.
        /// </summary>
        public string SessionToken
        {
            get
            {
                return this.GetValue(SharedPreferencesKeys.SessionToken);
            }

            set
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.SessionToken, value);
                if (this.activeSession != null)
                {
                    this.activeSession.SessionToken = ParseGuid(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the code verifier of the single sign-on.
        /// </summary>
        public string CodeVerifier
        {
            get { return this.GetValue(SharedPreferencesKeys.CodeVerifier); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.CodeVerifier, value); }
        }

        /// <summary>
        /// Gets or sets the name of the app.
        /// </summary>
        public string AppName
        {
            get { return this.GetValue(SharedPreferencesKeys.AppName); }
            set { this.persistenceProvider.SetValue(SharedPreferencesKeys.AppName, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the app is the Pro Plus edition, told by its name.
        /// </summary>
        public bool IsWorkTasksProPlus
        {
            get
            {
                string appName = this.AppName;
                return !string.IsNullOrEmpty(appName) && appName == LocalizationManager.GetLocalizedString("WorkTasksProPlus_AppName");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the queues are shown and synced.
        /// </summary>
        public bool IsQueueEnabled
        {
            get { return this.GetSetting(SharedPreferencesKeys.IsQueueEnabled); }
            set { this.SetFlag(SharedPreferencesKeys.IsQueueEnabled, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether work item attachments are kept for offline use.
        /// </summary>
        public bool OfflineAttachmentSupport
        {
            get { return this.GetSetting(SharedPreferencesKeys.IsOfflineAttachmentSupportEnabled); }
            set { this.SetFlag(SharedPreferencesKeys.IsOfflineAttachmentSupportEnabled, value); }
        }

        /// <summary>
        /// Gets the persistence provider of the app.
        /// </summary>
        public IPersistenceProvider PersistenceProvider
        {
            get { return this.persistenceProvider; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the farm key through the cryptography provider, which also makes it the key of
        /// the stored data.
        /// </summary>
        /// <returns>The farm key.</returns>
        public string ReadFarmKey()
        {
            return this.cryptographyProvider.ReadFarmKey();
        }

        /// <summary>
        /// Writes an encrypted farm key through the cryptography provider.
        /// </summary>
        /// <param name="farmKeyValue">The farm key, encrypted with the key code.</param>
        public void WriteEncryptedFarmKey(string farmKeyValue)
        {
            this.cryptographyProvider.WriteEncryptedFarmKey(farmKeyValue);
        }

        /// <summary>
        /// Registers the device and signs the user in at the server. With a single sign-on
        /// provider, the authorization code is first exchanged for an access token at the identity
        /// server. On success the session values are stored and the session, the auto log-off timer
        /// and the farm key are set up.
        /// </summary>
        /// <param name="configuration">The server, repository, provider and credentials.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The server's answer; null when it gave none.</returns>
        /// <exception cref="WorkTasksException">The server or the identity server refused.</exception>
        /// <exception cref="TaskCanceledException">The call timed out or was cancelled.</exception>
        public async Task<RegistrationResultData> LogOn(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            configuration.DeviceId = this.deviceInfoProvider.DeviceId;
            if (configuration.DeviceSubscriptionId == Guid.Empty)
            {
                configuration.DeviceSubscriptionId = ParseGuid(this.GetValue(SharedPreferencesKeys.DeviceSubscriptionId));
            }

            if (string.IsNullOrEmpty(configuration.ProductVersion))
            {
                configuration.ProductVersion = this.GetValue(SharedPreferencesKeys.ProductVersion);
            }

            IdentityManagerTokenData identityTokens = await this.SignInAtIdentityServerAsync(configuration, cancellationToken).ConfigureAwait(false);

            var registrationData = new RegistrationData
            {
                DeviceId = this.deviceInfoProvider.DeviceId,
                DeviceName = this.deviceInfoProvider.DeviceName,
                OSName = this.deviceInfoProvider.OSName,
                OSVersion = this.deviceInfoProvider.OSVersion,
                OSType = this.deviceInfoProvider.OSType,
                PushNotificationRegistrationId = this.PushNotificationToken,
                NotificationSound = this.GetValue(SharedPreferencesKeys.NotificationSound),
                Application = this.AppName,
                UserName = configuration.UserName,
                Password = configuration.Password,
                ProviderName = configuration.Provider,
                ConnectionName = configuration.Repository,
                SharedAccessSignatureToken = configuration.SharedAccessSignatureToken,
                ListenerName = configuration.ListenerName,
                DeviceUICulture = CultureInfo.CurrentUICulture.Name
            };

            this.log.LogInformation("Registering device and user at {0}", configuration.ServerPath);
            RegistrationResultData result = await this.userServiceProvider.AuthenticateUser(configuration, registrationData, cancellationToken).ConfigureAwait(false);
            if (result != null)
            {
                this.StoreSession(configuration, result, identityTokens);
            }

            return result;
        }

        /// <summary>
        /// Signs the user off at the server and ends the session on this device: the session tokens
        /// are removed, the cache is emptied, the auto log-off timer stops and
        /// <see cref="ClearCache"/> is raised. The session object keeps the server, repository and
        /// provider so the user can sign in again. In demo mode there is no server session; the
        /// demo ends instead.
        /// </summary>
        /// <param name="configuration">The session values to sign off with.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="forceLogOff">true to end the session on this device also when the server cannot be told.</param>
        /// <returns>true when the session ended.</returns>
        public async Task<bool> LogOff(ConfigurationData configuration, CancellationToken cancellationToken, bool forceLogOff)
        {
            bool isLoggedOff;
            if (this.IsDemoMode())
            {
                this.persistenceProvider.RemoveValue(SharedPreferencesKeys.IsDemoMode);
                isLoggedOff = true;
            }
            else
            {
                try
                {
                    isLoggedOff = await this.userServiceProvider.LogOffUser(configuration, cancellationToken).ConfigureAwait(false) || forceLogOff;
                }
                catch (Exception exception) when (forceLogOff && !cancellationToken.IsCancellationRequested)
                {
                    this.log.LogWarning(exception, "The server could not be told of the log-off; the session ends on this device.");
                    isLoggedOff = true;
                }
            }

            if (isLoggedOff)
            {
                // Only the session's tokens go: the EULA, server and device subscription stay, so a
                // restart opens LOGIN (MainViewModel.CheckUserSession).
                foreach (string key in new[] { SharedPreferencesKeys.SessionToken, SharedPreferencesKeys.AccessToken, SharedPreferencesKeys.RefreshToken })
                {
                    this.persistenceProvider.RemoveValue(key);
                }

                UserSession session = this.activeSession;
                if (session != null)
                {
                    session.SessionToken = Guid.Empty;
                    session.AccessToken = null;
                    session.RefreshToken = null;
                }

                this.ClearAutoLogOffTimer();
                this.cacheProvider.Clear();
                this.Raise(this.ClearCache);
            }

            return isLoggedOff;
        }

        /// <summary>
        /// Clears the settings of this device at the server and then on the device: the stored
        /// values, the session, the database and the cache.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>true when the server cleared the settings.</returns>
        /// <exception cref="WorkTasksException">Code 0 when the server is not connected, or the server's code.</exception>
        public async Task<bool> ClearSettings(CancellationToken cancellationToken)
        {
            bool isCleared = await this.userServiceProvider.ClearSettings(this.UserSessionConfigurationData(), cancellationToken).ConfigureAwait(false);
            if (isCleared)
            {
                this.ClearAutoLogOffTimer();
                this.ClearPersistedValuesAndRemoveActiveSession();
                await this.ClearDatabaseAsync().ConfigureAwait(false);
                this.cacheProvider.Clear();
                this.Raise(this.ClearCache);
            }

            return isCleared;
        }

        /// <summary>
        /// Sends the chosen notification sound to the server.
        /// </summary>
        /// <param name="soundName">The name of the sound.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>true when the server took it.</returns>
        public Task<bool> UpdateNotificationSound(string soundName, CancellationToken cancellationToken)
        {
            return this.userServiceProvider.UpdateNotificationSound(this.UserSessionConfigurationData(), soundName, cancellationToken);
        }

        /// <summary>
        /// Builds the values a service provider call needs from the session and the stored
        /// identity values.
        /// </summary>
        /// <returns>The configuration of the current session; without a session only the device and identity values are set.</returns>
        public ConfigurationData UserSessionConfigurationData()
        {
            IUserSession session = this.ActiveSession;
            var configuration = new ConfigurationData
            {
                DeviceId = this.deviceInfoProvider.DeviceId,
                IdentityServerUrl = this.GetValue(SharedPreferencesKeys.IdentityServerUrl),
                ClientId = this.ClientId,
                ClientSecret = this.ClientSecret,
                CodeVerifier = this.CodeVerifier,
                AuthorizationCode = this.AuthorizationCode,
                ApplicationRedirectionPath = this.GetValue(SharedPreferencesKeys.ApplicationRedirectPath),
                AccessToken = this.GetValue(SharedPreferencesKeys.AccessToken),
                RefreshToken = this.GetValue(SharedPreferencesKeys.RefreshToken),
                IsAzureActiveDirectory = this.GetFlag(SharedPreferencesKeys.IsAzureActiveDirectory),
                IsArchestraIdentityManager = this.GetFlag(SharedPreferencesKeys.IsArchestraIdentityManager)
            };

            if (session != null)
            {
                configuration.ServerPath = session.ServerPath;
                configuration.RepositoryList = session.RepositoryList;
                configuration.Repository = session.Repository;
                configuration.Provider = session.Provider;
                configuration.UserName = session.UserName;
                configuration.SessionToken = session.SessionToken;
                configuration.DeviceSubscriptionId = session.DeviceSubscriptionId;
                configuration.SharedAccessSignatureToken = session.SharedAccessSignatureToken;
                configuration.ListenerName = session.ListenerName;
                configuration.ProductVersion = session.ProductVersion;
            }

            return configuration;
        }

        /// <summary>
        /// Tells whether a user is signed in (the session holds a session token).
        /// </summary>
        /// <returns>true when a session is active.</returns>
        public bool IsUserSessionActive()
        {
            IUserSession session = this.ActiveSession;
            return session != null && session.SessionToken != Guid.Empty;
        }

        /// <summary>
        /// Removes the session keys and the session.
        /// </summary>
        public void ClearPersistedValuesAndRemoveActiveSession()
        {
            this.persistenceProvider.RemoveAll();
            this.activeSession = null;
        }

        /// <summary>
        /// Removes the session token and the session; the next read of
        /// <see cref="ActiveSession"/> restores it, without a token, from the stored values.
        /// </summary>
        public void ClearSessionTokenAndRemoveActiveSession()
        {
            this.persistenceProvider.RemoveValue(SharedPreferencesKeys.SessionToken);
            this.activeSession = null;
        }

        /// <summary>
        /// Renews the shared access signature of the service bus with its refresh token, when the
        /// session has one.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task.</returns>
        public async Task RenewServiceBusToken(CancellationToken cancellationToken)
        {
            IUserSession session = this.ActiveSession;
            if (session == null || string.IsNullOrEmpty(session.SharedAccessSignatureTokenRenewalService) || string.IsNullOrEmpty(session.SharedAccessSignatureRefreshToken))
            {
                return;
            }

            var request = new ServiceBusTokenRequestData
            {
                TokenMetadata = new TokenData(this.GetValue(SharedPreferencesKeys.SharedAccessSignatureClientId), session.SharedAccessSignatureClientSecret, session.SharedAccessSignatureToken)
                {
                    RefreshToken = session.SharedAccessSignatureRefreshToken
                },
                ServiceBusName = session.ServiceBusName,
                ListenerName = session.ListenerName,
                KeyName = session.SharedAccessSignatureKeyName,
                KeyValue = session.SharedAccessSignatureKeyValue
            };

            TokenData token = await this.serviceBusTokenHandler.RenewToken(session.SharedAccessSignatureTokenRenewalService, request, cancellationToken).ConfigureAwait(false);
            if (token != null && !string.IsNullOrEmpty(token.AccessToken))
            {
                DateTime now = DateTime.UtcNow;
                this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureToken, token.AccessToken);
                if (!string.IsNullOrEmpty(token.RefreshToken))
                {
                    this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureRefreshToken, token.RefreshToken);
                }

                this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureGeneratedDateTime, FormatDateTime(now));
                UserSession held = this.activeSession;
                if (held != null)
                {
                    held.SharedAccessSignatureToken = token.AccessToken;
                    held.SharedAccessSignatureRefreshToken = string.IsNullOrEmpty(token.RefreshToken) ? held.SharedAccessSignatureRefreshToken : token.RefreshToken;
                    held.SharedAccessSignatureGeneratedDateTime = now;
                }
            }
        }

        /// <summary>
        /// Tells whether the app runs in demo mode (the stored flag is exactly "True").
        /// </summary>
        /// <returns>true in demo mode.</returns>
        public bool IsDemoMode()
        {
            return this.GetValue(SharedPreferencesKeys.IsDemoMode) == bool.TrueString;
        }

        /// <summary>
        /// Creates the database when there is none and brings it to the app's version: a database
        /// of an older version is backed up and upgraded, its rows are encrypted once, and the
        /// backup is restored if any step fails.
        /// </summary>
        /// <returns>A task.</returns>
        public async Task CreateOrUpgradeDatabaseAsync()
        {
            try
            {
                if (!this.databaseManager.DatabaseExists(CancellationToken.None))
                {
                    await this.databaseManager.CreateDatabaseAsync(CancellationToken.None).ConfigureAwait(false);
                }

                await this.databaseManager.UpgradeDatabaseAsync(this.appInfoProvider.AppVersion, CancellationToken.None).ConfigureAwait(false);
                if (this.GetValue(SharedPreferencesKeys.IsSQLiteDataEncrypted) != bool.TrueString.ToUpperInvariant())
                {
                    await this.EncryptStoredDataAsync().ConfigureAwait(false);
                    this.persistenceProvider.SetValue(SharedPreferencesKeys.IsSQLiteDataEncrypted, bool.TrueString.ToUpperInvariant());
                }

                await this.databaseManager.RemoveDatabaseBackup().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                this.log.LogError(exception, "The database could not be created or upgraded; the backup is restored.");
                await this.databaseManager.RestoreBackup().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Deletes the database file and its key, then creates the empty tables again so the app
        /// can go on storing data.
        /// </summary>
        /// <returns>A task.</returns>
        public async Task ClearDatabaseAsync()
        {
            await this.databaseManager.ClearDatabaseAsync().ConfigureAwait(false);
            await this.CreateOrUpgradeDatabaseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the form the user lands on; null removes it.
        /// </summary>
        /// <param name="landingInstanceForm">The landing form, or null.</param>
        public void UpdateLandingInstanceForm(FillFormData landingInstanceForm)
        {
            if (landingInstanceForm == null)
            {
                this.persistenceProvider.RemoveValue(SharedPreferencesKeys.LandingInstanceForm);
            }
            else
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.LandingInstanceForm, JsonConvert.SerializeObject(landingInstanceForm));
            }

            if (this.activeSession != null)
            {
                this.activeSession.LandingInstanceForm = landingInstanceForm;
            }
        }

        /// <summary>
        /// Stores the caption of the fill form list, unless a managed configuration set one.
        /// </summary>
        /// <param name="fillFormLabel">The caption.</param>
        public void UpdateFillFormLabel(string fillFormLabel)
        {
            if (!string.IsNullOrEmpty(this.GetValue(SharedPreferencesKeys.FillFormLabelFromManagedSource)))
            {
                return;
            }

            this.persistenceProvider.SetValue(SharedPreferencesKeys.FillFormLabel, fillFormLabel);
            if (this.activeSession != null)
            {
                this.activeSession.FillFormLabel = fillFormLabel;
            }
        }

        /// <summary>
        /// Stores the product version the server reported.
        /// </summary>
        /// <param name="productVersion">The product version.</param>
        public void UpdateProductVersionForActiveSession(string productVersion)
        {
            this.persistenceProvider.SetValue(SharedPreferencesKeys.ProductVersion, productVersion);
            if (this.activeSession != null)
            {
                this.activeSession.ProductVersion = productVersion;
            }
        }

        /// <summary>
        /// Stops the auto log-off timer.
        /// </summary>
        public void ClearAutoLogOffTimer()
        {
            lock (this.timerLock)
            {
                if (this.autoLogOffTimer != null)
                {
                    this.autoLogOffTimer.Dispose();
                    this.autoLogOffTimer = null;
                }
            }
        }

        /// <summary>
        /// Stops the connectivity timer.
        /// </summary>
        public void ClearTimerForConnectivity()
        {
            lock (this.timerLock)
            {
                if (this.connectivityTimer != null)
                {
                    this.connectivityTimer.Dispose();
                    this.connectivityTimer = null;
                }
            }
        }

        /// <summary>
        /// Tells whether the session time of the signed-in user has run out: the auto log-off
        /// duration (minutes) has passed since the last log-on.
        /// </summary>
        /// <returns>true when the session time has run out.</returns>
        public bool IsAutoLogOffTimeElapsed()
        {
            if (!this.IsUserSessionActive())
            {
                return false;
            }

            DateTime? logOffTime = this.AutoLogOffTime();
            return logOffTime.HasValue && DateTime.UtcNow >= logOffTime.Value;
        }

        /// <summary>
        /// Tells whether the server set an auto log-off duration, so view models listen to
        /// <see cref="AutoLogOffTimeElapsed"/>.
        /// </summary>
        /// <returns>true when auto log-off applies.</returns>
        public bool IsSubscriptionToAutoLogOffTimerRequired()
        {
            return this.GetValue(SharedPreferencesKeys.AutoLogOffDuration).ToIntOrDefault(0) > 0;
        }

        /// <summary>
        /// Starts (or starts again) the auto log-off timer; it raises
        /// <see cref="AutoLogOffTimeElapsed"/> once, after the due time.
        /// </summary>
        /// <param name="dueTime">The time until the event; TimeSpan.Zero raises it at once.</param>
        public void InitializeAutoLogOffTimer(TimeSpan dueTime)
        {
            lock (this.timerLock)
            {
                if (this.autoLogOffTimer != null)
                {
                    this.autoLogOffTimer.Dispose();
                }

                this.autoLogOffTimer = new Timer(state => this.Raise(this.AutoLogOffTimeElapsed), null, dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Called when the app resumes: starts the auto log-off timer for the rest of the session
        /// time (at once when it has run out) and asks the listeners to check the connection.
        /// </summary>
        public void Resume()
        {
            DateTime? logOffTime = this.AutoLogOffTime();
            if (this.IsUserSessionActive() && logOffTime.HasValue)
            {
                this.InitializeAutoLogOffTimer(logOffTime.Value - DateTime.UtcNow);
            }

            this.Raise(this.CheckConnectivity);
        }

        /// <summary>
        /// Tells whether forms may be saved as drafts: unset or "False" means no.
        /// </summary>
        /// <returns>true when drafts are on.</returns>
        public bool IsSaveAsDraftEnabled()
        {
            return this.GetSetting(SharedPreferencesKeys.IsSaveAsDraftEnabled);
        }

        /// <summary>
        /// Tells whether sent forms are kept: unset or "True" means yes.
        /// </summary>
        /// <returns>true when sent items are on.</returns>
        public bool IsSentItemsEnabled()
        {
            return this.GetSettingOnByDefault(SharedPreferencesKeys.IsSentItemsEnabled);
        }

        /// <summary>
        /// Deletes every draft and sets the cached draft count to 0.
        /// </summary>
        /// <returns>A task.</returns>
        public async Task DeleteDraftsAndClearDraftsCount()
        {
            try
            {
                using (IDao<FormSubmissionData> formSubmissionDao = this.daoFactory.CreateDao<FormSubmissionData>())
                {
                    IList<FormSubmissionData> drafts = await ((FormSubmissionDao)formSubmissionDao).GetAllAsyncWithSubmissionStatus(SubmissionStatus.Drafted, CancellationToken.None).ConfigureAwait(false);
                    if (drafts.Any())
                    {
                        await formSubmissionDao.DeleteByIdAsync(drafts.Select(draft => draft.Id).ToList(), CancellationToken.None).ConfigureAwait(false);
                    }
                }

                this.SetCachedCount(CacheKeys.DraftCount, 0);
            }
            catch (Exception exception)
            {
                this.log.LogError(exception, "The drafts could not be deleted.");
            }
        }

        /// <summary>
        /// Gets the battery level (percent) below which a sync asks first.
        /// </summary>
        /// <returns>The level; 0 when none is set.</returns>
        public int BatteryThresholdLevel()
        {
            return this.GetValue(SharedPreferencesKeys.BatteryThresholdValueForSync).ToIntOrDefault(0);
        }

        /// <summary>
        /// Gets the free memory of the device (KB).
        /// </summary>
        /// <returns>The free memory.</returns>
        public long TotalAvailableMemory()
        {
            return this.deviceInfoProvider.TotalAvailableMemory;
        }

        /// <summary>
        /// Gets the free memory (MB) below which a sync asks first.
        /// </summary>
        /// <returns>The level; 0 when none is set.</returns>
        public long MemoryThresholdLevel()
        {
            long value;
            return long.TryParse(this.GetValue(SharedPreferencesKeys.MemoryThresholdValueForSync), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Starts the connectivity timer, which raises <see cref="CheckConnectivity"/> every 30 seconds.
        /// </summary>
        public void InitializeConnectivityCheckTimer()
        {
            lock (this.timerLock)
            {
                if (this.connectivityTimer != null)
                {
                    this.connectivityTimer.Dispose();
                }

                this.connectivityTimer = new Timer(state => this.Raise(this.CheckConnectivity), null, ConnectivityCheckInterval, ConnectivityCheckInterval);
            }
        }

        /// <summary>
        /// Asks the server whether it can be reached and stores the answer ("True"/"False"), which
        /// the service providers check before they call the server.
        /// </summary>
        /// <returns>true when the server answered.</returns>
        public async Task<bool> IsConnectedToServer()
        {
            bool isConnected = false;
            IUserSession session = this.ActiveSession;
            if (session != null && !string.IsNullOrEmpty(session.ServerPath))
            {
                isConnected = await this.connectivityInfoProvider.GetConnectivityStatusToServer(this.UserSessionConfigurationData(), CancellationToken.None).ConfigureAwait(false);
            }

            this.SetFlag(SharedPreferencesKeys.IsConnectedToServer, isConnected);
            return isConnected;
        }

        /// <summary>
        /// Tells whether the server answered the last check; the server is reached over the
        /// device's network, so this is also the network state as last seen.
        /// </summary>
        /// <returns>true when the last check reached the server.</returns>
        public bool IsConnected()
        {
            return this.GetFlag(SharedPreferencesKeys.IsConnectedToServer);
        }

        /// <summary>
        /// Called on a push notification: marks the refresh as running and raises
        /// <see cref="RefreshWorkItem"/>.
        /// </summary>
        public void UpdateWorkItemsOnReceivingNotification()
        {
            this.IsThrottleInProgress = true;
            this.Raise(this.RefreshWorkItem);
        }

        /// <summary>
        /// Tells whether the inbox is shown in groups: unset or "False" means no.
        /// </summary>
        /// <returns>true for groups.</returns>
        public bool ShowInboxInGroups()
        {
            return this.GetSetting(SharedPreferencesKeys.ShowInboxInGroups);
        }

        /// <summary>
        /// Called when the connection is back: renews the access token (when it has expired) and
        /// the shared access signature (when the session has one), without waiting.
        /// </summary>
        public void CheckTokenRenewalSubscriptionAndRenewToken()
        {
            Task.Run(async () =>
            {
                try
                {
                    await this.RenewAccessTokenIfExpired().ConfigureAwait(false);
                    await this.RenewServiceBusToken(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    this.log.LogError(exception, "The tokens could not be renewed.");
                }
            });
        }

        /// <summary>
        /// Raises <see cref="PermissionNotAvailable"/>.
        /// </summary>
        public void PromptPermissionNotAvailable()
        {
            this.Raise(this.PermissionNotAvailable);
        }

        /// <summary>
        /// Raises <see cref="CameraUnavailable"/>.
        /// </summary>
        public void CameraNotFoundMessageDisplay()
        {
            this.Raise(this.CameraUnavailable);
        }

        /// <summary>
        /// Fills the cache the view models read from the database: work items, forms, queues,
        /// form links, lookups, grids, custom files, page defaults and the outbox and draft counts.
        /// Waits until done.
        /// </summary>
        public void InitializeApplicationCache()
        {
            Task.Run(() => this.InitializeApplicationCacheAsync()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Raises <see cref="GalleryPermissionUnavailable"/>.
        /// </summary>
        public void GalleryPermissionNotAvailable()
        {
            this.Raise(this.GalleryPermissionUnavailable);
        }

        /// <summary>
        /// Raises <see cref="CameraPermissionUnavailable"/>.
        /// </summary>
        public void CameraPermissionNotAvailable()
        {
            this.Raise(this.CameraPermissionUnavailable);
        }

        /// <summary>
        /// Renews the access token of the identity server when it is no longer valid: past the expiry
        /// stored with it, or refused by the identity server's check. Raises
        /// <see cref="AccessTokenValueChanged"/> with a new token, or
        /// <see cref="ShowErrorMessage"/> when the identity server refuses the refresh token.
        /// </summary>
        /// <returns>A task.</returns>
        public async Task RenewAccessTokenIfExpired()
        {
            string accessToken = this.GetValue(SharedPreferencesKeys.AccessToken);
            string identityServerUrl = this.GetValue(SharedPreferencesKeys.IdentityServerUrl);
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(identityServerUrl))
            {
                return;
            }

            // A token past the expiry stored with it is renewed without asking the identity server.
            DateTime expiryTime = ParseDateTime(this.GetValue(SharedPreferencesKeys.RefreshTokenExpiryTime));
            if (expiryTime == DateTime.MinValue || DateTime.UtcNow < expiryTime)
            {
                bool isTokenValid;
                try
                {
                    // The provider answers true for a token that is valid and not expired.
                    isTokenValid = await this.identityManagerServiceProvider.IsTokenExpired(identityServerUrl, accessToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    this.log.LogWarning(exception, "The identity server could not check the access token.");
                    return;
                }

                if (isTokenValid)
                {
                    return;
                }
            }

            try
            {
                IdentityManagerTokenData tokens = await this.identityManagerServiceProvider.RenewAccessToken(CancellationToken.None, this.UserSessionConfigurationData()).ConfigureAwait(false);
                if (tokens != null && !string.IsNullOrEmpty(tokens.AccessToken))
                {
                    this.StoreIdentityTokens(tokens);
                    this.Raise(this.AccessTokenValueChanged);
                }
            }
            catch (WorkTasksException exception)
            {
                this.log.LogError(exception, "The access token could not be renewed; the user has to sign in again.");
                this.Raise(this.ShowErrorMessage);
            }
        }

        /// <summary>
        /// Stops the timers. The instance stays usable; the timers can be started again.
        /// </summary>
        public void Dispose()
        {
            this.ClearAutoLogOffTimer();
            this.ClearTimerForConnectivity();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the session from the stored values; null when no server is configured.
        /// </summary>
        private UserSession RestoreSession()
        {
            string serverPath = this.GetValue(SharedPreferencesKeys.ServerPath);
            if (string.IsNullOrEmpty(serverPath))
            {
                return null;
            }

            return new UserSession
            {
                ServerPath = serverPath,
                RepositoryList = Deserialize<List<RepositoryData>>(this.GetValue(SharedPreferencesKeys.RepositoryList)) ?? new List<RepositoryData>(),
                Repository = this.GetValue(SharedPreferencesKeys.Repository),
                Provider = this.GetValue(SharedPreferencesKeys.Provider),
                UserName = this.GetValue(SharedPreferencesKeys.UserName),
                SessionToken = ParseGuid(this.GetValue(SharedPreferencesKeys.SessionToken)),
                DeviceId = this.GetValue(SharedPreferencesKeys.DeviceId),
                DeviceSubscriptionId = ParseGuid(this.GetValue(SharedPreferencesKeys.DeviceSubscriptionId)),
                UserCanFillForm = this.GetFlag(SharedPreferencesKeys.UserCanFillForm),
                UserCanViewWorkItems = this.GetFlag(SharedPreferencesKeys.UserCanViewWorkItems),
                UserCanViewQueue = this.GetFlag(SharedPreferencesKeys.UserCanViewQueue),
                LandingInstanceForm = Deserialize<FillFormData>(this.GetValue(SharedPreferencesKeys.LandingInstanceForm)),
                SharedAccessSignatureToken = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureToken),
                SharedAccessSignatureRefreshToken = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureRefreshToken),
                SharedAccessSignatureTokenRenewalService = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureTokenRenewalService),
                SharedAccessSignatureGeneratedDateTime = ParseDateTime(this.GetValue(SharedPreferencesKeys.SharedAccessSignatureGeneratedDateTime)),
                SharedAccessSignatureClientSecret = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureClientSecret),
                SharedAccessSignatureKeyName = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureKeyName),
                SharedAccessSignatureKeyValue = this.GetValue(SharedPreferencesKeys.SharedAccessSignatureKeyValue),
                ServiceBusName = this.GetValue(SharedPreferencesKeys.ServiceBusName),
                ListenerName = this.GetValue(SharedPreferencesKeys.ListenerName),
                LastSyncDateTime = ParseDateTime(this.GetValue(SharedPreferencesKeys.LastSyncTime)),
                ProductVersion = this.GetValue(SharedPreferencesKeys.ProductVersion),
                // As on the settings page: unset counts as on.
                IsOfflineSupportEnabled = this.GetSettingOnByDefault(SharedPreferencesKeys.IsOfflineSupportEnabled),
                IsRefreshOnWorkItemSubmissionEnabled = this.GetFlag(SharedPreferencesKeys.IsRefreshOnWorkItemSubmissionEnabled),
                AccessToken = this.GetValue(SharedPreferencesKeys.AccessToken),
                IsMelnovoConnect = this.GetFlag(SharedPreferencesKeys.IsMelnovoConnect),
                RefreshToken = this.GetValue(SharedPreferencesKeys.RefreshToken),
                FillFormLabel = this.GetValue(SharedPreferencesKeys.FillFormLabel),
                IsAzureActiveDirectory = this.GetFlag(SharedPreferencesKeys.IsAzureActiveDirectory),
                IsArchestraIdentityManager = this.GetFlag(SharedPreferencesKeys.IsArchestraIdentityManager)
            };
        }

        /// <summary>
        /// With a single sign-on provider (one with a sign-in address) and an authorization code,
        /// exchanges the code for tokens at the identity server and puts the access token into the
        /// configuration. Missing identity values are taken from the stored ones, else from the
        /// provider's sign-in address (its folder, client_id and redirect_uri).
        /// </summary>
        /// <returns>The tokens; null for a provider without single sign-on or without a code.</returns>
        private async Task<IdentityManagerTokenData> SignInAtIdentityServerAsync(ConfigurationData configuration, CancellationToken cancellationToken)
        {
            ProviderData provider = FindProvider(configuration.RepositoryList, configuration.Repository, configuration.Provider);
            if (provider == null || string.IsNullOrEmpty(provider.RedirectUrl))
            {
                return null;
            }

            configuration.AuthorizationCode = FirstNonEmpty(configuration.AuthorizationCode, this.AuthorizationCode);
            if (string.IsNullOrEmpty(configuration.AuthorizationCode))
            {
                return null;
            }

            Uri signInAddress;
            Uri.TryCreate(provider.RedirectUrl, UriKind.Absolute, out signInAddress);
            string signInFolder = signInAddress == null ? null : signInAddress.GetLeftPart(UriPartial.Path);
            signInFolder = signInFolder == null ? null : signInFolder.Substring(0, signInFolder.LastIndexOf('/'));
            configuration.IdentityServerUrl = FirstNonEmpty(configuration.IdentityServerUrl, this.GetValue(SharedPreferencesKeys.IdentityServerUrl), signInFolder);
            configuration.ClientId = FirstNonEmpty(configuration.ClientId, this.ClientId, GetQueryValue(provider.RedirectUrl, "client_id"));
            configuration.ClientSecret = FirstNonEmpty(configuration.ClientSecret, this.ClientSecret);
            configuration.CodeVerifier = FirstNonEmpty(configuration.CodeVerifier, this.CodeVerifier);
            configuration.ApplicationRedirectionPath = FirstNonEmpty(configuration.ApplicationRedirectionPath, this.GetValue(SharedPreferencesKeys.ApplicationRedirectPath), GetQueryValue(provider.RedirectUrl, "redirect_uri"));
            configuration.IsAzureActiveDirectory = configuration.IsAzureActiveDirectory || this.GetFlag(SharedPreferencesKeys.IsAzureActiveDirectory);
            configuration.IsArchestraIdentityManager = configuration.IsArchestraIdentityManager || this.GetFlag(SharedPreferencesKeys.IsArchestraIdentityManager);

            this.log.LogInformation("Exchanging the authorization code at {0}", configuration.IdentityServerUrl);
            IdentityManagerTokenData tokens = await this.identityManagerServiceProvider.GetAccessTokenUsingAuthorizationCode(cancellationToken, configuration).ConfigureAwait(false);

            // A code is good for one exchange only.
            this.persistenceProvider.RemoveValue(SharedPreferencesKeys.AuthorizationCode);
            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.TokenExpired);
            }

            configuration.AccessToken = tokens.AccessToken;
            configuration.RefreshToken = tokens.RefreshToken;
            return tokens;
        }

        /// <summary>
        /// Stores the values of a successful log-on and sets up the session from them.
        /// </summary>
        private void StoreSession(ConfigurationData configuration, RegistrationResultData result, IdentityManagerTokenData identityTokens)
        {
            DateTime now = DateTime.UtcNow;
            bool isSingleSignOn = identityTokens != null;

            this.persistenceProvider.SetValue(SharedPreferencesKeys.ServerPath, configuration.ServerPath);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.RepositoryList, JsonConvert.SerializeObject(configuration.RepositoryList ?? new List<RepositoryData>()));
            this.persistenceProvider.SetValue(SharedPreferencesKeys.Repository, configuration.Repository);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.Provider, configuration.Provider);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.UserName, FirstNonEmpty(result.UserName, configuration.UserName));
            this.persistenceProvider.SetValue(SharedPreferencesKeys.DeviceId, configuration.DeviceId);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SessionToken, result.SessionToken.ToString());
            this.persistenceProvider.SetValue(SharedPreferencesKeys.DeviceSubscriptionId, result.DeviceSubscriptionId.ToString());
            this.SetFlag(SharedPreferencesKeys.UserCanFillForm, result.HasFillFormRights);
            this.SetFlag(SharedPreferencesKeys.UserCanViewWorkItems, result.HasWorkItemRights);
            this.SetFlag(SharedPreferencesKeys.UserCanViewQueue, result.HasQueueRights);
            if (!string.IsNullOrEmpty(result.ProductVersion))
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.ProductVersion, result.ProductVersion);
            }

            // The service bus listener and its shared access signature.
            ServiceBusData serviceBus = result.ServiceBusMetadata;
            TokenData signature = result.RefreshTokenMetadata;
            this.persistenceProvider.SetValue(SharedPreferencesKeys.ServiceBusName, serviceBus == null ? null : serviceBus.ServiceBusName);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.ListenerName, FirstNonEmpty(serviceBus == null ? null : serviceBus.Listener, configuration.ListenerName));
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureKeyName, serviceBus == null ? null : serviceBus.Issuer);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureKeyValue, serviceBus == null ? null : serviceBus.Key);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureToken, FirstNonEmpty(signature == null ? null : signature.AccessToken, configuration.SharedAccessSignatureToken));
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureRefreshToken, signature == null ? null : signature.RefreshToken);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureClientSecret, signature == null ? null : signature.ClientSecret);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureClientId, signature == null ? null : signature.ClientId);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureTokenRenewalService, signature == null ? null : configuration.ServerPath);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.SharedAccessSignatureGeneratedDateTime, FormatDateTime(now));

            // The session rules the server sets.
            this.persistenceProvider.SetValue(SharedPreferencesKeys.AutoLogOffDuration, result.AutoLogOffDuration.ToString(CultureInfo.InvariantCulture));
            if (result.Timeout.HasValue)
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.Timeout, result.Timeout.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (!result.IsOfflineSupportEnabled)
            {
                this.SetFlag(SharedPreferencesKeys.IsOfflineSupportEnabled, false);
                this.SetFlag(SharedPreferencesKeys.IsOfflineAttachmentSupportEnabled, false);
            }

            this.SetFlag(SharedPreferencesKeys.IsRefreshOnWorkItemSubmissionEnabled, result.IsRefreshOnWorkItemSubmissionEnabled);
            this.persistenceProvider.SetValue(SharedPreferencesKeys.LastLogOnTime, FormatDateTime(now));

            // The identity server of a single sign-on.
            this.SetFlag(SharedPreferencesKeys.IsMelnovoConnect, isSingleSignOn && !configuration.IsAzureActiveDirectory && !configuration.IsArchestraIdentityManager);
            if (isSingleSignOn)
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.IdentityServerUrl, configuration.IdentityServerUrl);
                this.persistenceProvider.SetValue(SharedPreferencesKeys.ApplicationRedirectPath, configuration.ApplicationRedirectionPath);
                this.ClientId = configuration.ClientId;
                this.SetFlag(SharedPreferencesKeys.IsAzureActiveDirectory, configuration.IsAzureActiveDirectory);
                this.SetFlag(SharedPreferencesKeys.IsArchestraIdentityManager, configuration.IsArchestraIdentityManager);
                this.StoreIdentityTokens(identityTokens);
            }

            // The farm key of the server keys the stored data.
            if (!string.IsNullOrEmpty(result.FarmId) && result.FarmId != this.cryptographyProvider.ReadFarmKey())
            {
                this.cryptographyProvider.WriteEncryptedFarmKey(this.cryptographyProvider.EncryptKey(string.Empty, result.FarmId));
            }

            // The server just answered, so the providers may call it.
            this.SetFlag(SharedPreferencesKeys.IsConnectedToServer, true);
            this.activeSession = this.RestoreSession();

            if (result.AutoLogOffDuration > 0)
            {
                this.InitializeAutoLogOffTimer(TimeSpan.FromMinutes(result.AutoLogOffDuration));
            }
        }

        /// <summary>
        /// Stores the tokens the identity server handed out.
        /// </summary>
        private void StoreIdentityTokens(IdentityManagerTokenData tokens)
        {
            this.persistenceProvider.SetValue(SharedPreferencesKeys.AccessToken, tokens.AccessToken);
            if (!string.IsNullOrEmpty(tokens.RefreshToken))
            {
                this.persistenceProvider.SetValue(SharedPreferencesKeys.RefreshToken, tokens.RefreshToken);
            }

            if (!string.IsNullOrEmpty(tokens.IdToken))
            {
                this.IdToken = tokens.IdToken;
            }

            DateTime now = DateTime.UtcNow;
            this.persistenceProvider.SetValue(SharedPreferencesKeys.LastAccessTokenGenerationTime, FormatDateTime(now));
            if (tokens.ExpiresIn > 0)
            {
                // When the access token runs out and a refresh is due.
                this.persistenceProvider.SetValue(SharedPreferencesKeys.RefreshTokenExpiryTime, FormatDateTime(now.AddSeconds(tokens.ExpiresIn)));
            }
            UserSession session = this.activeSession;
            if (session != null)
            {
                session.AccessToken = tokens.AccessToken;
                session.RefreshToken = this.GetValue(SharedPreferencesKeys.RefreshToken);
            }
        }

        /// <summary>
        /// Encrypts the rows stored before the data was encrypted.
        /// </summary>
        private async Task EncryptStoredDataAsync()
        {
            using (var formDao = (FormDao)this.daoFactory.CreateDao<FillFormData>())
            using (var formLookupDao = (FormLookupDao)this.daoFactory.CreateDao<FormLookupData>())
            using (var formGridDao = (FormGridDao)this.daoFactory.CreateDao<FormGridData>())
            using (var formLinkDao = (FormLinkDao)this.daoFactory.CreateDao<FormLinkData>())
            using (var formSubmissionDao = (FormSubmissionDao)this.daoFactory.CreateDao<FormSubmissionData>())
            using (var workItemDao = (WorkItemDao)this.daoFactory.CreateDao<WorkItemData>())
            using (var workItemSubmissionDao = (WorkItemSubmissionDao)this.daoFactory.CreateDao<WorkItemSubmissionData>())
            {
                await formDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await formLookupDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await formGridDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await formLinkDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await formSubmissionDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await workItemDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
                await workItemSubmissionDao.UpgradeDatabase(CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the stored lists into the cache and counts the outbox and the drafts.
        /// </summary>
        private async Task InitializeApplicationCacheAsync()
        {
            try
            {
                IList<WorkItemData> workItems = await this.ReadAllAsync<WorkItemData>().ConfigureAwait(false);
                this.SetCached<IEnumerable<WorkItemData>>(CacheKeys.WorkItems, workItems.OrderByDescending(workItem => workItem.Timestamp).ToList());
                this.SetCached<IEnumerable<FillFormData>>(CacheKeys.FillForms, await this.ReadAllAsync<FillFormData>().ConfigureAwait(false));
                this.SetCached<IEnumerable<FormLinkData>>(CacheKeys.FormLinks, await this.ReadAllAsync<FormLinkData>().ConfigureAwait(false));
                this.SetCached<IEnumerable<FormLookupData>>(CacheKeys.FormLookupData, await this.ReadAllAsync<FormLookupData>().ConfigureAwait(false));
                this.SetCached<IEnumerable<FormGridData>>(CacheKeys.FormGridData, await this.ReadAllAsync<FormGridData>().ConfigureAwait(false));
                this.SetCached<IEnumerable<FormsCustomFileData>>(CacheKeys.FormsCustomFiles, await this.ReadAllAsync<FormsCustomFileData>().ConfigureAwait(false));
                this.SetCached(CacheKeys.FormPageDefaults, (await this.ReadAllAsync<FormPageDefaultsData>().ConfigureAwait(false)).FirstOrDefault());

                // The queues with their work items; as after a queue sync, no queues means no entry.
                IList<QueueData> queues = await this.ReadAllAsync<QueueData>().ConfigureAwait(false);
                IList<QueueWorkItemData> queueWorkItems = await this.ReadAllAsync<QueueWorkItemData>().ConfigureAwait(false);
                foreach (QueueData queue in queues)
                {
                    queue.WorkItemDataList = queueWorkItems.Where(queueWorkItem => queueWorkItem.QueueId == queue.Id).ToList();
                }

                this.SetCached<IEnumerable<QueueData>>(CacheKeys.Queue, queues.Any() ? queues : null);

                // The outbox counts what the outbox page lists: forms, work items, workflow calls
                // and attachments still to send.
                int outboxCount = (await this.ReadAllAsync<WorkItemSubmissionData>().ConfigureAwait(false)).Count
                    + (await this.ReadAllAsync<FormInvokeWorkflowData>().ConfigureAwait(false)).Count;
                int draftCount;
                using (IDao<FormSubmissionData> formSubmissionDao = this.daoFactory.CreateDao<FormSubmissionData>())
                using (IDao<FormAttachmentData> formAttachmentDao = this.daoFactory.CreateDao<FormAttachmentData>())
                {
                    outboxCount += (await ((FormSubmissionDao)formSubmissionDao).GetAllAsyncForOutbox(CancellationToken.None).ConfigureAwait(false)).Count;
                    outboxCount += (await ((FormAttachmentDao)formAttachmentDao).GetAllAsyncForOutbox(CancellationToken.None).ConfigureAwait(false)).Count;
                    draftCount = (await ((FormSubmissionDao)formSubmissionDao).GetAllAsyncWithSubmissionStatus(SubmissionStatus.Drafted, CancellationToken.None).ConfigureAwait(false)).Count;
                }

                this.SetCachedCount(CacheKeys.OutboxCount, outboxCount);
                this.SetCachedCount(CacheKeys.DraftCount, draftCount);
            }
            catch (Exception exception)
            {
                this.log.LogError(exception, "The application cache could not be filled.");
            }
        }

        /// <summary>
        /// Reads all stored rows of a type; an empty list when they cannot be read.
        /// </summary>
        private async Task<IList<T>> ReadAllAsync<T>() where T : IDataObject
        {
            try
            {
                using (IDao<T> dao = this.daoFactory.CreateDao<T>())
                {
                    return await dao.GetAllAsync(CancellationToken.None).ConfigureAwait(false) ?? new List<T>();
                }
            }
            catch (Exception exception)
            {
                this.log.LogError(exception, "The stored {0} rows could not be read.", typeof(T).Name);
                return new List<T>();
            }
        }

        /// <summary>
        /// Replaces a cache entry; null removes it.
        /// </summary>
        private void SetCached<T>(string key, T value) where T : class
        {
            this.cacheProvider.Remove<string>(key);
            if (value != null)
            {
                this.cacheProvider.Add<string, T>(key, value);
            }
        }

        /// <summary>
        /// Replaces a cached count, kept as invariant text as the view models read it.
        /// </summary>
        private void SetCachedCount(string key, int count)
        {
            this.SetCached(key, count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Gets when the session time runs out (UTC); null without an auto log-off duration or a
        /// log-on time.
        /// </summary>
        private DateTime? AutoLogOffTime()
        {
            int minutes = this.GetValue(SharedPreferencesKeys.AutoLogOffDuration).ToIntOrDefault(0);
            DateTime lastLogOnTime = ParseDateTime(this.GetValue(SharedPreferencesKeys.LastLogOnTime));
            if (minutes <= 0 || lastLogOnTime == DateTime.MinValue)
            {
                return null;
            }

            return lastLogOnTime.AddMinutes(minutes);
        }

        private string GetValue(string key)
        {
            return this.persistenceProvider.GetValue(key);
        }

        /// <summary>
        /// Reads a flag stored as "True"/"False".
        /// </summary>
        private bool GetFlag(string key)
        {
            return string.Equals(this.GetValue(key), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a setting as the settings page does: unset or "False" is off, anything else on.
        /// </summary>
        private bool GetSetting(string key)
        {
            string value = this.GetValue(key);
            return !string.IsNullOrEmpty(value) && value != bool.FalseString;
        }

        /// <summary>
        /// Reads a setting that is on by default: unset or "True" is on, anything else off.
        /// </summary>
        private bool GetSettingOnByDefault(string key)
        {
            string value = this.GetValue(key);
            return string.IsNullOrEmpty(value) || value == bool.TrueString;
        }

        private void SetFlag(string key, bool value)
        {
            this.persistenceProvider.SetValue(key, value.ToString());
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
        }

        private static ProviderData FindProvider(IEnumerable<RepositoryData> repositoryList, string repository, string provider)
        {
            RepositoryData repositoryData = repositoryList == null ? null : repositoryList.FirstOrDefault(item => item.InstanceName == repository);
            return repositoryData == null || repositoryData.ProviderList == null ? null : repositoryData.ProviderList.FirstOrDefault(item => item.InstanceName == provider);
        }

        private static string GetQueryValue(string address, string name)
        {
            Uri uri;
            if (string.IsNullOrEmpty(address) || !Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return null;
            }

            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0 && Uri.UnescapeDataString(pair.Substring(0, separator)) == name)
                {
                    return Uri.UnescapeDataString(pair.Substring(separator + 1).Replace('+', ' '));
                }
            }

            return null;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrEmpty(value));
        }

        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Guid ParseGuid(string value)
        {
            Guid result;
            return Guid.TryParse(value, out result) ? result : Guid.Empty;
        }

        private static DateTime ParseDateTime(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue;
        }

        private static string FormatDateTime(DateTime value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
