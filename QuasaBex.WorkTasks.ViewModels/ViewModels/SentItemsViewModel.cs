namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.Dal.Dao;
    using QuasaBex.WorkTasks.Framework;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;
    using QuasaBex.WorkTasks.Localization;
    using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

    /// <summary>
    /// This view model is bound to the SENTITEMS state.
    /// </summary>
    [MapsToState("SENTITEMS")]
    public class SentItemsViewModel : ViewModelBase
    {

        #region Private Fields
        private ISecurityService securityService;
        private ILog log;
        private IEnumerable<FormSubmissionData> submittedForms;
        private List<Guid> selectedItems;
        private FormSubmissionDao formSubmissionDao;
        
        #endregion

        #region Constructors & Destructor

        /// <summary>
        /// Creates a new instance of the <see cref="SentItemsViewModel" /> class.
        /// </summary>
        /// <param name="daoFactory">The Dao Factory</param>
        /// <param name="securityService">Security service provider.</param>
        /// <param name="logProvider">Logging service provider.</param>
        /// <param name="cacheProvider">Cache service provider.</param>
        /// <param name="outboxSyncHandler">OutBox sync handler.</param>
        public SentItemsViewModel(IDaoFactory daoFactory, ISecurityService securityService, ILogProvider logProvider, ICacheProvider cacheProvider, IOutboxSyncHandler outboxSyncHandler)
            : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            // The DAO is checked and created before the other arguments are checked, so a null
            // daoFactory is reported first.
            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }

            // The "as" cast yields null when the factory returns a DAO of another type.
            this.formSubmissionDao = daoFactory.CreateDao<FormSubmissionData>() as FormSubmissionDao;

            if (securityService == null)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }

            this.securityService = securityService;
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            this.log = logProvider.GetLogger("SentItemsViewModel");
        }
        #endregion

        #region Bindable Properties
        #region Display Properties

        /// <summary>
        /// Gets or sets the list of task items to display.
        /// </summary>
        [BindableMember(BindingType.Property)]
        public FormSubmissionItem[] SubmittedForms
        {
            get
            {
                // Sorted newest first on every read, and each read wraps the data in new
                // FormSubmissionItem objects. Returns null until Initialize has loaded the list.
                return submittedForms?.OrderByDescending(item => item.UpdatedDateTime).Select(item => new FormSubmissionItem(item)).ToArray();
            }
        }
        #endregion
        #endregion

        #region Bindable Methods

        /// <summary>
        /// Shows the detail view of the form.
        /// </summary>
        /// <param name="formSubmissionId">Id of the form submission.</param>
        [BindableMember(BindingType.Command)]
        public void ShowFormDetailView(string formSubmissionId)
        {
            //FormSubmissionId value is null
            if (string.IsNullOrEmpty(formSubmissionId))
            {
                // With no id, the first item in the selection is opened for editing; with an id,
                // that form is opened read-only. Both paths need Load to have created
                // selectedItems first.
                OnStateCompleted($"DASHBOARDFORM:{selectedItems.FirstOrDefault()}:EDITABLE");
            }
            else
            {
                OnStateCompleted($"DASHBOARDFORM:{formSubmissionId}:READONLY");
            }
        }

        /// <summary>
        /// Checks if user is finished or not.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public override void Done()
        {
            // A null state completes this screen without naming a next state.
            OnStateCompleted(null);
        }
        #endregion

        #region Overridden methods
        /// <summary>
        /// Loads the required objects and values.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        public override void Load(object context)
        {
            if (!IsDemoMode)
            {
                // In normal mode, the user name and permissions come from the active session.
                this.LoggedInUserName = this.securityService.ActiveSession.UserName;
                UserCanFillForm = this.securityService.ActiveSession.UserCanFillForm;
                UserCanViewWorkItems = this.securityService.ActiveSession.UserCanViewWorkItems;
                UserCanViewQueue = this.securityService.ActiveSession.UserCanViewQueue;
                // An empty title is used when the session has no landing form.
                LandingInstanceFormTitle = this.securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : this.securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;
                string filFormLabel = securityService.ActiveSession.FillFormLabel;
                // Falls back to the localized "FillForms" text when the session label is null or
                // empty.
                FillFormLabel = string.IsNullOrEmpty(filFormLabel) ? LocalizationManager.GetLocalizedString("FillForms") : filFormLabel;
            }
            else
            {
                // Demo mode uses fixed values and grants all three permissions without reading the
                // session.
                this.LoggedInUserName = DemoLoggedInUserName;
                UserCanFillForm = true;
                UserCanViewWorkItems = true;
                UserCanViewQueue = true;
                FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            }
            // Created here and not in the constructor, so ToggleSelection, ShowFormDetailView and
            // DeleteAllSentItems depend on Load having run. Each Load starts with an empty
            // selection.
            selectedItems = new List<Guid>();
            SubscribeToConnectivityChange();
        }
        #endregion

        #region Local Methods
        /// <summary>
        /// Fetches the elements present in the database.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void Initialize()
        {
            //Fetch the element from database.
            log.LogInformation("Getting sent item list from database");
            try
            {
                //Get all the form submissions having Valid as the submission status.
                submittedForms = await GetAllFormSubmissionDataAsync();
                // The change is raised only when a list came back, so a null result leaves the
                // bound view as it was.
                if (submittedForms != null)
                {
                    //Raising property change for view visibility. 
                    OnPropertyChanged("SubmittedForms");
                }
            }
            catch (Exception exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                log.LogError(exception, "Error while getting sent item list from database");
            }
            // A missing list is logged as zero items.
            log.LogInformation("{0} sent item fetched from database", submittedForms == null ? 0 : submittedForms.Count());
            // The loader is hidden whether or not the fetch succeeded, because the exception above
            // is caught.
            ShowLoader = false;
        }

        /// <summary>
        /// Toggles the selection, of the item whose form id is passed as the parameter
        /// Add to selectedItems list if not present.Otherwise remove from the list.
        /// </summary>
        /// <param name="formIdValue">FormIdValue of the Item whose selection needs to be toggled.</param>
        [BindableMember(BindingType.Command)]
        public void ToggleSelection(string formIdValue)
        {
            //If param is not there on which we need to take action
            if (string.IsNullOrEmpty(formIdValue))
            {
                return;
            }

            //Parsing to get the item related to the formIdValue.
            Guid itemId = new Guid(formIdValue);
            //If the item already present in selectedItems,remove that
            if (selectedItems.Contains(itemId))
            {
                selectedItems.Remove(itemId);
                return;
            }

            //Adding itemId in selectedItems list
            selectedItems.Add(itemId);
        }


        /// <summary>
        /// This method gets called on clicking delete button.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void DeleteSentItems()
        {
            try
            {
                log.LogInformation("Deleting sent items from database");
                await DeleteSentItemsByIdAsync();
                // Cleared after the delete so a later delete does not resend ids that are already
                // gone.
                selectedItems.Clear();
                // Reloaded from the database, not trimmed in memory, so the list shows what is
                // actually stored.
                submittedForms = await GetAllFormSubmissionDataAsync();
                OnPropertyChanged("SubmittedForms");
                log.LogInformation("Sent items deleted successfully");
                // Only reached on success; on failure the error message is set instead.
                ShowLoader = false;
            }
            catch (Exception exception)
            {
                ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                log.LogError(exception, "Error while deleting sent items");
            }
        }

        [BindableMember(BindingType.Command)]
        public void DeleteAllSentItems()
        {
            // Replaces any partial selection with every loaded id. This needs Initialize to have
            // set submittedForms first.
            selectedItems = submittedForms.Select(item => item.Id).ToList();
            // The delete runs through the task factory, so this command returns before the items
            // are removed.
            Task.Factory.StartNew(DeleteSentItems);
        }

        /// <summary>
        /// Show the context sensitive help.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public void ShowContextHelp()
        {
            // Opens help with the sent-items topic.
            OnStateChanged("HELP", null, ContextSensitiveHelpConstants.SentItems);
        }
        #endregion


        /// <summary>
        /// Deletes the sent items
        /// </summary>
        /// <returns>The task object</returns>
        private async Task DeleteSentItemsByIdAsync()
        {
            await this.formSubmissionDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
        }

        /// <summary>
        /// gets the form submission data
        /// </summary>
        /// <returns>List of all submitted forms.</returns>
        private async Task<IEnumerable<FormSubmissionData>> GetAllFormSubmissionDataAsync()
        {
            // Only submissions with Valid status are listed.
            return await this.formSubmissionDao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Submitted, CancellationToken.None);
        }
       
    }
}
