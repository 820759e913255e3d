/*
 * Drives the operations agent end to end. A copied native sleep program stands in for the game
 * process, a TCP client speaks the framed wire protocol to the agent, and a fake HTTP handler
 * plays the operations service. The tests check that service commands reach the game and results
 * return, and that local moderation calls follow their rules and keep recent outcomes. They also
 * check that the wire refuses oversized frames and that API calls pick the account or a scoped
 * token by host.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Talrerel.Launcher.Core;
using Talrerel.Operations;
using Xunit;

namespace Talrerel.Tests;

public class OperationsTests
{
    /// <summary>A copy of a native program as the game's executable, so the agent can check it.</summary>
    static Process StartGame(string folder)
    {
        // The copy carries the game's executable name so the agent's check of the connecting
        // process can pass, and sleeping 60 seconds keeps it alive through the test.
        File.Copy("/bin/sleep", Path.Combine(folder, "mywintercar.exe"));
        return Process.Start(Path.Combine(folder, "mywintercar.exe"), "60");
    }

    static async Task<NetworkStream> Connect(string ticket, int pid, string secret = null)
    {
        // The agent writes a descriptor beside the ticket with an .ops suffix: its second line is
        // the TCP port and its third the secret.
        var descriptor = File.ReadAllLines(ticket + ".ops");
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, int.Parse(descriptor[1]));
        var stream = client.GetStream();
        // The first frame must be Authenticate, carrying the secret and the pid of the process
        // claiming to be the game.
        OperationsWire.Write(stream, OpsKind.Authenticate, OperationsWire.Payload(w => { OperationsWire.Text(w, secret ?? descriptor[2]); w.Write(pid); }));
        return stream;
    }

    static async Task<OpsFrame> Next(Stream stream, OpsKind kind)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Skips frames of other kinds until the wanted kind arrives, giving up through the token
        // after 15 seconds.
        while (true) { var frame = await OperationsWire.Read(stream, timeout.Token); if (frame.Kind == kind) return frame; }
    }

    /// <summary>
    /// A host sample with a session id is what makes local moderation treat that session as live.
    /// </summary>
    static void Sample(Stream stream, string session) => OperationsWire.Write(stream, OpsKind.Sample, JsonSerializer.SerializeToUtf8Bytes(
        new OpsSample { UnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Role = "host", SessionId = session, Transport = "SteamP2P" }, OperationsApi.Json));

    /// <summary>
    /// Off Windows the pipe's listener closes between two exchanges, so a call that lands in that
    /// moment is tried once more.
    /// </summary>
    static async Task<JsonElement> Call(string instance, object body)
    {
        // The retry waits 200 ms so the pipe listener has time to reopen.
        try { return await LocalOperations.Call(instance, body, default); }
        catch (IOException) { await Task.Delay(200); return await LocalOperations.Call(instance, body, default); }
    }

    static async Task Until(Func<Task<bool>> condition)
    {
        // Rechecks every 100 ms and fails the test once 15 seconds pass without the condition
        // holding.
        for (var clock = Stopwatch.StartNew(); !await condition(); await Task.Delay(100))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
    }

    [Fact]
    public async Task AgentCarriesServiceCommandsToTheGameAndResultsBack()
    {
        var folder = Support.Folder();
        using var game = StartGame(folder);
        var heartbeats = 0;
        // Only the first heartbeat carries a command and a policy; later heartbeats get an empty
        // reply. The count uses Interlocked because requests can arrive on other threads.
        var handler = new Handler(request => request.RequestUri!.AbsolutePath == "/v1/operations/heartbeat" && Interlocked.Increment(ref heartbeats) == 1
            ? Handler.Json("{\"commands\":[{\"id\":\"c1\",\"action\":\"end\",\"reason\":\"closing\",\"steamId\":\"0\"}],\"policy\":{\"sampleSeconds\":5}}")
            : Handler.Json("{}"));
        using var api = new OperationsApi(Support.Config, Support.SignedIn(folder), handler);
        using var agent = new OperationsAgent(api, Path.Combine(folder, "t.ticket"), folder, true);

        var stream = await Connect(Path.Combine(folder, "t.ticket"), game.Id);
        Sample(stream, Guid.NewGuid().ToString("D"));
        // After a sample, the game must receive the service command and then the policy.
        var command = JsonSerializer.Deserialize<OpsCommand>((await Next(stream, OpsKind.Command)).Data, OperationsApi.Json);
        Assert.Equal(("c1", "end"), (command.Id, command.Action));
        Assert.Contains("sampleSeconds", Encoding.UTF8.GetString((await Next(stream, OpsKind.Policy)).Data));
        Assert.True(agent.GameSeen);
        OperationsWire.Write(stream, OpsKind.Result, Encoding.UTF8.GetBytes("{\"id\":\"c1\",\"state\":\"completed\",\"detail\":\"ended\"}"));

        // The game's result must reach the service as a result call carrying completed, and the
        // agent's first request is always its register call.
        await Until(() => Task.FromResult(handler.Seen.ToArray().Any(seen => seen.Contains("/v1/operations/result") && seen.Contains("\"completed\""))));
        Assert.StartsWith("POST https://api.test/v1/operations/register", handler.Seen[0]);
        game.Kill();
    }

    [Fact]
    public async Task LocalKickRoundTripsThroughTheGame()
    {
        var folder = Support.Folder();
        using var game = StartGame(folder);
        using var api = new OperationsApi(Support.Config, Support.SignedIn(folder), new Handler(_ => Handler.Json("{}")));
        using var agent = new OperationsAgent(api, Path.Combine(folder, "t.ticket"), folder, false);
        var stream = await Connect(Path.Combine(folder, "t.ticket"), game.Id);
        var session = Guid.NewGuid().ToString("D");
        Sample(stream, session);
        // Waits until the local pipe reports the session from the sample as live.
        await Until(async () => (await Call(agent.InstanceId, new { action = "show" })).GetProperty("local").GetString() == "live");

        // A local kick is queued with an id, and the command delivered to the game must carry that
        // id and this agent's instance.
        var queued = await Call(agent.InstanceId, new { action = "kick", sessionId = session, reason = "griefing", accountId = Guid.NewGuid().ToString() });
        var command = JsonSerializer.Deserialize<OpsCommand>((await Next(stream, OpsKind.Command)).Data, OperationsApi.Json);
        Assert.Equal((queued.GetProperty("id").GetString(), "kick", agent.InstanceId), (command.Id, command.Action, command.InstanceId));
        OperationsWire.Write(stream, OpsKind.Result, JsonSerializer.SerializeToUtf8Bytes(new { id = command.Id, state = "completed", detail = "kicked" }));

        // The game's completed result must become visible through a result query by the same id.
        await Until(async () => (await Call(agent.InstanceId, new { action = "result", id = command.Id })).GetProperty("state").GetString() == "completed");
        game.Kill();
    }

    [Fact]
    public async Task AuthenticationRefusesWrongSecretAndOtherProcess()
    {
        var folder = Support.Folder();
        using var game = StartGame(folder);
        using var api = new OperationsApi(Support.Config, Support.SignedIn(folder), new Handler(_ => Handler.Json("{}")));
        using var agent = new OperationsAgent(api, Path.Combine(folder, "t.ticket"), folder, false);
        var ticket = Path.Combine(folder, "t.ticket");

        // One connection sends a wrong 64-character secret and the other claims the test process's
        // own pid. For each, the agent must close without sending anything, seen as a zero-byte
        // read or an IOException.
        foreach (var stream in new[] { await Connect(ticket, game.Id, new string('0', 64)), await Connect(ticket, Environment.ProcessId) })
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try { Assert.Equal(0, await stream.ReadAsync(new byte[1], timeout.Token)); }
            catch (IOException) { }
        }
        // Neither refused attempt counts; only the right secret with the game's pid makes GameSeen
        // true.
        Assert.False(agent.GameSeen);

        await Connect(ticket, game.Id);
        await Until(() => Task.FromResult(agent.GameSeen));
        game.Kill();
    }

    [Fact]
    public async Task LocalModerationRefusesWhatTheRulesForbid()
    {
        var instance = Guid.NewGuid().ToString("D");
        using var local = new LocalOperations(instance);
        var session = Guid.NewGuid().ToString("D");
        var account = Guid.NewGuid().ToString();
        // Runs one pipe call and returns the message of the InvalidOperationException it must
        // raise.
        async Task<string> Refusal(object body) => (await Assert.ThrowsAsync<InvalidOperationException>(() => Call(instance, body))).Message;

        // Each call breaks one rule and expects its own message. The cases are: no live host
        // session yet, then, after a sample, a wrong session id, a ban outside host scope, a
        // global kick, an unknown action, a blank reason, no account and a negative ban expiry.
        Assert.Equal("A fresh local host session is required", await Refusal(new { action = "kick", sessionId = session, reason = "r", accountId = account }));
        local.Publish(new OpsSample { UnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Role = "host", SessionId = session });
        Assert.Equal("Replacement or wrong session rejected", await Refusal(new { action = "kick", sessionId = "other", reason = "r", accountId = account }));
        Assert.Equal("Local bans must use host scope", await Refusal(new { action = "ban", sessionId = session, reason = "r", accountId = account, scope = "global" }));
        Assert.Equal("Global moderation requires the owner website", await Refusal(new { action = "kick", sessionId = session, reason = "r", accountId = account, scope = "global" }));
        Assert.Equal("Valid action and reason required", await Refusal(new { action = "mute", sessionId = session, reason = "r", accountId = account }));
        Assert.Equal("Valid action and reason required", await Refusal(new { action = "kick", sessionId = session, reason = " ", accountId = account }));
        Assert.Equal("Authenticated account or verified Steam identity required", await Refusal(new { action = "kick", sessionId = session, reason = "r" }));
        Assert.Equal("Invalid ban expiry", await Refusal(new { action = "ban", sessionId = session, reason = "r", accountId = account, scope = "host", banExpires = -1 }));
        // An instance name that is not a GUID string is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => LocalOperations.Call("instance", new { action = "show" }, default));
    }

    [Fact]
    public async Task LocalOutcomesOutlastLaterCommands()
    {
        var instance = Guid.NewGuid().ToString("D");
        using var local = new LocalOperations(instance);
        var session = Guid.NewGuid().ToString("D");
        local.Publish(new OpsSample { UnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Role = "host", SessionId = session });
        var ids = new List<string>();
        // Queues 130 end commands and drains each from the queue. The oldest outcome is then
        // unavailable while a recent one still reads queued, so only a bounded number of outcomes
        // is kept.
        for (var i = 0; i < 130; i++)
        {
            ids.Add((await Call(instance, new { action = "end", sessionId = session, reason = "r" })).GetProperty("id").GetString());
            while (local.TryCommand(out _)) { }
        }

        Assert.Equal("unavailable", (await Call(instance, new { action = "result", id = ids[0] })).GetProperty("state").GetString());
        Assert.Equal("queued", (await Call(instance, new { action = "result", id = ids[128] })).GetProperty("state").GetString());
    }

    [Fact]
    public async Task FramesPastTheBoundAreRefused()
    {
        using var wire = new MemoryStream();
        // A payload of exactly MaximumPayload bytes round-trips.
        OperationsWire.Write(wire, OpsKind.ObservePacket, new byte[OperationsWire.MaximumPayload]);
        wire.Position = 0;
        Assert.Equal(OperationsWire.MaximumPayload, (await OperationsWire.Read(wire, default)).Data.Length);

        // A bare six-byte header with a little-endian 32-bit length at offset 2. Declaring one
        // byte over the maximum makes Read throw InvalidDataException with no payload behind it.
        var header = new byte[6];
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(2), OperationsWire.MaximumPayload + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => OperationsWire.Read(new MemoryStream(header), default));
    }

    [Fact]
    public async Task OperationsCallUsesTheAccountTokenOnItsHostAndAScopedTokenAcross()
    {
        var folder = Support.Folder();
        // Endpoint-token requests return a scoped token for the ops host valid for ten minutes;
        // every other call reports enabled.
        var handler = new Handler(request => Handler.Json(request.RequestUri!.AbsolutePath.EndsWith("endpoint-token")
            ? $"{{\"audience\":\"https://ops.test\",\"token\":\"scoped\",\"expires\":{DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds()}}}"
            : "{\"enabled\":true}"));
        var access = Support.SignedIn(folder, handler);
        // Without a separate operations base URL, calls go to the API host with the account token.
        // With one, the first call fetches a scoped token from the API host and both calls reuse
        // it, giving four requests in all.
        using (var api = new OperationsApi(Support.Config, access, handler))
            Assert.True((await api.Call("capabilities")).GetProperty("enabled").GetBoolean());
        using (var api = new OperationsApi(Support.Config with { OperationsBaseUrl = "https://ops.test" }, access, handler))
        {
            await api.Call("capabilities");
            await api.Call("heartbeat", new { instanceId = "i" });
        }

        Assert.Equal(4, handler.Seen.Count);
        Assert.StartsWith("GET https://api.test/v1/operations/capabilities Bearer account", handler.Seen[0]);
        Assert.StartsWith("POST https://api.test/v1/operations/endpoint-token Bearer account {\"endpoint\":\"https://ops.test\"}", handler.Seen[1]);
        Assert.StartsWith("GET https://ops.test/v1/operations/capabilities Bearer scoped", handler.Seen[2]);
        Assert.StartsWith("POST https://ops.test/v1/operations/heartbeat Bearer scoped", handler.Seen[3]);

        // A 400 with an array body and one with a plain error string both end as the same
        // OperationsApiException message and status code.
        foreach (var body in new[] { "[]", "{\"error\":\"down\"}" })
        {
            using var api = new OperationsApi(Support.Config, access, new Handler(_ => Handler.Json(body, HttpStatusCode.BadRequest)));
            var error = await Assert.ThrowsAsync<OperationsApiException>(() => api.Call("capabilities"));
            Assert.Equal((HttpStatusCode.BadRequest, "Operations request rejected"), (error.StatusCode, error.Message));
        }
    }

    [Fact]
    public async Task ScopedTokenForAnotherAudienceIsRefused()
    {
        var folder = Support.Folder();
        // The token's audience names the ops host on another port, so it does not match the
        // configured endpoint and the call stops after the token request.
        var handler = new Handler(_ => Handler.Json("{\"audience\":\"https://ops.test:8443\",\"token\":\"scoped\",\"expires\":9999999999}"));
        using var api = new OperationsApi(Support.Config with { OperationsBaseUrl = "https://ops.test" }, Support.SignedIn(folder, handler), handler);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call("capabilities"));

        Assert.Equal("Wrong registry credential audience", error.Message);
        Assert.Single(handler.Seen);
    }
}
