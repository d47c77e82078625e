using System;

namespace QuasaBex.WorkTasks.Framework
{
    /// <summary>
    /// Can be applied to any target, several times, and is inherited by derived types.
    /// </summary>
    [AttributeUsage(AttributeTargets.All,
        AllowMultiple = true, Inherited = true)]
    public sealed class BindableMemberAttribute : Attribute
    {
        /// <summary>
        /// Marks a bindable property.
        /// </summary>
        public BindableMemberAttribute()
            : this(BindingType.Property)
        {
        }

        /// <summary>
        /// Records the binding type, which the binding proxy hands to the page.
        /// </summary>
        public BindableMemberAttribute(BindingType bindingType)
        {
            this.BindingType = bindingType;
        }

        public BindingType BindingType { get; private set; }
    }
}
