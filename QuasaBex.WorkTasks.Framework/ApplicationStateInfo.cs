/*
 * Carries the active state id to view models; only this assembly sets it.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Framework
{
    [DebuggerNonUserCode]
    public class ApplicationStateInfo
    {
        public string CurrentState { get; internal set; }
    }
}
