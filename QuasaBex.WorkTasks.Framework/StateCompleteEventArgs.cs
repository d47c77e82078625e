/*
 * Carries a finished state's result, which StateManager passes to the state it returns to.
 */
using System;

namespace QuasaBex.WorkTasks.Framework
{
    public class StateCompleteEventArgs : EventArgs
    {
        public StateCompleteEventArgs(object result)
        {
            this.Result = result;
        }

        public object Result { get; private set; }
    }
}
