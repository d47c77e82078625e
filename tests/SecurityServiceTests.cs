/*
 * Drives SecurityService against the fixture's local HTTP server, using a real SQLite file in its
 * own temp folder, through log-on, log-off, restoring a session after a restart, auto log-off,
 * single sign-on with token renewal, and demo mode. Each test gets a new SecurityTestEnvironment,
 * and every service that environment creates shares its persistence, cryptography helper, cache
 * and database. This sharing is what lets a second service instance behave like the app after a
 * restart. The environment also builds sync handlers and the ConfigurationData the configuration
 * page produces. Its Dispose closes the connection before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.CacheProvider;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.SecurityProvider.Droid;
using QuasaBex.WorkTasks.ServiceProvider;
using QuasaBex.WorkTasks.SQLite;
using QuasaBex.WorkTasks.SyncHandler;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The security service against the stand-in server (alice/alice123: all rights, auto log-off
    /// after 30 minutes, farm "farm-01") with a real database file in a temp folder.
    /// </summary>
    public sealed class SecurityServiceTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// Short name for the cancellation token passed to every call.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        private readonly SecurityTestEnvironment environment;

        public SecurityServiceTests(ServerFixture server)
        {
            // xUnit creates a new class instance for each test, so each test gets a new
            // environment, while the ServerFixture is shared by the whole class.
            this.environment = new SecurityTestEnvironment(server);
        }

        public void Dispose()
        {
            // xUnit calls this after each test, which removes that test's database folder.
            this.environment.Dispose();
        }

        [Fact]
        public async Task LogOnKeepsTheSessionAcrossARestartAndLogOffEndsIt()
        {
            var service = this.environment.NewSecurityService();
            // The schema is created in the fresh database file before log-on. A new service starts
            // with no active session.
            await service.CreateOrUpgradeDatabaseAsync();
            Assert.Null(service.ActiveSession);

            var result = await service.LogOn(this.environment.Configuration("alice", "alice123"), None);
            Assert.True(result.HasFillFormRights && result.HasWorkItemRights && result.HasQueueRights);
            // The service exposes the session token as the string form of the Guid the server
            // returned.
            Assert.Equal(result.SessionToken.ToString(), service.SessionToken);
            // Stored as MainViewModel reads them: bool.Parse and a Guid other than Guid.Empty.
            Assert.Equal("True", this.environment.Persistence.GetValue("WorkTasks_CanViewWorkItems"));
            Assert.Equal(result.DeviceSubscriptionId.ToString(), this.environment.Persistence.GetValue("WorkTasks_DeviceSubscriptionId"));
            // Log-on stores the farm key the server sends. The test helper's ReadFarmKey unwraps
            // it from the "|farm-01" form it was written in.
            Assert.Equal("farm-01", this.environment.Cryptography.ReadFarmKey());

            // A new instance (the app started again) finds the session in the stored values.
            var restarted = this.environment.NewSecurityService();
            Assert.True(restarted.IsUserSessionActive());
            Assert.Equal("alice", restarted.ActiveSession.UserName);
            Assert.True(restarted.ActiveSession.UserCanViewQueue && restarted.ActiveSession.IsOfflineSupportEnabled);
            Assert.Equal(this.environment.Server.Repository, restarted.ActiveSession.RepositoryList.Single().InstanceName);
            // Both the server check and the stored connection state report connected after the
            // restore.
            Assert.True(await restarted.IsConnectedToServer());
            Assert.True(restarted.IsConnected());

            var cacheCleared = 0;
            restarted.ClearCache += (sender, args) => cacheCleared++;
            // Logging off through the restarted instance, with false as the last argument, raises
            // ClearCache once and removes the stored session token.
            Assert.True(await restarted.LogOff(restarted.UserSessionConfigurationData(), None, false));
            Assert.False(restarted.IsUserSessionActive());
            Assert.Equal(1, cacheCleared);
            Assert.Null(this.environment.Persistence.GetValue("WorkTasks_SessionToken"));
            // The server and repository stay, so the log-on page can sign in again.
            Assert.Equal(this.environment.Server.BaseUrl, restarted.ActiveSession.ServerPath);

            // The server ended the session: only a forced log-off goes on without it.
            var ended = await Assert.ThrowsAsync<WorkTasksException>(() => service.LogOff(service.UserSessionConfigurationData(), None, false));
            Assert.Equal(ServiceProviderErrorConstants.InvalidSessionToken, ended.ErrorCode);
            Assert.True(await service.LogOff(service.UserSessionConfigurationData(), None, true));

            // A server that turns offline support off turns offline attachments off with it.
            service.OfflineAttachmentSupport = true;
            // The second account's log-on reports offline support as disabled, which also switches
            // off the OfflineAttachmentSupport that was set to true just before.
            await service.LogOn(this.environment.Configuration("bob", "bob123"), None);
            Assert.False(service.ActiveSession.IsOfflineSupportEnabled || service.OfflineAttachmentSupport);
        }

        [Fact]
        public async Task AutoLogOffRunsOutAfterTheServersDurationAndTheTimerRaisesTheEvent()
        {
            var service = this.environment.NewSecurityService();
            await service.LogOn(this.environment.Configuration("alice", "alice123"), None);
            // After log-on a timer subscription is needed, and the 30-minute duration has not yet
            // run out.
            Assert.True(service.IsSubscriptionToAutoLogOffTimerRequired());
            Assert.False(service.IsAutoLogOffTimeElapsed());

            // Moving the stored last log-on time back 31 minutes passes the 30-minute duration, so
            // the check now reports elapsed. The round-trip "o" format keeps the UTC time exact.
            this.environment.Persistence.SetValue("WorkTasks_LastLogOnTime", DateTime.UtcNow.AddMinutes(-31).ToString("o"));
            Assert.True(service.IsAutoLogOffTimeElapsed());

            var elapsed = new TaskCompletionSource<bool>();
            service.AutoLogOffTimeElapsed += (sender, args) => elapsed.TrySetResult(true);
            // A zero interval lets the timer fire at once. If the event is not raised within ten
            // seconds, WaitAsync throws a TimeoutException.
            service.InitializeAutoLogOffTimer(TimeSpan.Zero);
            Assert.True(await elapsed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            service.Dispose();
        }

        [Fact]
        public async Task SingleSignOnExchangesTheCodeAndAnExpiredAccessTokenIsRenewed()
        {
            var service = this.environment.NewSecurityService();
            // No credentials are set, because the SSO sign-in page takes them instead.
            var configuration = this.environment.Configuration(null, null);
            configuration.Provider = "SSO";
            // The SSO provider's RedirectUrl is the identity server's sign-in page.
            var signInPage = configuration.RepositoryList.Single().ProviderList.Single(provider => provider.InstanceName == "SSO").RedirectUrl;

            // The sign-in page sends the browser back with a code, which the web view hands over.
            string redirect = (await ServerFixture.SignInPageAsync(signInPage, "alice", "alice123")).Headers.Location.ToString();

            // The redirect target carries the authorization code, and log-on exchanges it for
            // tokens.
            service.TemporarySingleSignInUrl = redirect;
            await service.LogOn(configuration, None);
            Assert.Equal(this.environment.Server.BaseUrl + "/identity", this.environment.Persistence.GetValue("WorkTasks_IdentityServerUrl"));
            // The identity server URL stored after log-on is under the server's "/identity" path,
            // and the service holds no authorization code afterwards.
            Assert.Null(service.AuthorizationCode);

            // Back online past its expiry, the access token is renewed with the refresh token and the
            // service-bus signature with the client it was issued to.
            var accessToken = this.environment.Persistence.GetValue("WorkTasks_AccessToken");
            var signature = service.ActiveSession.SharedAccessSignatureToken;
            var changed = new TaskCompletionSource<bool>();
            service.AccessTokenValueChanged += (sender, args) => changed.TrySetResult(true);
            // Setting the stored expiry a minute in the past makes the renewal check treat the
            // token as expired.
            this.environment.Persistence.SetValue("WorkTasks_RefreshTokenExpiryTime", DateTime.UtcNow.AddMinutes(-1).ToString("o"));
            service.CheckTokenRenewalSubscriptionAndRenewToken();
            Assert.True(await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.NotEqual(accessToken, this.environment.Persistence.GetValue("WorkTasks_AccessToken"));
            // The signature changes after the access-token event, so the loop polls up to 100
            // times at 100 ms, about ten seconds, until the session's signature differs.
            for (var wait = 0; wait < 100 && service.ActiveSession.SharedAccessSignatureToken == signature; wait++)
            {
                await Task.Delay(100);
            }

            // The renewed signature is also written to persistence, not only to the session.
            Assert.NotEqual(signature, this.environment.Persistence.GetValue("WorkTasks_SharedAccessSignatureToken"));

            // A refresh token the identity server refuses asks the user to sign in again.
            var refused = 0;
            service.ShowErrorMessage += (sender, args) => refused++;
            // The identity server refuses the refresh token "unknown". The renewal then raises
            // ShowErrorMessage exactly once, as the count shows.
            this.environment.Persistence.SetValue("WorkTasks_RefreshToken", "unknown");
            this.environment.Persistence.SetValue("WorkTasks_RefreshTokenExpiryTime", DateTime.UtcNow.AddMinutes(-1).ToString("o"));
            await service.RenewAccessTokenIfExpired();
            Assert.Equal(1, refused);
        }

        [Fact]
        public async Task DemoModeNeedsExactlyTrueAndItsLogOffEndsTheDemoWithoutTheServer()
        {
            var service = this.environment.NewSecurityService();
            // Only the exact string "True" counts. "true" is rejected, which bool.Parse would have
            // accepted.
            this.environment.Persistence.SetValue("WorkTasks_IsDemoMode", "true");
            Assert.False(service.IsDemoMode());
            this.environment.Persistence.SetValue("WorkTasks_IsDemoMode", "True");
            Assert.True(service.IsDemoMode());

            // A demo log-off returns true and clears demo mode.
            Assert.True(await service.LogOff(service.UserSessionConfigurationData(), None, false));
            Assert.False(service.IsDemoMode());
        }
    }

    /// <summary>
    /// What the security service and the sync handlers work with in the app: the stand-in server,
    /// a database file in a temp folder, settings and cache in memory.
    /// </summary>
    internal sealed class SecurityTestEnvironment : IDisposable
    {
        /// <summary>
        /// A random "N"-format Guid gives every environment its own folder, so parallel test
        /// classes never share a database file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wt-security-" + Guid.NewGuid().ToString("N"));

        public SecurityTestEnvironment(ServerFixture server)
        {
            Directory.CreateDirectory(this.folder);
            this.Server = server;
            // Property initializers run before the constructor body, so Log, Persistence and
            // Cryptography already exist here. The connection, the DAOs and every service built
            // later share these instances.
            this.Connection = new SQLiteConnectionProvider(Path.Combine(this.folder, "worktaskspro.db3"), this.Log, this.Persistence, this.Cryptography);
            this.Daos = new DaoFactory(this.Connection, this.Cryptography, this.Persistence);
        }

        public ServerFixture Server { get; }

        public MemoryPersistence Persistence { get; } = new MemoryPersistence();

        public TestCryptography Cryptography { get; } = new TestCryptography();

        public CacheProvider.CacheProvider Cache { get; } = new CacheProvider.CacheProvider();

        public TestLog Log { get; } = new TestLog();

        public SQLiteConnectionProvider Connection { get; }

        public DaoFactory Daos { get; }

        /// <summary>
        /// Each call builds a new service over the environment's shared stores, with new device,
        /// app and provider objects.
        /// </summary>
        public SecurityService NewSecurityService()
        {
            return new SecurityService(
                this.Persistence,
                this.Cryptography,
                this.Cache,
                new TestDevice(),
                new TestApp(),
                this.Log,
                new UserServiceProvider(this.Persistence, this.Cryptography),
                new ConnectivityInfoProvider(this.Cryptography, this.Log),
                new DefaultIdentityManagerServiceProvider(),
                new SharedAccessSignatureServiceBusTokenHandler(),
                this.Daos,
                new DatabaseManager(this.Connection));
        }

        /// <summary>
        /// The sync handler works with the environment's DAOs, cache and cryptography and with the
        /// security service it is given.
        /// </summary>
        public WorkItemSyncHandler NewWorkItemSyncHandler(ISecurityService securityService)
        {
            return new WorkItemSyncHandler(this.Daos, securityService, new WorkItemServiceProvider(this.Cryptography, this.Persistence), this.Cache, this.Cryptography, this.Log);
        }

        public FillFormSyncHandler NewFillFormSyncHandler(ISecurityService securityService)
        {
            return new FillFormSyncHandler(this.Daos, securityService, new FillFormServiceProvider(this.Cryptography, this.Persistence), this.Cache, this.Cryptography, this.Log);
        }

        /// <summary>
        /// The configuration the configuration page builds: the server's repositories, the first
        /// repository with the password provider, and the user's credentials.
        /// </summary>
        public ConfigurationData Configuration(string userName, string password)
        {
            // The repository list is fetched with only ServerPath set, the same way the page
            // fetches it before a repository is chosen.
            var repositories = new RepositoryServiceProvider(this.Persistence).GetRepositoryList(new ConfigurationData { ServerPath = this.Server.BaseUrl }).ToList();
            return new ConfigurationData
            {
                ServerPath = this.Server.BaseUrl,
                RepositoryList = repositories,
                Repository = this.Server.Repository,
                Provider = "WorkTasks",
                UserName = userName,
                Password = password
            };
        }

        public void Dispose()
        {
            this.Connection.Dispose();
            // The connection is closed first, since an open database file could keep the recursive
            // delete from succeeding.
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Marks encrypted text with "enc:" and refuses to decrypt unmarked text, and keeps the farm
        /// key in the instance (the real provider's key is shared by all tests).
        /// </summary>
        internal sealed class TestCryptography : ICryptographyProvider
        {
            /// <summary>
            /// Null until WriteEncryptedFarmKey is called, and ReadFarmKey then returns null.
            /// </summary>
            private string farmKey;

            /// <summary>
            /// Null or empty input gives an empty string, and anything else is prefixed with
            /// "enc:".
            /// </summary>
            public string EncryptData(string dataToBeEncrypted) => string.IsNullOrEmpty(dataToBeEncrypted) ? string.Empty : "enc:" + dataToBeEncrypted;

            public string DecryptData(string dataToBeDecrypted)
            {
                if (string.IsNullOrEmpty(dataToBeDecrypted))
                {
                    return string.Empty;
                }

                // The Assert makes the test fail if text that this helper never encrypted reaches
                // decryption.
                Assert.StartsWith("enc:", dataToBeDecrypted);
                return dataToBeDecrypted.Substring("enc:".Length);
            }

            public string EncryptKey(string code, string data) => code + "|" + data;

            /// <summary>
            /// Drops the code and the "|" separator. EncryptKey("", "farm-01") gives "|farm-01",
            /// and DecryptKey("", "|farm-01") returns "farm-01".
            /// </summary>
            public string DecryptKey(string code, string data) => data.Substring(code.Length + 1);

            public string ReadFarmKey() => this.farmKey == null ? null : this.DecryptKey(string.Empty, this.farmKey);

            public void WriteEncryptedFarmKey(string farmCode) => this.farmKey = farmCode;

            public string GenerateRandomNumber() => Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            /// <summary>
            /// The secured-value and general Encrypt/Decrypt members throw, so any use of them by
            /// the code under test fails the test.
            /// </summary>
            public string EncryptSecuredValue(string dataToBeEncrypted) => throw new NotSupportedException();

            public string DecryptSecuredValue(string dataToBeDecrypted) => throw new NotSupportedException();

            public string Encrypt(string dataToBeEncrypted) => throw new NotSupportedException();

            public string Decrypt(string dataToBeDecrypted) => throw new NotSupportedException();
        }

        internal sealed class TestDevice : IDeviceInfoProvider
        {
            public string DeviceName => "Test phone";

            public string DeviceId => "test-device-1";

            public string OSVersion => "14";

            public string OSType => "Android";

            public string OSName => "Android";

            public string PushNotificationToken => null;

            public string DatabasePath => null;

            /// <summary>
            /// Reports 1024 * 1024 = 1,048,576 as the available memory.
            /// </summary>
            public long TotalAvailableMemory => 1024 * 1024;

            public void SetBadgeCount(int badgeCount)
            {
            }

            public void ClearBadgeCount()
            {
            }

            public void ShowStatusBar()
            {
            }

            public void PlayNotificationSound(string tone)
            {
            }
        }

        internal sealed class TestApp : IAppInfoProvider
        {
            public string AppVersion => "1.0";
        }
    }
}
