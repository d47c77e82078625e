using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Creates and upgrades the tables of the data objects, and keeps the schema version in
    /// WT_DatabaseVersion. File-level work (existence, clearing, backup) is left to the connection
    /// provider.
    /// </summary>
    public class DatabaseManager : IDatabaseManager
    {
        #region Private Member variables

        /// <summary>
        /// The stored data objects; each gets a table with one column per [MapsToColumn] property.
        /// </summary>
        private static readonly GenericData[] StoredDataObjects =
        {
            new FillFormData(), new FormAttachmentData(), new FormLookupData(), new FormGridData(), new FormLinkData(),
            new FormPageDefaultsData(), new FormsCustomFileData(), new FormSubmissionData(), new FormInvokeWorkflowData(),
            new QueueData(), new QueueWorkItemData(), new WorkItemData(), new WorkItemSubmissionData(), new DatabaseVersionData()
        };

        private readonly IConnectionProvider connectionProvider;
        private readonly List<string> creationScripts = new List<string>();
        private readonly Dictionary<string, List<string>> upgradeScripts = new Dictionary<string, List<string>>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseManager"/> class, with the creation
        /// scripts of the data objects' tables already added.
        /// </summary>
        /// <param name="connectionProvider">The provider of the database file and connection.</param>
        public DatabaseManager(IConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            this.AddDatabaseCreationScript(StoredDataObjects.Select(CreateTableScript).ToList());
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Tells whether the database file exists.
        /// </summary>
        public bool DatabaseExists(CancellationToken cancellationToken)
        {
            return this.connectionProvider.DatabaseExists();
        }

        /// <summary>
        /// Runs the creation scripts in one transaction. Every table is created "IF NOT EXISTS", so
        /// this may run on an existing database. The schema version is recorded by
        /// <see cref="UpgradeDatabaseAsync"/>.
        /// </summary>
        /// <exception cref="WorkTasksException">DatabaseCreationFailed, after a rollback.</exception>
        public async Task CreateDatabaseAsync(CancellationToken cancellationToken)
        {
            await this.RunScriptsAsync(this.creationScripts, cancellationToken);
        }

        /// <summary>
        /// Brings the database to <paramref name="version"/> unless WT_DatabaseVersion already holds
        /// it. A database with a stored older version is backed up first and gets the creation
        /// scripts (new tables) and the upgrade scripts added for this version; a database without a
        /// stored version was made by this build's creation scripts and gets only those. The version
        /// is then stored. On failure the caller restores with <see cref="RestoreBackup"/>; on success
        /// it drops the backup with <see cref="RemoveDatabaseBackup"/>.
        /// </summary>
        /// <exception cref="WorkTasksException">DatabaseCreationFailed, after a rollback.</exception>
        public async Task UpgradeDatabaseAsync(string version, CancellationToken cancellationToken)
        {
            using (var databaseVersionDao = new DatabaseVersionDao(this.connectionProvider))
            {
                var storedVersion = (await databaseVersionDao.GetAllAsync(cancellationToken)).FirstOrDefault();
                if (storedVersion != null && storedVersion.Version == version)
                {
                    return;
                }

                var scripts = new List<string>(this.creationScripts);
                if (storedVersion != null)
                {
                    await this.connectionProvider.BackupDatabaseAsync();
                    List<string> versionScripts;
                    if (version != null && this.upgradeScripts.TryGetValue(version, out versionScripts))
                    {
                        scripts.AddRange(versionScripts);
                    }
                }

                await this.RunScriptsAsync(scripts, cancellationToken);

                storedVersion = storedVersion ?? new DatabaseVersionData();
                storedVersion.Version = version;
                await databaseVersionDao.SaveOrUpdateAsync(storedVersion, cancellationToken);
            }
        }

        /// <summary>
        /// Closes the connection and deletes the database file and its key.
        /// </summary>
        /// <exception cref="WorkTasksException">CleanDatabaseFailed when the file is still there.</exception>
        public async Task ClearDatabaseAsync()
        {
            if (!await this.connectionProvider.ClearDatabaseAsync())
            {
                throw new WorkTasksException(SQLiteErrorConstants.CleanDatabaseFailed);
            }
        }

        /// <summary>
        /// Puts the backup taken by <see cref="UpgradeDatabaseAsync"/> back in place of the database file.
        /// </summary>
        public Task<bool> RestoreBackup()
        {
            return this.connectionProvider.RestoreBackupAsync();
        }

        /// <summary>
        /// Deletes the backup taken by <see cref="UpgradeDatabaseAsync"/>; a missing backup counts as success.
        /// </summary>
        public Task<bool> RemoveDatabaseBackup()
        {
            return this.connectionProvider.RemoveDatabaseBackupAsync();
        }

        /// <summary>
        /// Adds scripts that <see cref="CreateDatabaseAsync"/> runs after the ones added before.
        /// </summary>
        public void AddDatabaseCreationScript(IList<string> creationScripts)
        {
            this.creationScripts.AddRange(creationScripts);
        }

        /// <summary>
        /// Adds scripts that <see cref="UpgradeDatabaseAsync"/> runs for the given version.
        /// </summary>
        public void AddDatabaseUpgradeScript(string version, IList<string> upgradeScripts)
        {
            List<string> versionScripts;
            if (!this.upgradeScripts.TryGetValue(version, out versionScripts))
            {
                versionScripts = new List<string>();
                this.upgradeScripts.Add(version, versionScripts);
            }

            versionScripts.AddRange(upgradeScripts);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds "CREATE TABLE IF NOT EXISTS" for a data object: columns named and typed as its
        /// [MapsToColumn] attributes give them (Int32 as INTEGER, the rest as TEXT), the primary key
        /// named after IdFieldName as GenericDao does.
        /// </summary>
        private static string CreateTableScript(GenericData dataObject)
        {
            var columns = dataObject.GetType().GetRuntimeProperties()
                .Select(property => property.GetCustomAttribute<MapsToColumnAttribute>())
                .Where(attribute => attribute != null)
                .Select(attribute => string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1}{2}",
                    attribute.IsPrimaryKey ? dataObject.IdFieldName : attribute.ColumnName,
                    attribute.ColumnDbType == DbType.Int32 ? "INTEGER" : "TEXT",
                    attribute.IsPrimaryKey ? " PRIMARY KEY" : string.Empty));
            return string.Format(CultureInfo.InvariantCulture, "CREATE TABLE IF NOT EXISTS {0} ( {1} )", dataObject.TableName, string.Join(", ", columns));
        }

        private async Task RunScriptsAsync(IEnumerable<string> scripts, CancellationToken cancellationToken)
        {
            IDatabaseConnection connection = null;
            try
            {
                connection = this.connectionProvider.GetDatabaseConnection();
                await connection.OpenAsync(cancellationToken);
                connection.BeginTransaction();
                foreach (string script in scripts)
                {
                    await connection.ExecuteNonQueryAsync(script, cancellationToken);
                }

                connection.Commit();
            }
            catch (Exception)
            {
                connection?.Rollback();
                throw new WorkTasksException(SQLiteErrorConstants.DatabaseCreationFailed);
            }
        }

        #endregion
    }
}
