/*
 * A named parameter whose value can be changed but whose DbType is read-only through this
 * interface.
 */
namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseParameter
    {
        string ParameterName { get; set; }

        object Value { get; set; }

        DbType DbType { get; }
    }
}
