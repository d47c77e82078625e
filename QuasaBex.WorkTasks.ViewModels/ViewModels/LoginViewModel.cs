using System;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// Login page ViewModel
    /// </summary>
    [MapsToState("LOGIN")]
    public class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// The security service 
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The log
        /// </summary>
        private ILog log;

        /// <summary>
        /// The username 
        /// </summary>
        private string userName;

        /// <summary>
        /// The password
        /// </summary>
        private string password;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginViewModel"/> class.
        /// </summary>
        /// <param name="securityService">The security service.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="cacheProvider">The cache provider, for the inherited bindables.</param>
        /// <exception cref="System.ArgumentNullException">
        /// securityService, logProvider is null.
        /// </exception>
        public LoginViewModel(ISecurityService securityService, ILogProvider logProvider, ICacheProvider cacheProvider) : base(securityService, logProvider, cacheProvider, null)
        {
            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            this.log = logProvider.GetLogger("LoginViewModel");
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is user name is disabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is user name disabled]; otherwise, <c>false</c>.
        /// </value>
        [BindableMember(BindingType.PropertyBinding)]
        public bool IsUserNameDisabled { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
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
                // Changing the user name always clears the password, so a password typed for one
                // user is never sent for another.
                this.password = null;
                this.OnPropertyChanged("Password");
                this.OnPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        [BindableMember(BindingType.PropertyBinding)]
        public string Password
        {
            get
            {
                return this.password;
            }

            set
            {
                // Leading and trailing whitespace is trimmed from the password as typed; spaces
                // inside it are kept.
                this.password = Utility.RemoveWhiteSpaces(value);
                this.OnPropertyChanged("Password");
            }
        }

        /// <inheritdoc/>
        public override void Load(object context)
        {
            // When a session already holds a token, the user name is fixed to that session's user
            // and cannot be edited.
            if (this.securityService.ActiveSession != null && !string.IsNullOrEmpty(this.securityService.ActiveSession.SharedAccessSignatureToken))
            {
                // Going through the property here also clears any password already entered.
                this.UserName = this.securityService.ActiveSession.UserName;
                this.IsUserNameDisabled = true;
            }

            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// Defines what both Done and the back button should do.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public override void Done()
        {
            this.OnStateCompleted(null);
        }

        /// <summary>
        /// Logs the on.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void LogOn()
        {
            // A new token source per attempt lets a cancel stop only the current sign-in.
            this.CancellationTokenSource = new CancellationTokenSource();
            await this.PerformLogOnAsync(this.CancellationTokenSource.Token);
        }

        /// <summary>
        /// Shows the context sensitive help for the login page.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Login);
        }

        /// <summary>
        /// Performs the log on asynchronous.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Tasks object</returns>
        private async Task PerformLogOnAsync(CancellationToken cancellationToken)
        {
            try
            {
                this.log.LogInformation("Connecting to server for authenticating user credentials");

                // Server, repository and token come from the active session; only the user name
                // and password come from this page.
                ConfigurationData credentials = new ConfigurationData
                {
                    ServerPath = this.securityService.ActiveSession.ServerPath,
                    RepositoryList = this.securityService.ActiveSession.RepositoryList,
                    Repository = this.securityService.ActiveSession.Repository,
                    Provider = this.securityService.ActiveSession.Provider,
                    UserName = this.UserName,
                    Password = this.Password,
                    SharedAccessSignatureToken = this.securityService.ActiveSession.SharedAccessSignatureToken,
                    ListenerName = this.securityService.ActiveSession.ListenerName,
                };

                RegistrationResultData registrationResult = await this.securityService.LogOn(credentials, cancellationToken);
                // The loader is hidden as soon as the call returns, even when no result comes
                // back.
                this.ShowLoader = false;

                // A null result leaves the user on this page with no error shown.
                if (registrationResult != null)
                {
                    this.log.LogInformation("User authenticated successfully");
                    this.OnStateCompleted("SYNCHANDLER");
                }
            }
            catch (WorkTasksException wtEx)
            {
                // After any failure the password is cleared so it must be typed again.
                this.Password = null;
                this.ErrorMessage = Utility.GetErrorMessageForCode(wtEx.ErrorCode);
                this.log.LogError("Error while authenticating user credentials '{0}'", this.ErrorMessage);
            }
            catch (TaskCanceledException)
            {
                // A timeout or cancel also drops the session and its token.
                this.securityService.ClearSessionTokenAndRemoveActiveSession();
                this.Password = null;
                // Code 144 is shown only when the call timed out, not when the user cancelled.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }
            }
            catch (Exception ex)
            {
                this.Password = null;
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while authenticating user credentials");
            }            
        }
    }
}
