using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QuasaBex.WorkTasks.Interfaces.Log;
using Android.Util;
using Android.App;

namespace QuasaBex.WorkTasks.Diagnostics.Droid
{
	/// <summary>
	/// Android specific logging.
	/// </summary>
	public class AndroidLog : LogBase
	{
		/// <summary>
		/// Shared by every AndroidLog instance, so writes from all sources to the same file are
		/// serialized.
		/// </summary>
		private static object lockObject = new object();

		/// <summary>
		/// Initializes a new instance of the <see cref="AndroidLog"/> class.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="logSourceName">Name of the log source.</param>
		public AndroidLog(string appName, string logSourceName) :base(appName, logSourceName)
		{
			// An empty or whitespace app name falls back to the package name, which becomes the
			// tag for system log fallback.
			base.AppName = string.IsNullOrWhiteSpace(appName) ? Application.Context.PackageName : appName;
		}


		/// <summary>
		/// Gets or sets the level of logging to write.
		/// </summary>
		/// <value>
		/// The current logging level.
		/// </value>
		internal static List<LogLevel> CurrentLoggingLevel { get; set; }

		/// <summary>
		/// Gets or sets the name of the current log file.
		/// </summary>
		/// <value>
		/// The name of the current log file.
		/// </value>
		internal static string CurrentFileName { get; set; }

		/// <summary>
		/// Gets or sets the name of the file for sync.
		/// </summary>
		/// <value>
		/// The name of the file for sync.
		/// </value>
		internal static string FileNameForSync { get; set; }


		/// <summary>
		/// Write an Error type message to the log.
		/// </summary>
		/// <param name="ex">The exception to write to the log.</param>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public override void LogError(Exception ex, string messageFormat, params object[] args)
		{
			// CurrentLoggingLevel is filled by the provider's ResetLogLevel; until then it is null
			// and every log call throws.
			if (!CurrentLoggingLevel.Contains(LogLevel.Error))
			{
				return;
			}

			string fullMessage = LogMessage(ex, messageFormat, args);

			// The system log is used only when the file write reports failure, so a successful
			// file write is never duplicated there.
			if (!(LogToTextFile(LogLevel.Error, CategoryName, fullMessage)))
			{
				Log.Error(this.AppName, fullMessage);
			}
		}

		/// <summary>
		/// Write an Error type message to the log.
		/// </summary>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public override void LogError(string messageFormat, params object[] args)
		{
			if (!CurrentLoggingLevel.Contains(LogLevel.Error))
			{
				return;
			}

			string fullMessage = LogMessage(null, messageFormat, args);


			if (!(LogToTextFile(LogLevel.Error, CategoryName, fullMessage)))
			{
				Log.Error(this.AppName, fullMessage);
			}
		}

		/// <summary>
		/// Write a Warning to the log.
		/// </summary>
		/// <param name="ex">The exception to write to the log.</param>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public override void LogWarning(Exception ex, string messageFormat, params object[] args)
		{
			if (!CurrentLoggingLevel.Contains(LogLevel.Warning))
			{
				return;
			}

			string fullMessage = LogMessage(ex, messageFormat, args);

			if (!LogToTextFile(LogLevel.Warning, CategoryName, fullMessage))
			{
				Log.Warn(this.AppName, fullMessage);
			}
		}

		/// <summary>
		/// Write an Information type message to the log.
		/// </summary>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public override void LogInformation(string messageFormat, params object[] args)
		{
			if (!CurrentLoggingLevel.Contains(LogLevel.Information))
			{
				return;
			}

			string fullMessage = LogMessage(null, messageFormat, args);

			if (!(LogToTextFile(LogLevel.Information, CategoryName, fullMessage)))
			{
				Log.Info(this.AppName, fullMessage);
			}
		}

		/// <summary>
		/// Write Synchronized time message to log.
		/// </summary>
		/// <param name="messageFormat">The message format.</param>
		/// <param name="args">The arguments.</param>
		public override void LogSyncTime(string messageFormat, params object[] args)
		{
			// Sync messages have no system log fallback; a failed write is silently dropped.
			if (CurrentLoggingLevel.Contains(LogLevel.Sync))
			{
				string fullMessage = LogMessage(null, messageFormat, args);
				LogToTextFile(LogLevel.Sync, CategoryName, fullMessage);
			}


		}

		/// <summary>
		/// Logs to text file.
		/// </summary>
		/// <param name="msgType">Type of the MSG.</param>
		/// <param name="categoryName">Name of the category.</param>
		/// <param name="message">The message.</param>
		private static bool LogToTextFile(LogLevel msgType, string categoryName, string message)
		{
			// Padding gives fixed-width columns, e.g. "Error" becomes 15 characters wide; a longer
			// name is not truncated.
			var level = msgType.ToString().PadRight(15);
			// A null category name would throw here, before the lock and outside the try.
			categoryName = categoryName.PadRight(25);

			return LogToTextFile(level, categoryName, message);
		}

        /// <summary>
        /// Returns true when nothing was written because CurrentFileName is still blank, so callers
        /// skip the fallback in that case.
        /// </summary>
        private static bool LogToTextFile(string msgType, string categoryName, string message)
        {
            lock (lockObject)
            {
                try
                {
                    // Matches on the padded level text, so any level whose name starts with "Sync"
                    // goes to the sync file without a timestamp.
                    if (msgType.StartsWith("Sync"))
                    {
                        // AppendAllLines adds its own line ending after the explicit CR LF,
                        // leaving a blank line between entries.
                        File.AppendAllLines(FileNameForSync, new List<string>
                        {
                            string.Format(CultureInfo.InvariantCulture, "{0} \r\n", message)
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(CurrentFileName))
                    {
                        // DateTime.Now is formatted with the invariant culture, so timestamps read
                        // the same on every device locale.
                        File.AppendAllLines(CurrentFileName, new List<string>
                    {
                        string.Format(CultureInfo.InvariantCulture, "{0}   {1}   {2}   {3} \r\n", DateTime.Now, msgType, categoryName, message)
                    });
                    }
                }
                catch (IOException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }
	}
}
