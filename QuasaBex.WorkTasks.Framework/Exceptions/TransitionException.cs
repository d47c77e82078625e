/*
 * Shaped like FrameworkException but derived directly from Exception, so a catch for
 * FrameworkException does not catch it; it adds only base constructors.
 */
using System;

namespace QuasaBex.WorkTasks.Framework.Exceptions
{
    [System.Diagnostics.DebuggerNonUserCode]
    public class TransitionException : Exception
    {
        public TransitionException() { }

        public TransitionException(string message)
            : base(message)
        {
        }

        public TransitionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
