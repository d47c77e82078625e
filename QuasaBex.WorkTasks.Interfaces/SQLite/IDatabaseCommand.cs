/*
 * Declares a disposable SQL command: set its text, create typed parameters, prepare it if wanted,
 * and run it asynchronously for an int result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DbType = QuasaBex.WorkTasks.Interfaces.SQLite.DbType;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseCommand : IDisposable
    {
        IDatabaseParameterCollection<IDatabaseParameter> Parameters { get; }

        string CommandText { get; set; }

        IDatabaseParameter CreateParameter(string parameterName, DbType type);

        Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken);

        void Prepare();
    }
}
