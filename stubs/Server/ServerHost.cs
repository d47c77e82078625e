// Part of the stand-in for the Work Tasks server: lets tests run it (Program.cs) inside their own
// process, started in the background on a given command line and stopped by the caller.

namespace QuasaBex.WorkTasks.Stubs.Server
{
    /// <summary>Runs the application Program.cs builds: to its end, or in the background for <see cref="Start"/>.</summary>
    public static class ServerHost
    {
        private static readonly object Gate = new object();
        private static bool inBackground;
        private static WebApplication started;

        /// <summary>
        /// Starts the server with a command line as Program.cs takes it (e.g. "--urls",
        /// "http://127.0.0.1:0", "--data", path) and returns it once it listens; its Urls hold the
        /// bound addresses. Stop it with StopAsync.
        /// </summary>
        public static WebApplication Start(params string[] args)
        {
            lock (Gate)
            {
                inBackground = true;
                try
                {
                    (typeof(ServerHost).Assembly.EntryPoint.Invoke(null, new object[] { args }) as Task)?.GetAwaiter().GetResult();
                    return started;
                }
                finally
                {
                    inBackground = false;
                    started = null;
                }
            }
        }

        /// <summary>Runs the built application until it is shut down, or starts it for <see cref="Start"/>.</summary>
        internal static void Run(WebApplication app)
        {
            if (!inBackground)
            {
                app.Run();
                return;
            }

            app.StartAsync().GetAwaiter().GetResult();
            started = app;
        }
    }
}
