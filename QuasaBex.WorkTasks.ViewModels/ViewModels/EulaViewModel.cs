using System;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Security;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// Eula Page interaction ViewModel.
    /// </summary>
    [MapsToState("EULA")]
    public class EulaViewModel : ViewModelBase
    {
        /// <summary>
        /// IPersistenceProvider reference to be used to  store and retrieve values from settings.
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Value for WorkTasks Active setting when user acccepts the EULA
        /// </summary>
        private string appActiveValueEulaAccept = "0";

        /// <summary>
        /// Initializes a new instance of the <see cref="EulaViewModel"/> class.
        /// </summary>
        /// <param name="persistenceProvider">Persistence provider that would be used to add EULA agree flag into the settings</param>
        /// <param name="securityService">The security service, for the inherited bindables.</param>
        /// <param name="cacheProvider">The cache provider, for the inherited bindables.</param>
        public EulaViewModel(IPersistenceProvider persistenceProvider, ISecurityService securityService, ICacheProvider cacheProvider) : base(securityService, null, cacheProvider, null)
        {
            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Event on EULA Acceptance to save flag in persistence.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void OnEulaAccept()
        {
            // The flag is stored as the text "TRUE", the upper-cased form of bool.TrueString.
            this.persistenceProvider.SetValue("WorkTasks_Eula", bool.TrueString.ToUpperInvariant());
            // Accepting also writes the app default "0" for the active setting.
            this.persistenceProvider.SetAppDefaultValue("WorkTasks_IosAppActive", this.appActiveValueEulaAccept);
            // True tells the state flow the terms were accepted; cancel and back pass false.
            this.OnStateCompleted(true);
        }

        /// <summary>
        /// Event handler on EULA Cancel.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void OnEulaCancel()
        {
            this.Done();
        }

        /// <inheritdoc />
        [BindableMember(BindingType.CommandBinding)]
        public override void Done()
        {
            this.OnStateCompleted(false);
        }
    }
}
