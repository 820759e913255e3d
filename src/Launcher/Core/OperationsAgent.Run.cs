using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talrerel.Operations;
namespace Talrerel.Launcher.Core;

/// <summary>
/// The bridge to the game's mod, one connection at a time, and the reporting to the operations
/// service.
/// </summary>
public sealed partial class OperationsAgent
{
    private readonly ConcurrentQueue<OpsFrame> outgoing = new();
    private OpsSample latest;
    private volatile bool reporting;

    private async Task Run(bool enabled, bool retryReporting)
    {
        diagnostics = new(Path.Combine(Path.GetDirectoryName(LocalOperations.DirectoryPath)!, "logs", "operations.log"), InstanceId);
        var service = enabled || retryReporting ? Task.Run(() => Report(enabled)) : Task.CompletedTask;
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            using (client)
            {
                try { if (await Serve(client.GetStream())) diagnostics.State("bridge_disconnected", "bridge"); }
                catch (Exception e) when (!stop.IsCancellationRequested) { diagnostics.State("bridge_disconnected", "bridge", e); }
                catch (Exception) { }
            }
        }
        try { await service; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Returns false when the first frame, within 10 s, does not authenticate the expected game.
    /// </summary>
    private async Task<bool> Serve(NetworkStream stream)
    {
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            if (!Authenticate(await OperationsWire.Read(stream, deadline.Token))) return false;
        }
        diagnostics.State("bridge_connected", "bridge");
        var receiving = Task.Run(() => Receive(stream));
        while (!receiving.IsCompleted)
        {
            while (local.TryCommand(out var command))
                OperationsWire.Write(stream, OpsKind.Command, JsonSerializer.SerializeToUtf8Bytes(command, OperationsApi.Json));
            while (outgoing.TryDequeue(out var frame)) OperationsWire.Write(stream, frame.Kind, frame.Data);
            PumpObserver(stream);
            await Task.WhenAny(receiving, Task.Delay(100, stop.Token));
        }
        await receiving;
        return true;
    }

    /// <summary>
    /// The secret and the game's process id. The process must be alive, run expectedExecutable and
    /// be the bound one when a pid is bound.
    /// </summary>
    private bool Authenticate(OpsFrame frame)
    {
        if (frame.Kind != OpsKind.Authenticate) return false;
        using var reader = new BinaryReader(new MemoryStream(frame.Data));
        var offered = Encoding.UTF8.GetBytes(OperationsWire.Text(reader));
        var pid = reader.ReadInt32();
        if (!CryptographicOperations.FixedTimeEquals(offered, Encoding.UTF8.GetBytes(secret)) || (expectedPid != 0 && expectedPid != pid)) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited || !string.Equals(process.MainModule?.FileName, expectedExecutable, StringComparison.OrdinalIgnoreCase)) return false;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
        expectedPid = pid;
        return true;
    }

    private async Task Receive(NetworkStream stream)
    {
        while (true)
        {
            var frame = await OperationsWire.Read(stream, stop.Token);
            switch (frame.Kind)
            {
                case OpsKind.Sample:
                    var sample = JsonSerializer.Deserialize<OpsSample>(frame.Data, OperationsApi.Json) ?? throw new InvalidDataException("Empty sample");
                    latest = sample;
                    local.Publish(sample);
                    diagnostics.Sample(sample);
                    break;
                case OpsKind.Result:
                    using (var result = JsonDocument.Parse(frame.Data))
                        local.Result(new OpsCommand { Id = result.RootElement.GetProperty("id").GetString() }, result.RootElement.GetProperty("state").GetString(),
                            result.RootElement.TryGetProperty("detail", out var detail) ? detail.GetString() : "");
                    if (reporting) lock (results) results.Enqueue(frame);
                    break;
                case OpsKind.CredentialRequest:
                    try
                    {
                        var credential = await api.Call("credential", new { instanceId = InstanceId }, stop.Token);
                        outgoing.Enqueue(new OpsFrame { Kind = OpsKind.Credential, Data = OperationsWire.Payload(w => OperationsWire.Text(w, credential.GetProperty("token").GetString())) });
                    }
                    catch (Exception e) when (!stop.IsCancellationRequested) { diagnostics.State("unavailable", "credential", e); }
                    break;
                case OpsKind.ObservePacket when frame.Data.Length > 0:
                    observerRelay?.Send(frame.Data[1..], frame.Data[0] == 1);
                    break;
                case OpsKind.ObserveControl:
                    using (var reader = new BinaryReader(new MemoryStream(frame.Data))) observerRelay?.SendControl(OperationsWire.Text(reader));
                    break;
            }
        }
    }

    /// <summary>
    /// Register until it succeeds, then a heartbeat every 5 s; queued results go out after each
    /// heartbeat. Without the service enabled, capabilities is asked every 60 s.
    /// </summary>
    private async Task Report(bool enabled)
    {
        while (!enabled)
        {
            try { enabled = (await api.Call("capabilities", null, stop.Token)).GetProperty("enabled").GetBoolean(); }
            catch (Exception e) when (!stop.IsCancellationRequested) { local.Reporting("retrying", e.Message); diagnostics.State("unavailable", "capabilities", e); }
            if (!enabled) await Task.Delay(TimeSpan.FromSeconds(60), stop.Token);
        }
        reporting = true;
        var registered = false;
        while (!stop.IsCancellationRequested)
        {
            var phase = "register";
            try
            {
                if (!registered) { await api.Call("register", new { instanceId = InstanceId, created }, stop.Token); registered = true; }
                phase = "heartbeat";
                var answer = await api.Call("heartbeat", new { instanceId = InstanceId, sample = latest, captureId = DateTime.UtcNow < captureUntil ? captureId : "" }, stop.Token);
                if (answer.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
                    foreach (var element in commands.EnumerateArray())
                    {
                        var command = element.Deserialize<OpsCommand>(OperationsApi.Json)!;
                        if (command.Action == "capture") { captureId = command.Id; captureUntil = DateTime.UtcNow.AddSeconds(60); }
                        outgoing.Enqueue(new OpsFrame { Kind = OpsKind.Command, Data = JsonSerializer.SerializeToUtf8Bytes(command, OperationsApi.Json) });
                    }
                if (answer.TryGetProperty("policy", out var policy) && policy.ValueKind == JsonValueKind.Object)
                    outgoing.Enqueue(new OpsFrame { Kind = OpsKind.Policy, Data = Encoding.UTF8.GetBytes(policy.GetRawText()) });
                while (true)
                {
                    OpsFrame result;
                    lock (results) if (!results.TryPeek(out result)) break;
                    phase = "result";
                    using (var body = JsonDocument.Parse(result.Data))
                        await api.Call("result", new { instanceId = InstanceId, result = body.RootElement }, stop.Token);
                    lock (results) results.Dequeue();
                }
                var state = latest == null ? "waiting_for_sample" : OperationsDiagnostics.AcknowledgedState(latest);
                local.Reporting(state, "", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                diagnostics.State(state, phase);
            }
            catch (Exception e) when (!stop.IsCancellationRequested) { local.Reporting("retrying", e.Message); diagnostics.State("unavailable", phase, e); }
            await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
        }
    }
}
