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
        Method
    }
}
