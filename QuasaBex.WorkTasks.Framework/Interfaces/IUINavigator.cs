namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Handles interations between the <see cref="IStateManager"/> and the Application
    /// </summary>
    public interface IUINavigator
    {
        /// <summary>
        /// Sets the locator if the nav bar is present.
        /// </summary>
        /// <param name="locatorViewModel">The locator view model.</param>
        void SetLocator(IViewModel locatorViewModel);

        /// <summary>
        /// Transitions to state.
        /// </summary>
        /// <param name="viewModel">The current view model.</param>
        /// <param name="state">The state.</param>
        void TransitionToState(IViewModel viewModel, string state);

        /// <summary>
        /// Notifies UI Binded to the ViewModelProvider that a property has changed so it can update
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// <param name="propertyName">Name of the property.</param>
        void RaisePropertyChanged(IViewModel viewModel, string propertyName);
    }
}
