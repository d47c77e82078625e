/*
 * Declares what a persisted entity exposes: its table name, id field name and column list as
 * strings, plus asynchronous save, delete and update on itself.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDataObject
    {
        string TableName { get; }

        string IdFieldName { get; }

        string ColumnList { get; }

        Task SaveAsync(CancellationToken cancellationToken);

        Task DeleteAsync(CancellationToken cancellationToken);

        Task UpdateAsync(CancellationToken cancellationToken);
    }
}
