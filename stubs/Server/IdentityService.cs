// Stands in for the identity server the app signs in with (OAuth 2.0 authorization code flow and
// OpenID Connect discovery), under {server}/identity: a sign-in page that hands out codes, the
// token endpoints (/token, /oauth/token, /connect/token) for codes and refresh tokens, and the
// discovery document with the signing keys. Tokens are JWTs signed with an RSA key made at start.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuasaBex.WorkTasks.Stubs.Server
{
    public class IdentityService
    {
        private const string BasePath = "/identity";

        private static readonly Regex JwtPattern = new Regex("[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+", RegexOptions.Compiled);

        private readonly ServerState state;
        private readonly RSA signingKey = RSA.Create(2048);
        private readonly string keyId;
        private readonly Dictionary<string, CodeGrant> codes = new Dictionary<string, CodeGrant>();
        private readonly Dictionary<string, RefreshGrant> refreshTokens = new Dictionary<string, RefreshGrant>();

        public IdentityService(ServerState state)
        {
            this.state = state;
            var parameters = this.signingKey.ExportParameters(false);
            this.keyId = Base64Url(SHA256.HashData(parameters.Modulus)).Substring(0, 16);
        }

        /// <summary>Adds the identity endpoints to the application.</summary>
        public void Map(WebApplication app)
        {
            app.MapGet(BasePath + "/.well-known/openid-configuration", (HttpContext context) => Results.Json(this.Discovery(context.Request), ServerState.WriteOptions));
            app.MapGet(BasePath + "/.well-known/jwks", () => Results.Json(this.Jwks(), ServerState.WriteOptions));
            // Neither the GET nor the POST form of this endpoint reads response_type or scope, so
            // a code is issued whatever they hold, whereas an OAuth 2.0 server answers a missing
            // or unsupported response_type with an error.
            app.MapGet(BasePath + "/authorize", (HttpContext context) => this.Authorize(context, ToDictionary(context.Request.Query)));
            app.MapPost(BasePath + "/authorize", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                return this.Authorize(context, ToDictionary(form));
            });
            foreach (var path in new[] { "/token", "/oauth/token", "/connect/token" })
            {
                app.MapPost(BasePath + path, async (HttpContext context) =>
                {
                    // Client credentials come only from the form body. A client that sends them in
                    // an HTTP Basic Authorization header, which OAuth 2.0 servers must accept, or
                    // a request whose body is not a form, reaches Token with no client_id and gets
                    // invalid_client with status 401.
                    var form = context.Request.HasFormContentType ? ToDictionary(await context.Request.ReadFormAsync()) : new Dictionary<string, string>();
                    return this.Token(context, form);
                });
            }
        }

        /// <summary>The identity server's address as seen by the caller, e.g. http://127.0.0.1:5080/identity.</summary>
        public static string Issuer(HttpRequest request)
        {
            return $"{request.Scheme}://{request.Host}{request.PathBase}{BasePath}";
        }

        /// <summary>Makes an access token for a user without a sign-in (returned with a password log-on).</summary>
        public string CreateAccessToken(HttpRequest request, UserModel user, string clientId)
        {
            return this.CreateJwt(request, user, clientId, null, "access");
        }

        /// <summary>
        /// Returns the user name of the first unexpired access token signed by this server found
        /// in the request's header values, or null.
        /// </summary>
        public string FindSignedInUser(HttpRequest request, string extraValue)
        {
            var values = request.Headers.SelectMany(h => h.Value.ToArray()).Append(extraValue).Where(v => !string.IsNullOrEmpty(v));
            foreach (var value in values)
            {
                foreach (Match match in JwtPattern.Matches(value))
                {
                    var payload = this.ReadValidJwt(match.Value);
                    if (payload != null && payload.Value.TryGetProperty("preferred_username", out var name))
                    {
                        return name.GetString();
                    }
                }
            }

            return null;
        }

        private object Discovery(HttpRequest request)
        {
            var issuer = Issuer(request);
            return new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/authorize",
                ["token_endpoint"] = issuer + "/connect/token",
                ["jwks_uri"] = issuer + "/.well-known/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["code_challenge_methods_supported"] = new[] { "plain", "S256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "none" },
                ["scopes_supported"] = new[] { "openid", "profile", "offline_access" },
            };
        }

        private object Jwks()
        {
            var parameters = this.signingKey.ExportParameters(false);
            return new Dictionary<string, object>
            {
                ["keys"] = new[]
                {
                    new Dictionary<string, string>
                    {
                        ["kty"] = "RSA",
                        ["use"] = "sig",
                        ["alg"] = "RS256",
                        ["kid"] = this.keyId,
                        ["n"] = Base64Url(parameters.Modulus),
                        ["e"] = Base64Url(parameters.Exponent),
                    },
                },
            };
        }

        /// <summary>
        /// The sign-in page: with a user (and, when given, the right password) it sends the browser
        /// back to the redirect URI with a code; otherwise it shows a small form.
        /// </summary>
        private IResult Authorize(HttpContext context, Dictionary<string, string> input)
        {
            input.TryGetValue("client_id", out var clientId);
            var client = this.state.Data.Identity.Clients.FirstOrDefault(c => c.ClientId == clientId);
            if (client == null)
            {
                return Results.Text("Unknown client_id.", "text/plain", statusCode: 400);
            }

            input.TryGetValue("redirect_uri", out var redirectUri);
            if (string.IsNullOrEmpty(redirectUri))
            {
                redirectUri = client.RedirectUris.FirstOrDefault();
            }
            else if (client.RedirectUris.Count > 0 && !client.RedirectUris.Contains(redirectUri))
            {
                return Results.Text("redirect_uri is not registered for this client.", "text/plain", statusCode: 400);
            }

            if (string.IsNullOrEmpty(redirectUri))
            {
                return Results.Text("No redirect_uri.", "text/plain", statusCode: 400);
            }

            string error = null;
            if (input.TryGetValue("user", out var userName) && !string.IsNullOrEmpty(userName))
            {
                UserModel user;
                lock (this.state.Sync)
                {
                    user = this.FindUserAnywhere(userName);
                }

                input.TryGetValue("password", out var password);
                if (user == null || (password != null && password != user.Password))
                {
                    error = "Unknown user or wrong password.";
                }
                else
                {
                    var code = RandomToken();
                    input.TryGetValue("nonce", out var nonce);
                    input.TryGetValue("code_challenge", out var challenge);
                    input.TryGetValue("code_challenge_method", out var challengeMethod);
                    lock (this.state.Sync)
                    {
                        this.codes[code] = new CodeGrant
                        {
                            ClientId = client.ClientId,
                            RedirectUri = redirectUri,
                            UserName = user.Name,
                            Nonce = nonce,
                            CodeChallenge = challenge,
                            CodeChallengeMethod = challengeMethod,
                            ExpiresUtc = DateTime.UtcNow.AddMinutes(5),
                        };
                    }

                    Console.WriteLine($"[identity] code issued to {user.Name} for {client.ClientId}");
                    var target = redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
                    if (input.TryGetValue("state", out var stateValue) && !string.IsNullOrEmpty(stateValue))
                    {
                        target += "&state=" + Uri.EscapeDataString(stateValue);
                    }

                    return Results.Redirect(target);
                }
            }

            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body>");
            html.Append("<h1>Sign in</h1>");
            if (error != null)
            {
                html.Append("<p class=\"error\">").Append(WebUtility.HtmlEncode(error)).Append("</p>");
            }

            html.Append("<form method=\"post\" action=\"").Append(context.Request.PathBase).Append(BasePath).Append("/authorize\">");
            foreach (var pair in input.Where(p => p.Key != "user" && p.Key != "password"))
            {
                html.Append("<input type=\"hidden\" name=\"").Append(WebUtility.HtmlEncode(pair.Key)).Append("\" value=\"").Append(WebUtility.HtmlEncode(pair.Value)).Append("\">");
            }

            html.Append("<label>User <input name=\"user\"></label> <label>Password <input name=\"password\" type=\"password\"></label> <button type=\"submit\">Sign in</button>");
            html.Append("</form></body></html>");
            return Results.Content(html.ToString(), "text/html", Encoding.UTF8, error == null ? 200 : 401);
        }

        /// <summary>The token endpoint: authorization code or refresh token in, tokens out.</summary>
        private IResult Token(HttpContext context, Dictionary<string, string> form)
        {
            form.TryGetValue("grant_type", out var grantType);
            form.TryGetValue("client_id", out var clientId);
            var client = this.state.Data.Identity.Clients.FirstOrDefault(c => c.ClientId == clientId);
            if (client == null)
            {
                return OAuthError("invalid_client", 401);
            }

            if (form.TryGetValue("client_secret", out var secret) && !string.IsNullOrEmpty(client.ClientSecret) && secret != client.ClientSecret)
            {
                return OAuthError("invalid_client", 401);
            }

            lock (this.state.Sync)
            {
                if (grantType == "authorization_code")
                {
                    form.TryGetValue("code", out var code);
                    if (string.IsNullOrEmpty(code) || !this.codes.Remove(code, out var grant) || grant.ExpiresUtc < DateTime.UtcNow || grant.ClientId != clientId)
                    {
                        return OAuthError("invalid_grant", 400);
                    }

                    if (form.TryGetValue("redirect_uri", out var redirectUri) && redirectUri != grant.RedirectUri)
                    {
                        return OAuthError("invalid_grant", 400);
                    }

                    if (!string.IsNullOrEmpty(grant.CodeChallenge))
                    {
                        form.TryGetValue("code_verifier", out var verifier);
                        var expected = grant.CodeChallengeMethod == "S256" && verifier != null
                            ? Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                            : verifier;
                        if (expected != grant.CodeChallenge)
                        {
                            return OAuthError("invalid_grant", 400);
                        }
                    }

                    var user = this.FindUserAnywhere(grant.UserName);
                    return user == null ? OAuthError("invalid_grant", 400) : this.IssueTokens(context.Request, user, clientId, grant.Nonce);
                }

                if (grantType == "refresh_token")
                {
                    form.TryGetValue("refresh_token", out var refreshToken);
                    if (string.IsNullOrEmpty(refreshToken) || !this.refreshTokens.TryGetValue(refreshToken, out var grant) || grant.ClientId != clientId)
                    {
                        return OAuthError("invalid_grant", 400);
                    }

                    // A public client proves itself with the access token it was last given.
                    if (form.TryGetValue("previous_token", out var previousToken) && previousToken != grant.AccessToken)
                    {
                        return OAuthError("invalid_grant", 400);
                    }

                    this.refreshTokens.Remove(refreshToken);
                    var user = this.FindUserAnywhere(grant.UserName);
                    return user == null ? OAuthError("invalid_grant", 400) : this.IssueTokens(context.Request, user, clientId, null);
                }
            }

            return OAuthError("unsupported_grant_type", 400);
        }

        private IResult IssueTokens(HttpRequest request, UserModel user, string clientId, string nonce)
        {
            var accessToken = this.CreateJwt(request, user, clientId, null, "access");
            var refreshToken = RandomToken();
            this.refreshTokens[refreshToken] = new RefreshGrant { ClientId = clientId, UserName = user.Name, AccessToken = accessToken };
            Console.WriteLine($"[identity] tokens issued to {user.Name} for {clientId}");
            // This reply has no Cache-Control: no-store header, which OAuth 2.0 requires on every
            // token response.
            return Results.Json(
                new Dictionary<string, object>
                {
                    ["access_token"] = accessToken,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = this.state.Data.Identity.AccessTokenLifetime,
                    ["refresh_token"] = refreshToken,
                    ["id_token"] = this.CreateJwt(request, user, clientId, nonce, "id"),
                },
                ServerState.WriteOptions);
        }

        private string CreateJwt(HttpRequest request, UserModel user, string clientId, string nonce, string use)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = new Dictionary<string, object>
            {
                ["iss"] = Issuer(request),
                ["sub"] = user.Id.ToString(),
                ["aud"] = clientId,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + this.state.Data.Identity.AccessTokenLifetime,
                ["jti"] = Guid.NewGuid().ToString("N"),
                ["name"] = user.DisplayName ?? user.Name,
                ["preferred_username"] = user.Name,
                ["token_use"] = use,
            };
            if (!string.IsNullOrEmpty(nonce))
            {
                payload["nonce"] = nonce;
            }

            var header = new Dictionary<string, string> { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = this.keyId };
            var unsigned = Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
            var signature = this.signingKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return unsigned + "." + Base64Url(signature);
        }

        /// <summary>Returns the payload of a JWT signed with this server's key and not expired, else null.</summary>
        private JsonElement? ReadValidJwt(string token)
        {
            var parts = token.Split('.');
            try
            {
                // Only the signature and exp are checked here, not iss, aud or nbf. A token this
                // server made for any client therefore passes, unlike JWT validation, which
                // rejects a token whose audience does not name the one checking it. A payload
                // without exp reads as 0 and is never valid.
                var valid = this.signingKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (!valid)
                {
                    return null;
                }

                var payload = JsonDocument.Parse(FromBase64Url(parts[1])).RootElement;
                var expires = payload.TryGetProperty("exp", out var exp) ? exp.GetInt64() : 0;
                return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
            }
            catch (Exception exception) when (exception is FormatException || exception is JsonException || exception is CryptographicException || exception is InvalidOperationException)
            {
                return null;
            }
        }

        private UserModel FindUserAnywhere(string name)
        {
            return this.state.Data.Repositories.Select(r => ServerState.FindUser(r, name)).FirstOrDefault(u => u != null);
        }

        private static IResult OAuthError(string error, int status)
        {
            return Results.Json(new Dictionary<string, string> { ["error"] = error }, ServerState.WriteOptions, statusCode: status);
        }

        private static Dictionary<string, string> ToDictionary(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> values)
        {
            return values.ToDictionary(p => p.Key, p => p.Value.ToString());
        }

        private static string RandomToken()
        {
            return Base64Url(RandomNumberGenerator.GetBytes(32));
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            var padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '='));
        }

        private class CodeGrant
        {
            public string ClientId { get; set; }

            public string RedirectUri { get; set; }

            public string UserName { get; set; }

            public string Nonce { get; set; }

            public string CodeChallenge { get; set; }

            public string CodeChallengeMethod { get; set; }

            public DateTime ExpiresUtc { get; set; }
        }

        private class RefreshGrant
        {
            public string ClientId { get; set; }

            public string UserName { get; set; }

            public string AccessToken { get; set; }
        }
    }
}
