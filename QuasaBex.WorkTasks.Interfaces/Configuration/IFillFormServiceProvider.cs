/*
 * Declares the asynchronous operations a form service must provide: listing fillable forms and
 * form links, fetching one form's view by its Guid, reading lookup and grid data, loading custom
 * script and style files, and submitting forms, attachments and workflow invocations. Every member
 * takes a ConfigurationData and a CancellationToken, and the interface is IDisposable, so the
 * owner disposes the provider when done.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IFillFormServiceProvider : IDisposable
    {
        Task<FillFormMetadata> GetFillFormsAsync(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<FillFormViewMetadata> GetViewAndViewModelByFormId(ConfigurationData configuration, Guid formId, CancellationToken cancellationToken);

        Task<string> SubmitFillForm(ConfigurationData configuration, FormSubmissionData formSubmissionData, CancellationToken cancellationToken);

        /// <summary>
        /// Lookup and grid calls take and return the same data type.
        /// </summary>
        Task<FormLookupData> GetLookupDataByTitle(ConfigurationData configuration, FormLookupData formLookupData, CancellationToken cancellationToken);

        Task<FormGridData> GetGridDataByTitle(ConfigurationData configuration, FormGridData formGridData, CancellationToken cancellationToken);

        Task<IEnumerable<FormsCustomFileData>> GetFormsCustomJavaScriptFiles(ConfigurationData configuration, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a single file, while the script and stylesheet members return sequences.
        /// </summary>
        Task<FormsCustomFileData> GetFormsCustomJqueryFiles(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<IEnumerable<FormsCustomFileData>> GetFormsCustomStyleSheets(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<IEnumerable<FormLinkData>> GetFormLinksAsync(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<bool> SubmitFormAttachmentData(ConfigurationData configuration, FormAttachmentData formAttachmentData, CancellationToken cancellationToken);

        Task<string> SubmitFormInvokeWorkflowData(ConfigurationData configuration, FormInvokeWorkflowData formInvokeWorkflowData, CancellationToken cancellationToken);
    }
}
