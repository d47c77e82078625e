// Stand-in for the phone the app runs on: it installs the app (its data folder), starts the
// manifest's launcher activity, runs the UI thread, prints what the app shows the page, and takes
// typed lines for what page script, the back key, an NFC tag, a scan result, a permission dialog
// or a push message would deliver; an administrator's app restrictions can be given before it starts.
namespace QuasaBex.WorkTasks.Stubs.Device
{
    using System;
    using System.IO;

    /// <summary>
    /// Starts the phone with the app's data folder and hands it the typed lines.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Runs the phone until the app closes, <c>quit</c> is typed or the input ends.
        /// </summary>
        /// <param name="args">The data folder (default ~/.worktasks-device), then a JSON file of app restrictions (optional).</param>
        /// <returns>The exit code.</returns>
        private static int Main(string[] args)
        {
            string dataFolder = args.Length > 0
                ? Path.GetFullPath(args[0])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".worktasks-device");

            var phone = new Phone(dataFolder, args.Length > 1 ? args[1] : null);
            if (!phone.Start())
            {
                return 1;
            }

            string line;
            while (!phone.Closed && (line = Console.ReadLine()) != null)
            {
                if (!phone.Run(line.Trim()))
                {
                    break;
                }
            }

            phone.Quit();
            return 0;
        }
    }
}
