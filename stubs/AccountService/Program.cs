/*
 * STAND-IN for the outside account / join / authorization service, for local runs and tests only.
 * It is not the real service: accounts, server id/key pairs and tickets live in memory, loaded from
 * the JSON file given with --config, and it listens on 127.0.0.1 only (--port, default 5080).
 * It serves just what the Alritix code calls:
 *   NetServer.Redeem                POST /api/join/redeem (ticket as text/plain, header X-Join-Binding)
 *   ServerAuthorization             POST /api/server/heartbeat, /api/server/reports, /api/server/agent/authorize
 *   AuthClient                      POST /api/login, GET /api/auth/microsoft/start, GET /api/auth/microsoft/device/poll,
 *                                   POST /api/auth/game/token
 * plus operator/test endpoints under /stub/ that issue join and agent tickets, approve device
 * sign-ins and list received reports.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
string configPath = builder.Configuration["config"];
if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
{
    Console.Error.WriteLine("usage: AccountService --config <file.json> [--port 5080]");
    return 2;
}
var config = JsonSerializer.Deserialize<StubConfig>(File.ReadAllText(configPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
var accounts = (config.Accounts ?? new()).ToDictionary(a => a.Username, StringComparer.OrdinalIgnoreCase);
var servers = config.Servers ?? new();
int port = int.TryParse(builder.Configuration["port"], out int p) ? p : 5080;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var joinTickets = new ConcurrentDictionary<string, (string ProductUserId, string Binding)>();
var agentTickets = new ConcurrentDictionary<string, (string Username, string ServerId, string Nonce)>();
var deviceSessions = new ConcurrentDictionary<string, string>(); // session -> approved username, "" while pending
var gameTokens = new ConcurrentDictionary<string, string>();     // token -> username
var reports = new ConcurrentQueue<object>();
int reportCount = 0;
string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
bool KnownServer(string id, string key) => id != null && servers.TryGetValue(id, out string k) && k == key;
object Identity(string username) => new { username = accounts[username].Username, name = accounts[username].Name ?? accounts[username].Username };

// ---- join tickets ----
app.MapPost("/stub/tickets", (TicketRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.ProductUserId) || string.IsNullOrWhiteSpace(request.Binding))
        return Results.BadRequest("productUserId and binding are required.");
    string ticket = NewSecret();
    joinTickets[ticket] = (request.ProductUserId, request.Binding);
    return Results.Text(ticket, "text/plain");
});
app.MapPost("/api/join/redeem", async (HttpRequest request) =>
{
    string ticket = (await new StreamReader(request.Body).ReadToEndAsync()).Trim();
    string binding = request.Headers["X-Join-Binding"].ToString();
    // A ticket is spent by its first redeem attempt, whether or not the binding matches.
    if (!joinTickets.TryRemove(ticket, out var issued) || issued.Binding != binding)
        return Results.StatusCode(403);
    return Results.Text(issued.ProductUserId, "text/plain");
});

// ---- server authorization ----
app.MapPost("/api/server/heartbeat", (Heartbeat beat) =>
{
    if (string.IsNullOrWhiteSpace(beat.Id) || string.IsNullOrWhiteSpace(beat.Key))
        return Results.Json(new { reason = "Server id and key are required." }, statusCode: 401);
    if (!KnownServer(beat.Id, beat.Key))
        return Results.Json(new { reason = "Unknown server id or key." }, statusCode: 403);
    Console.WriteLine($"heartbeat {beat.Id} v{beat.Version} players={beat.Players} instance={beat.InstanceId} role={beat.InstanceRole}");
    return Results.Json(new { status = "approved" });
});
app.MapPost("/api/server/reports", (JsonElement report) =>
{
    string Text(string name) => report.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    if (!KnownServer(Text("serverId"), Text("serverKey")))
        return Results.Json(new { reason = "Unknown server id or key." }, statusCode: 403);
    string reportId = $"report-{Interlocked.Increment(ref reportCount)}";
    reports.Enqueue(new { reportId, serverId = Text("serverId"), reporterUid = Text("reporterUid"), targetUid = Text("targetUid"), category = Text("category"),
        details = Text("details"), context = report.TryGetProperty("context", out var context) ? context.Clone() : default });
    Console.WriteLine($"{reportId}: {Text("reporterUid")} reported {Text("targetUid")} ({Text("category")})");
    return Results.Json(new { reportId });
});
app.MapGet("/stub/reports", () => Results.Json(reports.ToArray()));
app.MapPost("/stub/agent-tickets", (AgentTicketRequest request) =>
{
    if (request.Username == null || !accounts.ContainsKey(request.Username) || string.IsNullOrWhiteSpace(request.ServerId) || string.IsNullOrWhiteSpace(request.Nonce))
        return Results.BadRequest("username (a configured account), serverId and nonce are required.");
    string ticket = NewSecret();
    agentTickets[ticket] = (request.Username, request.ServerId, request.Nonce);
    return Results.Text(ticket, "text/plain");
});
app.MapPost("/api/server/agent/authorize", (AgentAuthorize request) =>
{
    if (!KnownServer(request.ServerId, request.ServerKey))
        return Results.Json(new { reason = "Unknown server id or key." }, statusCode: 403);
    if (request.Ticket == null || !agentTickets.TryRemove(request.Ticket, out var issued) || issued.ServerId != request.ServerId || issued.Nonce != request.Nonce)
        return Results.Json(new { reason = "Agent ticket is not valid for this server or challenge." }, statusCode: 403);
    var account = accounts[issued.Username];
    return Results.Json(new { uid = "tag:" + account.Username, name = account.Name ?? account.Username });
});

// ---- player sign-in (AuthClient) ----
app.MapPost("/api/login", (Login login) =>
    login.Username != null && accounts.TryGetValue(login.Username, out var account) && account.Password == login.Password
        ? Results.Json(Identity(login.Username))
        : Results.Json(new { error = "Wrong tag or password." }, statusCode: 401));
app.MapGet("/api/auth/microsoft/start", (HttpRequest request) =>
{
    string session = NewSecret();
    deviceSessions[session] = "";
    // The sign-in URL points back at this service's own /stub/microsoft/approve route, not at a
    // Microsoft sign-in page. A session is therefore approved by a plain GET or POST naming a
    // configured account, or by AutoApproveDevice when it is polled.
    return Results.Json(new { session, url = $"{request.Scheme}://{request.Host}/stub/microsoft/approve?session={session}" });
});
app.MapMethods("/stub/microsoft/approve", new[] { "GET", "POST" }, (string session, string username) =>
{
    username ??= config.MicrosoftAccount;
    if (session == null || !deviceSessions.ContainsKey(session)) return Results.NotFound("Unknown sign-in session.");
    if (username == null || !accounts.ContainsKey(username)) return Results.NotFound("Unknown account.");
    deviceSessions[session] = username;
    return Results.Text($"Microsoft sign-in approved as {username}.");
});
app.MapGet("/api/auth/microsoft/device/poll", (string session) =>
{
    if (session == null || !deviceSessions.TryGetValue(session, out string username))
        return Results.Json(new { status = "failed", error = "Unknown or expired Microsoft sign-in session." }, statusCode: 404);
    if (username == "" && config.AutoApproveDevice && config.MicrosoftAccount != null && accounts.ContainsKey(config.MicrosoftAccount))
        username = config.MicrosoftAccount;
    if (username == "") return Results.Json(new { status = "pending" });
    deviceSessions.TryRemove(session, out _);
    string token = NewSecret();
    gameTokens[token] = username;
    var account = accounts[username];
    return Results.Json(new { status = "complete", username = account.Username, name = account.Name ?? account.Username, token });
});
app.MapPost("/api/auth/game/token", (TokenLogin login) =>
    login.Token != null && gameTokens.TryGetValue(login.Token, out string username)
        ? Results.Json(Identity(username))
        : Results.Json(new { error = "Saved Microsoft login is no longer valid." }, statusCode: 401));

app.Run();
return 0;

record Account(string Username, string Password, string Name);
class StubConfig
{
    public Dictionary<string, string> Servers { get; set; }
    public List<Account> Accounts { get; set; }
    public string MicrosoftAccount { get; set; }
    public bool AutoApproveDevice { get; set; }
}
record TicketRequest(string ProductUserId, string Binding);
record AgentTicketRequest(string Username, string ServerId, string Nonce);
record Heartbeat(string Id, string Key, string Version, int Players, string InstanceId, string InstanceRole);
record AgentAuthorize(string ServerId, string ServerKey, string Ticket, string Nonce);
record Login(string Username, string Password);
record TokenLogin(string Token);
