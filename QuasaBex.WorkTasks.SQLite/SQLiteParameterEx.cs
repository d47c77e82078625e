using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.SQLite
{
    /// <summary>
    /// Class SQLiteParameterEx.
    /// </summary>
    /// <seealso cref="QuasaBex.WorkTasks.Interfaces.SQLite.IDatabaseParameter" />
    public class SQLiteParameterEx : IDatabaseParameter
    {
        /// <summary>
        /// The parameter name
        /// </summary>
        private string parameterName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteParameterEx"/> class.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="type">Type of the parameter.</param>
        public SQLiteParameterEx(string parameterName, DbType type)
            : this(parameterName, null)
        {
            this.DbType = type;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteParameterEx"/> class.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        public SQLiteParameterEx(string parameterName, object value)
        {
            // The constructor stores the value as given, so null stays null; only the Value setter
            // turns null into DBNull.
            this.parameterName = parameterName;
            this.value = value;
        }

        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        /// <value>The name of the parameter.</value>
        public string ParameterName
        {
            get
            {
                return this.parameterName;
            }
            set
            {
                this.parameterName = value;
            }
        }

        /// <summary>
        /// The parameter value.
        /// </summary>
        private object value;

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value 
        { 
            get
            {
                return this.value;
            }
            
            set
            {
                // Assigning null stores DBNull.Value, so reading back after a null assignment
                // gives DBNull, not null.
                this.value = value == null ? System.DBNull.Value : value;
            }
        }

        /// <summary>
        /// Gets the type of the database.
        /// </summary>
        /// <value>The database type.</value>
        public DbType DbType
        {
            // There is no setter; the type constructor assigns it, the value constructor leaves the
            // default value.
            get;
        }
    }
}
