/*
 * Creates an IDao for any IDataObject type T through one generic method.
 */
namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDaoFactory
    {
        IDao<T> CreateDao<T>() where T : IDataObject;
    }
}
