using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QuasaBex.WorkTasks.ServiceProvider.Communication
{
    /// <summary>
    /// The session headers and the bearer token sent with a request to the task server.
    /// </summary>
    public class WebApiHeaders
    {
        /// <summary>
        /// The header names and values, in the order they were added.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Gets or sets the access token sent as "Authorization: Bearer"; none is sent when empty.
        /// </summary>
        public string BearerToken { get; set; }

        /// <summary>
        /// Adds a header. An empty value is not sent.
        /// </summary>
        /// <param name="name">The header name.</param>
        /// <param name="value">The header value.</param>
        public void Add(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                this.headers.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        /// <summary>
        /// Puts the headers and the bearer token on a request.
        /// </summary>
        /// <param name="request">The request to send.</param>
        internal void ApplyTo(HttpRequestMessage request)
        {
            foreach (var header in this.headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (!string.IsNullOrEmpty(this.BearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);
            }
        }
    }
}
