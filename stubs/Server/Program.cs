// Stands in for the Work Tasks server, its identity server and its service-bus token service, on
// loopback: `dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--data path]`.
// The state is loaded from data.json (or --data) at start and kept in memory.
using QuasaBex.WorkTasks.Stubs.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var state = ServerState.Load(dataPath);
var identity = new IdentityService(state);
var serviceBus = new ServiceBusTokenService(state);
var api = new TaskApi(state, identity, serviceBus);

var app = builder.Build();

// #1: the repositories and their sign-in providers; "{server}" in a provider URL becomes this server's address.
app.MapGet("/api/repositories", (HttpContext context) =>
{
    var server = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}";
    return Results.Json(
        new Dictionary<string, object>
        {
            ["statusCode"] = 118,
            ["productVersion"] = state.Data.ProductVersion,
            ["settings"] = state.Data.Settings,
            ["repositories"] = state.Data.Repositories.Select(r => new Dictionary<string, object>
            {
                ["displayName"] = r.DisplayName,
                ["name"] = r.Name,
                ["providerList"] = r.Providers.Select(p => new Dictionary<string, object>
                {
                    ["displayName"] = p.DisplayName,
                    ["name"] = p.Name,
                    ["url"] = (p.Url ?? string.Empty).Replace("{server}", server),
                }).ToList(),
            }).ToList(),
        },
        ServerState.WriteOptions);
});

// #23: the forms template script, also under a user-name folder (shared access signature set-ups).
app.MapGet("/BPMUITemplates/Default/NextGenForms/js/jquery.min.js", () => Results.Text(state.Data.TemplateScript, "application/javascript"));
app.MapGet("/{user}/BPMUITemplates/Default/NextGenForms/js/jquery.min.js", () => Results.Text(state.Data.TemplateScript, "application/javascript"));

// What the app sent (submissions, attachments, workflow calls, actions), for inspection.
app.MapGet("/log", () =>
{
    lock (state.Sync)
    {
        return Results.Json(state.Log.ToList(), ServerState.WriteOptions);
    }
});

identity.Map(app);
serviceBus.Map(app);
app.MapFallback("{**path}", (Delegate)api.HandleAsync);

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Work Tasks stand-in server ready on {string.Join(", ", app.Urls)} (data: {Path.GetFullPath(dataPath)}, identity: /identity)"));

ServerHost.Run(app);
