/*
 * Base for table-backed data objects: each subclass names its table and key column, ColumnList
 * defaults to every column, and the async persistence methods do nothing unless overridden.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    public abstract class GenericData : IDataObject
    {
        /// <summary>
        /// Table name for data object operation.
        /// </summary>
        public abstract string TableName { get; }
        /// <summary>
        /// Table's primary key.
        /// </summary>
        public abstract string IdFieldName { get; }
        /// <summary>
        /// Columns to put into select query.
        /// </summary>
        public virtual string ColumnList { get { return "*"; } }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null and empty both give an empty string.
        /// </summary>
        public static string EscapeSqlParameter(string parameterValue)
        {
            if (string.IsNullOrEmpty(parameterValue))
            {
                return string.Empty;
            }

            return parameterValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns null rather than a Task when not overridden, so a caller must test for null
        /// before awaiting; the same holds for SaveAsync and UpdateAsync.
        /// </summary>
        public virtual Task DeleteAsync(CancellationToken cancellationToken)
        {
            return null;
        }

        public virtual Task SaveAsync(CancellationToken cancellationToken)
        {
            return null;
        }

        public virtual Task UpdateAsync(CancellationToken cancellationToken)
        {
            return null;
        }
    }
}
