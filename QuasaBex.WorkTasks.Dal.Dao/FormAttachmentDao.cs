using System.Collections.Generic;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Attachment store. A failed update or delete reaches the caller; the read methods swallow
    /// failures and return an empty list.
    /// </summary>
    public class FormAttachmentDao : GenericDao<FormAttachmentData>
    {
        /// <summary>
        /// Operators allowed between IsInbox and 1. They are upper-case because the input is
        /// trimmed and upper-cased before the lookup.
        /// </summary>
        private static readonly string[] ComparisonOperators = { "=", "==", "<>", "!=", "<", ">", "<=", ">=", "IS", "IS NOT" };

        public FormAttachmentDao(IConnectionProvider baseConnectionProvider)
                : base(baseConnectionProvider) { }

        /// <summary>Updates the specified value in the data store.</summary>
        /// <param name="existingEntity">The value to store.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation.</returns>
        public override async Task UpdateAsync(FormAttachmentData existingEntity, CancellationToken cancellationToken)
        {
            // Any exception, including cancellation, reaches the caller.
            try
            {
                // The SQL comes from the entity's own UpdateStatement, so the row and columns
                // affected are decided there.
                await (await EnsureConnection())
                          .ExecuteNonQueryAsync(existingEntity.UpdateStatement, cancellationToken);
            }
            catch (Exception) { throw; }
        }

        /// <summary>Indicates whether to clear all of the form values with status.</summary>
        /// <param name="isSubmitted">Indicates whether to clear submitted or not.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation.</returns>
        public virtual async Task DeleteAllAsyncWithSubmissionStatus(bool isSubmitted, CancellationToken cancellationToken)
        {
            try
            {
                await (await EnsureConnection())
                       .ExecuteNonQueryAsync(
                                  $"DELETE FROM {TableName} WHERE IsSubmitted = {(isSubmitted ? 1 : 0)}", cancellationToken);
            }
            catch (Exception) { throw; }
        }

        /// <summary>Clears all of the inbox attachment values.</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation.</returns>
        public virtual async Task DeleteAllInboxAttachmentsAsync(CancellationToken cancellationToken)
        {
            try
            {
                await (await EnsureConnection())
                       .ExecuteNonQueryAsync(
                                 $"DELETE FROM {TableName} WHERE IsInbox = 1", cancellationToken);
            }
            catch (Exception) { throw; }
        }

        /// <summary>Returns all available values from the data store.</summary>
        /// <param name="isSubmitted">Indicates whether to retreive submitted or not.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation with the packaged list of values.</returns>
        public async Task<IList<FormAttachmentData>> GetAllAsyncWithSubmissionStatus(bool isSubmitted, CancellationToken cancellationToken)
        {
            // Starting with an empty list means a failed query returns an empty list, never null.
            List<FormAttachmentData> items = new List<FormAttachmentData>();
            try
            {
                items = await (await EnsureConnection())
                          .ExecuteResultSetAsync<FormAttachmentData>(
                               $"SELECT * FROM {TableName} WHERE IsSubmitted = {(isSubmitted ? 1 : 0)} AND IsInbox <> 1", cancellationToken);
            }
            catch (Exception) { }
            return items;
        }

        #region Offline_Attachments
        public async Task<IList<FormAttachmentData>> GetAllAsyncWithFileName(string fileName, string sqlOperation, CancellationToken cancellationToken)
        {
            List<FormAttachmentData> items = new List<FormAttachmentData>();
            try
            {
                // A null or unlisted operator returns the empty list without querying. The
                // untrimmed original text is what goes into the SQL.
                if (!ComparisonOperators.Contains((sqlOperation ?? string.Empty).Trim().ToUpperInvariant()))
                    return items;
                // Doubling single quotes keeps the name inside the SQL literal, e.g. O'Brien.pdf
                // becomes 'O''Brien.pdf'. A null name becomes an empty literal.
                string escapedFileName = fileName?.Replace("'", "''");
                items = await (await EnsureConnection())
                          .ExecuteResultSetAsync<FormAttachmentData>(
                               $"SELECT * FROM {TableName} WHERE FileName = '{escapedFileName}' AND IsInbox {sqlOperation} 1", cancellationToken);
            }
            catch (Exception) { }
            return items;
        }
        #endregion

        /// <summary>Returns all available values from the data store belonging to the outbox storage scope.</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation with the packaged list of values.</returns>
        public async Task<IList<FormAttachmentData>> GetAllAsyncForOutbox(CancellationToken cancellationToken)
        {
            List<FormAttachmentData> items = new List<FormAttachmentData>();
            try
            {
                items = await (await EnsureConnection())
                          .ExecuteResultSetAsync<FormAttachmentData>(
                               $"SELECT Id, FileName, FilePath, FileData, ItemInConflict FROM {TableName} WHERE IsSubmitted = 0 AND IsInbox <> 1", cancellationToken);
            }
            catch (Exception) { }
            return items;
        }

        /// <summary>Returns all available values from the data store belonging to the inbox storage scope.</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the task for the asynchronous operation with the packaged list of values.</returns>
        public async Task<IList<FormAttachmentData>> GetAllAsyncForInbox(CancellationToken cancellationToken)
        {
            List<FormAttachmentData> items = new List<FormAttachmentData>();
            try
            {
                items = await (await EnsureConnection())
                          .ExecuteResultSetAsync<FormAttachmentData>(
                               $"SELECT Id, FileName, FilePath, FileData, ItemInConflict, StorageType, Settings FROM {TableName} WHERE IsInbox = 1", cancellationToken);
            }
            catch (Exception) { }
            return items;
        }
    }
}
