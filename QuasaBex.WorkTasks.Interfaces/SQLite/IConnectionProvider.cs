using System;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    /// <summary>
    /// Backup, restore and removal work as a set around database upgrades, and each reports success
    /// as a bool.
    /// </summary>
    public interface IConnectionProvider : IDisposable
    {
        IDatabaseConnection GetDatabaseConnection();

        bool DatabaseExists();

        Task<bool> ClearDatabaseAsync();

        /// <summary>
        /// Returns whether the switch to the new data source path worked.
        /// </summary>
        bool ChangeDataSource(string newPath);

        /// <summary>
        /// Method to perform database backup operation before
        /// database upgrade operations
        /// </summary>
        /// <returns>
        /// Returns true if backup was successful, else returns false
        /// </returns>
        Task<bool> BackupDatabaseAsync();

        /// <summary>
        /// Method to restore backup
        /// </summary>
        /// <returns>
        /// Returns true if restore was successful, else returns false
        /// </returns>
        Task<bool> RestoreBackupAsync();

        /// <summary>
        /// Method to delete backup of the database
        /// </summary>
        /// <returns>
        /// Returns true if backup is deleted successfully. 
        /// <para>
        /// False will be returned if the delete operation encountered issues
        /// </para>
        /// </returns>
        Task<bool> RemoveDatabaseBackupAsync();
    }
}
