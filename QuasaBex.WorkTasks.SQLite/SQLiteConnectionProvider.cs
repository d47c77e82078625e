/*
 * Manages one SQLite database file. It lazily opens a password-keyed connection and caches it, and
 * it can delete the file, switch to another path, or copy the file to and from a Backup folder
 * beside it. The password is kept in the persistence provider; when none is stored, a new one is
 * generated, saved and used to re-encrypt the existing file before the connection opens. Delete,
 * path change, backup and restore all call CloseConnection first, which drops both cached
 * connection objects so that the next GetDatabaseConnection reopens from the current path.
 */
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using SQLite;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.SQLite
{
    public class SQLiteConnectionProvider : IConnectionProvider
    {
        /// <summary>
        /// The backup copy always uses this name, whatever the live database file is called.
        /// </summary>
        private const string DatabaseFile = "worktaskspro.db3";
        private const string BackupFolder = "Backup";

        private string databasePath = DatabaseFile;
        private SQLiteConnection underlyingConnection;
        private IPersistenceProvider persistenceProvider;
        private ICryptographyProvider cryptographyProvider;
        private IDatabaseConnection sqliteConnection;
        private ILog logger;

        public SQLiteConnectionProvider(string dataSource, ILogProvider logProvider, IPersistenceProvider persistenceProvider, ICryptographyProvider cryptographyProvider)
        {
            this.databasePath = dataSource;
            this.persistenceProvider = persistenceProvider;
            this.cryptographyProvider = cryptographyProvider;
            if (logProvider != null)
            {
                // Without a log provider the logger stays null, and every log call is skipped.
                this.logger = logProvider.GetLogger(typeof(SQLiteConnectionProvider).Name);
            }
        }

        public static void SetConfig()
        {
        }

        public IDatabaseConnection GetDatabaseConnection()
        {
            // The connection is built on first use and the cached wrapper is returned after that.
            // If the wrapper was cleared but the raw connection survives, only a new wrapper is
            // made. Any failure, including during password setup, is logged and yields null, so
            // callers must check the result.
            try
            {
                if (this.sqliteConnection is null)
                {
                    if (this.underlyingConnection is null)
                    {
                        var password = this.ReadPassword();
                        var connectionString = new SQLiteConnectionString(this.databasePath, false, password);
                        this.underlyingConnection = new SQLiteConnection(connectionString);
                    }

                    this.sqliteConnection = new SQLiteDatabaseConnection(this.underlyingConnection, this.logger);
                }
            }
            catch (Exception ex)
            {
                this.Log(LogLevel.Error, ex, "Error initializing Database Connection.");
                this.sqliteConnection = null;
            }

            return this.sqliteConnection;
        }

        public bool DatabaseExists()
        {
            return File.Exists(this.databasePath);
        }

        /// <summary>
        /// Closes the connection and removes the existing database file if it exists.
        /// </summary>
        public async Task<bool> ClearDatabaseAsync()
        {
            try
            {
                await this.CloseConnection();

                // A missing file counts as success and leaves the stored password in place. The
                // password is removed only after a delete that took effect; a file that still
                // exists afterwards yields false.
                if (File.Exists(this.databasePath))
                {
                    File.Delete(this.databasePath);
                    if (File.Exists(this.databasePath))
                    {
                        return false;
                    }
                    else
                    {
                        this.ClearPassword();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception is replaced by a
                // WorkTasksException carrying UnableToRemoveFile.
                this.logger?.LogError(ex.Message);
                throw new WorkTasksException(ErrorCode.UnableToRemoveFile);
            }

            return true;
        }

        public bool ChangeDataSource(string newPath)
        {
            if (string.IsNullOrEmpty(newPath))
            {
                return false;
            }

            // A path with an extension is refused only when it is a .db3 path equal to the current
            // one. A path without an extension is treated as a directory and is refused when it
            // matches the current file's directory. Example: with the current path
            // /data/worktaskspro.db3, the input /data returns false, while /data/other.db3
            // switches.
            if (Path.HasExtension(newPath))
            {
                if (Path.GetExtension(newPath).Equals(".db3") && newPath.Equals(this.databasePath))
                {
                    return false;
                }
            }
            else if (!string.IsNullOrEmpty(this.databasePath) && newPath.Equals(Path.GetDirectoryName(this.databasePath)))
            {
                return false;
            }

            // The old connection is reset before the path changes. Both cached connections are
            // then closed synchronously, so the next GetDatabaseConnection opens the new path.
            this.sqliteConnection?.ResetConnection();
            this.databasePath = newPath;
            this.CloseConnection().Wait();
            return true;
        }

        /// <summary>
        /// Copy current database file to backup folder.
        /// </summary>
        public async Task<bool> BackupDatabaseAsync()
        {
            this.Log(LogLevel.Information, null, "Backing up the database.");
            // The copy runs as a task on the thread pool. It returns false when the database file
            // is missing or an old backup could not be removed.
            return await Task.Factory.StartNew(() => this.RestoreOrBackupDatabase(true));
        }

        /// <summary>
        /// Restore database from backup folder.
        /// </summary>
        public async Task<bool> RestoreBackupAsync()
        {
            this.Log(LogLevel.Information, null, "Restoring database from backup.");
            return await Task.Factory.StartNew(() => this.RestoreOrBackupDatabase(false));
        }

        /// <summary>
        /// Remove database backup.
        /// </summary>
        public async Task<bool> RemoveDatabaseBackupAsync()
        {
            return await Task.Factory.StartNew(this.RemoveDatabaseBackup);
        }

        /// <summary>
        /// Resets the current database connection.
        /// </summary>
        public void ResetConnection()
        {
            // Requires a connection already created by GetDatabaseConnection, because the cached
            // wrapper is used directly.
            this.sqliteConnection.ResetConnection();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.CloseConnection().Wait();
            }
        }

        private void EncryptDatabase(string password)
        {
            try
            {
                // Attaches a new file keyed with the password and copies the database into it with
                // sqlcipher_export. It then detaches and replaces the original file with the copy.
                // The source connection is opened without a key.
                if (File.Exists(this.databasePath))
                {
                    var dbName = Path.GetFileNameWithoutExtension(this.databasePath);
                    var sqlconn = new SQLiteConnection(new SQLiteConnectionString(this.databasePath, false));
                    var tempDbPath = $"{Path.GetDirectoryName(this.databasePath)}{Path.DirectorySeparatorChar}{dbName}_Temp.db";
                    // Removes any leftover temporary file so that ATTACH starts from an empty
                    // database.
                    File.Delete(tempDbPath);
                    // Single quotes are doubled so the path and the password stay inside their SQL
                    // string literals.
                    var commandText = string.Format(CultureInfo.InvariantCulture, "ATTACH DATABASE '{0}' AS encrypted KEY '{1}';  ", tempDbPath.Replace("'", "''"), password?.Replace("'", "''"));

                    var attachCommand = new SQLiteCommand(sqlconn)
                    {
                        CommandText = commandText
                    };

                    attachCommand.ExecuteNonQuery();

                    var sqlexportCommand = new SQLiteCommand(sqlconn)
                    {
                        CommandText = "SELECT sqlcipher_export('encrypted');"
                    };
                    _ = sqlexportCommand.ExecuteScalar<int>();

                    var detachCommand = new SQLiteCommand(sqlconn)
                    {
                        CommandText = "DETACH DATABASE encrypted;"
                    };

                    detachCommand.ExecuteNonQuery();
                    // The connection is closed before the swap so the original can be deleted and
                    // the copy moved into its place.
                    sqlconn.Close();

                    if (File.Exists(this.databasePath))
                    {
                        File.Delete(this.databasePath);
                    }

                    File.Move(tempDbPath, this.databasePath);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so ReadPassword still returns and stores the
                // new password even when the file was not re-encrypted.
                this.Log(LogLevel.Error, ex, "Error while encrypting the SQLite Database.");
            }
        }

        private string ReadPassword()
        {
            string password = this.persistenceProvider.GetValue("WorkTasks_SqlState");
            // A new password is generated, stored under WorkTasks_SqlState and applied to the file
            // in two cases: when no password is stored, or when the app default
            // WorkTasks_IosAppActive reads as an empty string. Otherwise the stored password is
            // reused.
            if ((this.persistenceProvider.GetAppDefaultValue("WorkTasks_IosAppActive") == string.Empty) || string.IsNullOrEmpty(password))
            {
                password = this.cryptographyProvider.GenerateRandomNumber();
                this.persistenceProvider.SetValue("WorkTasks_SqlState", password);
                this.EncryptDatabase(password);
            }

            return password;
        }

        private void ClearPassword()
        {
            this.persistenceProvider.RemoveValue("WorkTasks_SqlState");
        }

        private bool RestoreOrBackupDatabase(bool isBackup)
        {
            if (string.IsNullOrEmpty(this.databasePath) || !File.Exists(this.databasePath))
            {
                this.Log(LogLevel.Error, null, "Database path is empty for taking backup or restore.");
                return false;
            }

            this.sqliteConnection?.ResetConnection();
            this.CloseConnection().Wait();
            // A backup first removes the previous copy, and that step also deletes the Backup
            // folder. A restore skips this and overwrites the database in place.
            if (isBackup && !this.RemoveDatabaseBackup())
            {
                this.Log(LogLevel.Error, null, "Remove database backup failed while backup or restore database.");
                return false;
            }

            // Example: for /data/app.db3 the backup is /data/Backup/worktaskspro.db3, because the
            // file name comes from the constant and not from the database path.
            var backupDirectory = Path.Combine(Path.GetDirectoryName(this.databasePath), BackupFolder);
            var backupFile = Path.Combine(backupDirectory, DatabaseFile);

            if (isBackup)
            {
                if (!Directory.Exists(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }

                File.Copy(this.databasePath, backupFile, true);
            }
            else
            {
                // The backup file is not checked for existence. If it is missing, File.Copy
                // throws, and the exception reaches the caller through the awaited task.
                File.Copy(backupFile, this.databasePath, true);
            }

            return true;
        }

        private bool RemoveDatabaseBackup()
        {
            var backupDirectory = Path.Combine(Path.GetDirectoryName(this.databasePath), BackupFolder);
            var backupFile = Path.Combine(backupDirectory, DatabaseFile);
            Exception ex = null;
            try
            {
                // When there is no backup file, nothing is deleted and the method reports success.
                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                    if (File.Exists(backupFile))
                    {
                        this.Log(LogLevel.Error, null, "Remove database backup failed.");
                        return false;
                    }
                    else if (Directory.Exists(backupDirectory))
                    {
                        // This delete is not recursive. If the folder still holds other entries it
                        // throws IOException, which is logged and returns false.
                        Directory.Delete(backupDirectory);
                    }
                }
            }
            catch (PathTooLongException exception)
            {
                ex = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                ex = exception;
            }
            catch (IOException exception)
            {
                ex = exception;
            }

            // Only path-length, access and I/O errors are caught; any other exception propagates
            // to the caller.
            if (ex is not null)
            {
                this.Log(LogLevel.Error, ex, "Error while deleting backup file.");
                return false;
            }

            this.Log(LogLevel.Information, null, "Database backup removed successfully.");
            return true;
        }

        private async Task CloseConnection()
        {
            if (this.underlyingConnection is not null)
            {
                this.underlyingConnection.Close();
                this.underlyingConnection = null;
            }

            if (this.sqliteConnection is not null)
            {
                await this.sqliteConnection.CloseAsync();
                this.sqliteConnection = null;
            }

            // A full collection and a finalizer pass run after both closes, before callers go on
            // to delete or copy the file.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void Log(LogLevel logLevel, Exception exception, string messageFormat, params object[] args)
        {
            if (this.logger is not null)
            {
                // Only Error, Warning and Information are written and other levels are ignored;
                // Information drops the exception.
                switch (logLevel)
                {
                    case LogLevel.Error:
                        {
                            this.logger.LogError(exception, messageFormat, args);
                            break;
                        }

                    case LogLevel.Warning:
                        {
                            this.logger.LogWarning(exception, messageFormat, args);
                            break;
                        }

                    case LogLevel.Information:
                        {
                            this.logger.LogInformation(messageFormat, args);
                            break;
                        }
                }
            }
        }
    }
}
