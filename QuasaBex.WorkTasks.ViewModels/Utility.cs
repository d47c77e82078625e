using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.ViewModels
{
    using System.Globalization;

    /// <summary>
    /// Provides general purpose utility functions
    /// </summary>
    public static partial class Utility
    {
        /// <summary>
        /// Formats the given input as a JSON document by wrapping it within curly brackets and applying double quotes syntax errors.
        /// It also retrieves the localized string for the given input label
        /// </summary>
        /// <param name="label">
        /// A comma separated list of value with or without spaces
        /// </param>
        /// <returns>
        /// A JSON well formatted string
        /// </returns>
        public static string GetLocalizedJsonString(string label)
        {
            Dictionary<string, string> labelsCollection = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(label))
            {
                var stringArray = label.Split(',').Select(value => value.Trim()).ToArray();
                if(stringArray != null)
                {
                    foreach(var stringValue in stringArray)
                    {
                        var localizedString = LocalizationManager.GetLocalizedString(stringValue) ?? stringValue;

                        // Double quotes are turned into single quotes so the value cannot close
                        // its JSON string early.
                        if (localizedString.Contains("\""))
                        {
                            localizedString = localizedString.Replace("\"", "\'");
                        }
                        // A repeated label, as in "A, A", is kept once. Entries left empty by a
                        // trailing or doubled comma become an empty key and are kept.
                        labelsCollection[stringValue] = localizedString;
                    }

                }

                // The value sits in a one element array, so String.Join returns it as it is. Keys
                // and values are written as JSON strings, so a backslash or control character in
                // a label is escaped.
                var jsonMembers = from keyValuePair in labelsCollection
                              select String.Format(CultureInfo.CurrentCulture, "{0}:{1}", JsonConvert.ToString(keyValuePair.Key), JsonConvert.ToString(String.Join(",", new string[] {  keyValuePair.Value })));

                return "{" + String.Join(",", jsonMembers) + "}";
            }

            // Null or empty input gives an empty JSON array, while any other input gives an
            // object.
            return "[]";
        }

        /// <summary>
        /// Remove white spaces surrounding the given input
        /// </summary>
        /// <param name="value">
        /// The input string to remove white spaces from
        /// </param>
        /// <returns>
        /// The input string with white spaces removed if any
        /// </returns>
        public static string RemoveWhiteSpaces(string value)
        {
            // Null and empty input are returned unchanged.
            if(!String.IsNullOrEmpty(value))
            {
                return value.Trim();
            }

            return value;
        }

        /// <summary>
        /// Escapes the control characters like backslash in the given JSON string content
        /// </summary>
        /// <param name="data">
        /// The JSON string that contains the control characters
        /// </param>
        /// <returns>
        /// The input JSON string with control characters escaped
        /// </returns>
        public static string EscapeJsonControlCharacters(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            return data.Replace("\\", @"\\")
                        .Replace("\n", @"\n")
                        .Replace("\b", @"\b")
                        .Replace("\r", @"\r")
                        .Replace("\f", @"\f")
                        .Replace("\t", @"\t")
                        .Replace("\"", @"\""")
                        .Replace("'", @"\'");
        }

        /// <summary>
        /// Performs a double escape on the given JSON string by also escaping the escaped control characters
        /// </summary>
        /// <param name="data">
        /// The JSON string to double escape
        /// </param>
        /// <returns>
        /// The input JSON string with both control characters and their escape characters escaped
        /// </returns>
        public static string DoubleEscapeJsonControlCharacters(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            // Backslashes go first here too, so each original backslash becomes four and the later
            // "\\n" style outputs stay as written. Single quotes get only one level of escaping,
            // unlike every other character in this method.
            return data.Replace("\\", @"\\\\")
                        .Replace("\n", @"\\n")
                        .Replace("\b", @"\\b")
                        .Replace("\r", @"\\r")
                        .Replace("\f", @"\\f")
                        .Replace("\t", @"\\t")
                        .Replace("\"", @"\\""")
                        .Replace("'", @"\'");
        }

        /// <summary>
        /// Formats the given text by removing Html format tags and options like &lt;p&gt; and &lt;ng-style&gt;
        /// </summary>
        /// <param name="text">
        /// An input string with Html formatting or without
        /// </param>
        /// <returns>
        /// A text string without any Html formatting options
        /// </returns>
        public static string FormatHtmlText(string text)
        {
            if(!String.IsNullOrEmpty(text))
            {
                // Everything from "<" to the next ">" is removed, so a bare "<" in plain text
                // drops the rest of the text up to the next ">". A "<" with no closing ">" is
                // kept.
                System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("<[^>]*>");
                text = rgx.Replace(text, string.Empty);
            }
            return text;
        }

        /// <summary>
        /// Escapes data string content in blocks depending on the size of the given string
        /// </summary>
        /// <param name="value">
        /// The input string to escape
        /// </param>
        /// <returns>
        /// A string where the content was escaped
        /// </returns>
        public static string EscapeDataString(string value)
        {
            if (string.IsNullOrEmpty(value)) {
                return string.Empty;
            }

            int blockSize = 2000;
            StringBuilder sbEscapedData = new StringBuilder();

            // Uri.EscapeDataString is called on pieces of at most 2000 characters. For a length of
            // 4500 there are 4500 / 2000 = 2 full blocks, covering 0 to 3999, and the last pass
            // takes the remaining 500. When the length is an exact multiple, for example 4000, the
            // last pass escapes an empty remainder.
            for (int i = 0, nPiecesCount = (value.Length / blockSize); i <= nPiecesCount; ++i)
            {
                if (i != nPiecesCount)
                {
                    // A piece boundary can fall between the two halves of a surrogate pair, so
                    // each half is escaped on its own.
                    sbEscapedData.Append(Uri.EscapeDataString(value.Substring(blockSize * i, blockSize)));
                }
                else
                {
                    sbEscapedData.Append(Uri.EscapeDataString(value.Substring(blockSize * i)));
                }
            }
            return sbEscapedData.ToString();
        }

        /// <summary>
        /// Gets the error message corresponding to the given error code
        /// </summary>
        /// <param name="errorCode">
        /// The error code to retrieve the message for
        /// </param>
        /// <returns>
        /// The error message if error code is found, default error otherwise
        /// </returns>
        internal static string GetErrorMessageForCode(int errorCode)
        {
            string errorMessage = LocalizationManager.GetLocalizedString("Error_" + errorCode.ToString());

            // An unknown code, or one whose text is empty, falls back to the message for code 100.
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = LocalizationManager.GetLocalizedString("Error_100");
            }

            return errorMessage;
        }

        /// <summary>
        /// Gets the display value for the given timestamp
        /// </summary>
        /// <param name="date">
        /// The date value for which a friendly display needs to be created e.g. A minute ago
        /// </param>
        /// <returns>
        /// The display value for the timestamp for e.g. A minute ago
        /// </returns>
        internal static string GetWorkItemDisplayDateTime(DateTime date)
        {
            // A future date is clamped to now, so clock skew reads as zero seconds ago and never
            // as a negative span.
            if (date > DateTime.Now)
            {
                date = DateTime.Now;
            }

            // Now and the given date are compared by raw ticks without converting either one. The
            // demo items use UtcNow, so their ages shift by the device's UTC offset.
            var timeSpan = new TimeSpan(DateTime.Now.Ticks - date.Ticks);
            double delta = Math.Abs(timeSpan.TotalSeconds);

            if (delta < 60)
            {
                string defaultString = LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_SecondsAgo");

                // Seconds of 0 and 1 both fall through to the "one second ago" text.
                if (timeSpan.Seconds > 1)
                {
                    // A template without a {0} placeholder gets the number written before it, for
                    // example "5 " followed by the template text.
                    return defaultString.Contains("{0}")? String.Format(CultureInfo.CurrentUICulture, defaultString, timeSpan.Seconds): timeSpan.Seconds.ToString() + " " + defaultString;
                }
                return LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_OneSecondAgo");
            }
            else if (delta < 2 * 60)
            {
                return LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_OneMinuteAgo");
            }
            else if (delta < 60 * 60)
            {
                string defaultString = LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_MinutesAgo");
                // Minutes is the minute part of the span. Under one hour it equals the whole
                // number of minutes, so 150 seconds shows 2.
                return defaultString.Contains("{0}") ? String.Format(CultureInfo.CurrentUICulture, defaultString, timeSpan.Minutes) : timeSpan.Minutes.ToString() + " " + defaultString;
            }
            else if (delta < 2 * 60 * 60)
            {
                return LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_OneHourAgo");
            }
            else if (delta < 24 * 60 * 60)
            {
                string defaultString = LocalizationManager.GetLocalizedString("WorkItem_TimeDisplay_HoursAgo");
                // Hours is used in the same way. Below one day it equals the whole number of
                // hours, so 5.5 hours shows 5.
                return defaultString.Contains("{0}") ? String.Format(CultureInfo.CurrentUICulture, defaultString, timeSpan.Hours) : timeSpan.Hours.ToString() + " " + defaultString;
            }

            // Anything a day old or older shows the full date in the current UI culture.
            return date.ToString(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Creates and returns some demo workitems
        /// </summary>
        /// <returns>
        /// A list of workitems
        /// </returns>
        internal static List<WorkItemData> CreateDemoWorkItemsList()
        {
            // Every call makes new Ids. The timestamps are set relative to the current UTC time,
            // at 2 minutes, 1 hour, 5 hours, 1 day and 2 days old, so together they cover each
            // wording branch of GetWorkItemDisplayDateTime.
            return new List<WorkItemData>() {
                new WorkItemData() {
                    Id = Guid.NewGuid(),
                    Subject = "Request for Maintenance Action has been cancelled",
                    Body = "The request for performing maintenance on pump A7B3C525 in Plant A has been cancelled by the plant manager. This is for your information only.",
                    Priority = "Low",
                    IsFlagged = false,
                    ActivityName = "Information",
                    WorkflowName = "Drumfall",
                    Timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(2)),
                    InvokeFormId = Guid.Empty
                },
                new WorkItemData() {
                    Id = Guid.NewGuid(),
                    Subject = "Request for an additional raw material order",
                    Body = "The Catalyst section of Chemical Plant C has a shortage of raw materials. Request your approval for ordering 500 liters of liquid catalyst at the earliest. Thanks!",
                    Priority="High",
                    IsFlagged = true,
                    ActivityName= "Approval",
                    WorkflowName = "Drumfall",
                    Timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromHours(1)),
                    InvokeFormId = Guid.Empty
                },
                new WorkItemData() {
                    Id = Guid.NewGuid(),
                    Subject = "Plant B: Process Order Completed",
                    Body = "The process order C123/B345/L007 is successfully completed in Plant B. There are no abnormalities reported. Request your approval for releasing the finished product.",
                    Priority = "Medium",
                    IsFlagged = false,
                    ActivityName="Approval",
                    WorkflowName = "Drumfall",
                    Timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromHours(5)),
                    InvokeFormId = Guid.Empty
                },
                new WorkItemData() {
                    Id = Guid.NewGuid(),
                    Subject = "Information: Potential leakage of Water has been detected",
                    Body = "A potential water leakage is identified in Plant D. Please raise a maintenance request only if there is an immediate action needed. This is for your information only.",
                    Priority = "High",
                    IsFlagged = false,
                    ActivityName = "Information",
                    WorkflowName = "Drumfall",
                    Timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1)),
                    InvokeFormId = Guid.Empty
                },
                new WorkItemData() {
                    Id = Guid.NewGuid(),
                    Subject = "Recipe has been successfully updated",
                    Body="The recipe (R123456) is successfully modified and requires your approval. Please tap the Approve or Reject buttons to proceed. Thanks!",
                    Priority = "Medium",
                    IsFlagged = false,
                    ActivityName = "Approval",
                    WorkflowName = "Drumfall",
                    Timestamp = DateTime.UtcNow.Subtract(TimeSpan.FromDays(2)),
                    InvokeFormId = Guid.Empty
                }
            };
        }
    }
}
