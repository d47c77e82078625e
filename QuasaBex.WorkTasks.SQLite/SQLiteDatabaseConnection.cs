using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using SQLite;

namespace QuasaBex.WorkTasks.SQLite
{
    /// <summary>
    /// Class SQLiteDatabaseConnection.
    /// </summary>
    /// <seealso cref="QuasaBex.WorkTasks.Interfaces.SQLite.IDatabaseConnection" />
    public class SQLiteDatabaseConnection : IDatabaseConnection
    {
        /// <summary>
        /// The underlying connection
        /// </summary>
        private SQLiteConnection underlyingConnection;

        /// <summary>
        ///  Logger instance
        /// </summary>
        private ILog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteDatabaseConnection"/> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="logger">Error logger instance</param>
        /// <exception cref="System.ArgumentNullException">connection</exception>
        public SQLiteDatabaseConnection(SQLiteConnection connection, ILog logger)
        {
            // The wrapped connection is required, but the logger is stored unchecked, so the error
            // paths that log assume a non-null logger.
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            this.underlyingConnection = connection;
            this.logger = logger;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connection reset.
        /// </summary>
        /// <value><c>true</c> if this instance is connection reset; otherwise, <c>false</c>.</value>
        public bool IsConnectionReset { get; private set; }

        /// <summary>
        /// Close connection as an asynchronous operation.
        /// </summary>
        /// <returns>Task.</returns>
        public Task CloseAsync()
        {
            // Closing only marks the connection as reset; the underlying SQLite connection is left
            // open and still usable by the other methods.
            this.Close();
            // The work is synchronous, so an already completed task is returned to satisfy the
            // asynchronous contract.
            return Task.Delay(0);
        }

        /// <summary>
        /// Close connection 
        /// </summary>
        public void Close()
        {
            // Close and ResetConnection have the same effect: both only set IsConnectionReset.
            this.ResetConnection();
        }

        /// <summary>
        /// Creates the parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="type">Type of the parameter.</param>
        /// <returns>IDatabaseParameter.</returns>
        public IDatabaseParameter CreateParameter(string parameterName, DbType type)
        {
            // The DbType is accepted to match the interface, but the parameter is created with a
            // null value.
            return new SQLiteParameterEx(parameterName, type);
        }

        /// <summary>
        /// Creates the parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="type">Type of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        /// <returns>IDatabaseParameter.</returns>
        public IDatabaseParameter CreateParameter(string parameterName, DbType type, object value)
        {
            // The type argument is not passed on; only the name and value reach the parameter.
            return new SQLiteParameterEx(parameterName, value);
        }

        /// <summary>
        /// Executes the non query as an asynchronous operation.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task<System.Int32>.</returns>
        public async Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken)
        {
            return await this.ExecuteNonQueryAsync(sql, null, cancellationToken);
        }

        /// <summary>
        /// Executes the non query as an asynchronous operation.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task<System.Int32>.</returns>
        public async Task<int> ExecuteNonQueryAsync(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            bool isAlreadyInTransaction = true;
            try
            {
                // Cancellation is checked before any transaction is opened, so a cancelled call
                // leaves the connection untouched.
                cancellationToken.ThrowIfCancellationRequested();
                if (this.underlyingConnection == null)
                {
                    throw new Exception("Connection closed or in use");
                }
                // An existing transaction is joined rather than nested; only a transaction started
                // here is committed here, and the caller keeps ownership of an outer one.
                isAlreadyInTransaction = this.underlyingConnection.IsInTransaction;
                if (!isAlreadyInTransaction)
                {
                    this.underlyingConnection.BeginTransaction();
                }
                // If cancellation is seen after BeginTransaction, the transaction opened here is
                // rolled back in the catch below.
                cancellationToken.ThrowIfCancellationRequested();
                var command = new SQLiteCommand(this.underlyingConnection);
                // With no parameters the first command is used as is; names are bound only for a
                // non-empty array.
                if (parameters != null && parameters.Length > 0)
                {
                    command = new SQLiteCommand(this.underlyingConnection);
                    BuildParameter(command, parameters);
                }
                command.CommandText = sql;
                // The statement runs synchronously on the calling thread; the await that follows
                // does not move the work off that thread.
                var retVal = command.ExecuteNonQuery();
                await Task.CompletedTask.ConfigureAwait(false);
                // A cancellation seen here comes after the statement has run; the changes are
                // rolled back in the catch below when this call began the transaction.
                cancellationToken.ThrowIfCancellationRequested();
                // Commit only when this call began the transaction, so an enclosing transaction
                // started by the caller stays open.
                if (!isAlreadyInTransaction)
                {
                    this.underlyingConnection.Commit();
                }
                return retVal;
            }
            catch (SQLiteException)
            {
                // A transaction begun here is rolled back, so later statements do not join it
                // and stay uncommitted. Only SQLiteException is turned into WorkTasksException.
                this.RollbackIfBegunHere(isAlreadyInTransaction);
                this.logger.LogError("Error while executing non query.");
                throw new WorkTasksException();
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException passes through unchanged.
                this.RollbackIfBegunHere(isAlreadyInTransaction);
                throw;
            }
        }

