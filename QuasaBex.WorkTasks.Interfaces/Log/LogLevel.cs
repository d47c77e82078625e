/*
 * Four levels numbered implicitly from 0 to 3, matching the four kinds of ILog call.
 */
namespace QuasaBex.WorkTasks.Interfaces.Log
{
    public enum LogLevel
    {
        Error,

        Warning,

        Information,

        Sync
    }
}
