/*
 * Explicit direction values 1, 2, 3 and 6; InputOutput equals Input | Output numerically, even
 * though the enum has no Flags attribute.
 */
namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public enum ParameterDirection
    {
        Input = 1,
        Output = 2,
        InputOutput = 3,
        ReturnValue = 6
    }
}
