using System;
using System.ComponentModel;

namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Contract for ViewModels
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public interface IViewModel : IDisposable
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when [state changed].
        /// </summary>
        event EventHandler<StateChangeEventArgs> StateChanged;

        /// <summary>
        /// Occurs when [state completed].
        /// </summary>
        event EventHandler<StateCompleteEventArgs> StateCompleted;

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        Guid Id { get; }

        /// <summary>
        /// Loads the state specific context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="loadFromCache">Whether to load context from cache</param>
        /// <param name="appInfo">The App info.</param>
        void LoadContext(StateContext context, bool loadFromCache, ApplicationStateInfo appInfo);
        
        /// <summary>
        /// Used to tell the ViewModel to reload.
        /// </summary>
        void Reload();

        /// <summary>
        /// Called when [child complete].
        /// </summary>
        /// <param name="callbackKey">The callback key.</param>
        /// <param name="result">The result.</param>
        void ChildCompleted(string callbackKey, object result);
    }
}
