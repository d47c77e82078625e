namespace QuasaBex.WorkTasks.Framework
{
    /// <summary>
    /// Tells you want should happen when a locator is this state and is
    /// asked to set a locator.  Note if you set a locator in a diffrent green
    /// state when an amber state has been requested a termporay amber locator
    /// will be created till you return to the amber state
    /// </summary>
    public enum LocatorState
    {
        /// <summary>
        /// Ignore if you not a root viewmodel
        /// </summary>
        None,

        /// <summary>
        /// Ignore if you currenlty are not green state
        /// </summary>
        Primary,

        /// <summary>
        /// Ignore if you currenlty are not Amber state
        /// </summary>
        Secondary,

        /// <summary>
        /// Depends on current state amber or green if you are green then green if amber then amber
        /// </summary>
        Root
    }
}
