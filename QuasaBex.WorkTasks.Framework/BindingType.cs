namespace QuasaBex.WorkTasks.Framework
{
    /// <summary>
    /// Tells the UI Navigator how it should Bind to this ViewModel
    /// Both can be used at the same time by the UINavigator
    /// </summary>
    public enum BindingType
    {
        /// <summary>
        /// Use the Property as the binding
        /// </summary>
        Property,

        /// <summary>
        /// Use the extions method to find a ViewModel with the 
        /// matching method FindViewModelProvider
        /// before using this option you should have a corresponding
        /// extension method <see cref="BindingManager"/>
        /// <para>
        /// Example:
        /// </para>
        /// <para>
        /// By setting binding type to methodand a state name "Foo"
        /// we are declaring we want an extension method created
        /// public static IFound&lt;IViewModelProvider&gt; FindForFoo(this IViewModelProvider vm)
        /// </para>
        /// </summary>
        Method,

        /// <summary>
        /// A value the page only reads.
        /// </summary>
        Get,

        /// <summary>
        /// A method the page invokes.
        /// </summary>
        Invoke,

        /// <summary>
        /// A command the page invokes.
        /// </summary>
        Command,

        /// <summary>
        /// A command bound to a page control.
        /// </summary>
        CommandBinding,

        /// <summary>
        /// A value the page reads, sets and invokes.
        /// </summary>
        AllOptions,

        /// <summary>
        /// A value bound to a page control.
        /// </summary>
        PropertyBinding,

        /// <summary>
        /// An action the page triggers.
        /// </summary>
        Action,

        /// <summary>
        /// A value the page only reads.
        /// </summary>
        Read,

        /// <summary>
        /// A value that flows from the view model to the page.
        /// </summary>
        OneWay,

        /// <summary>
        /// A value that flows both ways between the view model and the page.
        /// </summary>
        TwoWay,

        /// <summary>
        /// A value the page reads once.
        /// </summary>
        OneTime,

        /// <summary>
        /// A member that only handles a page event.
        /// </summary>
        HandlerOnly
    }
}
