/*
 * Test helpers that run with no real network: a fake HTTP handler records each request and returns
 * whatever the test's function builds, and static helpers give fresh temporary folders, a default
 * config, an AccessService already holding a stored token, and the repository root found by
 * walking up to a folder named "stubs".
 */
using System.Net;
using System.Text;
using Talrerel.Launcher.Core;

namespace Talrerel.Tests;

/// <summary>Answers each request with the function the test gives, on no network at all.</summary>
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each entry reads "method uri authorization body", so tests can check both order and content
    /// of calls.
    /// </summary>
    public readonly List<string> Seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        // The lock keeps concurrent sends from corrupting the list.
        lock (Seen) Seen.Add($"{request.Method} {request.RequestUri} {request.Headers.Authorization} {body}");
        return answer(request);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

static class Support
{
    public static string Folder()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets its own folder.
        var path = Path.Combine(Path.GetTempPath(), "talrerel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static readonly LauncherConfig Config = new("https://api.test", "");

    /// <summary>An AccessService signed in with the token "account" through its storage file.</summary>
    public static AccessService SignedIn(string folder, HttpMessageHandler handler = null, LauncherConfig config = null)
    {
        // Overwrites any account.json already in the folder.
        File.WriteAllText(Path.Combine(folder, "account.json"), "{\"accessToken\":\"account\"}");
        return new AccessService(config ?? Config, Path.Combine(folder, "account.json"), handler);
    }

    public static string Repository
    {
        get
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
            return folder;
        }
    }
}
