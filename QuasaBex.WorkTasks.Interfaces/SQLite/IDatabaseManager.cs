/*
 * Declares database lifecycle management. Creation scripts and per-version upgrade scripts are
 * registered as string lists, alongside existence checks, creation, versioned upgrade, clearing,
 * and restoring or removing a backup.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseManager
    {
        bool DatabaseExists(CancellationToken cancellationToken);

        Task CreateDatabaseAsync(CancellationToken cancellationToken);

        Task UpgradeDatabaseAsync(string version, CancellationToken cancellationToken);

        Task ClearDatabaseAsync();

        Task<bool> RestoreBackup();

        Task<bool> RemoveDatabaseBackup();

        void AddDatabaseCreationScript(IList<string> creationScripts);

        /// <summary>
        /// Scripts are grouped under a version string, the same kind of string that
        /// UpgradeDatabaseAsync takes.
        /// </summary>
        void AddDatabaseUpgradeScript(string version, IList<string> upgradeScripts);
    }
}
