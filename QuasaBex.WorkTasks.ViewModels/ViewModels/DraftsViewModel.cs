using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// The ViewModel for drafts.
    /// </summary>
    [MapsToState("DRAFTS")]
    public class DraftsViewModel : ViewModelBase
    {
        /// <summary>
        /// The security service.
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The log.
        /// </summary>
        private ILog log;

        /// <summary>
        /// The draft item list.
        /// </summary>
        private IEnumerable<FormSubmissionData> draftForms;

        /// <summary>
        /// Keeps track of selected draft items.
        /// </summary>
        private List<Guid> selectedItems;

        /// <summary>
        /// The formSubmission Dao.
        /// </summary>
        private FormSubmissionDao formSubmissionDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="DraftsViewModel"/> class.
        /// </summary>
        /// <param name="daoFactory"> The dao factory. </param>
        /// <param name="securityService"> The security service. </param>
        /// <param name="logProvider"> The log provider. </param>
        /// <param name="cacheProvider"> The caching provider. </param>
        /// <param name="outboxSyncHandler"> The outbox sync handler.  </param>
        /// <exception cref="System.ArgumentNullException"> 
        /// Thrown iff any parameter is null
        /// </exception>
        public DraftsViewModel(IDaoFactory daoFactory, ISecurityService securityService, ILogProvider logProvider, ICacheProvider cacheProvider, IOutboxSyncHandler outboxSyncHandler) : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            // Checked before the base constructor's own checks could matter here, because the DAO
            // is created from this factory on the next step.
            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }

            // The cast with "as" yields null rather than throwing if the factory returns some
            // other DAO type, so later loads and deletes would fail only when first used.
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

            // The logger name ties these entries to this view model in the shared log.
            this.log = logProvider.GetLogger("DraftsViewModel");
        }

        /// <summary>
        /// Gets the draft items to be shown.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public FormSubmissionItem[] DraftForms
        {
            get
            {
                if (this.draftForms != null)
                {
                    // Newest drafts come first, and a fresh array of items is built on every read,
                    // so bindings see new item objects each time the property is raised.
                    return this.draftForms.OrderByDescending(item => item.UpdatedDateTime).Select(item => new FormSubmissionItem(item)).ToArray();
                }

                // Null rather than an empty array tells the view that no list has been loaded yet.
                return null;
            }
        }      

        /// <summary>
        /// Shows the form detail view.
        /// </summary>
        /// <param name="formSubmissionId">The form id</param>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowFormDetailView(string formSubmissionId)
        {
            // The state name and id are joined with a colon, so the receiving state must split on
            // the first colon to get the submission id back.
            OnStateCompleted("DASHBOARDFORM:" + formSubmissionId);
        }

        /// <summary>
        /// Defines what both Done and the back button should do.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public override void Done()
        {
            OnStateCompleted(null);
        }

        /// <inheritdoc/>
        public override void Load(object context)
        {
            if (!this.IsDemoMode)
            {
                // Outside demo mode this relies on an active session; a null session throws here
                // before the selection list is created.
                this.LoggedInUserName = this.securityService.ActiveSession.UserName;
                this.UserCanFillForm = this.securityService.ActiveSession.UserCanFillForm;
                this.UserCanViewWorkItems = this.securityService.ActiveSession.UserCanViewWorkItems;
                this.UserCanViewQueue = this.securityService.ActiveSession.UserCanViewQueue;
                // A missing landing form shows as an empty title rather than null.
                this.LandingInstanceFormTitle = this.securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : this.securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;
                var fillFormLabel = this.securityService.ActiveSession.FillFormLabel;
                // A blank label from the session falls back to the localized default "FillForms"
                // text.
                this.FillFormLabel = string.IsNullOrEmpty(fillFormLabel) ? LocalizationManager.GetLocalizedString("FillForms") : fillFormLabel;
            }
            else
            {
                this.LoggedInUserName = DemoLoggedInUserName;
                this.UserCanFillForm = true;
                this.UserCanViewWorkItems = true;
                this.UserCanViewQueue = true;
                this.FillFormLabel = LocalizationManager.GetLocalizedString("FillForms");
            }

            // The selection list is rebuilt on every load, so selections never survive leaving and
            // re-entering the page.
            this.selectedItems = new List<Guid>();
            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// Initializes the ViewModel.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void Initialize()
        {
            this.log.LogInformation("Getting draft item list from database");
            try
            {
                // This is async void, so a failure shows the error for code 100 and the list stays
                // as it was.
                this.draftForms = await this.GetAllFormSubmissionDataAsync();
                if (this.draftForms != null)
                {
                    // No change is raised when the fetch returns null, so the view keeps showing
                    // whatever it had.
                    this.OnPropertyChanged("DraftForms");
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while getting draft item list from database");
            }

            this.log.LogInformation("{0} draft item fetched from database", this.draftForms == null ? 0 : this.draftForms.Count());
            // The loader is hidden even after a failed fetch, so the page never stays stuck on the
            // spinner.
            this.ShowLoader = false;
        }

        /// <summary>
        /// Toggles the selection of a draft item when it is touched.
        /// </summary>
        /// <param name="formIdValue">id of draft item that is touched.</param>
        [BindableMember(BindingType.CommandBinding)]
        public void ToggleSelection(string formIdValue)
        {
            // An empty id is ignored; a malformed non-empty one makes the Guid constructor throw.
            if (string.IsNullOrEmpty(formIdValue))
            {
                return;
            }

            Guid formId = new Guid(formIdValue);
            // Touching the same item twice removes it again, so each id is held at most once.
            if (this.selectedItems.Contains(formId))
            {
                this.selectedItems.Remove(formId);
            }
            else
            {
                this.selectedItems.Add(formId);
            }
        }

        /// <summary>
        /// Deletes selected draft items.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public async void DeleteDrafts()
        {
            try
            {
                this.log.LogInformation("Deleting draft items from database");
                // Deletion must finish before the list is cleared and re-read; clearing first
                // would delete nothing.
                await this.DeleteDraftsByIdAsync();
                this.selectedItems.Clear();
                // The list is re-read from the store instead of being pruned locally, so it
                // reflects what was really deleted.
                this.draftForms = await this.GetAllFormSubmissionDataAsync();
                this.OnPropertyChanged("DraftForms");
                this.log.LogInformation("Draft items deleted successfully");
                this.ShowLoader = false;
            }
            catch (Exception ex)
            {
                // On failure the selection is kept, so a retry deletes the same items; the loader
                // is left as it was.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while deleting draft items");
            }
        }

        /// <summary>
        /// Deletes all draft items.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void DeleteAllDrafts()
        {
            // Every loaded draft is selected, replacing any partial selection; this throws if the
            // list was never loaded.
            this.selectedItems = this.draftForms.Select(item => item.Id).ToList();
            // The delete runs on a pool thread and is not awaited, so this command returns before
            // deletion ends.
            Task.Factory.StartNew(this.DeleteDrafts);
        }

        /// <summary>
        /// Shows the context sensitive help for the drafts page.
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.Drafts);
        }

        /// <summary>
        /// Deletes the draft items by identifier asynchronous.
        /// </summary>
        private async Task DeleteDraftsByIdAsync()
        {
            // The count drops by the number selected once the delete has run; with 5 drafts and 2
            // selected it shows 3, and a failed delete leaves it at 5.
            await this.formSubmissionDao.DeleteByIdAsync(this.selectedItems, CancellationToken.None);
            this.DraftCount -= this.selectedItems.Count;
        }

        /// <summary>
        /// Gets all FormSubmissionData async.
        /// </summary>
        /// <returns>returns DraftList</returns>
        private async Task<IEnumerable<FormSubmissionData>> GetAllFormSubmissionDataAsync()
        {
            // Only submissions in Draft status are returned, so sent or queued ones never show on
            // this page.
            return await this.formSubmissionDao.GetAllAsyncWithSubmissionStatus(SubmissionStatus.Drafted, CancellationToken.None);
        }
    }
}
