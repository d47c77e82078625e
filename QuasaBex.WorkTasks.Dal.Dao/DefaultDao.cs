using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Stores a data object that has no DAO of its own (such as queues and invoked workflows) through
    /// GenericDao's behaviour unchanged.
    /// </summary>
    /// <typeparam name="T">The data object type.</typeparam>
    public class DefaultDao<T> : GenericDao<T> where T : GenericData, new()
    {
        public DefaultDao(IConnectionProvider baseConnectionProvider)
            : base(baseConnectionProvider)
        {
        }
    }
}