        /// <summary>
        /// Executes the result set as an asynchronous operation.
        /// </summary>
        /// <typeparam name="T">type of result list</typeparam>
        /// <param name="sql">The query.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>List of T.</returns>
        public async Task<List<T>> ExecuteResultSetAsync<T>(string sql, CancellationToken cancellationToken)
        {
            return await this.ExecuteResultSetAsync<T>(sql, null, cancellationToken);
        }

        /// <summary>
        /// Executes the result set as an asynchronous operation.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <param name="parameters">The body of query.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>List of T.</returns>
        public async Task<List<T>> ExecuteResultSetAsync<T>(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            SQLiteCommand command = null;
            try
            {
                // Unlike the other methods, this one does not check for a null connection or
                // cancellation and does not open a transaction.
                command = new SQLiteCommand(this.underlyingConnection);
                if (parameters != null && parameters.Length > 0)
                {
                    command = new SQLiteCommand(this.underlyingConnection);
                    BuildParameter(command, parameters);
                }
                command.CommandText = sql;
                await Task.Delay(0).ConfigureAwait(false);
                // ExecuteQuery maps each row onto a new T by column name.
                return command.ExecuteQuery<T>();
            }
            catch (SQLiteException sqlException)
            {
                // Errors are logged and swallowed, so callers receive an empty list on failure,
                // as the DAOs that start from an empty list expect.
                this.logger.LogError(sqlException, "Error while executing result set query.");
            }
            return new List<T>();
        }

        /// <summary>
        /// Executes the scalar as an asynchronous operation.
        /// </summary>
        /// <typeparam name="T">type of return value</typeparam>
        /// <param name="sql">The body of query.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Task<T>.</returns>
        public async Task<T> ExecuteScalarAsync<T>(string sql, CancellationToken cancellationToken)
        {
            return await this.ExecuteScalarAsync<T>(sql, null, cancellationToken);
        }

        /// <summary>
        /// Executes the scalar as an asynchronous operation.
        /// </summary>
        /// <typeparam name="T">type of return value</typeparam>
        /// <param name="sql">The body of query.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Task<T>.</returns>
        public async Task<T> ExecuteScalarAsync<T>(string sql, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            SQLiteCommand command = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (this.underlyingConnection == null)
                {
                    throw new Exception("Connection closed or in use");
                }
                cancellationToken.ThrowIfCancellationRequested();
                command = new SQLiteCommand(this.underlyingConnection);
                if (parameters != null && parameters.Length > 0)
                {
                    command = new SQLiteCommand(this.underlyingConnection);
                    BuildParameter(command, parameters);
                }
                command.CommandText = sql;
                // ExecuteScalar returns the first column of the first row converted to T.
                var queryResult = command.ExecuteScalar<T>();
                await Task.CompletedTask.ConfigureAwait(false);
                // Cancellation after the query discards a result that was already read; no
                // transaction is involved here.
                cancellationToken.ThrowIfCancellationRequested();
                command = null;
                return queryResult;
            }
            catch (SQLiteException queryException)
            {
                this.logger.LogError(queryException, "Error while executing scalar query.");
            }
            // On a SQLite error the caller cannot tell default(T) from a real result, for example
            // 0 from a count.
            return default(T);
        }

