/*
 * A disposable transaction handle, ended by Commit or Rollback.
 */
using System;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseTransaction : IDisposable
    {
        void Commit();

        void Rollback();
    }
}
