using System;

namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Interface to be implemented by ViewModel to act as Locator
    /// </summary>
    public interface ILocatorViewModel : IViewModel, IDisposable
    {
        /// <summary>
        /// Gets or sets the current state.
        /// </summary>
        /// <value>The current state.</value>
        IState CurrentState { get; set; }

        /// <summary>
        /// Add Locator
        /// </summary>
        /// <param name="stateName">stateName</param>
        /// <param name="locatorOrderIndex">locatorOrderIndex</param>
        void AddLocator(string stateName, int locatorOrderIndex);
    }
}
