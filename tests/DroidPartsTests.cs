using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Configuration.Droid;
using QuasaBex.WorkTasks.Diagnostics.Droid;
using QuasaBex.WorkTasks.Forms.Droid;
using QuasaBex.WorkTasks.Interfaces.Forms;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// Settings, log files and the NFC reader on the Android stand-in, over a temporary data folder
    /// (process-wide, so these run with the other activity host tests).
    /// </summary>
    [Collection(StartTests.Collection)]
    public sealed class DroidPartsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wt-droid-" + Guid.NewGuid().ToString("N"));

        public DroidPartsTests()
        {
            Android.App.Application.DataDirectory = this.folder;
        }

        public void Dispose()
        {
            // A disposed log provider's last rolling pass may still be making its folders, so a
            // failed delete is tried again once that pass is over.
            for (int attempt = 1; Directory.Exists(this.folder); attempt++)
            {
                try
                {
                    Directory.Delete(this.folder, true);
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(500);
                }
            }
        }

        [Fact]
        public void PersistenceKeepsValuesAcrossInstancesUntilRemoved()
        {
            var first = new PersistenceProvider();
            first.SetValue("WorkTasks_UserName", "alice");
            first.SetValue("WorkTasks_FillFormLabel", string.Empty);

            var second = new PersistenceProvider();
            Assert.Equal("alice", second.GetValue("WorkTasks_UserName"));
            Assert.Equal(string.Empty, second.GetValue("WorkTasks_FillFormLabel"));

            second.RemoveValue("WorkTasks_UserName");
            Assert.Null(second.GetValue("WorkTasks_UserName"));
            Assert.Null(new PersistenceProvider().GetValue("WorkTasks_UserName"));
        }

        [Fact]
        public void LogProviderWritesTodaysFileAndPurgesTheOldest()
        {
            var persistence = new PersistenceProvider();
            persistence.SetValue("WorkTasks_SelectedLogLevel", "Error;Information");
            persistence.SetValue("WorkTasks_HasExternalStorage", "False");
            string folder = AndroidLogProvider.LogStoragePaths.Item1;
            for (int day = 1; day <= 22; day++)
            {
                File.WriteAllText(Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "worktaskspro.201901{0:00}.log", day)), "old");
            }

            string today = Path.Combine(folder, "worktaskspro." + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            using (var provider = new AndroidLogProvider("Work Tasks", persistence))
            {
                // The first rolling pass names and creates today's file and keeps 20 files.
                WaitUntil(() => AndroidLog.CurrentFileName == today && Directory.GetFiles(folder).Length == 20);
                provider.GetLogger("Tests").LogInformation("Scanned tag {0}", "TAG-7");
                provider.GetLogger().LogWarning(new InvalidOperationException(), "Warnings are off");
            }

            string text = File.ReadAllText(today);
            Assert.Contains("Scanned tag TAG-7", text);
            Assert.DoesNotContain("Warnings are off", text);
            Assert.False(File.Exists(Path.Combine(folder, "worktaskspro.20190103.log")));
            Assert.True(File.Exists(Path.Combine(folder, "worktaskspro.20190104.log")));

            // Emulated storage without an external folder logs to the internal folder, and a pass
            // that fails (a folder holds today's name) does not end the rolling.
            File.Delete(today);
            Directory.CreateDirectory(today);
            persistence.RemoveValue("WorkTasks_HasExternalStorage");
            Android.OS.Environment.ExternalStorageState = "removed";
            try
            {
                using (new AndroidLogProvider("Work Tasks", persistence))
                {
                    WaitUntil(() => new PersistenceProvider().GetValue("WorkTasks_HasExternalStorage") == "True");
                    Thread.Sleep(500);
                    Directory.Delete(today);
                    WaitUntil(() => File.Exists(today));

                    // A daily file over half the budget (a tenth of the volume) rolls over the same day.
                    using (var log = File.OpenWrite(today))
                    {
                        log.SetLength(new DriveInfo(folder).TotalSize / 19);
                    }

                    WaitUntil(() => AndroidLog.CurrentFileName != today);
                }
            }
            finally
            {
                Android.OS.Environment.ExternalStorageState = "mounted";
            }
        }

        [Fact]
        public async Task RFIDReaderAnswersWithTheNextTagFound()
        {
            var activity = new TagSource();
            var reader = new RFIDReader { MainActivity = activity };

            Task<string> scan = reader.ScanCode();
            activity.Raise(new RFIDResponseEventArgs(RFIDResponseEventType.RFIDResponseError));
            Assert.False(scan.IsCompleted);

            activity.Raise(new RFIDResponseEventArgs(RFIDResponseEventType.TagFound, "TAG-42"));
            Assert.Equal("TAG-42", await scan);
            Assert.False(activity.Listening);

            // A scan still waiting when the reader is disposed is cancelled.
            scan = reader.ScanCode();
            reader.Dispose();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
            Assert.False(activity.Listening);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "Timed out.");
                Thread.Sleep(50);
            }
        }
    }
}
