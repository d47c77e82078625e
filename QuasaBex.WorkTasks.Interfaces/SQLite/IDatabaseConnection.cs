/*
 * Declares a database connection with explicit transaction control, open, close and reset, plus
 * helpers that run SQL as a scalar, a non-query or a typed result set, each with or without a
 * parameter array. Parameters and commands are created from the connection itself. It is not
 * IDisposable, so callers end it with Close or CloseAsync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DbType = QuasaBex.WorkTasks.Interfaces.SQLite.DbType;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseConnection
    {
        bool IsConnectionReset { get; }

        void BeginTransaction();

        /// <summary>
        /// A second way to start a transaction, at read-committed isolation; both are ended with
        /// Commit or Rollback.
        /// </summary>
        void BeginTransactionWithReadCommitted();

        void Commit();

        void Rollback();

        Task<bool> TableExistsAsync(string tableName, CancellationToken cancellationToken);

        Task OpenAsync(CancellationToken cancellationToken);

        void ResetConnection();

        Task CloseAsync();

        void Close();

        Task<T> ExecuteScalarAsync<T>(string sql, CancellationToken cancellationToken);

        Task<T> ExecuteScalarAsync<T>(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(IDatabaseCommand command, CancellationToken cancellationToken);

        Task <List<T>> ExecuteResultSetAsync<T>(string sql, CancellationToken cancellationToken);

        Task <List<T>> ExecuteResultSetAsync<T>(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Counts rows in tableName that match whereClause; the parameter overload lets the clause
        /// use bound values.
        /// </summary>
        Task<long> RecordCountAsync(string tableName, string whereClause, CancellationToken cancellationToken);

        Task<long> RecordCountAsync(string tableName, string whereClause, IDatabaseParameter[] parameters, CancellationToken cancellationToken);

        IDatabaseParameter CreateParameter(string parameterName, DbType type);

        /// <summary>
        /// Overload that also sets the parameter's value when it is created.
        /// </summary>
        IDatabaseParameter CreateParameter(string parameterName, DbType type, object value);

        IDatabaseCommand CreateCommand();
    }
}
