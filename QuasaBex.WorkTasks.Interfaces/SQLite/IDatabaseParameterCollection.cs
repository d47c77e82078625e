/*
 * A non-generic IList of parameters with typed access by name or index, search by name, and a
 * RawParameters dictionary from names to values.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseParameterCollection<T>
        : IList
        where T : IDatabaseParameter
    {
        IDictionary<string, object> RawParameters { get; }

        T this[string parameterName] { get; set; }

        /// <summary>
        /// new hides IList's object indexer, so index access returns T.
        /// </summary>
        new T this[int index] { get; set; }

        bool Contains(string parameterName);

        int IndexOf(string parameterName);

        string GetParameterName(object parameter);

        void SetParameterValue(object parameter, object value);
    }
}