        /// <summary>
        /// Opens the connection without parameters as an asynchronous operation.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Nothing here can raise SQLiteException, so the corrupt-database branch below is
                // never reached from this body.
                await Task.CompletedTask;
            }
            catch (SQLiteException queryException)
            {
                if (queryException.Result == SQLite3.Result.Corrupt)
                {
                    // A corrupt database is reported with a specific WorkTasksException code;
                    // other SQLite results are swallowed.
                    throw new WorkTasksException(SQLiteErrorConstants.UnableToOpenConnection);
                }
            }
        }

        /// <summary>
        /// Convenient Method to get record count from a table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="whereClause">whereClause</param>
        /// <param name="parameters">parameters</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task<System.Int64>.</returns>
        public async Task<long> RecordCountAsync(string tableName, string whereClause, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            SQLiteCommand command = null;
            bool isAlreadyInTransaction = true;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (this.underlyingConnection == null)
                {
                    throw new Exception("Connection closed or in use");
                }
                string updatedWhereClause = whereClause;
                // The WHERE keyword is added only when missing, so both "Id = @id" and "where Id =
                // @id" become " WHERE Id = @id".
                if (!string.IsNullOrWhiteSpace(whereClause) && !whereClause.TrimStart().StartsWith("WHERE", StringComparison.InvariantCultureIgnoreCase))
                {
                    updatedWhereClause = " WHERE " + whereClause;
                }
                // Table name and clause are placed into the SQL text as given; only the parameters
                // are bound. For example, table Task and clause "Done = 0" give "SELECT COUNT(1)
                // AS COUNT FROM Task  WHERE Done = 0".
                string sql = string.Format(CultureInfo.InvariantCulture, "SELECT COUNT(1) AS COUNT FROM {0} {1}", tableName, updatedWhereClause);
                // The count runs in a transaction of its own unless the caller already holds one,
                // which it then shares.
                isAlreadyInTransaction = this.underlyingConnection.IsInTransaction;
                if (!isAlreadyInTransaction)
                {
                    this.underlyingConnection.BeginTransaction();
                }
                cancellationToken.ThrowIfCancellationRequested();
                command = new SQLiteCommand(this.underlyingConnection);
                if (parameters != null && parameters.Length > 0)
                {
                    command = new SQLiteCommand(this.underlyingConnection);
                    BuildParameter(command, parameters);
                }
                command.CommandText = sql;
                var queryResult = command.ExecuteScalar<long>();
                await Task.CompletedTask.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!isAlreadyInTransaction)
                {
                    this.underlyingConnection.Commit();
                }
                command = null;
                return queryResult;
            }
            catch (SQLiteException queryException)
            {
                // A transaction begun here is rolled back, as in ExecuteNonQueryAsync.
                this.RollbackIfBegunHere(isAlreadyInTransaction);
                this.logger.LogError(queryException, "Error while executing record count query.");
            }
            catch (OperationCanceledException)
            {
                this.RollbackIfBegunHere(isAlreadyInTransaction);
                throw;
            }
            // On a SQLite error a count of 0 is returned after logging, the same value as an empty
            // table.
            return 0;
        }

        /// <summary>
        /// Convenient Method to get record count from a table.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="whereClause">whereClause</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task<System.Int64>.</returns>
        public async Task<long> RecordCountAsync(string tableName, string whereClause, CancellationToken cancellationToken)
        {
            return await this.RecordCountAsync(tableName, whereClause, null, cancellationToken);
        }

        /// <summary>
        /// Resets the connection.
        /// </summary>
        public void ResetConnection()
        {
            // Only a flag is set; the connection itself is neither closed nor replaced.
            this.IsConnectionReset = true;
        }

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        public void BeginTransaction()
        {
            // Begin is skipped if a transaction is already open, so nested calls share one
            // transaction and the first Commit or Rollback ends it for all.
            if (!this.underlyingConnection.IsInTransaction)
            {
                this.underlyingConnection.BeginTransaction();
            }
        }

        /// <summary>
        /// Begins the transaction with read committed.
        /// </summary>
        public void BeginTransactionWithReadCommitted()
        {
            // This is the same as BeginTransaction; no isolation level is applied.
            if (!this.underlyingConnection.IsInTransaction)
            {
                this.underlyingConnection.BeginTransaction();
            }
        }

        /// <summary>
        /// Creates the command.
        /// </summary>
        /// <returns>IDatabaseCommand.</returns>
        public IDatabaseCommand CreateCommand()
        {
            return new SQLiteCommandEx(this.underlyingConnection);
        }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>System.Int32.</returns>
        public async Task<int> ExecuteNonQueryAsync(IDatabaseCommand command, CancellationToken cancellationToken)
        {
            try
            {
                // A SQLiteException is logged and rethrown; other errors propagate unlogged.
                return await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SQLiteException sqlException)
            {
                this.logger.LogError(sqlException, "Error while executing non query without params.");
                throw;
            }
        }

        /// <summary>
        /// Commits this instance.
        /// </summary>
        public void Commit()
        {
            // Commit and Rollback act on whatever transaction is open, including one started
            // implicitly by ExecuteNonQueryAsync or RecordCountAsync.
            this.underlyingConnection.Commit();
        }

        /// <summary>
        /// Rollbacks this instance.
        /// </summary>
        public void Rollback()
        {
            this.underlyingConnection.Rollback();
        }

        /// <summary>
        /// Tells whether a table of the given name exists; the name is passed as a parameter.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><c>true</c> if the table exists; otherwise, <c>false</c>.</returns>
        public async Task<bool> TableExistsAsync(string tableName, CancellationToken cancellationToken)
        {
            var parameters = new IDatabaseParameter[] { this.CreateParameter("@TableName", DbType.String, tableName) };
            long count = await this.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = @TableName", parameters, cancellationToken);
            return count > 0;
        }

        /// <summary>
        /// Rolls back the open transaction when the failed call began it.
        /// </summary>
        /// <param name="isAlreadyInTransaction">Whether a transaction was open before the call.</param>
        private void RollbackIfBegunHere(bool isAlreadyInTransaction)
        {
            if (!isAlreadyInTransaction && this.underlyingConnection.IsInTransaction)
            {
                this.underlyingConnection.Rollback();
            }
        }

        /// <summary>
        /// Builds the parameter.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameters">The parameters.</param>
        private static void BuildParameter(SQLiteCommand command, IDatabaseParameter[] parameters)
        {
            if (parameters != null)
            {
                foreach (IDatabaseParameter parameter in parameters)
                {
                    // Parameters are bound by name in array order, so each name must match a
                    // placeholder in the SQL text.
                    command.Bind(parameter.ParameterName, parameter.Value);
                }
            }
        }
    }
}
