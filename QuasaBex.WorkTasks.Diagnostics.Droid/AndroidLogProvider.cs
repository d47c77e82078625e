using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using Android.OS;
using System.Threading;
using QuasaBex.WorkTasks.Interfaces.Log;
using Android.Content;
using Android.App;

namespace QuasaBex.WorkTasks.Diagnostics.Droid
{
    /// <summary>
    /// Owns the shared logger, the log level list and a background loop that rolls and purges log
    /// files.
    /// </summary>
    public class AndroidLogProvider : LogProviderBase
    {
        private ILog globalLog;
        private IPersistenceProvider persistenceProvider;
        private Task rollingTask;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="AndroidLogProvider"/> class.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="persistenceProvider">The settings service.</param>
        public AndroidLogProvider(string appName, IPersistenceProvider persistenceProvider)
            : base(appName)
        {
            this.persistenceProvider = persistenceProvider;
            this.globalLog = new AndroidLog(appName, string.Empty);

            // Limits used by the rolling loop: at most 20 files, and at most 10 percent of the
            // storage volume.
            this.MaximumLogs = 20;
            this.MaximumLogsSpacePercent = 10;

            // Must run before any logger writes, because AndroidLog dereferences
            // CurrentLoggingLevel on every call.
            this.ResetLogLevel();

            // start rolling logs
            this.cancellationTokenSource = new CancellationTokenSource();
            // Started with the token, so a cancel issued before the task runs keeps the loop from
            // starting.
            this.rollingTask = Task.Factory.StartNew(this.ProcessRollingLogs, this.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Gets the log storage location.
        /// </summary>
        /// <value>
        /// The log storage location.
        /// </value>
        internal static Tuple<string, string> LogStoragePaths
        {
            get { return GetLogStoragePaths(); }
        }

        /// <summary>
        /// Gets the log storage location.
        /// </summary>
        /// <value>
        /// The log storage location.
        /// </value>
        internal string LogStorageLocation
        {
            // Item1 is internal storage and Item2 external; the internal folder is used when no
            // external folder could be made.
            get { return !this.CanStoreOnExternalMedia() || string.IsNullOrEmpty(LogStoragePaths.Item2) ? LogStoragePaths.Item1 : LogStoragePaths.Item2; }
        }

        /// <summary>
        /// Gets the logger without any specific scope.
        /// </summary>
        /// <returns></returns>
        public override ILog GetLogger()
        {
            return globalLog;
        }
		
		/// <summary>
		/// Gets the log given the custom defined scope.
		/// </summary>
		/// <param name="logSource">The scope use for the logger.</param>
		/// <returns></returns>
		public override ILog GetLogger(string logSource)
		{
			return new AndroidLog(
						  this.ApplicationName,
						  logSource);
		}

        /// <summary>
        /// Clean up logs based on number specified using First In First Out.
        /// </summary>
        /// <param name="maximumNumberOfLogs">The number of logs that you would like to store at a given time.</param>
        /// <returns>A task that can be awaited on to determine if the operation completed successfully.</returns>
        public override async Task<bool> PurgeOldLogs(int maximumNumberOfLogs)
        {
            try
            {
                return await Task.Factory.StartNew<bool>(() =>
                {
                    // Names sort by their yyyyMMdd date part within each prefix, so the oldest
                    // daily logs are deleted first; sync and daily files are counted together.
                    var logFiles = new DirectoryInfo(this.LogStorageLocation).GetFiles().OrderBy(x => x.Name);
                    var logFilesCount = logFiles.Count();

                    foreach (var logFile in logFiles)
                    {
                        // A maximum of zero or less deletes every file in the folder.
                        if (logFilesCount <= maximumNumberOfLogs)
                        {
                            break;
                        }

                        logFile.Delete();
                        logFilesCount--;
                    }

                    return true;
                });
            }
            catch (System.IO.IOException)
            {
                // Only IO exceptions become false; any other exception propagates through the
                // awaited task.
                return false;
            }
            catch (Java.IO.IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the log level.
        /// </summary>
        public override void ResetLogLevel()
        {
            var logLevels = this.persistenceProvider.GetValue("WorkTasks_SelectedLogLevel");

            // Replaced with a new list rather than cleared, so readers never see a half-built
            // list.
            AndroidLog.CurrentLoggingLevel = new List<LogLevel>();

            // On first run the default is Error only, and it is persisted so later resets read the
            // same value.
            if (logLevels == null)
            {
                AndroidLog.CurrentLoggingLevel.Add(LogLevel.Error);
                this.persistenceProvider.SetValue(
                    "WorkTasks_SelectedLogLevel", 
                    ((int)LogLevel.Error).ToString(CultureInfo.InvariantCulture));
                return;
            }
            else if (logLevels != string.Empty)
            {
                // Each entry may be a name or a number, matched case-insensitively; an unknown
                // entry throws and leaves the list partly filled.
                var logs = logLevels.Split(';');
                foreach (var log in logs)
                {
                    AndroidLog.CurrentLoggingLevel.Add((LogLevel)Enum.Parse(typeof(LogLevel), log, true));
                }
            }

        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (!this.DisposedValue)
            {
                if (disposing)
                {
                    // isolate resources needing cleanup
                    if (this.cancellationTokenSource != null)
                    {
                        // Cancelling ends the rolling loop at its next delay.
                        this.cancellationTokenSource.Cancel();
                        this.cancellationTokenSource.Dispose();
                    }

                    if (this.rollingTask != null && this.rollingTask.IsCompleted)
                    {
                        // Task.Dispose throws if the task has not completed; a pass still running
                        // ends by itself after the cancel.
                        this.rollingTask.Dispose();
                        this.rollingTask = null;
                    }
                }

                this.DisposedValue = true;
            }
        }
		
	
        /// <summary>
        /// Gets the files and total file size of all Log files.
        /// </summary>
        /// <param name="path">The path to where the log files are stored.</param>
        /// <returns>An array of string that has the filenames of all the logs that exist in the path, total size of all the log files in bytes.</returns>
        private static Tuple<string[], decimal> GetFilesAndTotalFileSize(string path)
        {
            string[] filenameArray = null;
            decimal totalSize = new decimal();

            var dir = new DirectoryInfo(path);

            if (dir.Exists)
            {
                filenameArray = dir.GetFiles().OrderBy(x => x.Name).Select(x => x.Name).ToArray();
                // Total size is in bytes and counts every file in the folder, including sync logs.
                totalSize = dir.GetFiles().Sum(x => x.Length);
            }

            return Tuple.Create(filenameArray, totalSize);
        }

        /// <summary>
        /// First we will see if external media is available and find a usable log folder there;
        /// the local log folder is always created as well.
        /// </summary>
        /// <returns>The path to the logs for both local and external storage media.</returns>
        private static Tuple<string, string> GetLogStoragePaths()
        {
            var internalPath = string.Empty;

            var logPath = string.Empty;

            // need to check if the directory is avaialble and can we write to it.
            Java.IO.File[] elements = Application.Context.GetExternalFilesDirs(string.Empty);
            // We will use the first usable path that we find.
            if (elements != null)
            {
                // Reversed so a secondary (often removable) volume is tried before the primary
                // one.
                foreach (var path in elements.Reverse().Where(path => path != null))
                {
                    logPath = System.IO.Path.Combine(path.AbsolutePath, "logs");
                    using (var file = new Java.IO.File(logPath))
                    {
                        // A folder that exists or can be created is kept; otherwise the path is
                        // cleared and the next volume is tried.
                        if (!file.Exists() && !file.Mkdir())
                        {
                            logPath = string.Empty;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            using (var file = Application.Context.GetDir("logs", FileCreationMode.Private))
            {
                internalPath = file.AbsolutePath;
            }

            return Tuple.Create(internalPath, logPath);
        }
		
        private decimal GetMaximumLogsSpace(string path)
        {
            using (var file = new Java.IO.File(path))
            {
                // Share of the whole volume, not of free space, e.g. 10 percent of a
                // 32,000,000,000 byte volume is 3,200,000,000 bytes.
                return Math.Round(file.TotalSpace * ((decimal)this.MaximumLogsSpacePercent / 100));
            }
        }

        /// <summary>
        /// Can store on external media.
        /// Checks to see if things have been external media and stores to the persistence provider.
        /// </summary>
        /// <returns>True if we can store external media.  False otherwise</returns>
        private bool CanStoreOnExternalMedia()
        {
            // persist last used and available media
            var hasExternalStorage = this.persistenceProvider.GetValue("WorkTasks_HasExternalStorage");

            // If we cant store on external storage then determine if that has changed
            if (!string.IsNullOrEmpty(hasExternalStorage))
            {
                // A stored false is returned as-is without rechecking; only true or a missing
                // value triggers a fresh check.
                var canStoreExternal = Convert.ToBoolean(hasExternalStorage, CultureInfo.InvariantCulture);
                if (!canStoreExternal)
                {
                    return canStoreExternal;
                }
            }

            // Emulated storage counts as external even when no removable media is mounted.
            var usingExternalStorage = (Android.OS.Environment.IsExternalStorageRemovable && "mounted".Equals(Android.OS.Environment.ExternalStorageState)) || Android.OS.Environment.IsExternalStorageEmulated;

            this.persistenceProvider.SetValue("WorkTasks_HasExternalStorage", usingExternalStorage.ToString(CultureInfo.InvariantCulture));

            return usingExternalStorage;
        }

        /// <summary>
        /// Process log files to see what to roll.
        /// </summary>
        private async void ProcessRollingLogs()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        this.RollingLogs();
                    }
                    catch (Exception)
                    {
                        // A failed pass is skipped; the next pass tries again.
                    }

                    // Runs every five seconds; cancellation surfaces as TaskCanceledException and
                    // ends the loop.
                    await Task.Delay(new TimeSpan(0, 0, 0, 5), this.cancellationTokenSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Keeps AndroidLog's file names current and enforces size and count limits on each pass.
        /// </summary>
        private void RollingLogs()
        {
            var workingDate = System.DateTime.Now;
            var fileName = this.GetFileName(workingDate);
            // Without a stored sync start, the current UTC time is used, giving a new sync file
            // name each minute.
            var fileNameForSyncTime = string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_SyncStartTime")) ? System.DateTime.UtcNow.ToString() : persistenceProvider.GetValue("WorkTasks_SyncStartTime");
            var maximumSpaceForLog = this.GetMaximumLogsSpace(this.LogStorageLocation);

            // Get the last creation date of the log for the day
            // so we can create the new last log file with the proper date.
            // If the dates are different create a new log file, otherwise use the one last used.
            var lastLogDate = this.persistenceProvider.GetValue("WorkTasks_LastLogCreationDate");
            if (!string.IsNullOrWhiteSpace(lastLogDate))
            {
                var logDate = DateTime.Parse(lastLogDate, CultureInfo.InvariantCulture);
                // A stored creation date is reused only on the same calendar day and only if its
                // file still exists.
                if (logDate.Date.Equals(workingDate.Date))
                {
                    var tmpFileName = this.GetFileName(logDate, "yyyyMMddHHmmss");
                    if (File.Exists(tmpFileName))
                    {
                        workingDate = logDate;
                        fileName = tmpFileName;
                    }
                }
            }
            
            if (!File.Exists(fileName))
            {
                // Creates an empty file so later existence checks and size checks succeed.
                using (var sw = File.CreateText(fileName))
                {
                }
            }

            AndroidLog.CurrentFileName = fileName;
            try
            {
                AndroidLog.FileNameForSync = this.GetFileNameForSync(DateTime.Parse(fileNameForSyncTime, CultureInfo.InvariantCulture));
            }
            catch
            {
                // They have the wrong system settings most likely when cultures are different
                try
                {
                    // Retried with the device culture for values stored in a culture-specific
                    // format.
                    AndroidLog.FileNameForSync = this.GetFileNameForSync(DateTime.Parse(fileNameForSyncTime, CultureInfo.CurrentCulture));
                }
                catch
                {
                    // An unparsable sync start time is ignored.
                }
            }

            // Size rollover is checked before deletion so the new file name is in place when old
            // files are removed.
            this.CalculateFileSizeAndCreateNewFile(maximumSpaceForLog);
            this.DeleteLogFileByTotalFileSize(maximumSpaceForLog);
        }

        private void DeleteLogFileByTotalFileSize(decimal maximumSpaceForLog)
        {
            var logFilesWithTotalFileSize = GetFilesAndTotalFileSize(this.LogStorageLocation);

            // Removes at most one file per pass, the first by name.
            if (logFilesWithTotalFileSize.Item2 > maximumSpaceForLog && logFilesWithTotalFileSize.Item1 != null && logFilesWithTotalFileSize.Item1.ToList().Count > 0)
            {
                File.Delete(Path.Combine(this.LogStorageLocation, logFilesWithTotalFileSize.Item1[0]));
            }

            // Blocks the rolling thread until the count purge finishes.
            this.PurgeOldLogs(MaximumLogs).Wait();
        }


        private void CalculateFileSizeAndCreateNewFile(decimal maximumSpaceForLog)
        {
            // A file over half the space budget triggers a switch, e.g. above 1,600,000,000 bytes
            // for a 3,200,000,000 byte budget.
            if (!string.IsNullOrWhiteSpace(AndroidLog.CurrentFileName) && File.Exists(AndroidLog.CurrentFileName) && new FileInfo(AndroidLog.CurrentFileName).Length > Math.Round(maximumSpaceForLog / 2))
            {
                var timeStamp = System.DateTime.Now;
                // The name carries the time, so a same-day rollover starts a new file.
                var fileName = this.GetFileName(timeStamp, "yyyyMMddHHmmss");
                this.persistenceProvider.SetValue("WorkTasks_LastLogCreationDate", timeStamp.ToString(CultureInfo.InvariantCulture));
                AndroidLog.CurrentFileName = fileName;
            }
        }

        private string GetFileName(DateTime timeStamp, string format = "yyyyMMdd")
        {
            var logFileName = string.Format(
                CultureInfo.InvariantCulture,
                "{0}.{1}.{2}",
                "worktaskspro",
                timeStamp.ToString(
                    format,
                    CultureInfo.InvariantCulture),
                "log");

            return System.IO.Path.Combine(this.LogStorageLocation, logFileName);
        }

        /// <summary>
        /// hh is the 12-hour clock, so times twelve hours apart map to the same sync file name.
        /// </summary>
        private string GetFileNameForSync(DateTime timeStamp)
        {
            var logFileName = string.Format(
                CultureInfo.InvariantCulture,
                "{0}.{1}.{2}",
                "WorkTasksPro_Sync_",
                timeStamp.ToString(
                    "yyyyMMddhhmm",
                    CultureInfo.InvariantCulture),
                "log");

            return System.IO.Path.Combine(this.LogStorageLocation, logFileName);
        }

    }
}
