// Stand-in for the account and operations services, in memory: browser sign-in with a device code,
// the game-ticket endpoint (which always refuses), the operations calls under /v1/operations/ and
// the observation relay. HTTPS on localhost; at start it makes a self-signed certificate for
// localhost and 127.0.0.1 and writes it as PEM, so clients trust it through SSL_CERT_FILE.
// Settings: --port (5443) and --cert (localhost.pem).
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var port = int.Parse(builder.Configuration["port"] ?? "5443");
var certificate = MakeCertificate(builder.Configuration["cert"] ?? "localhost.pem");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

var accountId = Guid.NewGuid().ToString("D");
var logins = new ConcurrentDictionary<string, Login>();
var tokens = new ConcurrentDictionary<string, bool>();
var queued = new ConcurrentDictionary<string, ConcurrentQueue<JsonObject>>();
var observations = new ConcurrentDictionary<string, JsonObject>();
string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
bool Signed(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && tokens.ContainsKey(header[7..]);
async Task<JsonObject> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();

app.MapPost("/v1/auth/device", (HttpContext context) =>
{
    var login = new Login(Secret(), Secret()[..8].ToUpperInvariant(), DateTimeOffset.UtcNow.AddMinutes(10));
    logins[login.DeviceCode] = login;
    return Results.Json(new
    {
        deviceCode = login.DeviceCode, userCode = login.UserCode, expiresAt = login.ExpiresAt, interval = 2,
        verificationUrl = $"https://localhost:{port}/verify?code={login.UserCode}"
    });
});
app.MapGet("/verify", (string code) =>
{
    var login = logins.Values.FirstOrDefault(l => l.UserCode == code);
    if (login == null) return Results.NotFound("Unknown code");
    login.Approved = true;
    return Results.Text("Approved. You can return to the launcher.");
});
app.MapPost("/v1/auth/token", async (HttpRequest request) =>
{
    var deviceCode = (string)(await Body(request))["deviceCode"];
    if (deviceCode == null || !logins.TryGetValue(deviceCode, out var login)) return Error(400, "invalid_grant", "Unknown sign-in code");
    if (login.ExpiresAt <= DateTimeOffset.UtcNow) return Error(400, "expired_token", "The sign-in code expired");
    if (!login.Approved) return Results.Json(new { status = "pending", interval = 2 }, statusCode: 202);
    logins.TryRemove(deviceCode, out _);
    var token = Secret();
    tokens[token] = true;
    return Results.Json(new { accessToken = token });
});
app.MapPost("/v1/access/game-ticket", (HttpContext context) => Signed(context)
    ? Error(403, "ticket_refused", "This account service issues no game tickets.")
    : Error(401, "unauthorized", "Sign in again."));

var operations = app.MapGroup("/v1/operations").AddEndpointFilter(async (context, next) =>
    Signed(context.HttpContext) ? await next(context) : Error(401, "unauthorized", "Sign in again."));
operations.MapGet("/capabilities", () => Results.Json(new { enabled = true, accountId }));
operations.MapPost("/endpoint-token", async (HttpRequest request) =>
{
    var endpoint = new Uri((string)(await Body(request))["endpoint"]);
    var token = Secret();
    tokens[token] = true;
    return Results.Json(new { audience = endpoint.GetLeftPart(UriPartial.Authority), token, expires = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() });
});
operations.MapPost("/register", async (HttpRequest request) => { await Body(request); return Results.Json(new { }); });
operations.MapPost("/heartbeat", async (HttpRequest request) =>
{
    var instance = (string)(await Body(request))["instanceId"] ?? "";
    var commands = new JsonArray();
    if (queued.TryGetValue(instance, out var queue))
        while (queue.TryDequeue(out var command)) commands.Add(command);
    return Results.Json(new { commands });
});
operations.MapPost("/result", async (HttpRequest request) => { Console.WriteLine("result " + (await Body(request)).ToJsonString()); return Results.Json(new { }); });
operations.MapPost("/credential", async (HttpRequest request) =>
{
    await Body(request);
    return Results.Json(new { token = Secret(), expires = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() });
});
// The owner's website: queues a moderation command for an instance's next heartbeat.
operations.MapPost("/command", async (HttpRequest request) =>
{
    var command = await Body(request);
    var instance = (string)command["instanceId"] ?? "";
    command["id"] = Guid.NewGuid().ToString("D");
    command["expires"] = DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds();
    queued.GetOrAdd(instance, _ => new()).Enqueue(command);
    return Results.Json(new { id = (string)command["id"] });
});
operations.MapPost("/observe", async (HttpRequest request) =>
{
    var body = await Body(request);
    var id = Guid.NewGuid().ToString("D");
    observations[id] = new JsonObject { ["kind"] = "settings", ["player"] = (string)body["host"] ?? "0", ["ghost"] = (bool?)body["ghost"] ?? false };
    return Results.Json(new { id, ticket = Secret(), url = $"wss://localhost:{port}/v1/observe/relay/{id}" });
});
operations.MapPost("/observation", async (HttpRequest request) =>
{
    observations.TryRemove((string)(await Body(request))["id"] ?? "", out _);
    return Results.Json(new { });
});
app.Map("/v1/observe/relay/{id}", async (HttpContext context, string id) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !observations.TryGetValue(id, out var settings)) { context.Response.StatusCode = 404; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(settings), WebSocketMessageType.Text, true, context.RequestAborted);
    var buffer = new byte[262144];
    while (socket.State == WebSocketState.Open)
    {
        var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
        if (result.MessageType == WebSocketMessageType.Close) break;
        Console.WriteLine($"relay {id}: {result.MessageType} {result.Count} bytes");
        if (result.MessageType == WebSocketMessageType.Binary)
            await socket.SendAsync(buffer.AsMemory(0, result.Count), WebSocketMessageType.Binary, result.EndOfMessage, context.RequestAborted);
    }
});

Console.WriteLine($"Stand-in services on https://localhost:{port}");
app.Run();

static X509Certificate2 MakeCertificate(string pemPath)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(pemPath, certificate.ExportCertificatePem());
    return certificate;
}

sealed class Login(string deviceCode, string userCode, DateTimeOffset expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public volatile bool Approved;
}
