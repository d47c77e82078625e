using System;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    /// <summary>
    /// Maps a data object property to a column of its table; the DAOs build their SQL from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MapsToColumnAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapsToColumnAttribute"/> class.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="columnDbType">The column type.</param>
        public MapsToColumnAttribute(string columnName, DbType columnDbType)
        {
            this.ColumnName = columnName;
            this.ColumnDbType = columnDbType;
        }

        public string ColumnName { get; private set; }

        public DbType ColumnDbType { get; private set; }

        /// <summary>
        /// Gets or sets whether the column is the table's primary key.
        /// </summary>
        public bool IsPrimaryKey { get; set; }
    }
}
