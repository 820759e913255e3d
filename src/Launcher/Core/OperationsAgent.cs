/*
 * Runs a loopback TCP listener for one protected game instance and keeps a descriptor file beside
 * the ticket path, so a relaunch reuses the same port, secret, identity and creation time. Agents
 * are registered in a static map by full ticket path, which Bind uses to record the PID of the
 * started game. An attached ObserverRelay is pumped onto a stream by PumpObserver, which announces
 * it, forwards its frames and reports its error. Dispose removes the registration and the
 * descriptor.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Talrerel.Operations;
namespace Talrerel.Launcher.Core;

/// <summary>Serves the ticket-bound SecOps protocol on loopback.</summary>
public sealed partial class OperationsAgent : IDisposable
{
    private readonly OperationsApi api;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Keyed by full ticket path ignoring case; Bind, the constructor and Dispose all use
    /// Path.GetFullPath, so relative and absolute forms of one path reach the same agent.
    /// </summary>
    private static readonly Dictionary<string, OperationsAgent> agents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The secret is 64 lowercase hex characters from 32 random bytes, the same form the descriptor
    /// check accepts.
    /// </summary>
    private readonly string ticketPath, expectedExecutable, secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private readonly DateTime created = DateTime.UtcNow;
    private readonly LocalOperations local;
    private OperationsDiagnostics diagnostics;
    private ObserverRelay observerRelay;
    private string observerNotified = "";
    private readonly Task worker;
    private int expectedPid;
    private DateTime captureUntil;
    private string captureId = "";
    private readonly Queue<OpsFrame> results = new();
    /// <summary>Identifies one protected game use.</summary>
    public readonly string InstanceId;
    /// <summary>
    /// A new relay replaces and disposes any earlier one, and clearing observerNotified makes the
    /// next pump announce it.
    /// </summary>
    public void AttachObserver(ObserverRelay relay)
    { observerRelay?.Dispose(); observerRelay = relay; observerNotified = ""; relay.Start(); }

    /// <summary>Whether the bound ticket disclosure has been consumed by the game.</summary>
    public bool GameSeen => expectedPid != 0;
    /// <summary>Whether the exact process that disclosed the ticket is still present.</summary>
    public bool GameAlive
    { get { try { if (expectedPid == 0) return false; using var process = System.Diagnostics.Process.GetProcessById(expectedPid); return !process.HasExited; } catch { return false; } } }

    /// <summary>Called immediately after starting the protected child.</summary>
    public static void Bind(string ticket, System.Diagnostics.Process process)
    {
        // A null ticket, or one with no registered agent, binds nothing.
        if (ticket == null)
            return;

        lock (agents)
            if (agents.TryGetValue(Path.GetFullPath(ticket), out OperationsAgent agent))
                agent.expectedPid = process.Id;
    }

    public OperationsAgent(OperationsApi api, string ticketPath, string gamePath, bool enabled, string instanceId = null, bool retryReporting = false)
    {
        // Identity comes, in rising priority, from a fresh GUID, the instanceId argument, then an
        // existing descriptor; only the D format is accepted.
        InstanceId = Guid.NewGuid().ToString("D");
        if (instanceId != null)
        {
            if (!Guid.TryParseExact(instanceId, "D", out _)) throw new InvalidDataException("Invalid instance identity");
            InstanceId = instanceId;
        }
        this.api = api;
        this.ticketPath = ticketPath;
        expectedExecutable = Path.GetFullPath(Path.Combine(gamePath, "mywintercar.exe"));
        int port = 0;
        // Descriptors are durable across relaunch; the next listener retains identity.
        if (File.Exists(ticketPath + ".ops"))
        {
            // The descriptor must be at most 512 bytes and exactly five lines: the format tag, a
            // port from 1024 to 65535, a 64-character lowercase hex secret, a D-format GUID, and
            // an enabled flag where only "1" means true.
            if (new FileInfo(ticketPath + ".ops").Length > 512) throw new InvalidDataException("Invalid operations descriptor");
            string[] descriptor = File.ReadAllLines(ticketPath + ".ops");
            if (descriptor.Length != 5 || descriptor[0] != "TALREREL-OPS-1" ||
                !int.TryParse(descriptor[1], out port) || port < 1024 || port > 65535 ||
                !System.Text.RegularExpressions.Regex.IsMatch(descriptor[2], @"\A[a-f0-9]{64}\z") ||
                !Guid.TryParseExact(descriptor[3], "D", out _))
                throw new InvalidDataException("Invalid operations descriptor");
            InstanceId = descriptor[3]; secret = descriptor[2]; created = File.GetCreationTimeUtc(ticketPath + ".ops"); enabled = descriptor[4] == "1";
        }
        // Port 0, used when no descriptor exists, lets the system choose; SaveDescriptor reads the
        // bound port back so a relaunch asks for the same one.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(1);
        SaveDescriptor(enabled);
        lock (agents)
            agents[Path.GetFullPath(ticketPath)] = this;
        local = new(InstanceId);
        // "connecting" when enabled, otherwise "retrying" or "local_only" depending on
        // retryReporting.
        local.Reporting(enabled ? "connecting" : retryReporting ? "retrying" : "local_only");
        worker = Task.Run(() => Run(enabled, retryReporting));
    }

    private void SaveDescriptor(bool enabled)
    {
        // The content goes to a temporary file that is then moved over the descriptor, so the old
        // file is replaced in one move rather than rewritten in place.
        string file = ticketPath + ".ops", temporary = file + ".tmp";
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        System.Security.AccessControl.FileSecurity acl = new();
        // Inherited rules are dropped, leaving the current user as the only account with access,
        // from the moment the file is created.
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new(System.Security.Principal.WindowsIdentity.GetCurrent().User,
            System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        using (FileStream stream = new FileInfo(temporary).Create(FileMode.Create, System.Security.AccessControl.FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, acl))
            stream.Write(new System.Text.UTF8Encoding(false).GetBytes($"TALREREL-OPS-1\n{port}\n{secret}\n{InstanceId}\n{(enabled ? 1 : 0)}"));
        new FileInfo(temporary).SetAccessControl(acl);
        // Carrying the creation time over keeps created stable across saves and relaunches, since
        // the constructor reads it back from the file.
        File.SetCreationTimeUtc(temporary, created);
        File.Move(temporary, file, true);
    }

    private void PumpObserver(Stream stream)
    {
        ObserverRelay relay = observerRelay;
        if (relay == null) return;
        // Each relay is announced once, keyed by its Id, with its ticket, player "0" and ghost
        // false.
        if (observerNotified != relay.Id)
        {
            observerNotified = relay.Id;
            OperationsWire.Write(stream, OpsKind.ObserveOpen, OperationsWire.Payload(w =>
            { OperationsWire.Text(w, relay.Ticket); OperationsWire.Text(w, "0"); w.Write(false); }));
        }
        // At most 64 frames are forwarded per call; settings frames become ObserveOpen with an
        // empty ticket plus the player and ghost values from the JSON, others pass through
        // unchanged.
        for (int i = 0; i < 64 && relay.TryRead(out OpsFrame frame); i++)
        {
            if (frame.Kind == OpsKind.ObserveOpen)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(frame.Data);
                OperationsWire.Write(stream, OpsKind.ObserveOpen, OperationsWire.Payload(w =>
                { OperationsWire.Text(w, ""); OperationsWire.Text(w, doc.RootElement.GetProperty("player").GetString()); w.Write(doc.RootElement.GetProperty("ghost").GetBoolean()); }));
            }
            else OperationsWire.Write(stream, frame.Kind, frame.Data);
        }
        // Once the relay is detached its error is not reported again; clearing observerNotified
        // lets a replacement relay be announced.
        if (relay.Error.Length > 0)
        {
            OperationsWire.Write(stream, OpsKind.ObserveClose, OperationsWire.Payload(w => OperationsWire.Text(w, relay.Error)));
            relay.Dispose();
            // A relay attached meanwhile stays in place.
            Interlocked.CompareExchange(ref observerRelay, null, relay);
            observerNotified = "";
        }
    }

    /// <summary>
    /// The relay and local state are released before the worker is cancelled and the listener
    /// stopped; the descriptor delete ignores IOException.
    /// </summary>
    public void Dispose()
    {
        observerRelay?.Dispose();
        local.Dispose();
        stop.Cancel();
        listener.Stop();
        lock (agents)
            agents.Remove(Path.GetFullPath(ticketPath));
        try { File.Delete(ticketPath + ".ops"); } catch (IOException) { }
    }

}
