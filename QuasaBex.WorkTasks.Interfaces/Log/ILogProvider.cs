/*
 * Declares a disposable factory for ILog instances, with or without a source name, plus log-level
 * reset and asynchronous purging of old logs given a maximum count.
 */
using System;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Log
{
    public interface ILogProvider : IDisposable
    {
        ILog GetLogger(string logSource);

        ILog GetLogger();

        void ResetLogLevel();

        Task<bool> PurgeOldLogs(int maximumNumberOfLogs);
    }
}
