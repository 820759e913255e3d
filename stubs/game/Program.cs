// Stand-in for the game with its mod: finds the agent's descriptor, authenticates over the
// loopback bridge, sends a sample every few seconds, answers each command with a Result, asks for a
// credential once and prints every frame it gets. As an observer it also sends one packet and one
// control. It exits after MYWINTERCAR_SECONDS seconds (30 by default).
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Talrerel.Launcher.Core;
using Talrerel.Operations;

// Windows lists the game as mywintercar; this gives the process the same name here.
if (OperatingSystem.IsLinux()) File.WriteAllText("/proc/self/comm", "mywintercar");
var deadline = DateTime.UtcNow.AddSeconds(int.Parse(Environment.GetEnvironmentVariable("MYWINTERCAR_SECONDS") ?? "30"));
Console.WriteLine("mywintercar " + string.Join(' ', args));
var observer = Environment.GetEnvironmentVariable("TALREREL_OBSERVER_TICKET") != null;
var launch = args.FirstOrDefault(a => a.StartsWith("--talrerel-launch=", StringComparison.Ordinal))?["--talrerel-launch=".Length..];
var descriptor = Environment.GetEnvironmentVariable("TALREREL_OBSERVER_DESCRIPTOR")
    ?? (launch == null ? null : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "TALREREL-Launch", launch + ".ticket.ops"));
while (descriptor != null && !File.Exists(descriptor) && DateTime.UtcNow < deadline) Thread.Sleep(250);
if (descriptor == null || !File.Exists(descriptor))
{
    Console.WriteLine("No operations descriptor; playing offline.");
    Thread.Sleep(Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds));
    return;
}
var lines = File.ReadAllLines(descriptor);
using var client = new TcpClient();
client.Connect("127.0.0.1", int.Parse(lines[1]));
var stream = client.GetStream();
void Send(OpsKind kind, byte[] payload) { lock (stream) OperationsWire.Write(stream, kind, payload); }
Send(OpsKind.Authenticate, OperationsWire.Payload(w => { OperationsWire.Text(w, lines[2]); w.Write(Environment.ProcessId); }));
_ = Task.Run(async () =>
{
    while (true)
    {
        var frame = await OperationsWire.Read(stream, CancellationToken.None);
        Console.WriteLine($"{frame.Kind}: {(frame.Kind is OpsKind.Command or OpsKind.Policy ? Encoding.UTF8.GetString(frame.Data) : frame.Data.Length + " bytes")}");
        if (frame.Kind != OpsKind.Command) continue;
        var command = JsonSerializer.Deserialize<OpsCommand>(frame.Data, OperationsApi.Json);
        Send(OpsKind.Result, JsonSerializer.SerializeToUtf8Bytes(new { id = command.Id, state = "completed", detail = command.Action + " done" }));
    }
});
Send(OpsKind.CredentialRequest, []);
if (observer)
{
    Send(OpsKind.ObservePacket, [1, 1, 2, 3]);
    Send(OpsKind.ObserveControl, OperationsWire.Payload(w => OperationsWire.Text(w, "ghost|1")));
}
var session = Guid.NewGuid().ToString("D");
while (DateTime.UtcNow < deadline)
{
    var sample = new OpsSample { UnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Role = observer ? "client" : "host", SessionId = session, Transport = "SteamP2P" };
    Send(OpsKind.Sample, JsonSerializer.SerializeToUtf8Bytes(sample, OperationsApi.Json));
    Thread.Sleep(3000);
}
