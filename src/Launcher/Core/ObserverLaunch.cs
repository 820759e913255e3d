/*
 * Launches an isolated observer copy of the game and relays its observation traffic over a
 * WebSocket. Run checks the session id and has Prepare build or refresh a private copy of the
 * verified install under local application data. It then registers the observation with the API,
 * starts the copy with an OperationsAgent bound to a fresh proof file, and waits for it to exit.
 * ObserverRelay holds one WebSocket: callers queue controls and outgoing frames under a shared
 * lock, a background send loop drains them every 100 ms, and the receive loop queues incoming
 * frames for TryRead. Any queue overflow or socket error calls Fail, which stops both loops.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using Talrerel.Operations;
namespace Talrerel.Launcher.Core;
public static class ObserverLaunch
{
    /// <summary>
    /// Builds or refreshes the observer instance folder and returns its path; every check throws
    /// before the instance folder is created or written, so a refused launch leaves an existing
    /// instance untouched.
    /// </summary>
    private static string Prepare(string source, CancellationToken ct)
    {
        GameService.ValidateGame(source);
        Installed installed = JsonFile.Read<Installed>(Path.Combine(source, ".talrerel-installed.json"));
        // Only protocols 96 through 100 are accepted, and the package files must also pass Verify
        // against the manifest; a null manifest is refused here too.
        if (installed == null || installed.Protocol is not (96 or 97 or 98 or 99 or 100) || !PackageInstaller.Verify(source, installed))
            throw new InvalidOperationException("Install a verified supported package before observing");
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALREREL Owner Observer");
        string instance = Path.Combine(root, "instance");
        // A second observer is found by comparing each running process's main module path,
        // ignoring case, with the instance executable, so a game started from the source folder
        // does not block the launch.
        foreach (Process other in Process.GetProcessesByName("mywintercar"))
            using (other)
                if (string.Equals(other.MainModule?.FileName, Path.Combine(instance, "mywintercar.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("An observer game is already running");
        // A folder is only treated as an observer instance if it holds the marker file; any other
        // folder at that path is left alone.
        if (Directory.Exists(instance) && !File.Exists(Path.Combine(instance, ".talrerel-observer.json")))
            throw new InvalidOperationException("Unrecognized observer directory; refusing to overwrite it");
        Directory.CreateDirectory(root);
        List<string> files = [];
        foreach (string name in new[] { "mywintercar.exe", "steam_api64.dll" })
            if (File.Exists(Path.Combine(source, name))) files.Add(Path.Combine(source, name));
        // CopyFiles only collects paths, walking each listed directory recursively; nothing is
        // copied until the space check passes.
        foreach (string name in new[] { "mywintercar_Data", "CD1", "CD2", "CD3", "Radio", "Images", "Extra" })
            if (Directory.Exists(Path.Combine(source, name))) CopyFiles(Path.Combine(source, name), files);
        // Package files named in the manifest are added last, resolved through SafePath under the
        // source folder.
        foreach (PackageFile file in installed.Files) files.Add(PackageInstaller.SafePath(source, file.Path));
        long required = files.Sum(file => new FileInfo(file).Length);
        // The free-space check keeps a 256 MiB margin: 3 GiB of collected files needs at least
        // 3.25 GiB free on the drive holding the root folder.
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required + 256L * 1024 * 1024)
            throw new IOException("Not enough space for the isolated observer copy");
        Directory.CreateDirectory(instance);
        // Writing the marker before any copy means an interrupted copy still leaves a folder that
        // the next launch recognises and refreshes.
        JsonFile.Write(Path.Combine(instance, ".talrerel-observer.json"), new { source, protocol = installed.Protocol });
        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Each path is made relative to the source and re-resolved under the instance, so the
            // copy keeps the same layout; File.Copy overwrites files left by an earlier launch.
            string relative = Path.GetRelativePath(source, file);
            PackageInstaller.SafePath(source, relative);
            string output = PackageInstaller.SafePath(instance, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.Copy(file, output, true);
        }
        // Settings are isolated and the manifest copied only after every file is in place;
        // GameBootstrap.Ensure runs last, on the finished instance.
        GameService.IsolateSettings(Path.Combine(instance, "mywintercar_Data", "mainData"), "observer");
        JsonFile.Write(Path.Combine(instance, ".talrerel-installed.json"), installed);
        GameBootstrap.Ensure(instance);
        return instance;
    }
    /// <summary>
    /// Collects file paths depth-first into output and throws on any directory or file that is a
    /// reparse point, checking each child directory on entry so the walk cannot follow a link out
    /// of the tree.
    /// </summary>
    private static void CopyFiles(string directory, List<string> output)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Observer copy cannot follow symbolic links");
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Observer copy cannot follow symbolic links");
            output.Add(file);
        }
        foreach (string child in Directory.EnumerateDirectories(directory)) CopyFiles(child, output);
    }
    /// <summary>
    /// The session must parse as a UUID, and the game is prepared on a worker thread; once the API
    /// has returned an observation, the finally block stops it however the game run ends.
    /// </summary>
    public static async Task Run(OperationsApi api, string source, string session, string player, bool ghost, CancellationToken ct)
    {
        if (!Guid.TryParse(session, out _)) throw new ArgumentException("Session UUID required");
        string game = await Task.Run(() => Prepare(source, ct), ct);
        // The launcher entry is only proof that the owner opened an observer.
        string instance = Guid.NewGuid().ToString("D"), proof = Path.Combine(game, "BepInEx", "config", "TALREREL-Observe", Guid.NewGuid().ToString("N") + ".launch");
        Installed installed = JsonFile.Read<Installed>(Path.Combine(game, ".talrerel-installed.json"));
        // The instance value sent here is a fresh GUID that also becomes the agent's identity,
        // unrelated to the folder path; a null player is sent as host "0".
        var response = await api.Call("observe", new { session, instance, host = player ?? "0", ghost, protocol = installed.Protocol }, ct);
        string id = response.GetProperty("id").GetString();
        string ticket = response.GetProperty("ticket").GetString();
        // The directory must exist before the agent writes its descriptor beside the proof file as
        // the proof path plus ".ops".
        Directory.CreateDirectory(Path.GetDirectoryName(proof));
        File.WriteAllText(proof, "owner observer; no access secret");
        try
        {
            // Reporting is disabled for this agent; leaving the try block disposes it, removing
            // its descriptor and registry entry before the finally block runs.
            using var agent = new OperationsAgent(api, proof, game, false, instance);
            agent.AttachObserver(new(id, response.GetProperty("url").GetString(), ticket));
            var info = new ProcessStartInfo(Path.Combine(game, "mywintercar.exe")) { UseShellExecute = false, WorkingDirectory = game };
            // Game ticket and nonce variables inherited from this process are removed, so the
            // child sees only the observer ticket and the descriptor path.
            info.Environment.Remove("TALREREL_GAME_TICKET"); info.Environment.Remove("TALREREL_GAME_NONCE");
            info.Environment["TALREREL_OBSERVER_TICKET"] = ticket;
            info.Environment["TALREREL_OBSERVER_DESCRIPTOR"] = proof + ".ops";
            // Starts the copy as a client in a 1100 by 700 window.
            foreach (string argument in new[] { "--mwc-config=client", "-screen-fullscreen", "0", "-screen-width", "1100", "-screen-height", "700" })
                info.ArgumentList.Add(argument);
            using Process process = Process.Start(info) ?? throw new IOException("Observer game did not start");
            // Bind right after start records the child's PID in the agent registered under the
            // proof path, which GameSeen and GameAlive then read.
            OperationsAgent.Bind(proof, process);
            await process.WaitForExitAsync(ct);
        }
        finally
        {
            // CancellationToken.None lets the stop request go out even after ct was cancelled; any
            // failure is swallowed so the proof file is still deleted.
            try { await api.Call("observation", new { id, stop = "stop" }, CancellationToken.None); } catch { }
            try { File.Delete(proof); } catch (IOException) { }
        }
    }
}
/// <summary>
/// Owns one WebSocket to url; Start must be called once to connect, and Id and Ticket are exposed
/// so the agent can announce the observer.
/// </summary>
public sealed class ObserverRelay(string id, string url, string ticket) : IDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    /// <summary>
    /// Reliable frames keep their order; controls hold serialized JSON commands, at most eight
    /// pending.
    /// </summary>
    private readonly Queue<byte[]> reliable = new(), controls = new();
    /// <summary>
    /// Unreliable frames are keyed, so a newer frame replaces the pending one with the same key
    /// instead of queueing behind it.
    /// </summary>
    private readonly Dictionary<string, byte[]> movement = new();
    private readonly Queue<OpsFrame> incoming = new();
    /// <summary>
    /// queuedBytes counts reliable and movement frames against one shared 10 MiB cap; incomingBytes
    /// counts received data against its own cap.
    /// </summary>
    private int queuedBytes, incomingBytes;
    public readonly string Id = id, Ticket = ticket;
    /// <summary>
    /// Accepts only "target|&lt;ulong&gt;", "ghost|0", "ghost|1" or "stop", turning each into a
    /// small JSON object; any other text, or a command beyond eight pending, returns false.
    /// </summary>
    public bool SendControl(string command)
    {
        var split = command.Split('|');
        object payload = split.Length == 2 && split[0] == "target" && ulong.TryParse(split[1], out _)
            ? new { kind = "target", value = split[1] }
            : split.Length == 2 && split[0] == "ghost" && (split[1] == "0" || split[1] == "1")
                ? new { kind = "ghost", value = split[1] == "1" }
                : command == "stop" ? new { kind = "stop" } : null;
        if (payload == null) return false;
        lock (gate)
        {
            if (controls.Count >= 8) return false;
            controls.Enqueue(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload));
        }
        return true;
    }

    public bool Connected { get; private set; }
    public string Error { get; private set; } = "";
    /// <summary>
    /// Not awaited; Run records its own failures in Error.
    /// </summary>
    internal void Start() => _ = Run(new Uri(url));

    public bool Send(byte[] data, bool isReliable)
    {
        // Data over 262140 bytes, or any data while disconnected, is refused without touching the
        // queues.
        if (data.Length > 262140 || !Connected) return false;
        // Every frame gains a one-byte prefix, 1 for reliable and 0 otherwise, the same prefix
        // incoming frames are checked for.
        byte[] frame = new byte[data.Length + 1]; frame[0] = (byte)(isReliable ? 1 : 0); Buffer.BlockCopy(data, 0, frame, 1, data.Length);
        lock (gate)
        {
            if (isReliable)
            {
                // Overflow fails the whole relay rather than dropping a reliable frame; the 10 MiB
                // cap counts pending movement frames too.
                if (reliable.Count >= 4096 || queuedBytes + frame.Length > 10485760) { Fail("Observer congestion; restart observation for a fresh baseline"); return false; }
                reliable.Enqueue(frame); queuedBytes += frame.Length;
            }
            else
            {
                // The key is the 16-bit value at offset 6, so data shorter than 8 bytes always
                // keys as "0"; for 13, 15 and 23 the 32-bit value at offset 24 is appended, and
                // for 29 the 64-bit value at offset 12. Example: value 13 with 5 at offset 24
                // gives key "13:5".
                int message = data.Length >= 8 ? BitConverter.ToUInt16(data, 6) : 0;
                string key = message.ToString();
                if ((message is 13 or 15 or 23) && data.Length >= 28) key += ":" + BitConverter.ToUInt32(data, 24).ToString();
                else if (message == 29 && data.Length >= 20) key += ":" + BitConverter.ToUInt64(data, 12).ToString();
                if (movement.Count >= 4096 || queuedBytes + frame.Length > 10485760) { Fail("Observer movement queue exceeded"); return false; }
                // A replaced frame's size is subtracted first: two 51-byte frames with one key
                // leave queuedBytes at 51, not 102.
                if (movement.TryGetValue(key, out byte[] old)) queuedBytes -= old.Length;
                movement[key] = frame; queuedBytes += frame.Length;
            }
        }
        return true;
    }

    /// <summary>
    /// Non-blocking; returns false at once when nothing is queued.
    /// </summary>
    public bool TryRead(out OpsFrame frame)
    {
        lock (gate) if (incoming.Count > 0) { frame = incoming.Dequeue(); incomingBytes -= frame.Data.Length; return true; }
        frame = null; return false;
    }

    private void Enqueue(OpsFrame frame)
    {
        lock (gate)
        {
            if (incoming.Count >= 4096 || incomingBytes + frame.Data.Length > 10485760) { Fail("Observer receive queue exceeded"); return; }
            incoming.Enqueue(frame); incomingBytes += frame.Data.Length;
        }
    }

    /// <summary>
    /// Cancelling and aborting stop both loops; Error keeps this message because Run's catch only
    /// writes Error while stop is not yet cancelled.
    /// </summary>
    private void Fail(string message) { Error = message; Connected = false; stop.Cancel(); socket.Abort(); }
    private async Task Run(Uri uri)
    {
        try
        {
            await socket.ConnectAsync(uri, stop.Token); Connected = true;
            // The sender runs separately; a message assembled from several receives is bounded by
            // the same wire maximum as the buffer.
            var send = Task.Run(SendLoop); var buffer = new byte[OperationsWire.MaximumPayload];
            while (!stop.IsCancellationRequested)
            {
                using var bytes = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Observation relay closed");
                    if (bytes.Length + result.Count > OperationsWire.MaximumPayload) throw new IOException("Relay frame exceeds bound");
                    bytes.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                byte[] message = bytes.ToArray();
                // A text message must be JSON whose kind is "settings" and is queued as
                // ObserveOpen; any other kind ends the relay.
                if (result.MessageType == WebSocketMessageType.Text)
                { using var json = System.Text.Json.JsonDocument.Parse(message);
                    if (json.RootElement.GetProperty("kind").GetString() != "settings") throw new IOException("Unknown relay control");
                    Enqueue(new() { Kind = OpsKind.ObserveOpen, Data = message }); continue; }
                // Binary messages need at least two bytes and a first byte of 0 or 1.
                if (message.Length < 2 || message[0] > 1) throw new IOException("Invalid observation frame");
                Enqueue(new() { Kind = OpsKind.ObservePacket, Data = message });
            }
            await send;
        }
        catch (Exception e)
        { if (!stop.IsCancellationRequested) Error = e is IOException ? e.Message : "Observation relay unavailable"; }
        finally { Connected = false; stop.Cancel(); socket.Abort(); }
    }
    /// <summary>
    /// Every 100 ms drains all controls and up to 128 reliable frames; movement frames go out only
    /// once no reliable frame remains, so they never overtake earlier reliable ones. Controls are
    /// sent as text, frames as binary.
    /// </summary>
    private async Task SendLoop()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                List<byte[]> frames = [], controlBatch = [];
                lock (gate)
                {
                    while (controls.Count > 0) controlBatch.Add(controls.Dequeue());
                    for (int i = 0; i < 128 && reliable.Count > 0; i++) { byte[] f = reliable.Dequeue(); frames.Add(f); queuedBytes -= f.Length; }
                    if (reliable.Count == 0) { frames.AddRange(movement.Values); foreach (byte[] f in movement.Values) queuedBytes -= f.Length; movement.Clear(); }
                }
                foreach (byte[] c in controlBatch) await socket.SendAsync(new ArraySegment<byte>(c), WebSocketMessageType.Text, true, stop.Token);
                foreach (byte[] frame in frames) await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, stop.Token);
                await Task.Delay(100, stop.Token);
            }
        }
        catch (Exception) { Fail("Observation send failed"); }
    }
    /// <summary>
    /// Dispose leaves Error unset, so a disposed relay reports no reason.
    /// </summary>
    public void Dispose() { stop.Cancel(); Connected = false; socket.Abort(); socket.Dispose(); }
}
