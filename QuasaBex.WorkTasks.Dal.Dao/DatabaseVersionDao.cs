namespace QuasaBex.WorkTasks.Dal.Dao
{
    using Interfaces.DataObjects;
    using Interfaces.SQLite;

    /// <summary>
    /// This represents the repository for database version entity.
    /// </summary>
    public class DatabaseVersionDao : GenericDao<DatabaseVersionData>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseVersionDao"/> class.
        /// </summary>
        /// <param name="baseConnectionProvider">The base IConnection provider.</param>
        public DatabaseVersionDao(IConnectionProvider baseConnectionProvider)
            : base(baseConnectionProvider)
        {
        }
    }
}
