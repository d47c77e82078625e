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
        /// Only records the binding type; nothing here reads it.
        /// </summary>
        public BindableMemberAttribute(BindingType bindingType)
        {
            this.BindingType = bindingType;
        }

        public BindingType BindingType { get; private set; }
    }
}
