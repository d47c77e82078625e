/*
 * Declares logging at error, warning, information and sync-time levels. Every method takes a
 * composite format string with params arguments; errors may carry an exception, and warnings
 * always do.
 */
using System;

namespace QuasaBex.WorkTasks.Interfaces.Log
{
    public interface ILog
    {
        void LogError(Exception ex, string messageFormat, params object[] args);

        void LogError(string messageFormat, params object[] args);

        void LogWarning(Exception ex, string messageFormat, params object[] args);

        void LogInformation(string messageFormat, params object[] args);

        void LogSyncTime(string messageFormat, params object[] args);
    }
}
