/*
 * Declares a row cursor addressed by column index. Read and ReadAsync advance it, and the Get
 * methods read typed values by column. GetOrdinal and the settable IndexMap turn column names into
 * the indices that every accessor needs. Each Get type except byte arrays has an overload taking a
 * fallback default, and each Set method has an overload taking allowNull.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.SQLite
{
    public interface IDatabaseResultSet 
        : IDisposable
    {
        /// <summary>
        /// Settable, so a caller can supply its own map from column name to index.
        /// </summary>
        IDictionary<string, int> IndexMap { get; set; }

        int FieldCount { get; }

        int Count { get; }

        /// <summary>
        /// The only getter with no default-value overload.
        /// </summary>
        byte[] GetByteArray(int columnIndex);

        int GetOrdinal(string columnName);

        void SetGuid(int columnIndex, Guid value);

        /// <summary>
        /// Only the Guid and DateTime allowNull overloads take nullable values; the rest take a
        /// plain value plus the flag.
        /// </summary>
        void SetGuid(int columnIndex, Guid? value, bool allowNull);

        void SetDateTime(int columnIndex, DateTime value);

        void SetDateTime(int columnIndex, DateTime? value, bool allowNull);

        void SetString(int columnIndex, string value);

        void SetString(int columnIndex, string value, bool allowNull);    
    
        /// <summary>
        /// Size overloads exist only for strings.
        /// </summary>
        void SetString(int columnIndex, string value, int size);

        void SetString(int columnIndex, string value, bool allowNull, int size);

        void SetInt32(int columnIndex, int value);

        void SetInt32(int columnIndex, int value, bool allowNull);

        void SetInt16(int columnIndex, short value);

        void SetInt16(int columnIndex, short value, bool allowNull);

        void SetInt64(int columnIndex , long value);

        void SetInt64(int columnIndex, long value, bool allowNull);

        void SetBoolean(int columnIndex, bool value);

        void SetBoolean(int columnIndex, bool value, bool allowNull);

        void SetDouble(int columnIndex, double value);

        void SetDouble(int columnIndex, double value, bool allowNull);

        void SetDecimal(int columnIndex, decimal value);

        void SetDecimal(int columnIndex, decimal value, bool allowNull);

        void SetByteArray(int columnIndex, byte[] value);
        
        void SetByteArray(int columnIndex, byte[] value, bool allowNull);

        void SetValue(int columnIndex, object value);

        void SetValue(int columnIndex, object value, bool allowNull);

        Guid GetGuid(int columnIndex);

        Guid GetGuid(int columnIndex, Guid defaultValue);

        /// <summary>
        /// Returns Guid? so that null can serve as the default, as the DateTime? overload below
        /// also allows.
        /// </summary>
        Guid? GetGuid(int columnIndex, Guid? defaultValue);

        DateTime GetDateTime(int columnIndex);

        DateTime GetDateTime(int columnIndex, DateTime defaultValue);

        DateTime? GetDateTime(int columnIndex, DateTime? defaultValue);

        string GetString(int columnIndex);

        /// <summary>
        /// String has no nullable variant; being a reference type, it already accepts null as the
        /// default.
        /// </summary>
        string GetString(int columnIndex, string defaultValue);       

        int GetInt32(int columnIndex);

        int GetInt32(int columnIndex, int defaultValue);

        short GetInt16(int columnIndex);

        short GetInt16(int columnIndex, short defaultValue);

        long GetInt64(int columnIndex);

        long GetInt64(int columnIndex, long defaultValue);

        bool GetBoolean(int columnIndex);

        bool GetBoolean(int columnIndex, bool defaultValue);

        double GetDouble(int columnIndex);

        double GetDouble(int columnIndex, double defaultValue);

        decimal GetDecimal(int columnIndex);

        decimal GetDecimal(int columnIndex, decimal defaultValue);

        int GetValues(object[] values);

        bool Read();

        /// <summary>
        /// Asynchronous counterpart of Read that takes a cancellation token.
        /// </summary>
        Task<bool> ReadAsync(CancellationToken cancellationToken);

        void Close();

        /// <summary>
        /// Lets a caller test a column for null before choosing which Get call to use.
        /// </summary>
        bool IsDbNull(int columnIndex);

        string GetColumnName(int columnIndex);

        System.Type GetColumnType(int columnIndex);
    }
}
