using System;

namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Base for all states in each flow of the application
    /// </summary>
    public interface IState : IDisposable
    {
        /// <summary>
        /// Occurs when [state changed].
        /// </summary>
        event EventHandler<StateChangeEventArgs> StateChanged;

        /// <summary>
        /// Occurs when [state completed].
        /// </summary>
        event EventHandler<StateCompleteEventArgs> StateCompleted;

        /// <summary>
        /// Gets or sets the id of the state.  Must be unique per viewModel.
        /// </summary>
        /// <value>The id.</value>
        string Id { get; set; }

        /// <summary>
        /// Gets or sets the view model instance for this state.
        /// </summary>
        /// <value>The view model.</value>
        IViewModel ViewModel { get; set; }

        /// <summary>
        /// Called when [child complete].
        /// </summary>
        /// <param name="result">The result.</param>
        void OnChildStateComplete(StateCompleteEventArgs result);
    }
}
