using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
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

        /// <summary>
        /// Returns the address of a loopback port nobody listens on.
        /// </summary>
        internal static string ClosedPortUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Signs in on the identity server's page as the browser does, without following the
        /// redirect, and returns the page's answer.
        /// </summary>
        internal static async Task<HttpResponseMessage> SignInPageAsync(string signInUrl, string userName, string password)
        {
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                return await browser.GetAsync(signInUrl + "&user=" + userName + "&password=" + password);
            }
        }

        /// <summary>
        /// Returns what the server logged of the calls it was given (/log).
        /// </summary>
        internal async Task<string> LogAsync()
        {
            using (var client = new HttpClient())
            {
                return await client.GetStringAsync(this.BaseUrl + "/log");
            }
        }

        public void Dispose()
        {
            this.server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)this.server).Dispose();
        }
    }
}
