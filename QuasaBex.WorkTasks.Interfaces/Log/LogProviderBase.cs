using System;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Log
{
	/// <summary>
	/// Base of the platform log providers: keeps the application name and the limits of the log
	/// folder, and the dispose pattern the platform class fills in.
	/// </summary>
	public abstract class LogProviderBase : ILogProvider
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LogProviderBase"/> class.
		/// </summary>
		/// <param name="appName">Name of the application.</param>
		protected LogProviderBase(string appName)
		{
			this.ApplicationName = appName;
		}

		/// <summary>
		/// Gets the name of the application.
		/// </summary>
		/// <value>
		/// The name of the application.
		/// </value>
		public string ApplicationName { get; private set; }

		/// <summary>
		/// Gets or sets the most log files kept.
		/// </summary>
		/// <value>
		/// The maximum number of log files.
		/// </value>
		public int MaximumLogs { get; protected set; }

		/// <summary>
		/// Gets or sets the share of the storage volume, in percent, that log files may take.
		/// </summary>
		/// <value>
		/// The maximum log space in percent.
		/// </value>
		public int MaximumLogsSpacePercent { get; protected set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance has been disposed.
		/// </summary>
		/// <value>
		///   <c>true</c> if disposed; otherwise, <c>false</c>.
		/// </value>
		protected bool DisposedValue { get; set; }

		/// <summary>
		/// Gets the log given the custom defined scope.
		/// </summary>
		/// <param name="logSource">The scope use for the logger.</param>
		/// <returns>The logger.</returns>
		public abstract ILog GetLogger(string logSource);

		/// <summary>
		/// Gets the logger without any specific scope.
		/// </summary>
		/// <returns>The logger.</returns>
		public abstract ILog GetLogger();

		/// <summary>
		/// Resets the log level.
		/// </summary>
		public abstract void ResetLogLevel();

		/// <summary>
		/// Clean up logs based on number specified using First In First Out.
		/// </summary>
		/// <param name="maximumNumberOfLogs">The number of logs to keep.</param>
		/// <returns>A task that tells whether the operation completed successfully.</returns>
		public abstract Task<bool> PurgeOldLogs(int maximumNumberOfLogs);

		/// <summary>
		/// Releases the resources of the provider.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected abstract void Dispose(bool disposing);
	}
}
