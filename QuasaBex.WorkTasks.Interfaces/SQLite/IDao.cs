/*
 * Declares generic asynchronous data access for IDataObject types keyed by Guid: get one or all,
 * insert, save-or-update, update and delete. Insert, save-or-update, update and delete-by-id each
 * have a single and a batch overload. Every call takes a cancellation token, and the DAO is
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDao<T>
        : IDisposable
        where T : IDataObject
    {
        Task<T> GetByIdAsync(Guid identifier, CancellationToken cancellationToken);

        Task<IList<T>> GetAllAsync(CancellationToken cancellationToken);

        Task InsertAsync(T newEntity, CancellationToken cancellationToken);

        Task InsertAsync(IEnumerable<T> newEntities, CancellationToken cancellationToken);

        Task SaveOrUpdateAsync(T existingEntity, CancellationToken cancellationToken);

        Task SaveOrUpdateAsync(IEnumerable<T> existingEntities, CancellationToken cancellationToken);

        Task UpdateAsync(T existingEntity, CancellationToken cancellationToken);

        Task UpdateAsync(IEnumerable<T> existingEntities, CancellationToken cancellationToken);

        /// <summary>
        /// Takes no identifier, so it applies to every entity of T.
        /// </summary>
        Task DeleteAllAsync(CancellationToken cancellationToken);

        Task DeleteByIdAsync(Guid identifier, CancellationToken cancellationToken);

        Task DeleteByIdAsync(IEnumerable<Guid> identifiers, CancellationToken cancellationToken);
    }
}
