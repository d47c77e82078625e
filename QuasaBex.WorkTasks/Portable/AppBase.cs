namespace QuasaBex.WorkTasks.Portable
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.CacheProvider;
    using QuasaBex.WorkTasks.Configuration.Droid;
    using QuasaBex.WorkTasks.Dal.Dao;
    using QuasaBex.WorkTasks.DependencyInjection;
    using QuasaBex.WorkTasks.Diagnostics.Droid;
    using QuasaBex.WorkTasks.Forms.Droid;
    using QuasaBex.WorkTasks.Framework.Core;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.Forms;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;
    using QuasaBex.WorkTasks.SecurityProvider.Droid;
    using QuasaBex.WorkTasks.ServiceProvider;
    using QuasaBex.WorkTasks.SQLite;
    using QuasaBex.WorkTasks.SyncHandler;
    using QuasaBex.WorkTasks.ViewModels.ViewModels;
    using Unity;

    /// <summary>
    /// The platform-neutral part of the application: builds the services, providers, sync handlers,
    /// readers and view models through the dependency injection container, and the state manager
    /// that runs the view models.
    /// </summary>
    public abstract class AppBase
    {
        #region Variables

        /// <summary>
        /// Guards publishing and tearing down the built parts.
        /// </summary>
        private readonly object synchronization = new object();

        /// <summary>
        /// The container every part is registered in; owned by the application.
        /// </summary>
        private DependencyInjectionFactory dependencyInjectionFactory;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AppBase"/> class; the work is done in
        /// <see cref="InitializeAsync"/>.
        /// </summary>
        protected AppBase()
        {
        }

        /// <summary>
        /// Occurs when the last state completes and the application should close.
        /// </summary>
        public event EventHandler AppExit;

        #region Properties

        /// <summary>
        /// Gets a value indicating whether every part is built and the state manager is ready.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether a running main activity belongs to an earlier
        /// instance of the application and must be recreated. Cleared when the navigator of a new
        /// main activity is created.
        /// </summary>
        public bool ActivityResetRequired { get; set; }

        /// <summary>
        /// Gets the state manager; set once initialization completes.
        /// </summary>
        public IStateManager StateManager { get; private set; }

        /// <summary>
        /// Gets the security service singleton.
        /// </summary>
        public ISecurityService SecurityService { get; private set; }

        /// <summary>
        /// Gets the RFID (NFC) reader singleton.
        /// </summary>
        public IRFIDReader RFIDReader { get; private set; }

        /// <summary>
        /// Gets the QR code scanner singleton.
        /// </summary>
        public IQRCodeScanner QRCodeScanner { get; private set; }

        #endregion

        #region Initialize

        /// <summary>
        /// Builds every part in start-up order, then the state manager. Runs off the calling thread,
        /// so a caller that waits on the UI thread does not deadlock.
        /// </summary>
        /// <param name="appName">The application name the logs are written under (empty: the package name).</param>
        /// <param name="cancellationToken">Stops the initialization between steps.</param>
        /// <returns>True when the application is initialized; false when it failed or was cancelled.</returns>
        public Task<bool> InitializeAsync(string appName, CancellationToken cancellationToken)
        {
            return Task.Run(() => this.InitializeCoreAsync(appName, cancellationToken), CancellationToken.None);
        }

        /// <summary>
        /// Tears down what was built: stops the state manager (disposing its view models) and
        /// disposes the container with its singletons (security service, log provider, readers).
        /// Does nothing when nothing is built.
        /// </summary>
        public void Uninitialize()
        {
            IStateManager stateManager;
            DependencyInjectionFactory factory;
            lock (this.synchronization)
            {
                stateManager = this.StateManager;
                factory = this.dependencyInjectionFactory;
                this.Initialized = false;
                this.StateManager = null;
                this.SecurityService = null;
                this.RFIDReader = null;
                this.QRCodeScanner = null;
                this.dependencyInjectionFactory = null;
            }

            this.TearDown(stateManager, factory);
        }

        /// <summary>
        /// Builds the parts and publishes them, unless cancelled meanwhile (what was built is then torn down).
        /// </summary>
        private async Task<bool> InitializeCoreAsync(string appName, CancellationToken cancellationToken)
        {
            lock (this.synchronization)
            {
                if (this.Initialized)
                {
                    return true;
                }
            }

            var factory = new DependencyInjectionFactory();
            StateManager stateManager = null;
            try
            {
                stateManager = this.RegisterAll(factory, appName, cancellationToken);
                await this.PrepareAsync(factory, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                lock (this.synchronization)
                {
                    this.dependencyInjectionFactory = factory;
                    this.StateManager = stateManager;
                    this.SecurityService = factory.Resolve<ISecurityService>();
                    this.RFIDReader = factory.Resolve<IRFIDReader>();
                    this.QRCodeScanner = factory.Resolve<IQRCodeScanner>();
                    this.Initialized = true;
                }

                return true;
            }
            catch (Exception exception)
            {
                this.LogFailure(factory, exception);

                try
                {
                    this.TearDown(stateManager, factory);
                }
                catch (Exception)
                {
                    // A part that fails to dispose must not turn the failed start into a fault.
                }

                return false;
            }
        }

        /// <summary>
        /// Registers every part in start-up order and creates the state manager over the view models.
        /// </summary>
        private StateManager RegisterAll(DependencyInjectionFactory factory, string appName, CancellationToken cancellationToken)
        {
            // Settings: one persistence provider for all, with older preferences moved into it.
            factory.Register<IPersistenceProvider, PersistenceProvider>(true);
            IPersistenceProvider persistenceProvider = factory.Resolve<IPersistenceProvider>();
            persistenceProvider.UpgradePreferences();
            cancellationToken.ThrowIfCancellationRequested();

            // Cryptography: the farm key is read before anything decrypts.
            factory.Register<ICryptographyProvider, CryptographyProvider>(true);
            factory.Resolve<ICryptographyProvider>().ReadFarmKey();
            cancellationToken.ThrowIfCancellationRequested();

            // Log provider, built once with the application name.
            factory.Register<ILogProvider, AndroidLogProvider>(true);
            factory.Resolve<ILogProvider>("appName", appName ?? string.Empty);
            cancellationToken.ThrowIfCancellationRequested();

            // Device and application information, memory cache, geolocation.
            factory.Register<IDeviceInfoProvider, DeviceInfoProvider>(true);
            factory.Register<IAppInfoProvider, AppInfoProvider>(true);
            factory.Register<ICacheProvider, CacheProvider>(true);
            factory.Register<IGeolocation, Geolocation>(true);
            cancellationToken.ThrowIfCancellationRequested();

            // One database connection, over the device's database file.
            factory.Register<IConnectionProvider, SQLiteConnectionProvider>(true);
            factory.Resolve<IConnectionProvider>("dataSource", factory.Resolve<IDeviceInfoProvider>().DatabasePath);
            cancellationToken.ThrowIfCancellationRequested();

            // DAO factory and database manager.
            factory.Register<IDaoFactory, DaoFactory>(true);
            factory.Register<IDatabaseManager, DatabaseManager>(true);

            // Server communication.
            factory.Register<IUserServiceProvider, UserServiceProvider>(true);
            factory.Register<IWorkItemServiceProvider, WorkItemServiceProvider>(true);
            factory.Register<IQueueServiceProvider, QueueServiceProvider>(true);
            factory.Register<IFillFormServiceProvider, FillFormServiceProvider>(true);
            factory.Register<IRepositoryServiceProvider, RepositoryServiceProvider>(true);
            factory.Register<IConnectivityInfoProvider, ConnectivityInfoProvider>(true);
            factory.Register<IIdentityManagerServiceProvider, DefaultIdentityManagerServiceProvider>(true);
            factory.Register<IServiceBusTokenHandler, SharedAccessSignatureServiceBusTokenHandler>(true);
            cancellationToken.ThrowIfCancellationRequested();

            // Security service.
            factory.Register<ISecurityService, SecurityService>(true);

            // Work item and fill form sync handlers.
            factory.Register<IWorkItemSyncHandler, WorkItemSyncHandler>(false);
            factory.Register<IFillFormSyncHandler, FillFormSyncHandler>(false);

            // Queue sync handler.
            factory.Register<IQueueSyncHandler, QueueSyncHandler>(false);

            // Outbox sync handler (never disposed: its Dispose disposes the security service).
            factory.Register<IOutboxSyncHandler, OutboxSyncHandler>(false);

            // RFID reader and QR code scanner.
            factory.Register<IRFIDReader, RFIDReader>(true);
            factory.Register<IQRCodeScanner, QRCodeScanner>(true);
            cancellationToken.ThrowIfCancellationRequested();

            // View models, one per state (the state manager disposes them).
            var viewModelTypes = new List<Type>();
            AppBase.RegisterViewModel<EulaViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<MainViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<ConfigurationViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<WorkItemViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<QueueViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<FillFormViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<LoginViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<DashboardFormViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<SyncHandlerViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<OutboxViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<SentItemsViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<DraftsViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<HelpViewModel>(factory, viewModelTypes);
            AppBase.RegisterViewModel<SettingsViewModel>(factory, viewModelTypes);

            // State manager over the view models; its end is the application's end.
            var stateManager = new StateManager(persistenceProvider, viewModelTypes, factory);
            stateManager.Finish += this.OnStateManagerFinish;
            return stateManager;
        }

        /// <summary>
        /// Prepares the database and the timers once everything is registered.
        /// </summary>
        private async Task PrepareAsync(DependencyInjectionFactory factory, CancellationToken cancellationToken)
        {
            ISecurityService securityService = factory.Resolve<ISecurityService>();

            // Database created or upgraded.
            await securityService.CreateOrUpgradeDatabaseAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // Connectivity check timer.
            securityService.InitializeConnectivityCheckTimer();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Stops the state manager and disposes the container and the singletons it holds.
        /// </summary>
        private void TearDown(IStateManager stateManager, DependencyInjectionFactory factory)
        {
            if (stateManager != null)
            {
                stateManager.Finish -= this.OnStateManagerFinish;
                stateManager.Stop();
            }

            if (factory != null)
            {
                factory.Dispose();
            }
        }

        /// <summary>
        /// Registers a view model (a new one per state) and adds it to the state manager's list.
        /// </summary>
        private static void RegisterViewModel<T>(DependencyInjectionFactory factory, IList<Type> viewModelTypes)
        {
            factory.Register<T>();
            viewModelTypes.Add(typeof(T));
        }

        /// <summary>
        /// Writes why the initialization failed to the log, when the log provider was built.
        /// </summary>
        private void LogFailure(DependencyInjectionFactory factory, Exception exception)
        {
            if (exception is OperationCanceledException || factory.Container == null || !factory.Container.IsRegistered<ILogProvider>())
            {
                return;
            }

            try
            {
                factory.Resolve<ILogProvider>().GetLogger().LogError(exception, "Application initialization failed.");
            }
            catch (Exception)
            {
                // The log provider itself failed to build; there is nowhere to write to.
            }
        }

        /// <summary>
        /// Raises <see cref="AppExit"/> when the state manager has no state left.
        /// </summary>
        private void OnStateManagerFinish(object sender, EventArgs e)
        {
            this.AppExit?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
