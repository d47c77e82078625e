using System.Collections.Generic;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// A SQL text together with the parameters it names, as built by the DAOs.
    /// </summary>
    public class QueryObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryObject"/> class with no query and an empty parameter list.
        /// </summary>
        public QueryObject()
        {
            this.Parameters = new List<IDatabaseParameter>();
        }

        /// <summary>
        /// The SQL text, or for an IN list only the comma-separated parameter names.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// The parameters named in <see cref="Query"/>, in the order they were added.
        /// </summary>
        public List<IDatabaseParameter> Parameters { get; private set; }
    }
}
