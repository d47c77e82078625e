using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.SQLite
{
    /// <summary>
    /// Class SQLiteParameterCollection.
    /// </summary>
    /// <seealso cref="QuasaBex.WorkTasks.Interfaces.SQLite.IDatabaseParameterCollection{QuasaBex.WorkTasks.Interfaces.SQLite.IDatabaseParameter}" />
    public sealed class SQLiteParameterCollection : IDatabaseParameterCollection<IDatabaseParameter>, IList, ICollection, IEnumerable, IEnumerable<IDatabaseParameter>
    {
        /// <summary>
        /// The backing SQLite parameter collection
        /// </summary>
        private IDictionary<string, object> backingSqliteParameterCollection;

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteParameterCollection"/> class.
        /// </summary>
        /// <param name="parameterCollection">The parameter collection.</param>
        internal SQLiteParameterCollection(IDictionary<string, object> parameterCollection)
        {
            // The given dictionary is used directly, not copied, so changes through this
            // collection are visible to its owner and the other way round.
            this.backingSqliteParameterCollection = parameterCollection;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteParameterCollection"/> class.
        /// </summary>
        internal SQLiteParameterCollection()
        {
            this.backingSqliteParameterCollection = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is fixed size.
        /// </summary>
        /// <value><c>true</c> if this instance is fixed size; otherwise, <c>false</c>.</value>
        public bool IsFixedSize
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            // Read-only status follows the backing dictionary.
            get { return this.backingSqliteParameterCollection.IsReadOnly; }
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return this.backingSqliteParameterCollection.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is synchronized.
        /// </summary>
        /// <value><c>true</c> if this instance is synchronized; otherwise, <c>false</c>.</value>
        public bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the synchronize root.
        /// </summary>
        /// <value>The synchronize root.</value>
        public object SyncRoot
        {
            // The backing dictionary doubles as the lock object, although IsSynchronized reports
            // false.
            get { return this.backingSqliteParameterCollection; }
        }

        /// <summary>
        /// Gets the raw parameters.
        /// </summary>
        /// <value>The raw parameters.</value>
        public IDictionary<string, object> RawParameters
        {
            get { return this.backingSqliteParameterCollection; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IDatabaseParameter"/> with the specified parameter name.
        /// </summary>
        /// <value>IDatabaseParameter</value>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns>IDatabaseParameter.</returns>
        public IDatabaseParameter this[string parameterName]
        {
            get
            {
                // A missing name throws KeyNotFoundException from the dictionary.
                object parameterValue = this.backingSqliteParameterCollection[parameterName];
                // A new wrapper is returned on each read, so changing it does not change the
                // stored value.
                return new SQLiteParameterEx(parameterName, parameterValue);
            }
            set
            {
                // Only the value is stored, under the indexer name; the name inside the given
                // parameter is ignored.
                this.backingSqliteParameterCollection[parameterName] = MapToSqliteParameter(value).Value;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IDatabaseParameter"/> at the specified index.
        /// </summary>
        /// <value>IDatabaseParameter</value>
        /// <param name="index">The index.</param>
        /// <returns>IDatabaseParameter.</returns>
        public IDatabaseParameter this[int index]
        {
            // Positional access is not supported: reads return null and writes are discarded.
            get { return null; }
            set { return; }
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>object</returns>
        object IList.this[int index]
        {
            get
            {
                return null;
            }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Adds the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.Int32.</returns>
        public int Add(IDatabaseParameter value)
        {
            var sqliteParameter = MapToSqliteParameter(value);
            // Dictionary.Add throws on a duplicate name; use the string indexer to overwrite.
            this.backingSqliteParameterCollection.Add(sqliteParameter.Key, sqliteParameter.Value);
            // Always returns 1, not the position of the new entry.
            return 1;
        }

        /// <summary>
        /// Contains the specified parameter name.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns><c>true</c> if contains parameter, <c>false</c> otherwise.</returns>
        public bool Contains(string parameterName)
        {
            return this.backingSqliteParameterCollection.ContainsKey(parameterName);
        }

        /// <summary>
        /// Indexes the of.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns>System.Int32.</returns>
        public int IndexOf(string parameterName)
        {
            // There is no ordering by position, so no index is ever reported.
            return -1;
        }
        #region Not Implemented

        /// <summary>
        /// Adds the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.Int32.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int Add(object value)
        {
            // A value that is not an IDatabaseParameter becomes null, and mapping then throws
            // NullReferenceException.
            var sqliteParameter = MapToSqliteParameter(value as IDatabaseParameter);
            this.backingSqliteParameterCollection.Add(sqliteParameter.Key, sqliteParameter.Value);
            return 1;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            this.backingSqliteParameterCollection.Clear();
        }

        /// <summary>
        /// Contains the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns><c>true</c> if contains object, <c>false</c> otherwise.</returns>
        public bool Contains(object value)
        {
            // The key-value pair matches only if both the name and the value are equal to the
            // stored entry.
            return this.backingSqliteParameterCollection.Contains(MapToSqliteParameter(value as IDatabaseParameter));
        }

        /// <summary>
        /// Indexes the of.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.Int32.</returns>
        public int IndexOf(object value)
        {
            return -1;
        }

        /// <summary>
        /// Inserts the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="value">The value.</param>
        public void Insert(int index, object value)
        {
            return;
        }

        /// <summary>
        /// Removes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void Remove(object value)
        {
            // Removal of the pair needs both the name and the value to match; a name with a
            // different value is left in place.
            this.backingSqliteParameterCollection.Remove(MapToSqliteParameter(value as IDatabaseParameter));
        }

        /// <summary>
        /// Removes at.
        /// </summary>
        /// <param name="index">The index.</param>
        public void RemoveAt(int index)
        {
            return;
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="index">The index.</param>
        public void CopyTo(System.Array array, int index)
        {
            return;
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>IEnumerator.</returns>
        public IEnumerator GetEnumerator()
        {
            // The non-generic enumerator yields KeyValuePair<string, object> entries, not
            // IDatabaseParameter objects.
            return this.backingSqliteParameterCollection.GetEnumerator();
        }

        #endregion Not Implemented

        #region NotImplementedInterfaces

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>IEnumerator{IDatabaseParameter}.</returns>
        IEnumerator<IDatabaseParameter> IEnumerable<IDatabaseParameter>.GetEnumerator()
        {
            // Each entry is wrapped in a new parameter on every pass, in dictionary order.
            foreach (var entry in this.backingSqliteParameterCollection)
            {
                yield return new SQLiteParameterEx(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Removes the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public void Remove(IDatabaseParameter parameter)
        {
            // As with Remove(object), the stored value must match as well as the name.
            this.backingSqliteParameterCollection.Remove(MapToSqliteParameter(parameter));
        }

        /// <summary>
        /// Inserts the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="parameter">The parameter.</param>
        public void Insert(int index, IDatabaseParameter parameter)
        {
            return;
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="index">The index.</param>
        public void CopyTo(IDatabaseParameter[] array, int index)
        {
            return;
        }

        /// <summary>
        /// Gets the name of the parameter.Get parameter name
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>System.String.</returns>
        public string GetParameterName(object parameter)
        {
            // The argument must be a KeyValuePair<string, object>, such as one from the
            // non-generic enumerator; any other type throws InvalidCastException.
            var sqliteParameter = (System.Collections.Generic.KeyValuePair<string, object>) parameter;
            return sqliteParameter.Key;
        }

        /// <summary>
        /// Sets the parameter value.Set parameter value
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <param name="value">The value.</param>
        public void SetParameterValue(object parameter, object value)
        {
            var sqliteParameter = (System.Collections.Generic.KeyValuePair<string, object>) parameter;
            // Setting an unknown key adds a new entry rather than throwing.
            this.backingSqliteParameterCollection[sqliteParameter.Key] = value;
        }
        #endregion NotImplementedInterfaces

        /// <summary>
        /// Maps to SQLite parameter.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>KeyValuePair of parameter name and value.</returns>
        private static System.Collections.Generic.KeyValuePair<string, object> MapToSqliteParameter(IDatabaseParameter value)
        {
            // A null parameter throws NullReferenceException here.
            return new System.Collections.Generic.KeyValuePair<string, object>(value.ParameterName, value.Value);
        }
    }
}
