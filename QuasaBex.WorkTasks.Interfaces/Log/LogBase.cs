using System;
using System.Globalization;

namespace QuasaBex.WorkTasks.Interfaces.Log
{
	/// <summary>
	/// Base of the platform loggers: keeps the application and category names and builds the
	/// message text; the platform class decides where the text goes.
	/// </summary>
	public abstract class LogBase : ILog
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LogBase"/> class.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		/// <param name="logSourceName">Name of the log source, written as the category.</param>
		protected LogBase(string appName, string logSourceName)
		{
			this.AppName = appName;
			this.CategoryName = logSourceName;
		}

		/// <summary>
		/// Gets or sets the name of the application.
		/// </summary>
		/// <value>
		/// The name of the application.
		/// </value>
		public string AppName { get; protected set; }

		/// <summary>
		/// Gets the name of the category (the log source).
		/// </summary>
		/// <value>
		/// The name of the category.
		/// </value>
		public string CategoryName { get; private set; }

		/// <summary>
		/// Write an Error type message to the log.
		/// </summary>
		/// <param name="ex">The exception to write to the log.</param>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public abstract void LogError(Exception ex, string messageFormat, params object[] args);

		/// <summary>
		/// Write an Error type message to the log.
		/// </summary>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public abstract void LogError(string messageFormat, params object[] args);

		/// <summary>
		/// Write a Warning to the log.
		/// </summary>
		/// <param name="ex">The exception to write to the log.</param>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public abstract void LogWarning(Exception ex, string messageFormat, params object[] args);

		/// <summary>
		/// Write an Information type message to the log.
		/// </summary>
		/// <param name="messageFormat">The formatted message to write to the log.</param>
		/// <param name="args">Any arguments to include in the message.</param>
		public abstract void LogInformation(string messageFormat, params object[] args);

		/// <summary>
		/// Write Synchronized time message to log.
		/// </summary>
		/// <param name="messageFormat">The message format.</param>
		/// <param name="args">The arguments.</param>
		public abstract void LogSyncTime(string messageFormat, params object[] args);

		/// <summary>
		/// Builds the text of one entry: the message with its arguments filled in, followed by the
		/// exception when there is one. A message without arguments is taken as it is.
		/// </summary>
		/// <param name="ex">The exception, or null.</param>
		/// <param name="messageFormat">The message format.</param>
		/// <param name="args">The arguments.</param>
		/// <returns>The message text.</returns>
		protected static string LogMessage(Exception ex, string messageFormat, params object[] args)
		{
			var message = (args != null && args.Length > 0)
				? string.Format(CultureInfo.InvariantCulture, messageFormat, args)
				: messageFormat;

			if (ex != null)
			{
				message = string.Format(CultureInfo.InvariantCulture, "{0} {1}", message, ex);
			}

			return message;
		}
	}
}
