using System;

namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Delegate for complex flow completion
    /// </summary>
    public delegate void StateManagerCompleteEvent();

    /// <summary>
    /// Contract for State Manager.  StateManager is a Singleton.
    /// </summary>
    /// <seealso cref="IState" />
    public interface IStateManager
    {
        /// <summary>
        /// Called when [finish].
        /// </summary>
        event EventHandler Finish;

        /// <summary>
        /// Gets the current state.
        /// </summary>
        /// <value>The current state.</value>
        IState CurrentState { get; }

        /// <summary>
        /// Starts the manager.
        /// </summary>
        /// <param name="navigator">The navigator.</param>
        /// <param name="initialState">State to start on</param>
        void Start(IUINavigator navigator, string initialState);

        /// <summary>
        /// Stops the manager.
        /// </summary>
        void Stop();

        /// <summary>
        /// Resets the complete cache on the application.
        /// </summary>
        void ResetApplicationCache();
    }
}
