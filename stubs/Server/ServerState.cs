// Stands in for the Work Tasks server's run-time state: the data loaded from data.json, the
// users' sessions and devices, and the log of what the app sent (submissions, attachments,
// workflow calls, work item actions, queue moves).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuasaBex.WorkTasks.Stubs.Server
{
    /// <summary>A signed-in user on one device, found again by its session token.</summary>
    public class Session
    {
        public Guid Token { get; set; }

        public string Repository { get; set; }

        public string UserName { get; set; }

        public string DeviceId { get; set; }
    }

    /// <summary>One thing the app sent that the server kept.</summary>
    public class LogEntry
    {
        public int Sequence { get; set; }

        public DateTime TimeUtc { get; set; }

        public string Kind { get; set; }

        public string Repository { get; set; }

        public string User { get; set; }

        public object Data { get; set; }
    }

    /// <summary>All state of the stand-in server; every member is used under <see cref="Sync"/>.</summary>
    public class ServerState
    {
        /// <summary>Options for reading the data file and request bodies: names match in any case.</summary>
        public static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>Options for responses: names exactly as written, HTML kept readable.</summary>
        public static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            DictionaryKeyPolicy = null,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private static readonly Regex GuidPattern = new Regex("[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}", RegexOptions.Compiled);

        public ServerState(DataFile data)
        {
            this.Data = data;
            foreach (var repository in data.Repositories)
            {
                foreach (var queue in repository.Queues)
                {
                    queue.AccessRights = new Dictionary<string, QueueRightsModel>(queue.AccessRights ?? new Dictionary<string, QueueRightsModel>(), StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        public object Sync { get; } = new object();

        public DataFile Data { get; }

        public Dictionary<Guid, Session> Sessions { get; } = new Dictionary<Guid, Session>();

        /// <summary>Device subscription ids, one per device and user, kept across log-ons.</summary>
        public Dictionary<string, Guid> DeviceSubscriptions { get; } = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        public List<LogEntry> Log { get; } = new List<LogEntry>();

        public static ServerState Load(string path)
        {
            var data = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(path), ReadOptions);
            return new ServerState(data);
        }

        public RepositoryModel FindRepository(string name)
        {
            return this.Data.Repositories.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static UserModel FindUser(RepositoryModel repository, string name)
        {
            return repository.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the caller's session: any request header value (or its Base64 decoding) that
        /// holds a session token issued for this repository.
        /// </summary>
        public Session FindSession(HttpRequest request, RepositoryModel repository)
        {
            foreach (var header in request.Headers)
            {
                foreach (var value in header.Value)
                {
                    var session = this.FindSessionIn(value, repository) ?? this.FindSessionIn(TryDecodeBase64(value), repository);
                    if (session != null)
                    {
                        return session;
                    }
                }
            }

            return null;
        }

        /// <summary>Keeps an entry in the log and prints it.</summary>
        public LogEntry Record(string kind, string repository, string user, object data)
        {
            var entry = new LogEntry
            {
                Sequence = this.Log.Count + 1,
                TimeUtc = DateTime.UtcNow,
                Kind = kind,
                Repository = repository,
                User = user,
                Data = data,
            };
            this.Log.Add(entry);
            Console.WriteLine("[log] " + JsonSerializer.Serialize(entry, WriteOptions));
            return entry;
        }

        private Session FindSessionIn(string value, RepositoryModel repository)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            foreach (Match match in GuidPattern.Matches(value))
            {
                if (Guid.TryParse(match.Value, out var token)
                    && this.Sessions.TryGetValue(token, out var session)
                    && string.Equals(session.Repository, repository.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return session;
                }
            }

            return null;
        }

        private static string TryDecodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0)
            {
                return null;
            }

            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
