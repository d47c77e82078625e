/*
 * Wraps a sqlite-net SQLiteCommand behind IDatabaseCommand. Callers set CommandText and fill
 * Parameters, then call Prepare, which builds the backing command and binds every collected
 * parameter, and then run ExecuteNonQueryAsync. Prepare must come first, because execution uses
 * the backing command that Prepare creates.
 */
using QuasaBex.WorkTasks.Interfaces.SQLite;
using SQLite;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.SQLite
{
    public sealed class SQLiteCommandEx : IDatabaseCommand
    {
        private readonly SQLiteConnection connection;
        /// <summary>
        /// Parameters are held here until Prepare binds them; anything added after Prepare does not
        /// reach the command that is already bound.
        /// </summary>
        private SQLiteParameterCollection parameterCollection = new SQLiteParameterCollection();
        private SQLiteCommand backingSqliteCommand;

        public SQLiteCommandEx(SQLiteConnection connection)
        {
            if (connection is null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            this.connection = connection;
        }

        public string CommandText { get; set; }

        public SQLiteParameterCollection Parameters => this.parameterCollection;

        IDatabaseParameterCollection<IDatabaseParameter> IDatabaseCommand.Parameters => this.Parameters;

        public IDatabaseParameter CreateParameter(string parameterName, DbType type)
        {
            return new SQLiteParameterEx(parameterName, type);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            // Runs synchronously on the calling thread and does not use the cancellation token;
            // awaiting the completed task only keeps the method async. Throws
            // NullReferenceException if Prepare was never called.
            var ret = this.backingSqliteCommand.ExecuteNonQuery();
            await Task.CompletedTask.ConfigureAwait(false);
            return ret;
        }

        public void Prepare()
        {
            // Each call creates a fresh command, so calling Prepare again rebinds the current text
            // and parameters.
            this.backingSqliteCommand = new SQLiteCommand(this.connection);
            this.backingSqliteCommand.CommandText = this.CommandText;

            foreach (var parameter in this.parameterCollection.RawParameters)
            {
                this.backingSqliteCommand.Bind(parameter.Key, parameter.Value);
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.backingSqliteCommand = null;
            }
        }
    }
}
