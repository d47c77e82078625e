using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using QuasaBex.WorkTasks.Stubs.Server;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// Runs the stand-in server (stubs/Server) in the test process on a free loopback port, over a
    /// fresh copy of its data.json state. Use as IClassFixture&lt;ServerFixture&gt;: each test class
    /// gets its own server.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly WebApplication server;

        public ServerFixture()
        {
            this.server = ServerHost.Start("--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "data.json"));
            this.BaseUrl = this.server.Urls.First().TrimEnd('/');
        }

        /// <summary>
        /// Gets the server address as a user types it (http://127.0.0.1:PORT, no trailing slash):
        /// the ServerPath of a configuration.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Gets the repository of the data file (ConfigurationData.Repository, the {entityname} of
        /// the API paths).
        /// </summary>
        public string Repository => "Default";

        public void Dispose()
        {
            this.server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)this.server).Dispose();
        }
    }
}
