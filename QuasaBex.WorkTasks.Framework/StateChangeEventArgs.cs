/*
 * Describes a requested move to another state; StateManager's handler reads the target name and
 * the additional context, which reaches the new view model's LoadContext.
 */
using System;

namespace QuasaBex.WorkTasks.Framework
{
    public class StateChangeEventArgs : EventArgs
    {
        public StateChangeEventArgs(string stateToTransition, StateContext additionalParameter) : this(stateToTransition, null, additionalParameter)
        {
        }

        public StateChangeEventArgs(string stateToTransition, string callbackKey, StateContext additionalParameter)
        {
            // A blank target is rejected here, before it reaches StateManager; the callback key
            // and context may be null.
            if (string.IsNullOrWhiteSpace(stateToTransition))
            {
                throw new ArgumentNullException("stateToTransition",
                    "Transition to State cannot happen without specifying any State");
            }

            this.TransitionState = stateToTransition;
            this.CallbackKey = callbackKey;
            this.AdditionalParameter = additionalParameter;
        }

        public string TransitionState { get; private set; }

        public string CallbackKey { get; private set; }

        public StateContext AdditionalParameter { get; private set; }
    }
}
