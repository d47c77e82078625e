using System;
using System.Globalization;
using System.Text;

namespace QuasaBex.WorkTasks.Interfaces.Extensions
{
    /// <summary>
    /// Conversions of stored and transferred string values.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Parses the value as an integer; null or a value that is not one gives the default.
        /// </summary>
        public static int ToIntOrDefault(this string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the value in Base64; null gives an empty string.
        /// </summary>
        public static string EncodeToBase64(this string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }
}
