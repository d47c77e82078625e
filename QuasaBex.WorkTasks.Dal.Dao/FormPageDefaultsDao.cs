namespace QuasaBex.WorkTasks.Dal.Dao
{
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.SQLite;

    /// <summary>
    /// Form page defaults DAO
    /// </summary>
    public class FormPageDefaultsDao : GenericDao<FormPageDefaultsData>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FormPageDefaultsDao"/> class.
        /// </summary>
        /// <param name="baseConnectionProvider">Instance of  IConnectionProvider</param>
        public FormPageDefaultsDao(IConnectionProvider baseConnectionProvider)
            : base(baseConnectionProvider)
        {
        }
    }
}
