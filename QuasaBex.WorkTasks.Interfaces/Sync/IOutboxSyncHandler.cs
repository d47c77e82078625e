/*
 * Declares a disposable handler whose single operation syncs outbox items asynchronously.
 */
using System;
using System.Threading.Tasks;


namespace QuasaBex.WorkTasks.Interfaces.Sync
{
    public interface IOutboxSyncHandler : IDisposable
    {
        Task SyncOutboxItems();
    }
}
