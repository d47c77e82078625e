/*
 * Declares asynchronous work item access: fetching the current items as a WorkItemsResultData,
 * searching by text, fetching items older than a DateTime, updating an item's flag and acting on
 * an item with submission data. It also reads attachments, either in bulk or for one
 * FormAttachmentData. Each call takes the configuration and a cancellation token.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IWorkItemServiceProvider : IDisposable
    {
        Task<WorkItemsResultData> GetWorkItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<bool> UpdateWorkItemFlag(ConfigurationData configuration, WorkItemData workItem, CancellationToken cancellationToken);

        Task<string> ActOnWorkItem(ConfigurationData configuration, WorkItemSubmissionData workItemSubmissionData, CancellationToken cancellationToken);

        Task<IEnumerable<WorkItemData>> SearchWorkItemsAsync(ConfigurationData configuration, string searchText, CancellationToken cancellationToken);

        Task<IEnumerable<WorkItemData>> GetOlderWorkItemsAsync(ConfigurationData configuration, DateTime dateTime, CancellationToken cancellationToken);

        Task<WorkItemAttachmentResultData> GetAttachmentsForWorkItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken);

        /// <summary>
        /// FormAttachmentData is the same type that
        /// IFillFormServiceProvider.SubmitFormAttachmentData takes.
        /// </summary>
        Task<WorkItemAttachmentResultData> GetAttachmentData(ConfigurationData configuration, FormAttachmentData formAttachmentData, CancellationToken cancellationToken);
    }
}
