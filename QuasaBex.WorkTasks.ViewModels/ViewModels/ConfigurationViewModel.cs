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
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// Configuration page ViewModel: server, application and authentication source, the device
    /// registration with user name and password or a sign-in code, and demo mode. The context is
    /// the state that opened the page (none on first start) and is handed back by Done.
    /// </summary>
    [MapsToState("CONFIGURATION")]
    public class ConfigurationViewModel : ViewModelBase
    {
        #region Private Members

        private readonly ISecurityService securityService;

        private readonly IRepositoryServiceProvider repositoryServiceProvider;

        private readonly IPersistenceProvider persistenceProvider;

        private readonly IWorkItemSyncHandler workItemSyncHandler;

        private readonly IFillFormSyncHandler fillFormSyncHandler;

        private readonly ILog log;

        private IEnumerable<RepositoryData> repositoryList;

        private string serverPath;

        private string selectedRepository;

        private string selectedProvider;

        private string userName;

        private string password;

        private string previousState;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationViewModel"/> class.
        /// </summary>
        /// <param name="securityService">The security service.</param>
        /// <param name="repositoryServiceProvider">The provider of the server's repository list.</param>
        /// <param name="persistenceProvider">The persistence provider.</param>
        /// <param name="cacheProvider">The cache provider.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="workItemSyncHandler">The work item sync handler, which stores the demo work items.</param>
        /// <param name="fillFormSyncHandler">The fill form sync handler, which stores the demo form.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when any parameter is null.</exception>
        public ConfigurationViewModel(ISecurityService securityService, IRepositoryServiceProvider repositoryServiceProvider, IPersistenceProvider persistenceProvider, ICacheProvider cacheProvider, ILogProvider logProvider, IWorkItemSyncHandler workItemSyncHandler, IFillFormSyncHandler fillFormSyncHandler)
            : base(securityService, logProvider, cacheProvider, null)
        {
            if (repositoryServiceProvider == null)
            {
                throw new ArgumentNullException("repositoryServiceProvider", "IRepositoryServiceProvider cannot be null.");
            }

            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            if (workItemSyncHandler == null)
            {
                throw new ArgumentNullException("workItemSyncHandler", "IWorkItemSyncHandler cannot be null.");
            }

            if (fillFormSyncHandler == null)
            {
                throw new ArgumentNullException("fillFormSyncHandler", "IFillFormSyncHandler cannot be null.");
            }

            this.securityService = securityService;
            this.repositoryServiceProvider = repositoryServiceProvider;
            this.persistenceProvider = persistenceProvider;
            this.workItemSyncHandler = workItemSyncHandler;
            this.fillFormSyncHandler = fillFormSyncHandler;
            this.log = logProvider.GetLogger("ConfigurationViewModel");
        }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// Gets or sets the server path as typed, for example http://127.0.0.1:8080. A new path
        /// drops the repositories read from the previous one.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string ServerPath
        {
            get
            {
                return this.serverPath;
            }

            set
            {
                if (this.serverPath != value)
                {
                    this.repositoryList = null;
                    this.OnPropertyChanged("Repositories");
                }

                this.serverPath = value;
                this.OnPropertyChanged("ServerPath");
            }
        }

        /// <summary>
        /// Gets the applications (repositories) of the server; null until they are loaded.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public RepositoryItem[] Repositories
        {
            get
            {
                return this.repositoryList == null ? null : this.repositoryList.Select(item => new RepositoryItem(item)).ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the instance name of the chosen repository. The provider moves to the first
        /// one of the new repository when the current one is not among its providers.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string SelectedRepository
        {
            get
            {
                return this.selectedRepository;
            }

            set
            {
                this.selectedRepository = value;
                this.OnPropertyChanged("SelectedRepository");
                this.OnPropertyChanged("Providers");
                IEnumerable<ProviderData> providers = this.GetProviders();
                if (providers != null && !providers.Any(item => item.InstanceName == this.selectedProvider))
                {
                    this.SelectedProvider = providers.Select(item => item.InstanceName).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Gets the authentication sources (providers) of the chosen repository.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public ProviderItem[] Providers
        {
            get
            {
                IEnumerable<ProviderData> providers = this.GetProviders();
                return providers == null ? null : providers.Select(item => new ProviderItem(item)).ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the instance name of the chosen provider.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string SelectedProvider
        {
            get
            {
                return this.selectedProvider;
            }

            set
            {
                this.selectedProvider = value;
                this.OnPropertyChanged("SelectedProvider");
                this.OnPropertyChanged("SingleSignInUrl");
            }
        }

        /// <summary>
        /// Gets the sign-in page of the chosen provider when it signs users in at an identity server;
        /// empty for a provider that takes a user name and password. The sign-in ends on a redirect
        /// carrying a code, which reaches <see cref="AuthorizationCode"/>.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string SingleSignInUrl
        {
            get
            {
                IEnumerable<ProviderData> providers = this.GetProviders();
                ProviderData provider = providers == null ? null : providers.FirstOrDefault(item => item.InstanceName == this.selectedProvider);
                return provider == null || provider.RedirectUrl == null ? string.Empty : provider.RedirectUrl;
            }
        }

        /// <summary>
        /// Gets or sets the code of a single sign-on redirect. The security service sets it from the
        /// redirect and raises the change; the page sets it when it is reloaded with the code.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string AuthorizationCode
        {
            get
            {
                return this.securityService.AuthorizationCode;
            }

            set
            {
                this.securityService.AuthorizationCode = value;
                this.OnPropertyChanged("AuthorizationCode");
            }
        }

        /// <summary>
        /// Gets or sets the name of the user. Changing it clears the password.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string UserName
        {
            get
            {
                return this.userName;
            }

            set
            {
                this.userName = value;
                this.password = null;
                this.OnPropertyChanged("Password");
                this.OnPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Gets or sets the password, trimmed of leading and trailing whitespace.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public string Password
        {
            get
            {
                return this.password;
            }

            set
            {
                this.password = Utility.RemoveWhiteSpaces(value);
                this.OnPropertyChanged("Password");
            }
        }

        #endregion

        #region Overrides

        /// <inheritdoc/>
        public override void Load(object context)
        {
            if (context != null)
            {
                this.previousState = context.ToString();
            }

            // A configured device shows its current account; otherwise the values a managed
            // configuration stored are offered.
            IUserSession session = this.securityService.ActiveSession;
            if (session != null && !string.IsNullOrEmpty(session.ServerPath))
            {
                this.serverPath = session.ServerPath;
                this.repositoryList = session.RepositoryList;
                this.selectedRepository = session.Repository;
                this.selectedProvider = session.Provider;
                this.userName = session.UserName;
            }
            else
            {
                this.serverPath = this.persistenceProvider.GetValue("WorkTasks_ServerPathFromManagedSource");
                this.selectedRepository = this.persistenceProvider.GetValue("WorkTasks_Repository");
                this.selectedProvider = this.persistenceProvider.GetValue("WorkTasks_Provider");
                this.userName = this.persistenceProvider.GetValue("WorkTasks_UserName");
            }
        }

        /// <summary>
        /// Goes back to the state that opened the page; on first start (no context) the
        /// application closes.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public override void Done()
        {
            this.OnStateCompleted(this.previousState);
        }

        #endregion

        #region Bindable Methods

        /// <summary>
        /// Reads the repositories and their providers from the server path.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void LoadRepositories()
        {
            await this.LoadRepositoriesAsync();
            this.ShowLoader = false;
        }

        /// <summary>
        /// Registers the device with the server for the user, then starts the first sync.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void LogOn()
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            await this.PerformLogOnAsync(this.CancellationTokenSource.Token);
        }

        /// <summary>
        /// Runs the application on built-in demo data, without a server.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void StartDemoMode()
        {
            try
            {
                this.log.LogInformation("Starting demo mode");
                await this.workItemSyncHandler.UpdateWorkItemsInDatabaseAndCache(Utility.CreateDemoWorkItemsList(), CancellationToken.None);
                await this.fillFormSyncHandler.UpdateFillFormsInDatabaseAndCache(Utility.CreateDemoFillFormList(), CancellationToken.None);
                this.persistenceProvider.SetValue("WorkTasks_IsDemoMode", bool.TrueString);
                this.ShowLoader = false;
                this.OnStateCompleted("WORKITEM");
            }
            catch (Exception ex)
            {
                this.ShowLoader = false;
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while starting demo mode");
            }
        }

        /// <summary>
        /// Removes the settings of this device from the server and the application.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void ClearSettings()
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = this.CancellationTokenSource.Token;
            try
            {
                if (await this.securityService.ClearSettings(cancellationToken))
                {
                    this.serverPath = null;
                    this.repositoryList = null;
                    this.selectedRepository = null;
                    this.selectedProvider = null;
                    this.UserName = null;
                    this.OnPropertyChanged("ServerPath");
                    this.OnPropertyChanged("Repositories");
                    this.OnPropertyChanged("Providers");
                }
            }
            catch (WorkTasksException exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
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
                this.log.LogError(ex, "Error while clearing settings");
            }

            this.ShowLoader = false;
        }

        /// <summary>
        /// Shows the context sensitive help for the configuration page.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Configuration);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the providers of the chosen repository, or null.
        /// </summary>
        private IEnumerable<ProviderData> GetProviders()
        {
            RepositoryData repository = this.repositoryList == null ? null : this.repositoryList.FirstOrDefault(item => item.InstanceName == this.selectedRepository);
            return repository == null ? null : repository.ProviderList;
        }

        /// <summary>
        /// Reads the repository list; the chosen repository stays when the server still has it,
        /// otherwise the first one is chosen.
        /// </summary>
        /// <returns>True when the list was read.</returns>
        private async Task<bool> LoadRepositoriesAsync()
        {
            try
            {
                this.log.LogInformation("Getting the repository list from the server");
                ConfigurationData configuration = new ConfigurationData { ServerPath = this.ServerPath };
                this.repositoryList = await Task.Run(() => this.repositoryServiceProvider.GetRepositoryList(configuration));
                this.OnPropertyChanged("Repositories");
                if (!this.repositoryList.Any(item => item.InstanceName == this.selectedRepository))
                {
                    this.selectedRepository = this.repositoryList.Select(item => item.InstanceName).FirstOrDefault();
                }

                this.SelectedRepository = this.selectedRepository;
                return true;
            }
            catch (WorkTasksException exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
                this.log.LogError(exception, "Error while getting the repository list");
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while getting the repository list");
            }

            return false;
        }

        /// <summary>
        /// Performs the log on asynchronous.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Tasks object</returns>
        private async Task PerformLogOnAsync(CancellationToken cancellationToken)
        {
            // Values a managed configuration supplied can be used without reading the list first.
            if (this.repositoryList == null && !await this.LoadRepositoriesAsync())
            {
                this.ShowLoader = false;
                return;
            }

            try
            {
                this.log.LogInformation("Connecting to server for registering the device");
                ConfigurationData configuration = new ConfigurationData
                {
                    ServerPath = this.ServerPath,
                    RepositoryList = this.repositoryList,
                    Repository = this.SelectedRepository,
                    Provider = this.SelectedProvider,
                    UserName = this.UserName,
                    Password = this.Password,
                    AuthorizationCode = this.AuthorizationCode,
                };

                RegistrationResultData registrationResult = await this.securityService.LogOn(configuration, cancellationToken);
                this.ShowLoader = false;
                if (registrationResult != null)
                {
                    // A registered user leaves demo mode.
                    this.persistenceProvider.RemoveValue("WorkTasks_IsDemoMode");
                    this.log.LogInformation("Device registered successfully");
                    this.OnStateCompleted("SYNCHANDLER");
                }
            }
            catch (WorkTasksException wtEx)
            {
                this.Password = null;
                this.ErrorMessage = Utility.GetErrorMessageForCode(wtEx.ErrorCode);
                this.log.LogError("Error while registering the device '{0}'", this.ErrorMessage);
            }
            catch (TaskCanceledException)
            {
                this.Password = null;
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.Password = null;
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while registering the device");
            }

            this.ShowLoader = false;
        }

        #endregion
    }
}
