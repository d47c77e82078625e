using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// The ViewModel for viewing fill forms.
    /// </summary>
    [MapsToState("FILLFORM")]
    public class FillFormViewModel : ViewModelBase
    {
        /// <summary>
        /// The fill form data.
        /// </summary>
        private IEnumerable<FillFormData> fillForms;

        /// <summary>
        /// The security service.
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The caching provider.
        /// </summary>
        private ICacheProvider cacheProvider;

        /// <summary>
        /// The log.
        /// </summary>
        private ILog log;

        /// <summary>
        /// Initializes a new instance of the <see cref="FillFormViewModel"/> class.
        /// </summary>
        /// <param name="securityService">The security service.</param>
        /// <param name="cacheProvider">The caching provider.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="outboxSyncHandler">Outbox synchronization handler</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown iff securityService is null.
        /// </exception>
        public FillFormViewModel(ISecurityService securityService, ICacheProvider cacheProvider, ILogProvider logProvider, IOutboxSyncHandler outboxSyncHandler) : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;

            if (cacheProvider == null)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }

            this.cacheProvider = cacheProvider;

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            this.log = logProvider.GetLogger("FillFormViewModel");
        }

        /// <summary>
        /// Gets or sets the items to be shown on the fill form menu.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public FillFormItem[] FillForms
        {
            get
            {
                if (this.fillForms != null)
                {
                    // Forms with no workflow are left out, and the rest are sorted by title; a
                    // missing title sorts first.
                    return this.fillForms.Where(item => !string.IsNullOrEmpty(item.AssociatedWorkflow)).OrderBy(item => item.Title).Select(item => new FillFormItem(item, true)).ToArray();
                }

                return null;
            }
        }        

        /// <inheritdoc/>
        public override void Load(object context)
        {
            if (!this.IsDemoMode)
            {
                this.LoggedInUserName = this.securityService.ActiveSession.UserName;
                this.UserCanViewWorkItems = this.securityService.ActiveSession.UserCanViewWorkItems;
                this.UserCanViewQueue = this.securityService.ActiveSession.UserCanViewQueue;
                this.LandingInstanceFormTitle = this.securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : this.securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;
                var fillFormLabel = this.securityService.ActiveSession.FillFormLabel;
                this.FillFormLabel = string.IsNullOrEmpty(fillFormLabel) ? LocalizationManager.GetLocalizedString("FillForms") : fillFormLabel;
            }
            else
            {
                this.LoggedInUserName = DemoLoggedInUserName;
                this.UserCanViewWorkItems = true;
                this.UserCanViewQueue = true;
                this.FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            }

            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// Initializes the ViewModel.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void Initialize()
        {
            // The cache read runs on a pool thread, and the continuation hides the loader whether
            // the load worked or threw.
            await Task.Factory.StartNew(this.LoadFillFormsFromCache)
                .ContinueWith(prevTask => { this.ShowLoader = false; });
        }

        /// <summary>
        /// Shows the form detail view.
        /// </summary>
        /// <param name="formId">The form id.</param>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowFormDetailView(string formId)
        {
            // The form id is appended after a colon to the state name, the same scheme the drafts
            // page uses.
            this.OnStateCompleted("DASHBOARDFORM:" + formId);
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
        /// Shows the context sensitive help for the fill form page.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.FillForm);
        }

        /// <summary>
        /// Loads fill forms from cache
        /// </summary>
        private void LoadFillFormsFromCache()
        {
            this.log.LogInformation("Getting fill form list from cache");
            // The cache key must match the one the list is written under, or the page shows no
            // forms.
            var fillFormData = this.cacheProvider.Get<string, IEnumerable<FillFormData>>("WorkTasksCache_FillForms");
            // On a cache miss the previous list is kept and no change is raised.
            if (fillFormData != null)
            {
                this.fillForms = fillFormData;
                this.OnPropertyChanged("FillForms");
            }

            this.log.LogInformation("{0} fill forms fetched from cache", fillFormData == null ? 0 : fillFormData.Count());
            // If the idle time ran out while the list loaded, the timer restarts with zero, which
            // the security service handles as it defines.
            if (this.securityService.IsAutoLogOffTimeElapsed())
            {
                this.securityService.InitializeAutoLogOffTimer(TimeSpan.Zero);
            }
        }
    }
}
