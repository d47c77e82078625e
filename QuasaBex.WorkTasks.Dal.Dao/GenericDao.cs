using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Generic data access object that can be used to retrieve data from a SqLite database based on a mapping set on the attributes of the Model.
    /// </summary>
    /// <typeparam name="T">The type of model that the data needs to be pulled into.</typeparam>
    public abstract class GenericDao<T> : IDao<T>, IDisposable where T : GenericData, new()
    {
        #region Private Member variables

        private const char ParameterPrefix = '@';
        private IConnectionProvider backingConnectionProvider;
        private IDatabaseConnection backingConnection;

        #endregion

        #region Constructors

        /// <summary>
        /// GenericDao constructor.
        /// </summary>
        /// <param name="baseDbConnectionProvider"></param>
        protected GenericDao(IConnectionProvider baseDbConnectionProvider)
        {
            if (baseDbConnectionProvider == null)
            {
                throw new ArgumentNullException("baseDbConnectionProvider");
            }
            backingConnectionProvider = baseDbConnectionProvider;
            // A throwaway instance supplies the table and id names, which is why T needs a public
            // parameterless constructor. Both stay fixed for the DAO's lifetime.
            T instance = new T();
            TableName = instance.TableName;
            IdField = instance.IdFieldName;
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// The table on which all actions should be performed.
        /// </summary>
        protected String TableName { get; }

        /// <summary>
        /// The id field to use.
        /// </summary>
        protected String IdField { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Async delete all entries.
        /// </summary>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task.</returns>
        public virtual async Task DeleteAllAsync(CancellationToken cancellationToken)
        {
            try
            {
                await EnsureConnection();
                // No WHERE clause, so every row of the table is removed.
                await backingConnection.ExecuteNonQueryAsync("DELETE FROM " + TableName, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Async delete by list of identifiers.
        /// </summary>
        /// <param name="identifiers">The entities to delete.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task.</returns>
        public virtual async Task DeleteByIdAsync(IEnumerable<Guid> identifiers, CancellationToken cancellationToken)
        {
            // Any failure, including cancellation, rolls back the deletes made so far and reaches
            // the caller.
            try
            {
                await EnsureConnection();
                backingConnection.BeginTransactionWithReadCommitted();
                IDatabaseCommand command = backingConnection.CreateCommand();
                using (command)
                {
                    {
                        // One parameter object is reused for every id. Clearing before re-adding
                        // leaves the command holding exactly that one parameter.
                        IDatabaseParameter idParameter = command.CreateParameter(ParameterPrefix + IdField, DbType.String);
                        foreach (Guid identifier in identifiers)
                        {
                            command.Parameters.Clear();
                            idParameter.Value = identifier.ToString("B");
                            // Table and id names are placed into the SQL text, and only the id
                            // value is parameterized.
                            command.CommandText = string.Format(CultureInfo.InvariantCulture, "DELETE FROM {0} WHERE {1} = {2}", this.TableName, this.IdField, idParameter.ParameterName);
                            command.Parameters.Add(idParameter);
                            command.Prepare();
                            await backingConnection.ExecuteNonQueryAsync(command, cancellationToken);
                            // Cancellation is checked after each delete. The throw skips Commit
                            // and lands in the catch below.
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                    backingConnection.Commit();

                }
            }
            catch (Exception)
            {
                RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Async delete by id.
        /// </summary>
        /// <param name="identifier">The entities to delete.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task.</returns>
        public virtual async Task DeleteByIdAsync(Guid identifier, CancellationToken cancellationToken)
        {
            try
            {
                await EnsureConnection();
                IDatabaseParameter idParameter = this.CreateParameter(IdField, DbType.String,identifier.ToString("B"));
                var parameters = new[] { idParameter };
                string idQuery = string.Format(CultureInfo.InvariantCulture, "DELETE FROM {0} WHERE {1} = {2}", this.TableName, this.IdField,idParameter.ParameterName);                
                await backingConnection.ExecuteNonQueryAsync(idQuery, parameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Async retrieval of all entries.
        /// </summary>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task with list of all entities.</returns>
        public virtual async Task<IList<T>> GetAllAsync(CancellationToken cancellationToken)
        {
            List<T> result = new List<T>();
            try
            {
                await EnsureConnection();
                // If the query itself fails, the empty list created above is returned.
                result = await backingConnection.ExecuteResultSetAsync<T>("SELECT * FROM " + TableName, cancellationToken);

                for (int i = 0; i < result.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each row is replaced by whatever PreInitialize returns, so a subclass may
                    // hand back a different instance.
                    result[i] = PreInitialize(result[i]);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Async retrieval by Identifier.
        /// </summary>
        /// <param name="identifier">The id to use.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task with the entity if found.</returns>
        public virtual async Task<T> GetByIdAsync(Guid identifier, CancellationToken cancellationToken)
        {
            try
            {
                await EnsureConnection();
                IDatabaseParameter identifierParameter = CreateParameter(IdField, DbType.String, identifier.ToString("B"));
                var parameters = new[] { identifierParameter };
                string idQuery = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1} = {2}", TableName, IdField, identifierParameter.ParameterName);
                List<T> results = await backingConnection.ExecuteResultSetAsync<T>(idQuery, parameters, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                T result = results.FirstOrDefault();
                // Not found yields default(T); a failure reaches the caller.
                return result != null ? PreInitialize(result) : default(T);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Async Insert.
        /// </summary>
        /// <param name="newEntities">Collection of new entities to insert</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Async task.</returns>
        public virtual async Task InsertAsync(IEnumerable<T> newEntities, CancellationToken cancellationToken)
        {
            // Null or empty input returns before any connection is opened.
            if (newEntities == null || newEntities.Count() == 0)
            {
                //nothing to do here...
                return;
            }
            try
            {
                await EnsureConnection();
                // The column lookup comes from the first entity's runtime type and is applied to
                // all entities. Each entity still gets a fresh command and fresh parameters.
                var propertyInfoLookup = GetPropertyInfoLookup(newEntities.First());
                backingConnection.BeginTransactionWithReadCommitted();
                foreach (T newEntity in newEntities)
                {
                    using (IDatabaseCommand command = backingConnection.CreateCommand())
                    {
                        var insertQueryObject = GetInsertQueryObject(newEntity, propertyInfoLookup.Values.ToList());
                        ConstructCommand(command,insertQueryObject);
                        await backingConnection.ExecuteNonQueryAsync(command, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                backingConnection.Commit();
            }
            catch (Exception)
            {
                RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Async Insert.
        /// </summary>
        /// <param name="newEntity">The new entity to insert.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        public virtual async Task InsertAsync(T newEntity, CancellationToken cancellationToken)
        {
            try
            {
                await EnsureConnection();


                QueryObject insertQueryObject = GetInsertQueryObject(newEntity);
                await backingConnection.ExecuteNonQueryAsync(insertQueryObject.Query, insertQueryObject.Parameters.ToArray(), cancellationToken);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Async Update.
        /// </summary>
        /// <param name="existingEntities"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual async Task UpdateAsync(IEnumerable<T> existingEntities, CancellationToken cancellationToken)
        {
            if (existingEntities == null || existingEntities.Count() == 0)
            {
                //nothing to do here...
                return;
            }
            try
            {
                await EnsureConnection();
                var propertyInfoLookup = GetPropertyInfoLookup(existingEntities.First());
                backingConnection.BeginTransactionWithReadCommitted();
                foreach (T existingEntity in existingEntities)
                {
                    using (IDatabaseCommand command = backingConnection.CreateCommand())
                    {
                        var updateQueryObject = GetUpdateQueryObject(existingEntity, propertyInfoLookup.Values.ToList());
                        ConstructCommand(command, updateQueryObject);
                        await backingConnection.ExecuteNonQueryAsync(command, cancellationToken);
                        // On cancellation the transaction is rolled back before throwing, so no
                        // update in the batch is kept.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            backingConnection.Rollback();
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                }
                backingConnection.Commit();
            }
            catch (Exception)
            {
                RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Async Update, inserting the entity when no existing row was updated.
        /// </summary>
        /// <param name="existingEntity">The entity with updated values.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>An async task.</returns>
        public virtual async Task UpdateAsync(T existingEntity, CancellationToken cancellationToken)
        {
            try
            {
                await EnsureConnection();


                QueryObject query = GetUpdateQueryObject(existingEntity);
                var updated = await backingConnection.ExecuteNonQueryAsync(query.Query, query.Parameters.ToArray(), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Nothing updated means no row with this id, so the entity is inserted. The two
                // statements run without a transaction here.
                if (updated <= 0)
                {
                    QueryObject insertQueryObject = GetInsertQueryObject(existingEntity);
                    await backingConnection.ExecuteNonQueryAsync(insertQueryObject.Query, insertQueryObject.Parameters.ToArray(), cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Update id values and load foreign properties.
        /// </summary>
        /// <param name="instance">The instance to update.</param>
        /// <returns>An updated instance.</returns>
        protected virtual T PreInitialize(T instance)
        {
            return instance;
        }

        /// <summary>
        /// Async save or update.
        /// </summary>
        /// <param name="existingEntity">The entity to save or update.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns></returns>
        public async Task SaveOrUpdateAsync(T existingEntity, CancellationToken cancellationToken)
        {
            try
            {

                // EnsureConnection may replace backingConnection with a new object. A transaction
                // begun before it would belong to the old connection and would not cover the
                // commands that follow.
                await EnsureConnection(); // Ensure Connection happens before transaction!
                backingConnection.BeginTransaction();
                QueryObject updateQueryObject = GetUpdateQueryObject(existingEntity);
                var updated = await backingConnection.ExecuteNonQueryAsync(updateQueryObject.Query, updateQueryObject.Parameters.ToArray(), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (updated <= 0)
                {
                    QueryObject insertQueryObject = GetInsertQueryObject(existingEntity);
                    await backingConnection.ExecuteNonQueryAsync(insertQueryObject.Query, insertQueryObject.Parameters.ToArray(), cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                backingConnection.Commit(); 
            }
            catch (Exception)
            {
                RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// Async save or update a collection of records/entities.
        /// </summary>
        /// <param name="existingEntities">The entity to save or update.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns></returns>
        public async Task SaveOrUpdateAsync(IEnumerable<T> existingEntities, CancellationToken cancellationToken)
        {
            Dictionary<string, KeyValuePair<PropertyInfo, MapsToColumnAttribute>> propertyInfoLookup = null;
            try
            {
                bool firstTime = true;
                bool update = true;
                await EnsureConnection();
                backingConnection.BeginTransactionWithReadCommitted();

                using (IDatabaseCommand command = backingConnection.CreateCommand())
                using (IDatabaseCommand insertCommand = backingConnection.CreateCommand())
                {
                    foreach (T existingEntity in existingEntities)
                    {
                        if (update)
                        {
                            // The update command is built once, from the first entity, and its
                            // lookup is kept for the whole batch. Later entities only rebind
                            // values, so every entity must map the same columns as the first one.
                            propertyInfoLookup = GetPropertyInfoLookup(existingEntity);
                            var updateQueryObject = GetUpdateQueryObject(existingEntity, propertyInfoLookup.Values.ToList());
                            ConstructCommand(command, updateQueryObject);
                            update = false;
                        }
                        else
                        {
                            UpdateCommandParameters(command, existingEntity, propertyInfoLookup);
                        }

                        int updated = await command.ExecuteNonQueryAsync(cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        // Zero rows updated means no row has this id yet, so the entity is
                        // inserted instead.
                        if (updated <= 0)
                        {
                            // The insert command is built only when an update first misses. After
                            // that it is only rebound, which keeps one prepared statement per kind
                            // for the batch.
                            if (firstTime)
                            {
                                var insertQueryObject = GetInsertQueryObject(existingEntity, propertyInfoLookup.Values.ToList());
                                ConstructCommand(insertCommand, insertQueryObject);
                                firstTime = false;
                            }
                            else
                            {
                                UpdateCommandParameters(insertCommand, existingEntity, propertyInfoLookup);
                            }
                            await insertCommand.ExecuteNonQueryAsync(cancellationToken);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    backingConnection.Commit();
                }
            }
            catch (Exception)
            {
                RollbackTransaction();
                throw;
            }

        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Blocks until the connection is closed. Clearing the field makes a later
                // EnsureConnection fetch a new connection from the provider.
                if (backingConnection != null)
                {
                    // Ensure no connection leakage
                    backingConnection.CloseAsync().Wait();
                    backingConnection = null;
                }
            }
        }

        /// <summary>
        /// Execute a query against the database.
        /// </summary>
        /// <param name="sqlQueryText">The sql query.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Return list of entities.</returns>
        protected async Task<List<T>> ExecuteResultSetAsync(string sqlQueryText, CancellationToken cancellationToken)
        {
            return await ExecuteResultSetAsync(sqlQueryText, null, cancellationToken);
        }
        /// <summary>
        /// Execute a query against the database.
        /// </summary>
        /// <param name="sqlQueryText">sql query</param>
        /// <param name="parameters">Optional parameters for the sql query.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Return list of entities.</returns>
        protected async Task<List<T>> ExecuteResultSetAsync(string sqlQueryText, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            // Unlike the public operations, these helpers throw on an empty query and let database
            // errors propagate to the caller.
            if (string.IsNullOrEmpty(sqlQueryText))
            {
                throw new ArgumentNullException("sqlQueryText");
            }

            await EnsureConnection();
            return await backingConnection.ExecuteResultSetAsync<T>(sqlQueryText, parameters, cancellationToken);

        }

        /// <summary>
        /// Execute a non-query command, used for inserting, updating and deleting from the database.
        /// </summary>
        /// <param name="sqlQueryText">sql query.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Returns number of rows affected.</returns>
        protected async Task<int> ExecuteNonQueryAsync(string sqlQueryText, CancellationToken cancellationToken)
        {
            return await ExecuteNonQueryAsync(sqlQueryText, null, cancellationToken);
        }

        /// <summary>
        /// Execute a non-query command, used for inserting, updating and deleting from the database.
        /// </summary>
        /// <param name="sqlQueryText">sql query.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Returns number of rows affected.</returns>
        protected async Task<int> ExecuteNonQueryAsync(string sqlQueryText, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(sqlQueryText))
            {
                throw new ArgumentNullException("sqlQueryText");
            }

            await EnsureConnection();
            return await backingConnection.ExecuteNonQueryAsync(sqlQueryText,parameters, cancellationToken);
        }

        /// <summary>
        /// Execute against dataase and return scaler value as data object.
        /// </summary>
        /// <param name="sqlQueryText">Sql query.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns>Returns data object.</returns>
        protected async Task<T> ExecuteScalarAsync(string sqlQueryText, CancellationToken cancellationToken)
        {
            return await ExecuteScalarAsync(sqlQueryText, null, cancellationToken);
        }
        /// <summary>
        /// Execute against dataase and return scaler value as data object.
        /// </summary>
        /// <param name="sqlQueryText">sql query.</param>
        /// <param name="parameters">parameters.</param>
        /// <param name="cancellationToken">CancellationToken used to monitor asnyc process.</param>
        /// <returns></returns>
        protected async Task<T> ExecuteScalarAsync(string sqlQueryText, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(sqlQueryText))
            {
                throw new ArgumentNullException("sqlQueryText");
            }

            await EnsureConnection();
            return await backingConnection.ExecuteScalarAsync<T>(sqlQueryText, parameters, cancellationToken);
        }

        /// <summary>
        /// Counts rows in this DAO's table. The where clause is passed on as text, not as a
        /// parameter.
        /// </summary>
        protected async Task<long> GetRecordCountAsync(string whereClause, CancellationToken cancellationToken)
        {
            await EnsureConnection();
            // A blank or whitespace-only clause is passed on as an empty string.
            return await backingConnection.RecordCountAsync(TableName, string.IsNullOrWhiteSpace(whereClause) ? string.Empty : whereClause, cancellationToken);
        }

        protected async Task<long> GetRecordCountAsync(string whereClause, IDatabaseParameter[] parameters, CancellationToken cancellationToken)
        {
            await EnsureConnection();
            return await backingConnection.RecordCountAsync(TableName, string.IsNullOrWhiteSpace(whereClause) ? string.Empty : whereClause, parameters, cancellationToken);
        }
        /// <summary>
        /// Method to handle creating IN clause to pass into Data Access appropriately. 
        /// </summary>
        /// <param name="columnName">Column name to be paased in.</param>
        /// <param name="values">Collection of row ids/guids to be used for IN clause</param>
        /// <returns>Returns a QueryObject with the IN query and corresponding parameter list.</returns>
        protected QueryObject CreateQueryObjectForCollection(String columnName, IEnumerable<Guid> values)
        {
            QueryObject queryObject = new QueryObject();
            StringBuilder parameters = new StringBuilder();

            if (values == null || values.Count() == 0)
            {
                // Null or no ids gives an empty query and no parameters, which the caller has to
                // check before building an IN clause.
                queryObject.Query = string.Empty;
            }
            else
            {
                foreach (var value in values)
                {
                    // With three ids and column "Id" the query becomes three comma-separated names
                    // such as "@Id" plus 32 hex digits, with three matching parameters. The caller
                    // places it inside an IN list.
                    IDatabaseParameter param = this.CreateParameter(columnName, DbType.String, value.ToString("B"), true);
                    queryObject.Parameters.Add(param);
                    parameters.Append(String.Format(CultureInfo.InvariantCulture, "{0},", param.ParameterName));
                }
                queryObject.Query = parameters.ToString().TrimEnd(',');
            }
            return queryObject;
        }

        /// <summary>
        /// Create a parameter for use in a parameterized query.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="type">Database type of the parameter.</param>
        /// <param name="value">The value to use</param>
        /// <returns>A database parameter with the supplied values.</returns>
        protected IDatabaseParameter CreateParameter(String columnName, DbType type, Object value)
        {
            // Parameters are created by the connection, so this synchronous method blocks on
            // EnsureConnection when no usable connection exists yet.
            if (backingConnection == null || backingConnection.IsConnectionReset)
            {
                //refreshing the connection, only when we need it
                EnsureConnection().Wait();
            }
            // Joining the prefix char and the name gives "@" followed by the name, for example
            // "@Title".
            return backingConnection.CreateParameter(string.Join(string.Empty, ParameterPrefix, columnName), type, value);
        }

        /// <summary>
        /// Create a parameter for use in a parameterized query.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="type">Database type of the parameter.</param>
        /// <param name="value">The value to use</param>
        /// <param name="appendUniqueIdentifierToName">to indicate if the parameter name should include a unique Id.</param>
        /// <returns>A database parameter with the supplied values.</returns>
        protected IDatabaseParameter CreateParameter(String columnName, DbType type, Object value, bool appendUniqueIdentifierToName)
        {
            string name;
            if (appendUniqueIdentifierToName)
            {
                //this is to avoid runtime failures with multiple update statements
                name = string.Join(string.Empty, columnName, Guid.NewGuid().ToString("N"));
            }
            else
            {
                name = columnName;
            }
            return CreateParameter(name, type, value);

        }


        /// <summary>
        /// Async ensure connection is established.
        /// </summary>
        /// <returns>An async task.</returns>
        protected async Task<IDatabaseConnection> EnsureConnection()
        {
            // A connection is reused until it is null or reports a reset. Otherwise OpenAsync is
            // still called on every use of the existing connection.
            if (backingConnection == null || backingConnection.IsConnectionReset)
            {
                IDatabaseConnection connection = backingConnectionProvider.GetDatabaseConnection();
                // The new connection is opened before it is stored, so a failed open leaves
                // backingConnection as it was. Opening ignores the caller's token.
                await connection.OpenAsync(CancellationToken.None);
                backingConnection = connection;
            }
            else
            {
                await backingConnection.OpenAsync(CancellationToken.None);
            }
            return backingConnection;
        }

        #endregion

        #region Private Methods

        private void RollbackTransaction()
        {
            // Ends the transaction a failed batch began, so later writes do not join it and stay
            // uncommitted. Rollback does nothing when no transaction is open.
            try
            {
                backingConnection?.Rollback();
            }
            catch (Exception)
            {
            }
        }

        private static IEnumerable<PropertyInfo> GetPropertiesWithCustomAttribute<TAttribute>(T newEntity)
        {
            // Matches the exact attribute type only, so a subclass of the attribute does not mark
            // a property. Properties are read from the runtime type, not T.
            return newEntity.GetType().GetRuntimeProperties().Where(
                e => e.GetCustomAttributes().Any(attr => attr.GetType() == typeof(TAttribute)));
        }

        private static MapsToColumnAttribute GetMapsToColumnAttribute(PropertyInfo propertyInfo)
        {
            return propertyInfo.GetCustomAttribute<MapsToColumnAttribute>();
        }

        private static object ConvertToDatabaseType(object value, DbType dataType, Type propertyType)
        {
            if (value == null)
            {
                // A null string property is stored as an empty string. Other null values stay
                // null, whatever the column type.
                if (string.Equals(typeof(string).FullName, propertyType.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }
                return null;
            }

            object toReturn;
            // Nullable value types are unwrapped, so a Guid? or DateTime? converts like Guid or
            // DateTime.
            var targetType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            switch (dataType)
            {
                case DbType.Int16:
                    // Convert uses checked ranges. A value of 40000 throws OverflowException for
                    // an Int16 column, and string input is parsed with the invariant culture.
                    toReturn = Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    break;
                case DbType.Int32:
                    toReturn = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case DbType.String:
                    {
                        toReturn = ConvertToString(value, targetType);
                        break;
                    }
                // Every other column type is passed through unchanged.
                default:
                    toReturn = value;
                    break;
            }
            return toReturn;
        }

        private static String ConvertToString(object value, Type propertyType)
        {
            string fullName = propertyType.FullName;
            string convertedValue;
            if (string.Equals(typeof(System.Guid).FullName, fullName, StringComparison.OrdinalIgnoreCase))
            {
                // Guids are written in braced "B" form, 38 characters with hyphens. Deletes and
                // lookups by id format their parameter the same way, so both sides compare equal
                // as strings.
                convertedValue = Guid.Parse(value.ToString()).ToString("B");
            }
            else if (string.Equals(typeof(System.DateTime).FullName, fullName, StringComparison.OrdinalIgnoreCase))
            {
                // Dates are stored to the whole second in invariant year-month-day, 24-hour form,
                // so fractional seconds are dropped.
                convertedValue = Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (string.Equals(typeof(System.Boolean).FullName, fullName, StringComparison.OrdinalIgnoreCase))
            {
                // bool.Parse on ToString accepts a boxed bool, giving "True" then "1", and a
                // "true"/"false" string. Any other text throws FormatException.
                convertedValue = bool.Parse(value.ToString()) ? "1" : "0";
            }
            else if (string.Equals(typeof(byte[]).FullName, fullName, StringComparison.OrdinalIgnoreCase))
            {
                // Byte arrays are stored as Base64, so 3 bytes become 4 characters.
                convertedValue = Convert.ToBase64String((byte[])value);
            }
            else
            {
                convertedValue = value.ToString();
            }

            return convertedValue;
        }

        private static string GetQueryWithParameterValues(string query, IDatabaseParameter[] parameters)
        {
            string queryWithValues = query;
            if (string.IsNullOrWhiteSpace(query))
            {
                return string.Empty;
            }
            if (parameters == null || parameters.Count() == 0)
            {
                return query;
            }
            foreach (var parameter in parameters)
            {
                if (parameter.DbType == DbType.String)
                {
                    queryWithValues = queryWithValues.Replace(parameter.ParameterName, string.Format(CultureInfo.InvariantCulture, "'{0}'", GenericData.EscapeSqlParameter(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture))));
                }
                else
                {
                    queryWithValues = queryWithValues.Replace(parameter.ParameterName, Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));
                }

            }
            queryWithValues = queryWithValues.Replace("{", "{{").Replace("}", "}}");
            return queryWithValues;

        }

        private static Dictionary<string, KeyValuePair<PropertyInfo, MapsToColumnAttribute>> GetPropertyInfoLookup(T entity)
        {
            if (entity == null)
            {
                return null;
            }
            IEnumerable<PropertyInfo> allPropertyInfo = GetPropertiesWithCustomAttribute<MapsToColumnAttribute>(entity);
            var dictionary = new Dictionary<string, KeyValuePair<PropertyInfo, MapsToColumnAttribute>>();
            foreach (var info in allPropertyInfo)
            {
                var att = GetMapsToColumnAttribute(info);
                // For the primary key property the column name comes from the entity's
                // IdFieldName, not the attribute. Add throws if two mapped properties resolve to
                // the same column name.
                var colName = att.IsPrimaryKey ? entity.IdFieldName : att.ColumnName;
                dictionary.Add(colName, new KeyValuePair<PropertyInfo, MapsToColumnAttribute>(info, att));
            }
            return dictionary;
        }

        private static void ConstructCommand(IDatabaseCommand command, QueryObject queryObject)
        {
            // Parameters are appended to whatever the command already holds, so the command must
            // not have any parameters yet.
            if (queryObject.Parameters != null)
            {
                foreach (var parameter in queryObject.Parameters)
                {
                    command.Parameters.Add(parameter);
                }
            }
            // This is done before the prepare, so that it isn't 
            //asked to re-prepare the command after the command structure has changed.
            command.CommandText = queryObject.Query;
            command.Prepare();
        }

        private static void UpdateCommandParameters(IDatabaseCommand command, T entity, Dictionary<string, KeyValuePair<PropertyInfo, MapsToColumnAttribute>> propertyInfoLookup)
        {
            foreach (var key in command.Parameters.RawParameters.Keys.ToList())
            {
                // Parameter names are the column name with the '@' prefix, and lookup keys are
                // column names, so trimming the prefix gives the key. This only works for commands
                // whose parameters were created without the unique suffix. The primary key
                // parameter is named after IdFieldName, which is also its key in the lookup.
                var info = propertyInfoLookup[key.TrimStart(ParameterPrefix)];
                // The value is stored in the collection itself: the string indexer returns a copy.
                command.Parameters.RawParameters[key] = ConvertToDatabaseType(info.Key.GetValue(entity), info.Value.ColumnDbType, info.Key.PropertyType);
            }
            //this is done after the values are updated, so that it doesnt have to recompile the prepared statement
            command.Prepare();
        }

        private QueryObject GetInsertQueryObject(T newEntity)
        {
            // Get Property lookup and call other overloaded inner function
            var propertyInfoLookup = GetPropertyInfoLookup(newEntity);
            return GetInsertQueryObject(newEntity, propertyInfoLookup.Values.ToList());
        }
        private QueryObject GetInsertQueryObject(T newEntity, List<KeyValuePair<PropertyInfo, MapsToColumnAttribute>> propertyInfoLookup)
        {
            StringBuilder insertClause = new StringBuilder();
            StringBuilder columns = new StringBuilder();
            StringBuilder parameters = new StringBuilder();

            // Query object to store the Query and parameters in
            QueryObject insertQueryObject = new QueryObject();

            // Create the initial query with the tablename we know from Attributes
            insertClause.Append("INSERT INTO ");
            insertClause.Append(TableName);



            // Go through all of the properties, and add the paramterized values.
            // Make sure to always have the Sampe number of parameters, and columns, that keeps it searchable, and allows recalling a parameterized command
            foreach (var item in propertyInfoLookup)
            {
                var att = item.Value;
                var colName = att.IsPrimaryKey ? newEntity.IdFieldName : att.ColumnName;
                columns.AppendFormat(CultureInfo.InvariantCulture, "{0},", colName);
                object value = ConvertToDatabaseType(item.Key.GetValue(newEntity), att.ColumnDbType, item.Key.PropertyType);
                IDatabaseParameter parameter = CreateParameter(colName, att.ColumnDbType, value);
                parameters.Append(parameter.ParameterName).Append(",");
                insertQueryObject.Parameters.Add(parameter);
            }

            // Append the values specified in the loop
            insertClause.AppendFormat(CultureInfo.InvariantCulture, "( {0} )", columns.ToString().TrimEnd(','));
            insertClause.AppendFormat(CultureInfo.InvariantCulture, " VALUES ( {0} )", parameters.ToString().TrimEnd(','));
            insertQueryObject.Query = insertClause.ToString();
            return insertQueryObject;
        }



        private QueryObject GetUpdateQueryObject(T newEntity)
        {
            // Get Property lookup and call other overloaded inner function
            var propertyInfoLookup = GetPropertyInfoLookup(newEntity);
            return GetUpdateQueryObject(newEntity, propertyInfoLookup.Values.ToList());
        }

        private QueryObject GetUpdateQueryObject(T newEntity, List<KeyValuePair<PropertyInfo, MapsToColumnAttribute>> propertyInfoLookup)
        {
            StringBuilder updateClause = new StringBuilder();
            StringBuilder columnClause = new StringBuilder();
            string idClause = string.Empty;

            // Query object to store the Query and parameters in
            QueryObject queryObject = new QueryObject();

            // Create the initial query with the tablename we know from Attributes
            updateClause.Append("UPDATE ");
            updateClause.Append(TableName);
            updateClause.Append(" SET ");

            // Go through all of the properties, and add the paramterized values.
            // Make sure to always have the Sampe number of parameters, and columns, that keeps it searchable, and allows recalling a parameterized command
            foreach (var item in propertyInfoLookup)
            {
                var att = item.Value;
                object value = ConvertToDatabaseType(item.Key.GetValue(newEntity), att.ColumnDbType, item.Key.PropertyType);
                string colName;
                IDatabaseParameter parameter;
                if (att.IsPrimaryKey || att.ColumnName == newEntity.IdFieldName)
                {
                    colName = newEntity.IdFieldName;
                    parameter = CreateParameter(colName, att.ColumnDbType, value);
                    // The primary key, or the column named by IdFieldName, produces the WHERE
                    // clause, so an update touches only the row with the entity's id.
                    idClause = string.Format(CultureInfo.InvariantCulture, " WHERE {0} = {1}", colName,
                        parameter.ParameterName);
                }
                else
                {
                    colName = att.ColumnName;
                    parameter = CreateParameter(colName, att.ColumnDbType, value);
                    columnClause.AppendFormat(CultureInfo.InvariantCulture, "{0} = {1},", colName,
                        parameter.ParameterName);
                }
                queryObject.Parameters.Add(parameter);
            }

            // Example with TableName "Task", id "Id" and one other column "Title": "UPDATE Task
            // SET  Title = @Title  WHERE Id = @Id". The doubled spaces come from the format string
            // and the leading space of idClause.
            updateClause.AppendFormat(CultureInfo.InvariantCulture, " {0} {1}", columnClause.ToString().TrimEnd(','), idClause);
            queryObject.Query = updateClause.ToString();
            return queryObject;
        }

        #endregion
    }
}
