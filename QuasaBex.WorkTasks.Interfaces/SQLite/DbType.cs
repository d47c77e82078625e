namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    /// <summary>
    /// The numbers match the gaps in the standard data DbType, for example 4, 5 and 13 to 15 are
    /// not used, so keep them when mapping.
    /// </summary>
    public enum DbType
    {
        /// <summary>
        /// A variable-length stream of non-Unicode characters ranging between 1 and 2,147,483,647 bytes (2 gigabytes).
        /// </summary>
        AnsiString = 0,

        /// <summary>
        /// A variable-length stream of binary data ranging between 1 and 2,147,483,647 bytes (2 gigabytes).
        /// </summary>
        Binary = 1,

        /// <summary>
        /// A 8-bit unsigned integer ranging in value from 0 to 255.
        /// </summary>
        Byte = 2,

        /// <summary>
        /// An unsigned numeric value that is either true or false.
        /// </summary>
        Boolean = 3,

        /// <summary>
        /// Date and time data ranging in value from January 1, 1753 to December 31, 9999 to an accuracy of 3.33 milliseconds.
        /// </summary>
        DateTime = 6,

        /// <summary>
        /// A fixed precision and scale numeric value between -10 38 -1 and 10 38 -1.
        /// </summary>
        Decimal = 7,

        /// <summary>
        /// A double-precision floating-point number from -1.79E +308 through 1.79E +308.
        /// </summary>
        Double = 8,

        /// <summary>
        /// A globally unique identifier (or GUID).
        /// </summary>
        Guid = 9,

        /// <summary>
        /// A 16-bit signed integer.
        /// </summary>
        Int16 = 10,

        /// <summary>
        /// A 32-bit signed integer.
        /// </summary>
        Int32 = 11,

        /// <summary>
        /// A 64-bit signed integer.
        /// </summary>
        Int64 = 12,

        /// <summary>
        /// A variable-length stream of Unicode characters ranging between 1 and 1,073,741,822 characters.
        /// </summary>
        String = 16
    }
}
