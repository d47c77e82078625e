// Stands in for the service-bus token service the app renews its shared access signature with
// (POST {serviceUrl}/api/servicebustoken): it checks the refresh token it handed out at log-on
// and answers a new signature and a new refresh token.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuasaBex.WorkTasks.Stubs.Server
{
    public class ServiceBusTokenService
    {
        private readonly ServerState state;
        private readonly Dictionary<string, Grant> grants = new Dictionary<string, Grant>();

        public ServiceBusTokenService(ServerState state)
        {
            this.state = state;
        }

        /// <summary>Adds the renewal endpoint, at the server root and under any one path segment.</summary>
        public void Map(WebApplication app)
        {
            app.MapPost("/api/servicebustoken", (Delegate)this.RenewAsync);
            app.MapPost("/{service}/api/servicebustoken", (Delegate)this.RenewAsync);
        }

        /// <summary>
        /// Makes the token metadata handed out with a log-on (a signature for the repository's
        /// service bus listener and a refresh token for renewing it). Called under the state lock.
        /// </summary>
        public Dictionary<string, string> Issue(RepositoryModel repository, string userName)
        {
            var bus = repository.ServiceBus;
            var refreshToken = NewRefreshToken();
            var accessToken = CreateSignature(bus.ServiceBusName, bus.Listener, bus.KeyName, bus.IssuerKey, bus.TokenLifetime);
            this.grants[refreshToken] = new Grant { Repository = repository.Name, UserName = userName, ClientId = bus.ClientId, ClientSecret = bus.ClientSecret };
            return TokenData(bus.ClientId, bus.ClientSecret, accessToken, refreshToken);
        }

        private async Task<IResult> RenewAsync(HttpContext context)
        {
            JsonElement request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body, ServerState.ReadOptions);
            }
            catch (JsonException)
            {
                return Results.Text("The body is not JSON.", "text/plain", statusCode: 400);
            }

            var metadata = TaskApi.Property(request, "tokenMetadata");
            var refreshToken = TaskApi.Text(metadata, "refreshToken");
            lock (this.state.Sync)
            {
                if (refreshToken == null || !this.grants.TryGetValue(refreshToken, out var grant)
                    || TaskApi.Text(metadata, "clientId") != grant.ClientId || TaskApi.Text(metadata, "clientSecret") != grant.ClientSecret)
                {
                    Console.WriteLine("[servicebus] renewal refused: unknown refresh token or client");
                    return Results.Text("Unknown refresh token or client.", "text/plain", statusCode: 401);
                }

                var bus = this.state.FindRepository(grant.Repository).ServiceBus;
                var keyName = TaskApi.Text(request, "keyName") ?? bus.KeyName;
                var keyValue = TaskApi.Text(request, "keyValue") ?? bus.IssuerKey;
                var accessToken = CreateSignature(TaskApi.Text(request, "serviceBusName") ?? bus.ServiceBusName, TaskApi.Text(request, "listenerName") ?? bus.Listener, keyName, keyValue, bus.TokenLifetime);

                // The refresh token is used up and replaced by a new one.
                this.grants.Remove(refreshToken);
                var newRefreshToken = NewRefreshToken();
                this.grants[newRefreshToken] = grant;
                this.state.Record("servicebustoken", grant.Repository, grant.UserName, new { keyName, expiresInSeconds = bus.TokenLifetime });
                return Results.Json(TokenData(grant.ClientId, grant.ClientSecret, accessToken, newRefreshToken), ServerState.WriteOptions);
            }
        }

        /// <summary>A shared access signature: HMAC-SHA256 over the escaped resource and expiry time.</summary>
        private static string CreateSignature(string serviceBusName, string listener, string keyName, string key, int lifetimeSeconds)
        {
            var resource = WebUtility.UrlEncode($"sb://{serviceBusName}/{listener}");
            var expiry = DateTimeOffset.UtcNow.AddSeconds(lifetimeSeconds).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            return $"SharedAccessSignature sr={resource}&sig={WebUtility.UrlEncode(signature)}&se={expiry}&skn={keyName}";
        }

        /// <summary>A new refresh token: 24 random bytes in lower-case hex.</summary>
        private static string NewRefreshToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        private static Dictionary<string, string> TokenData(string clientId, string clientSecret, string accessToken, string refreshToken)
        {
            return new Dictionary<string, string>
            {
                ["clientId"] = clientId,
                ["clientSecret"] = clientSecret,
                ["accessToken"] = accessToken,
                ["refreshToken"] = refreshToken,
            };
        }

        private class Grant
        {
            public string Repository { get; set; }

            public string UserName { get; set; }

            public string ClientId { get; set; }

            public string ClientSecret { get; set; }
        }
    }
}
