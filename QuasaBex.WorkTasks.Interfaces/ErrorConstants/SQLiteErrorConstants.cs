/*
 * Integer error codes for local database failures when cleaning, connecting and creating.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.ErrorConstants
{
    /// <summary>
    /// Constants for SQLite Error codes
    /// </summary>
    [DebuggerNonUserCode]
    public static class SQLiteErrorConstants
    {
        /// <summary>
        /// 135 equals ServiceProviderErrorConstants.UnableToAcquireLicense, and 136 and 137 equal
        /// form error codes.
        /// </summary>
        public const int CleanDatabaseFailed = 135;
        public const int UnableToOpenConnection = 136;
        public const int DatabaseCreationFailed = 137;
    }
}
