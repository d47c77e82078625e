/*
 * Gives FormsCustomFileData the generic DAO's data access unchanged, passing the connection
 * provider straight to the base class.
 */
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    public class FormsCustomFilesDao : GenericDao<FormsCustomFileData>
    {
        public FormsCustomFilesDao(IConnectionProvider baseConnectionProvider)
            : base(baseConnectionProvider)
        {
        }
    }
}
