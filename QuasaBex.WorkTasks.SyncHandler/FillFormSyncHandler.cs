namespace QuasaBex.WorkTasks.SyncHandler
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using QuasaBex.WorkTasks.Dal.Dao;
    using QuasaBex.WorkTasks.Framework.Configuration;
    using QuasaBex.WorkTasks.Framework.Interfaces;
    using QuasaBex.WorkTasks.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.Log;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using QuasaBex.WorkTasks.Interfaces.Sync;

    /// <summary>
    /// Fill form sync handler implementation class: brings the forms with their views, lookups,
    /// grids, page defaults, custom files and navigation links from the server into the database
    /// and the cache, keeps the submissions, and sends the outbox (attachments, workflow calls and
    /// forms).
    /// </summary>
    public class FillFormSyncHandler : IFillFormSyncHandler
    {
        /// <summary>
        /// The security service
        /// </summary>
        private ISecurityService securityService;

        /// <summary>
        /// The fill form service provider
        /// </summary>
        private IFillFormServiceProvider fillFormServiceProvider;

        private ICacheProvider cacheProvider;
        private ICryptographyProvider cryptographyProvider;
        private ILog log;

        /// <summary>
        /// The DAOs come from the factory in the constructor and are owned by this handler:
        /// Dispose disposes them.
        /// </summary>
        private IDao<FillFormData> formDao;
        private IDao<FormLookupData> formLookupDao;
        private IDao<FormGridData> formGridDao;
        private IDao<FormLinkData> formLinkDao;
        private IDao<FormPageDefaultsData> formPageDefaultsDao;
        private IDao<FormsCustomFileData> formsCustomFileDao;
        private IDao<FormSubmissionData> formSubmissionDao;
        private IDao<FormAttachmentData> formAttachmentDao;
        private IDao<FormInvokeWorkflowData> formInvokeWorkflowDao;

        /// <summary>
        /// Initializes a new instance of the <see cref="FillFormSyncHandler" /> class.
        /// Constructor with dependencies.
        /// </summary>
        /// <param name="daoFactory">IDao factory for the form data.</param>
        /// <param name="securityService">The security service.</param>
        /// <param name="fillFormServiceProvider">The fill form service provider.</param>
        /// <param name="cacheProvider">Representing a cache provider.</param>
        /// <param name="cryptographyProvider">Encrypts the submissions before they are stored.</param>
        /// <param name="logProvider">Representing a log provider.</param>
        /// <exception cref="ArgumentNullException">A dependency is null.</exception>
        public FillFormSyncHandler(IDaoFactory daoFactory, ISecurityService securityService, IFillFormServiceProvider fillFormServiceProvider, ICacheProvider cacheProvider, ICryptographyProvider cryptographyProvider, ILogProvider logProvider)
        {
            if (null == daoFactory)
            {
                throw new ArgumentNullException("daoFactory");
            }

            this.formDao = daoFactory.CreateDao<FillFormData>();
            this.formLookupDao = daoFactory.CreateDao<FormLookupData>();
            this.formGridDao = daoFactory.CreateDao<FormGridData>();
            this.formLinkDao = daoFactory.CreateDao<FormLinkData>();
            this.formPageDefaultsDao = daoFactory.CreateDao<FormPageDefaultsData>();
            this.formsCustomFileDao = daoFactory.CreateDao<FormsCustomFileData>();
            this.formSubmissionDao = daoFactory.CreateDao<FormSubmissionData>();
            this.formAttachmentDao = daoFactory.CreateDao<FormAttachmentData>();
            this.formInvokeWorkflowDao = daoFactory.CreateDao<FormInvokeWorkflowData>();

            if (null == securityService)
            {
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            }
            else
            {
                this.securityService = securityService;
            }
            if (null == fillFormServiceProvider)
            {
                throw new ArgumentNullException("fillFormServiceProvider", "IFillFormServiceProvider cannot be null.");
            }
            else
            {
                this.fillFormServiceProvider = fillFormServiceProvider;
            }
            if (null == cacheProvider)
            {
                throw new ArgumentNullException("cacheProvider", "ICacheProvider cannot be null.");
            }
            else
            {
                this.cacheProvider = cacheProvider;
            }
            if (null == cryptographyProvider)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }
            else
            {
                this.cryptographyProvider = cryptographyProvider;
            }
            if (null == logProvider)
            {
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            }
            else
            {
                this.log = logProvider.GetLogger("FillFormSyncHandler");
            }
        }

        /// <summary>
        /// Syncs the forms the user may fill and the forms the work items invoke: their views, the
        /// lookups and grids they use (a stored one whose hash the server still knows is kept), the
        /// page defaults, the landing form, the caption of the list, the custom files and the
        /// navigation links. Forms, lookups and grids no longer used are removed. The progress
        /// delta is reported once with the number of forms, lookups and grids, the percentage once
        /// for each. In demo mode nothing is asked of the server; the stored (demo) forms are
        /// handed on to the cache.
        /// </summary>
        /// <param name="invokeFormsForSync">The forms the synced work items invoke.</param>
        /// <param name="callbackActionForUpdatingProgressDelta">Takes the number of steps.</param>
        /// <param name="callbackActionForUpdatingSyncPercentage">Called after each step.</param>
        /// <param name="callbackActionForUpdatingSyncMessage">Takes the resource key of the step's message.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task SyncFillForms(IEnumerable<FillFormData> invokeFormsForSync, Action<int> callbackActionForUpdatingProgressDelta, Action callbackActionForUpdatingSyncPercentage, Action<string> callbackActionForUpdatingSyncMessage, CancellationToken cancellationToken)
        {
            if (this.securityService.IsDemoMode())
            {
                this.SetCached<IEnumerable<FillFormData>>(CacheKeys.FillForms, await this.formDao.GetAllAsync(cancellationToken));
                return;
            }

            // Every form call needs the fill form right at the server.
            IUserSession session = this.securityService.ActiveSession;
            if (session == null || !session.UserCanFillForm)
            {
                return;
            }

            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            ReportMessage(callbackActionForUpdatingSyncMessage, "ModalDialog_Title_SyncingFormsMessage");
            this.log.LogInformation("Getting fill form list from server {0}", configurationData.ServerPath);
            FillFormMetadata metadata = await this.fillFormServiceProvider.GetFillFormsAsync(configurationData, cancellationToken);

            List<FillFormData> forms = CollectForms(metadata.FillFormData, invokeFormsForSync, metadata.LandingInstanceForm);
            List<FormLookupData> lookups = FormLookupData.Distinct(forms.Where(form => form.LookupMetadata != null).SelectMany(form => form.LookupMetadata)).ToList();
            List<FormGridData> grids = DistinctGrids(forms.Where(form => form.DataGridMetadata != null).SelectMany(form => form.DataGridMetadata));

            int stepCount = forms.Count + lookups.Count + grids.Count;
            if (stepCount > 0 && null != callbackActionForUpdatingProgressDelta)
            {
                callbackActionForUpdatingProgressDelta(stepCount);
            }

            await this.GetViewsAsync(configurationData, forms, callbackActionForUpdatingSyncPercentage, cancellationToken);
            await this.UpdateFillFormsInDatabaseAndCache(forms, cancellationToken);
            await this.UpdateFormPageDefaultsToDatabaseAndCache(metadata.FormPageDefaultsData, cancellationToken);
            this.securityService.UpdateLandingInstanceForm(metadata.LandingInstanceForm);
            if (!string.IsNullOrEmpty(metadata.FillFormLabel))
            {
                this.securityService.UpdateFillFormLabel(metadata.FillFormLabel);
            }

            ReportMessage(callbackActionForUpdatingSyncMessage, "ModalDialog_Title_SyncingLookupMessage");
            await this.SyncLookupsAsync(configurationData, lookups, true, callbackActionForUpdatingSyncPercentage, cancellationToken);
            await this.SyncGridsAsync(configurationData, grids, await this.formGridDao.GetAllAsync(cancellationToken), true, callbackActionForUpdatingSyncPercentage, cancellationToken);

            ReportMessage(callbackActionForUpdatingSyncMessage, "ModalDialog_Title_SyncingCustomFiles");
            var customFiles = new List<FormsCustomFileData>();
            customFiles.AddRange(await this.fillFormServiceProvider.GetFormsCustomJavaScriptFiles(configurationData, cancellationToken) ?? Enumerable.Empty<FormsCustomFileData>());
            FormsCustomFileData jqueryFile = await this.fillFormServiceProvider.GetFormsCustomJqueryFiles(configurationData, cancellationToken);
            if (null != jqueryFile)
            {
                customFiles.Add(jqueryFile);
            }

            customFiles.AddRange(await this.fillFormServiceProvider.GetFormsCustomStyleSheets(configurationData, cancellationToken) ?? Enumerable.Empty<FormsCustomFileData>());
            await this.UpdateFormCustomFilesToDatabaseAndCache(customFiles, cancellationToken);

            IEnumerable<FormLinkData> formLinks = await this.fillFormServiceProvider.GetFormLinksAsync(configurationData, cancellationToken);
            List<FormLinkData> formLinkList = formLinks == null ? new List<FormLinkData>() : formLinks.ToList();
            await this.formLinkDao.DeleteAllAsync(cancellationToken);
            if (formLinkList.Any())
            {
                await this.formLinkDao.InsertAsync(formLinkList, cancellationToken);
            }

            this.SetCached<IEnumerable<FormLinkData>>(CacheKeys.FormLinks, formLinkList);
            this.log.LogInformation("{0} forms, {1} lookups and {2} grids synced", forms.Count, lookups.Count, grids.Count);
        }

        /// <summary>
        /// Syncs the forms invoked by work items newer than the last sync, with their lookups and
        /// grids, adding them to the stored and cached forms (nothing is removed). Reports no
        /// progress.
        /// </summary>
        /// <param name="invokeFormsForSync">The forms to sync.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task SyncDeltaInvokeForms(IEnumerable<FillFormData> invokeFormsForSync, CancellationToken cancellationToken)
        {
            List<FillFormData> forms = CollectForms(null, invokeFormsForSync, null);
            IUserSession session = this.securityService.ActiveSession;
            if (!forms.Any() || this.securityService.IsDemoMode() || session == null || !session.UserCanFillForm)
            {
                return;
            }

            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            await this.GetViewsAsync(configurationData, forms, null, cancellationToken);

            // The forms replace their stored rows; the other stored forms stay.
            await this.formDao.DeleteByIdAsync(forms.Select(form => form.Id).ToList(), cancellationToken);
            await this.formDao.InsertAsync(forms, cancellationToken);
            IEnumerable<FillFormData> cachedForms = this.cacheProvider.Get<string, IEnumerable<FillFormData>>(CacheKeys.FillForms) ?? Enumerable.Empty<FillFormData>();
            this.SetCached<IEnumerable<FillFormData>>(CacheKeys.FillForms, cachedForms.Where(cached => forms.All(form => form.Id != cached.Id)).Concat(forms).ToList());

            await this.SyncLookupsAsync(configurationData, FormLookupData.Distinct(forms.Where(form => form.LookupMetadata != null).SelectMany(form => form.LookupMetadata)).ToList(), false, null, cancellationToken);
            await this.SyncGridsAsync(configurationData, DistinctGrids(forms.Where(form => form.DataGridMetadata != null).SelectMany(form => form.DataGridMetadata)), await this.formGridDao.GetAllAsync(cancellationToken), false, null, cancellationToken);
        }

        /// <summary>
        /// Sends the forms of the outbox that are not in conflict. A sent form becomes a sent item
        /// (or is removed when sent items are off); one the server refuses with a message stays in
        /// the outbox marked as in conflict, with the message. Other errors stop the sending.
        /// </summary>
        /// <returns>A Task.</returns>
        public async Task SubmitOutboxFillFormsAsync()
        {
            IList<FormSubmissionData> pendingForms = await ((FormSubmissionDao)this.formSubmissionDao).GetAllAsyncForOutbox(CancellationToken.None);
            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            int submittedCount = 0;
            try
            {
                foreach (FormSubmissionData pendingForm in pendingForms.Where(form => !form.ItemInConflict))
                {
                    // The outbox list holds a few columns only; the whole row is read to send it.
                    FormSubmissionData formSubmission = await this.formSubmissionDao.GetByIdAsync(pendingForm.Id, CancellationToken.None);
                    if (null == formSubmission)
                    {
                        continue;
                    }

                    string reply = await this.fillFormServiceProvider.SubmitFillForm(configurationData, formSubmission, CancellationToken.None);
                    if (string.IsNullOrEmpty(reply))
                    {
                        submittedCount++;
                        if (this.securityService.IsSentItemsEnabled())
                        {
                            formSubmission.IsSubmitted = SubmissionStatus.Submitted;
                            formSubmission.UpdatedDateTime = DateTime.UtcNow;
                            await this.formSubmissionDao.UpdateAsync(formSubmission.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
                        }
                        else
                        {
                            await this.formSubmissionDao.DeleteByIdAsync(formSubmission.Id, CancellationToken.None);
                        }
                    }
                    else
                    {
                        this.log.LogInformation("Form '{0}' is in conflict: {1}", formSubmission.Title, reply);
                        formSubmission.ItemInConflict = true;
                        formSubmission.ErrorMessage = reply;
                        await this.formSubmissionDao.UpdateAsync(formSubmission.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
                    }
                }
            }
            finally
            {
                DecreaseOutboxCount(this.cacheProvider, submittedCount);
            }
        }

        /// <summary>
        /// Replaces the stored forms and the cached ones with the given list.
        /// </summary>
        /// <param name="fillFormList">The forms.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateFillFormsInDatabaseAndCache(IEnumerable<FillFormData> fillFormList, CancellationToken cancellationToken)
        {
            List<FillFormData> forms = fillFormList == null ? new List<FillFormData>() : fillFormList.ToList();
            await this.formDao.DeleteAllAsync(cancellationToken);
            if (forms.Any())
            {
                await this.formDao.InsertAsync(forms, cancellationToken);
            }

            this.SetCached<IEnumerable<FillFormData>>(CacheKeys.FillForms, forms);
        }

        /// <summary>
        /// Replaces the stored page defaults and the cached ones; null leaves none.
        /// </summary>
        /// <param name="formPageDefaultsData">The page defaults.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateFormPageDefaultsToDatabaseAndCache(FormPageDefaultsData formPageDefaultsData, CancellationToken cancellationToken)
        {
            await this.formPageDefaultsDao.DeleteAllAsync(cancellationToken);
            if (null != formPageDefaultsData)
            {
                await this.formPageDefaultsDao.InsertAsync(new List<FormPageDefaultsData> { formPageDefaultsData }, cancellationToken);
            }

            this.SetCached(CacheKeys.FormPageDefaults, formPageDefaultsData);
        }

        /// <summary>
        /// Replaces the stored custom files (scripts and style sheets) and the cached ones.
        /// </summary>
        /// <param name="files">The files.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateFormCustomFilesToDatabaseAndCache(List<FormsCustomFileData> files, CancellationToken cancellationToken)
        {
            List<FormsCustomFileData> customFiles = files ?? new List<FormsCustomFileData>();
            await this.formsCustomFileDao.DeleteAllAsync(cancellationToken);
            if (customFiles.Any())
            {
                await this.formsCustomFileDao.InsertAsync(customFiles, cancellationToken);
            }

            this.SetCached<IEnumerable<FormsCustomFileData>>(CacheKeys.FormsCustomFiles, customFiles);
        }

        /// <summary>
        /// Sends the attachments and the workflow calls of the outbox, the first step of the outbox
        /// sync. A sent attachment is marked as submitted; a sent workflow call leaves the outbox.
        /// A workflow call the server refuses stays in the outbox in conflict.
        /// Other errors stop the sending.
        /// </summary>
        /// <returns>A Task.</returns>
        public async Task SubmitPendingFormData()
        {
            ConfigurationData configurationData = this.securityService.UserSessionConfigurationData();
            int submittedCount = 0;
            try
            {
                IList<FormAttachmentData> pendingAttachments = await ((FormAttachmentDao)this.formAttachmentDao).GetAllAsyncForOutbox(CancellationToken.None);
                foreach (FormAttachmentData attachment in pendingAttachments.Where(item => !item.ItemInConflict))
                {
                    if (await this.fillFormServiceProvider.SubmitFormAttachmentData(configurationData, attachment, CancellationToken.None))
                    {
                        attachment.IsSubmitted = true;
                        await this.formAttachmentDao.UpdateAsync(attachment, CancellationToken.None);
                        submittedCount++;
                    }
                }

                IList<FormInvokeWorkflowData> pendingWorkflowCalls = await this.formInvokeWorkflowDao.GetAllAsync(CancellationToken.None);
                foreach (FormInvokeWorkflowData workflowCall in pendingWorkflowCalls.Where(item => !item.ItemInConflict))
                {
                    string reply = null;
                    try
                    {
                        // The server's text for a started workflow comes back; a refusal is thrown with its code.
                        await this.fillFormServiceProvider.SubmitFormInvokeWorkflowData(configurationData, workflowCall, CancellationToken.None);
                    }
                    catch (WorkTasksException exception) when (exception.ErrorCode != (int)ErrorCode.NotConnected && exception.ErrorCode != (int)ErrorCode.UnknownErrorOccured)
                    {
                        reply = exception.Message;
                    }

                    if (string.IsNullOrEmpty(reply))
                    {
                        await this.formInvokeWorkflowDao.DeleteByIdAsync(workflowCall.Id, CancellationToken.None);
                        submittedCount++;
                    }
                    else
                    {
                        workflowCall.ItemInConflict = true;
                        workflowCall.ErrorMessage = reply;
                        await this.formInvokeWorkflowDao.UpdateAsync(workflowCall, CancellationToken.None);
                    }
                }
            }
            finally
            {
                DecreaseOutboxCount(this.cacheProvider, submittedCount);
            }
        }

        /// <summary>
        /// Gets one grid again from the server; an unchanged grid (same hash) stays as stored.
        /// </summary>
        /// <param name="gridConfigurationName">The name of the grid.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>true when the grid is stored.</returns>
        public async Task<bool> UpdateFormGridData(string gridConfigurationName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(gridConfigurationName))
            {
                return false;
            }

            IList<FormGridData> storedGrids = await this.formGridDao.GetAllAsync(cancellationToken);
            FormGridData storedGrid = storedGrids.FirstOrDefault(grid => grid.Name == gridConfigurationName);
            var grids = new List<FormGridData> { new FormGridData { Name = gridConfigurationName, ExtendedInformationEnabled = storedGrid != null && storedGrid.ExtendedInformationEnabled } };
            await this.SyncGridsAsync(this.securityService.UserSessionConfigurationData(), grids, storedGrids, false, null, cancellationToken);

            IEnumerable<FormGridData> cachedGrids = this.cacheProvider.Get<string, IEnumerable<FormGridData>>(CacheKeys.FormGridData);
            return cachedGrids != null && cachedGrids.Any(grid => grid.Name == gridConfigurationName);
        }

        /// <summary>
        /// Stores a new submission (form, draft); it is encrypted like every stored submission.
        /// </summary>
        /// <param name="formSubmissionData">The submission.</param>
        /// <returns>A Task.</returns>
        public async Task InsertFormSubmissionData(FormSubmissionData formSubmissionData)
        {
            await this.formSubmissionDao.InsertAsync(formSubmissionData.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
        }

        /// <summary>
        /// Stores the changes of a submission.
        /// </summary>
        /// <param name="formSubmissionData">The submission.</param>
        /// <returns>A Task.</returns>
        public async Task UpdateFormSubmissionData(FormSubmissionData formSubmissionData)
        {
            await this.formSubmissionDao.UpdateAsync(formSubmissionData.CloneAndEncrypt(this.cryptographyProvider), CancellationToken.None);
        }

        /// <summary>
        /// Removes a submission.
        /// </summary>
        /// <param name="formSubmissionData">The submission.</param>
        /// <returns>A Task.</returns>
        public async Task DeleteFormSubmissionData(FormSubmissionData formSubmissionData)
        {
            await this.formSubmissionDao.DeleteByIdAsync(formSubmissionData.Id, CancellationToken.None);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Lowers the cached outbox count by the number of items sent; a count not cached stays
        /// unset. Also used by the work item sync handler.
        /// </summary>
        /// <param name="cacheProvider">The cache holding the outbox count.</param>
        /// <param name="submittedCount">The number of items sent.</param>
        internal static void DecreaseOutboxCount(ICacheProvider cacheProvider, int submittedCount)
        {
            int outboxCount;
            if (submittedCount > 0 && int.TryParse(cacheProvider.Get<string, string>(CacheKeys.OutboxCount), NumberStyles.Integer, CultureInfo.InvariantCulture, out outboxCount))
            {
                cacheProvider.Remove<string>(CacheKeys.OutboxCount);
                cacheProvider.Add<string, string>(CacheKeys.OutboxCount, Math.Max(0, outboxCount - submittedCount).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Puts the forms together once each (by Id): the given lists, the landing form and the
        /// forms associated with any of them.
        /// </summary>
        private static List<FillFormData> CollectForms(IEnumerable<FillFormData> fillForms, IEnumerable<FillFormData> invokeForms, FillFormData landingForm)
        {
            var forms = new List<FillFormData>();
            var pending = new Queue<FillFormData>((fillForms ?? Enumerable.Empty<FillFormData>()).Concat(invokeForms ?? Enumerable.Empty<FillFormData>()));
            if (null != landingForm)
            {
                pending.Enqueue(landingForm);
            }

            while (pending.Count > 0)
            {
                FillFormData form = pending.Dequeue();
                if (null != form && forms.All(known => known.Id != form.Id))
                {
                    forms.Add(form);
                    foreach (FillFormData associatedForm in form.AssociatedFormList ?? Enumerable.Empty<FillFormData>())
                    {
                        pending.Enqueue(associatedForm);
                    }
                }
            }

            return forms;
        }

        /// <summary>
        /// Keeps the first grid of each name.
        /// </summary>
        private static List<FormGridData> DistinctGrids(IEnumerable<FormGridData> grids)
        {
            return grids.Where(grid => null != grid && !string.IsNullOrEmpty(grid.Name)).GroupBy(grid => grid.Name).Select(group => group.First()).ToList();
        }

        private static void ReportMessage(Action<string> callbackActionForUpdatingSyncMessage, string messageKey)
        {
            if (null != callbackActionForUpdatingSyncMessage)
            {
                callbackActionForUpdatingSyncMessage(messageKey);
            }
        }

        /// <summary>
        /// Gets the view and view model of each form from the server.
        /// </summary>
        private async Task GetViewsAsync(ConfigurationData configurationData, List<FillFormData> forms, Action callbackActionForUpdatingSyncPercentage, CancellationToken cancellationToken)
        {
            foreach (FillFormData form in forms)
            {
                FillFormViewMetadata view = await this.fillFormServiceProvider.GetViewAndViewModelByFormId(configurationData, form.Id, cancellationToken);
                if (null != view)
                {
                    form.ViewAndViewModel = view.ViewAndViewModel;
                    form.FormParameters = view.FormParameters;
                }

                if (null != callbackActionForUpdatingSyncPercentage)
                {
                    callbackActionForUpdatingSyncPercentage();
                }
            }
        }

        /// <summary>
        /// Syncs lookups: each is asked for with the hash of the stored one of that name; when the
        /// server still has that hash the stored one is kept, else the answer replaces it. With
        /// removeOthers, stored lookups not asked for are removed. The stored lookups are then
        /// cached.
        /// </summary>
        private async Task SyncLookupsAsync(ConfigurationData configurationData, List<FormLookupData> lookups, bool removeOthers, Action callbackActionForUpdatingSyncPercentage, CancellationToken cancellationToken)
        {
            IList<FormLookupData> storedLookups = await this.formLookupDao.GetAllAsync(cancellationToken);
            var removedIds = new List<Guid>();
            var newLookups = new List<FormLookupData>();
            foreach (FormLookupData lookup in lookups)
            {
                FormLookupData storedLookup = storedLookups.FirstOrDefault(stored => stored.Name == lookup.Name);
                lookup.Hash = null == storedLookup || string.IsNullOrEmpty(storedLookup.Hash) ? "0" : storedLookup.Hash;
                FormLookupData result = await this.fillFormServiceProvider.GetLookupDataByTitle(configurationData, lookup, cancellationToken);

                // The request itself comes back when the server has nothing newer.
                if (null != result && !ReferenceEquals(result, lookup))
                {
                    if (null != storedLookup)
                    {
                        removedIds.Add(storedLookup.Id);
                    }

                    newLookups.Add(result);
                }

                if (null != callbackActionForUpdatingSyncPercentage)
                {
                    callbackActionForUpdatingSyncPercentage();
                }
            }

            if (removeOthers)
            {
                removedIds.AddRange(storedLookups.Where(stored => lookups.All(lookup => lookup.Name != stored.Name)).Select(stored => stored.Id));
            }

            if (removedIds.Any())
            {
                await this.formLookupDao.DeleteByIdAsync(removedIds, cancellationToken);
            }

            if (newLookups.Any())
            {
                await this.formLookupDao.InsertAsync(newLookups, cancellationToken);
            }

            this.SetCached<IEnumerable<FormLookupData>>(CacheKeys.FormLookupData, storedLookups.Where(stored => !removedIds.Contains(stored.Id)).Concat(newLookups).ToList());
        }

        /// <summary>
        /// Syncs grids the way <see cref="SyncLookupsAsync"/> syncs lookups; storedGrids are the
        /// grids read from the database by the caller.
        /// </summary>
        private async Task SyncGridsAsync(ConfigurationData configurationData, List<FormGridData> grids, IList<FormGridData> storedGrids, bool removeOthers, Action callbackActionForUpdatingSyncPercentage, CancellationToken cancellationToken)
        {
            var removedIds = new List<Guid>();
            var newGrids = new List<FormGridData>();
            foreach (FormGridData grid in grids)
            {
                FormGridData storedGrid = storedGrids.FirstOrDefault(stored => stored.Name == grid.Name);
                grid.Hash = null == storedGrid || string.IsNullOrEmpty(storedGrid.Hash) ? "0" : storedGrid.Hash;
                FormGridData result = await this.fillFormServiceProvider.GetGridDataByTitle(configurationData, grid, cancellationToken);

                // The request itself comes back when the server has nothing newer.
                if (null != result && !ReferenceEquals(result, grid))
                {
                    if (null != storedGrid)
                    {
                        removedIds.Add(storedGrid.Id);
                    }

                    newGrids.Add(result);
                }

                if (null != callbackActionForUpdatingSyncPercentage)
                {
                    callbackActionForUpdatingSyncPercentage();
                }
            }

            if (removeOthers)
            {
                removedIds.AddRange(storedGrids.Where(stored => grids.All(grid => grid.Name != stored.Name)).Select(stored => stored.Id));
            }

            if (removedIds.Any())
            {
                await this.formGridDao.DeleteByIdAsync(removedIds, cancellationToken);
            }

            if (newGrids.Any())
            {
                await this.formGridDao.InsertAsync(newGrids, cancellationToken);
            }

            this.SetCached<IEnumerable<FormGridData>>(CacheKeys.FormGridData, storedGrids.Where(stored => !removedIds.Contains(stored.Id)).Concat(newGrids).ToList());
        }

        /// <summary>
        /// Replaces a cache entry; null removes it.
        /// </summary>
        private void SetCached<T>(string key, T value) where T : class
        {
            this.cacheProvider.Remove<string>(key);
            if (null != value)
            {
                this.cacheProvider.Add<string, T>(key, value);
            }
        }

        /// <summary>
        /// Executes in two distinct scenarios.
        /// <para>
        /// 1. If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// </para>
        /// <para>
        /// 2. If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </para>
        /// </summary>
        /// <param name="disposing">If true managed and unmanaged resources should be disposed, if false only unmanaged resources should be disposed.</param>
        private void Dispose(bool disposing)
        {
            // Only the DAOs, created by this handler, are disposed; the injected services are
            // shared and only released.
            if (true == disposing)
            {
                //// Free other state (managed objects).
                this.securityService = null;
                this.fillFormServiceProvider = null;
                this.cacheProvider = null;
                this.cryptographyProvider = null;
                this.log = null;
                foreach (IDisposable dao in new IDisposable[] { this.formDao, this.formLookupDao, this.formGridDao, this.formLinkDao, this.formPageDefaultsDao, this.formsCustomFileDao, this.formSubmissionDao, this.formAttachmentDao, this.formInvokeWorkflowDao })
                {
                    if (null != dao)
                    {
                        dao.Dispose();
                    }
                }

                this.formDao = null;
                this.formLookupDao = null;
                this.formGridDao = null;
                this.formLinkDao = null;
                this.formPageDefaultsDao = null;
                this.formsCustomFileDao = null;
                this.formSubmissionDao = null;
                this.formAttachmentDao = null;
                this.formInvokeWorkflowDao = null;
            }
        }
    }
}
