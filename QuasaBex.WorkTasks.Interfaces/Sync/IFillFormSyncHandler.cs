/*
 * Declares the disposable fill-form sync contract: full and delta sync of form lists, outbox and
 * pending submission, saving forms, page defaults and custom files to both database and cache,
 * grid refresh, and insert, update and delete of submission records.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace QuasaBex.WorkTasks.Interfaces.Sync
{
    public interface IFillFormSyncHandler : IDisposable
    {
        /// <summary>
        /// Progress reaches the caller through three callbacks: an integer delta, a parameterless
        /// percentage signal and a status message.
        /// </summary>
        Task SyncFillForms(IEnumerable<FillFormData> invokeFormsForSync, Action<int> callbackActionForUpdatingProgressDelta, Action callbackActionForUpdatingSyncPercentage, Action<string> callbackActionForUpdatingSyncMessage, CancellationToken cancellationToken);

        Task SyncDeltaInvokeForms(IEnumerable<FillFormData> invokeFormsForSync, CancellationToken cancellationToken);
        Task SubmitOutboxFillFormsAsync();

        Task UpdateFillFormsInDatabaseAndCache(IEnumerable<FillFormData> fillFormList, CancellationToken cancellationToken);

        Task UpdateFormPageDefaultsToDatabaseAndCache(FormPageDefaultsData formPageDefaultsData, CancellationToken cancellationToken);

        Task UpdateFormCustomFilesToDatabaseAndCache(List<FormsCustomFileData> files, CancellationToken cancellationToken);

        Task SubmitPendingFormData();

        Task<bool> UpdateFormGridData(string gridConfigurationName, CancellationToken cancellationToken);

        /// <summary>
        /// These three submission methods take no cancellation token, unlike the database-and-cache
        /// updates.
        /// </summary>
        Task InsertFormSubmissionData(FormSubmissionData formSubmissionData);

        Task UpdateFormSubmissionData(FormSubmissionData formSubmissionData);

        Task DeleteFormSubmissionData(FormSubmissionData formSubmissionData);
    }
}
