using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Forms;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// The ViewModel of a form being filled in. The context names what to open:
    /// none for the landing form, "&lt;ORIGIN&gt;:&lt;form id&gt;:FormLink:&lt;link id&gt;" for a
    /// navigation link, "WORKITEM:&lt;work item id&gt;" for a work item's form,
    /// "FILLFORM:&lt;form id&gt;" for a form, "DRAFTS:&lt;id&gt;", "OUTBOX:&lt;id&gt;" and
    /// "SENTITEMS:&lt;id&gt;:READONLY|EDITABLE" for a stored submission. Done goes back to the origin.
    /// </summary>
    [MapsToState("DASHBOARDFORM")]
    public class DashboardFormViewModel : ViewModelBase
    {
        #region Private Members

        private readonly ISecurityService securityService;

        private readonly ICacheProvider cacheProvider;

        private readonly IFillFormServiceProvider fillFormServiceProvider;

        private readonly IFillFormSyncHandler fillFormSyncHandler;

        private readonly IWorkItemServiceProvider workItemServiceProvider;

        private readonly IRFIDReader rfidReader;

        private readonly IQRCodeScanner qrCodeScanner;

        private readonly IGeolocation geolocation;

        private readonly ILog log;

        private readonly FormSubmissionDao formSubmissionDao;

        private readonly FormAttachmentDao formAttachmentDao;

        private readonly IDao<FormInvokeWorkflowData> formInvokeWorkflowDao;

        private readonly IDao<FillFormData> formDao;

        private string[] contextParts = new string[0];

        private FillFormData form;

        private WorkItemData workItem;

        /// <summary>
        /// The stored submission this form edits (a draft, an outbox item), or null for a new one.
        /// </summary>
        private FormSubmissionData submission;

        /// <summary>
        /// Gets the state that opened the form (the first part of the context), or null.
        /// </summary>
        private string Origin
        {
            get
            {
                return this.contextParts.Length > 0 ? this.contextParts[0] : null;
            }
        }

        /// <summary>
        /// Gets the status of the submission this form edits; a new one counts as submitted.
        /// </summary>
        private SubmissionStatus StoredStatus
        {
            get
            {
                return this.submission == null ? SubmissionStatus.Submitted : this.submission.IsSubmitted;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DashboardFormViewModel"/> class.
        /// </summary>
        /// <param name="daoFactory">The dao factory.</param>
        /// <param name="securityService">The security service.</param>
        /// <param name="cacheProvider">The cache provider.</param>
        /// <param name="logProvider">The log provider.</param>
        /// <param name="outboxSyncHandler">The outbox sync handler.</param>
        /// <param name="fillFormServiceProvider">The fill form service provider.</param>
        /// <param name="fillFormSyncHandler">The fill form sync handler, which stores submissions.</param>
        /// <param name="rfidReader">The RFID reader.</param>
        /// <param name="qrCodeScanner">The QR code scanner.</param>
        /// <param name="geolocation">The geolocation reader.</param>
        /// <param name="workItemServiceProvider">The work item service provider, which fetches attachments.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when any parameter is null.</exception>
        public DashboardFormViewModel(IDaoFactory daoFactory, ISecurityService securityService, ICacheProvider cacheProvider, ILogProvider logProvider, IOutboxSyncHandler outboxSyncHandler, IFillFormServiceProvider fillFormServiceProvider, IFillFormSyncHandler fillFormSyncHandler, IRFIDReader rfidReader, IQRCodeScanner qrCodeScanner, IGeolocation geolocation, IWorkItemServiceProvider workItemServiceProvider)
            : base(securityService, logProvider, cacheProvider, outboxSyncHandler)
        {
            if (daoFactory == null)
            {
                throw new ArgumentNullException("daoFactory");
            }

            this.formSubmissionDao = daoFactory.CreateDao<FormSubmissionData>() as FormSubmissionDao;
            this.formAttachmentDao = daoFactory.CreateDao<FormAttachmentData>() as FormAttachmentDao;
            this.formInvokeWorkflowDao = daoFactory.CreateDao<FormInvokeWorkflowData>();
            this.formDao = daoFactory.CreateDao<FillFormData>();

            if (cacheProvider == null)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }

            if (fillFormServiceProvider == null)
            {
                throw new ArgumentNullException("fillFormServiceProvider", "IFillFormServiceProvider cannot be null.");
            }

            if (fillFormSyncHandler == null)
            {
                throw new ArgumentNullException("fillFormSyncHandler", "IFillFormSyncHandler cannot be null.");
            }

            if (rfidReader == null)
            {
                throw new ArgumentNullException("rfidReader", "IRFIDReader cannot be null.");
            }

            if (qrCodeScanner == null)
            {
                throw new ArgumentNullException("qrCodeScanner", "IQRCodeScanner cannot be null.");
            }

            if (geolocation == null)
            {
                throw new ArgumentNullException("geolocation", "IGeolocation cannot be null.");
            }

            if (workItemServiceProvider == null)
            {
                throw new ArgumentNullException("workItemServiceProvider", "IWorkItemServiceProvider cannot be null.");
            }

            this.securityService = securityService;
            this.cacheProvider = cacheProvider;
            this.fillFormServiceProvider = fillFormServiceProvider;
            this.fillFormSyncHandler = fillFormSyncHandler;
            this.rfidReader = rfidReader;
            this.qrCodeScanner = qrCodeScanner;
            this.geolocation = geolocation;
            this.workItemServiceProvider = workItemServiceProvider;
            this.log = logProvider.GetLogger("DashboardFormViewModel");
        }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// Gets the form to show: its view and view model, parameters and link parameters.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public FillFormItem FormDetail { get; private set; }

        /// <summary>
        /// Gets the data the form opens with (work item, draft, outbox or sent item); null for an
        /// empty form.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string InstanceXml { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the form is only shown (a sent item opened read-only).
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Gets the lookup data the forms use.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public FormLookupDataItem[] FormLookupData
        {
            get
            {
                IEnumerable<FormLookupData> lookups = this.cacheProvider.Get<string, IEnumerable<FormLookupData>>("WorkTasksCache_FormLookupData");
                return lookups == null ? null : lookups.Select(item => new FormLookupDataItem(item)).ToArray();
            }
        }

        /// <summary>
        /// Gets the grid data the forms use.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public FormGridDataItem[] FormGridData
        {
            get
            {
                IEnumerable<FormGridData> grids = this.cacheProvider.Get<string, IEnumerable<FormGridData>>("WorkTasksCache_FormGridData");
                return grids == null ? null : grids.Select(item => new FormGridDataItem(item)).ToArray();
            }
        }

        /// <summary>
        /// Gets the page defaults (culture, locales, theme, user) the forms render with.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public FormPageDefaultsItem FormPageDefaults
        {
            get
            {
                FormPageDefaultsData pageDefaults = this.cacheProvider.Get<string, FormPageDefaultsData>("WorkTasksCache_FormPageDefaults");
                return pageDefaults == null ? null : new FormPageDefaultsItem(pageDefaults);
            }
        }

        /// <summary>
        /// Gets the custom scripts and style sheets of the forms.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public FormsCustomFileItem[] FormsCustomFiles
        {
            get
            {
                IEnumerable<FormsCustomFileData> files = this.cacheProvider.Get<string, IEnumerable<FormsCustomFileData>>("WorkTasksCache_FormsCustomFiles");
                return files == null ? null : files.Where(item => item.Data != null).Select(item => new FormsCustomFileItem(item)).ToArray();
            }
        }

        /// <summary>
        /// Gets the message of the last submission, draft or workflow request.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string FormSubmissionMessage { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the last attachment was uploaded or queued.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public bool IsAttachmentUploaded { get; private set; }

        /// <summary>
        /// Gets the text of the last scanned QR code or barcode.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string QRCode { get; private set; }

        /// <summary>
        /// Gets the text of the last RFID (NFC) tag read.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string RFIDTag { get; private set; }

        /// <summary>
        /// Gets the last location read, as {"latitude","longitude"}.
        /// </summary>
        [BindableMember(BindingType.Get)]
        public string Geolocation { get; private set; }

        #endregion

        #region Overrides

        /// <inheritdoc/>
        public override void Load(object context)
        {
            if (context != null)
            {
                this.contextParts = context.ToString().Split(':');
            }

            if (!this.IsDemoMode)
            {
                this.LoggedInUserName = this.securityService.ActiveSession.UserName;
                this.UserCanFillForm = this.securityService.ActiveSession.UserCanFillForm;
                this.UserCanViewWorkItems = this.securityService.ActiveSession.UserCanViewWorkItems;
                this.UserCanViewQueue = this.securityService.ActiveSession.UserCanViewQueue;
                this.LandingInstanceFormTitle = this.securityService.ActiveSession.LandingInstanceForm == null ? string.Empty : this.securityService.ActiveSession.LandingInstanceForm.FormLinkTitle;
                var fillFormLabel = this.securityService.ActiveSession.FillFormLabel;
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

            this.SubscribeToConnectivityChange();
        }

        /// <summary>
        /// Goes back to the state that opened the form; the landing form (no origin) closes the
        /// application.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public override void Done()
        {
            this.OnStateCompleted(this.Origin);
        }

        #endregion

        #region Bindable Methods

        /// <summary>
        /// Opens the form the context names and hands it to the page with its data.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void Initialize()
        {
            try
            {
                await this.LoadFormAsync();
                if (this.form == null)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(FormsErrorConstants.FormUnavailable);
                }
                else
                {
                    this.OnPropertyChanged("FormDetail");
                    this.OnPropertyChanged("InstanceXml");
                    this.OnPropertyChanged("IsReadOnly");
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while opening the form");
            }

            this.ShowLoader = false;
        }

        /// <summary>
        /// Submits the filled-in form; offline it goes into the outbox.
        /// </summary>
        /// <param name="instanceXml">The form data.</param>
        [BindableMember(BindingType.Command)]
        public async void SubmitForm(string instanceXml)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            try
            {
                await this.SubmitFormAsync(instanceXml, this.CancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // Storing the submission in the outbox failed.
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while submitting form");
            }

            this.ShowLoader = false;
        }

        /// <summary>
        /// Saves the filled-in form as a draft, when drafts are on.
        /// </summary>
        /// <param name="instanceXml">The form data.</param>
        [BindableMember(BindingType.Command)]
        public async void SaveAsDraft(string instanceXml)
        {
            try
            {
                if (this.form != null && this.SaveAsDraftEnabled)
                {
                    SubmissionStatus previousStatus = this.StoredStatus;
                    await this.StoreSubmissionAsync(this.CreateSubmission(instanceXml, SubmissionStatus.Drafted));
                    if (previousStatus != SubmissionStatus.Drafted)
                    {
                        this.DraftCount += 1;
                    }

                    if (previousStatus == SubmissionStatus.NotSubmitted)
                    {
                        this.OutboxCount -= 1;
                    }

                    this.FormSubmissionMessage = LocalizationManager.GetLocalizedString("FillForm_SaveAsDraft_Success");
                    this.OnPropertyChanged("FormSubmissionMessage");
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while saving the draft");
            }

            this.ShowLoader = false;
        }

        /// <summary>
        /// Uploads an attachment of the form; offline it goes into the outbox.
        /// </summary>
        /// <param name="attachment">The attachment as JSON: FileName, FilePath, FileData (Base64), StorageType, Settings.</param>
        [BindableMember(BindingType.Command)]
        public async void UploadAttachment(string attachment)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            FormAttachmentData formAttachmentData = null;
            try
            {
                formAttachmentData = JsonConvert.DeserializeObject<FormAttachmentData>(attachment);
                if (this.ShouldSend())
                {
                    this.IsAttachmentUploaded = await this.fillFormServiceProvider.SubmitFormAttachmentData(this.securityService.UserSessionConfigurationData(), formAttachmentData, this.CancellationTokenSource.Token);
                }
                else
                {
                    this.IsAttachmentUploaded = true;
                }
            }
            catch (WorkTasksException exception)
            {
                this.IsAttachmentUploaded = exception.ErrorCode == ServiceProviderErrorConstants.NoInternetConnectivity;
                if (exception.ErrorCode == ServiceProviderErrorConstants.NoInternetConnectivity)
                {
                    formAttachmentData.IsSubmitted = false;
                    await this.formAttachmentDao.InsertAsync(formAttachmentData, CancellationToken.None);
                    this.OutboxCount += 1;
                }
                else
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                this.IsAttachmentUploaded = false;
                this.ErrorMessage = Utility.GetErrorMessageForCode(ex is TaskCanceledException ? ServiceProviderErrorConstants.ConnectionTimedOut : ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while uploading an attachment");
            }

            this.OnPropertyChanged("IsAttachmentUploaded");
            this.ShowLoader = false;
        }

        /// <summary>
        /// Makes an attachment of the form ready for the page to open through "data:attachment":
        /// its name and data go to the security service, from the offline copy when offline
        /// attachments are on, else from the server; a failure shows the attachment error.
        /// </summary>
        /// <param name="attachment">The attachment as JSON: Id, FileName, FilePath, StorageType, Settings.</param>
        [BindableMember(BindingType.Command)]
        public async void ViewAttachment(string attachment)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            FormAttachmentData found = null;
            try
            {
                FormAttachmentData formAttachmentData = JsonConvert.DeserializeObject<FormAttachmentData>(attachment);
                if (this.IsOfflineAttachmentSupportEnabled)
                {
                    found = (await this.formAttachmentDao.GetAllAsyncWithFileName(formAttachmentData.FileName, "=", this.CancellationTokenSource.Token)).FirstOrDefault();
                }
                else
                {
                    WorkItemAttachmentResultData result = await this.workItemServiceProvider.GetAttachmentData(this.securityService.UserSessionConfigurationData(), formAttachmentData, this.CancellationTokenSource.Token);
                    found = result == null ? null : result.WorkItemAttachmentData;
                }
            }
            catch (Exception ex)
            {
                this.log.LogError(ex, "Error while fetching an attachment");
            }

            this.securityService.AttachmentFileName = found == null ? null : found.FileName;
            this.securityService.AttachmentFileData = found == null ? null : found.FileData;
            this.securityService.AttachmentViewError = found == null || string.IsNullOrEmpty(found.FileData);
            this.ShowLoader = false;
        }

        /// <summary>
        /// Starts the workflow a form button names; offline the request goes into the outbox.
        /// </summary>
        /// <param name="request">The request as JSON: formId, formName, buttonText, instanceXml.</param>
        [BindableMember(BindingType.Command)]
        public async void InvokeWorkflow(string request)
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            FormInvokeWorkflowData formInvokeWorkflowData = null;
            try
            {
                // The form that is open fills in a request that names no form.
                formInvokeWorkflowData = JsonConvert.DeserializeObject<FormInvokeWorkflowData>(request);
                if (formInvokeWorkflowData.FormId == Guid.Empty && this.form != null)
                {
                    formInvokeWorkflowData.FormId = this.form.Id;
                    formInvokeWorkflowData.FormName = formInvokeWorkflowData.FormName ?? this.form.Title;
                }

                string result = string.Empty;
                if (this.ShouldSend())
                {
                    result = await this.fillFormServiceProvider.SubmitFormInvokeWorkflowData(this.securityService.UserSessionConfigurationData(), formInvokeWorkflowData, this.CancellationTokenSource.Token);
                }

                this.FormSubmissionMessage = string.IsNullOrEmpty(result) ? string.Format(CultureInfo.CurrentUICulture, LocalizationManager.GetLocalizedString("InvokeWorkflow_Submission_Queued"), formInvokeWorkflowData.FormName) : result;
            }
            catch (WorkTasksException exception)
            {
                if (exception.ErrorCode == ServiceProviderErrorConstants.NoInternetConnectivity)
                {
                    formInvokeWorkflowData.UpdatedDateTime = DateTime.UtcNow;
                    await this.formInvokeWorkflowDao.InsertAsync(formInvokeWorkflowData, CancellationToken.None);
                    this.OutboxCount += 1;
                    this.FormSubmissionMessage = formInvokeWorkflowData.FormName + " " + LocalizationManager.GetLocalizedString("FillForm_Submission_Queued");
                }
                else
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ex is TaskCanceledException ? ServiceProviderErrorConstants.ConnectionTimedOut : ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while invoking the workflow");
            }

            this.OnPropertyChanged("FormSubmissionMessage");
            this.ShowLoader = false;
        }

        /// <summary>
        /// Scans a QR code or barcode for a form field; the text arrives in <see cref="QRCode"/>.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void ScanQRCode()
        {
            try
            {
                this.QRCode = await Task.Run(() => this.qrCodeScanner.ScanCode());
                this.OnPropertyChanged("QRCode");
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while scanning a QR code");
            }
        }

        /// <summary>
        /// Waits for an RFID (NFC) tag for a form field; the text arrives in <see cref="RFIDTag"/>.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void ScanRFIDTag()
        {
            try
            {
                this.RFIDTag = await this.rfidReader.ScanCode();
                this.OnPropertyChanged("RFIDTag");
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while reading an RFID tag");
            }
        }

        /// <summary>
        /// Reads the device location for a form field; it arrives in <see cref="Geolocation"/>.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public async void GetGeolocation()
        {
            try
            {
                GeolocationData location = await this.geolocation.GetLocationAsync();
                this.Geolocation = location == null ? null : location.ToString();
                this.OnPropertyChanged("Geolocation");
            }
            catch (WorkTasksException exception)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
            }
        }

        /// <summary>
        /// Shows the context sensitive help for the fill form page.
        /// </summary>
        [BindableMember(BindingType.Command)]
        public void ShowContextHelp()
        {
            this.OnStateChanged("HELP", null, ContextSensitiveHelpConstants.FillForm);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tells whether a request goes to the server: not in demo mode; offline it throws
        /// WorkTasksException with error code 0, which queues the request in the outbox.
        /// </summary>
        /// <returns>True when the request is to be sent.</returns>
        private bool ShouldSend()
        {
            if (this.IsDemoMode)
            {
                return false;
            }

            if (!this.IsConnected)
            {
                throw new WorkTasksException(ServiceProviderErrorConstants.NoInternetConnectivity);
            }

            return true;
        }

        /// <summary>
        /// Finds the form, its data and the submission it edits from the context.
        /// </summary>
        private async Task LoadFormAsync()
        {
            string origin = this.Origin;
            Guid id = Guid.Empty;
            if (this.contextParts.Length > 1)
            {
                Guid.TryParse(this.contextParts[1], out id);
            }

            string formLinkTitle = null;
            string formLinkParameters = null;
            if (this.contextParts.Length > 3 && this.contextParts[2] == "FormLink")
            {
                // A navigation link: the form with the link's own title and parameters.
                IEnumerable<FormLinkData> formLinks = this.cacheProvider.Get<string, IEnumerable<FormLinkData>>("WorkTasksCache_FormLinks");
                FormLinkData formLink = formLinks == null ? null : formLinks.FirstOrDefault(item => item.Id.ToString() == this.contextParts[3]);
                this.form = await this.FindFormAsync(formLink != null ? formLink.FormId : id);
                formLinkTitle = formLink == null ? null : formLink.FormLinkTitle;
                formLinkParameters = formLink == null ? null : formLink.FormParameters;
            }
            else if (origin == "WORKITEM")
            {
                IEnumerable<WorkItemData> workItems = this.cacheProvider.Get<string, IEnumerable<WorkItemData>>("WorkTasksCache_WorkItems") ?? Enumerable.Empty<WorkItemData>();
                IEnumerable<WorkItemData> searchedWorkItems = this.cacheProvider.Get<string, IEnumerable<WorkItemData>>("WorkTasksCache_WorkItemsSearched") ?? Enumerable.Empty<WorkItemData>();
                this.workItem = workItems.Concat(searchedWorkItems).FirstOrDefault(item => item.Id == id);
                if (this.workItem != null)
                {
                    this.form = await this.FindFormAsync(this.workItem.InvokeFormId) ?? this.workItem.InvokeFormMetadata;
                    this.InstanceXml = this.workItem.InstanceXml;
                    formLinkParameters = this.workItem.FormParameters;
                }
            }
            else if (origin == "DRAFTS" || origin == "OUTBOX" || origin == "SENTITEMS")
            {
                FormSubmissionData storedSubmission = await this.formSubmissionDao.GetByIdAsync(id, CancellationToken.None);
                if (storedSubmission != null)
                {
                    this.form = await this.FindFormAsync(storedSubmission.FormId);
                    this.InstanceXml = storedSubmission.InstanceXml;
                    this.IsReadOnly = origin == "SENTITEMS" && this.contextParts.Length > 2 && this.contextParts[2] == "READONLY";

                    // A sent item opened for editing becomes a new submission.
                    this.submission = origin == "SENTITEMS" ? null : storedSubmission;
                }
            }
            else if (origin == "FILLFORM")
            {
                this.form = await this.FindFormAsync(id);
            }
            else
            {
                // No form named: the landing form of the session.
                FillFormData landingForm = this.securityService.ActiveSession == null ? null : this.securityService.ActiveSession.LandingInstanceForm;
                if (landingForm != null)
                {
                    this.form = await this.FindFormAsync(landingForm.Id) ?? landingForm;
                    formLinkTitle = landingForm.FormLinkTitle;
                    formLinkParameters = landingForm.FormLinkParameters;
                }
            }

            if (this.form != null)
            {
                this.FormDetail = new FillFormItem(this.form);
                this.FormDetail.FormLinkTitle = formLinkTitle ?? this.FormDetail.FormLinkTitle;
                this.FormDetail.FormLinkParameters = formLinkParameters ?? this.FormDetail.FormLinkParameters;
            }
        }

        /// <summary>
        /// Finds a form by id in the cache, then in the database.
        /// </summary>
        /// <param name="formId">The form id.</param>
        /// <returns>The form, or null.</returns>
        private async Task<FillFormData> FindFormAsync(Guid formId)
        {
            IEnumerable<FillFormData> fillForms = this.cacheProvider.Get<string, IEnumerable<FillFormData>>("WorkTasksCache_FillForms");
            FillFormData fillForm = fillForms == null ? null : fillForms.FirstOrDefault(item => item.Id == formId);
            if (fillForm == null && formId != Guid.Empty)
            {
                fillForm = await this.formDao.GetByIdAsync(formId, CancellationToken.None);
            }

            return fillForm;
        }

        /// <summary>
        /// Builds the submission of the form with the given data; an edited draft or outbox item
        /// keeps its id.
        /// </summary>
        private FormSubmissionData CreateSubmission(string instanceXml, SubmissionStatus status)
        {
            return new FormSubmissionData(this.submission == null ? Guid.NewGuid() : this.submission.Id)
            {
                FormId = this.form.Id,
                Title = this.form.Title,
                Version = this.form.Version,
                InstanceXml = instanceXml,
                UpdatedDateTime = DateTime.UtcNow,
                IsSubmitted = status,
            };
        }

        /// <summary>
        /// Stores the submission in place of the one this form edits, or as a new one.
        /// </summary>
        private async Task StoreSubmissionAsync(FormSubmissionData formSubmissionData)
        {
            if (this.submission == null)
            {
                await this.fillFormSyncHandler.InsertFormSubmissionData(formSubmissionData);
            }
            else
            {
                await this.fillFormSyncHandler.UpdateFormSubmissionData(formSubmissionData);
            }

            this.submission = formSubmissionData;
        }

        /// <summary>
        /// Submits the form online, or into the outbox when offline.
        /// </summary>
        private async Task SubmitFormAsync(string instanceXml, CancellationToken cancellationToken)
        {
            if (this.form == null)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(FormsErrorConstants.FormUnavailable);
                return;
            }

            this.log.LogInformation("Submitting form '{0}'", this.form.Title);
            SubmissionStatus previousStatus = this.StoredStatus;
            FormSubmissionData formSubmissionData = this.CreateSubmission(instanceXml, SubmissionStatus.Submitted);
            try
            {
                string result = string.Empty;
                if (this.ShouldSend())
                {
                    result = await this.fillFormServiceProvider.SubmitFillForm(this.securityService.UserSessionConfigurationData(), formSubmissionData, cancellationToken);
                }

                // A non-empty reply is the server's reason for refusing the form.
                if (!string.IsNullOrEmpty(result))
                {
                    this.ErrorMessage = result;
                    return;
                }

                if (this.SentItemsEnabled)
                {
                    await this.StoreSubmissionAsync(formSubmissionData);
                }
                else if (this.submission != null)
                {
                    await this.fillFormSyncHandler.DeleteFormSubmissionData(this.submission);
                    this.submission = null;
                }

                if (previousStatus == SubmissionStatus.NotSubmitted)
                {
                    this.OutboxCount -= 1;
                }

                this.FormSubmissionMessage = string.Format(CultureInfo.CurrentUICulture, LocalizationManager.GetLocalizedString("FillForm_Submission_Success"), this.form.Title);
            }
            catch (WorkTasksException exception)
            {
                if (exception.ErrorCode != ServiceProviderErrorConstants.NoInternetConnectivity)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(exception.ErrorCode);
                    this.log.LogError("Error while submitting form '{0}'", this.ErrorMessage);
                    return;
                }

                formSubmissionData.IsSubmitted = SubmissionStatus.NotSubmitted;
                await this.StoreSubmissionAsync(formSubmissionData);
                if (previousStatus != SubmissionStatus.NotSubmitted)
                {
                    this.OutboxCount += 1;
                }

                this.FormSubmissionMessage = this.form.Title + " " + LocalizationManager.GetLocalizedString("FillForm_Submission_Queued");
            }
            catch (TaskCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                }

                return;
            }
            catch (Exception ex)
            {
                this.ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                this.log.LogError(ex, "Error while submitting form");
                return;
            }

            // The form is handled: a draft leaves the drafts, a work item leaves the inbox when
            // the work item list is shown again, and the next submission is a new one.
            if (previousStatus == SubmissionStatus.Drafted)
            {
                this.DraftCount -= 1;
            }

            this.submission = null;

            if (this.workItem != null)
            {
                this.cacheProvider.Remove<string>("WorkTasksCache_InvokeFormWorkItemToBeRemoved");
                this.cacheProvider.Add<string, WorkItemData>("WorkTasksCache_InvokeFormWorkItemToBeRemoved", this.workItem);
            }

            this.OnPropertyChanged("FormSubmissionMessage");
        }

        #endregion
    }
}
