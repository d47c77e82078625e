/*
 * Framework-wide exception with only the base constructors; the attribute marks it as non-user
 * code, so the debugger steps over it.
 */
using System;

namespace QuasaBex.WorkTasks.Framework.Exceptions
{
    [System.Diagnostics.DebuggerNonUserCode]
    public class FrameworkException : Exception
    {
        public FrameworkException() { }

        public FrameworkException(string message)
            : base(message)
        {
        }

        public FrameworkException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
