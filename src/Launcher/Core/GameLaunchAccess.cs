/*
 * Obtains signed game tickets from the access service and writes them to per-launch ticket files,
 * tracking one lease per launch. Prepare creates a lease with a fresh nonce and machine binding
 * and writes its ticket. When a configuration is set and the instance executable exists, Prepare
 * also attaches an operations API and agent. Renew rewrites every lease's ticket, Recover adopts
 * ticket files already on disk while the game runs, and Clear disposes all agents and APIs and
 * deletes the files.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Talrerel.Access;

namespace Talrerel.Launcher.Core;

/// <summary>Project the launcher's signed-in game ticket into the private ticket file read by its direct BepInEx child.</summary>
public sealed class GameLaunchAccess
{
    /// <summary>
    /// The nonce is also the ticket file's name, which lets Recover match a file to its ticket.
    /// </summary>
    private sealed record Lease(string Nonce, string Mode, string Path, string Binding)
    {
        public OperationsAgent? Agent;
        public OperationsApi? Api;
    }

    private AccessService _access;
    private readonly string _root, _device;
    private readonly LauncherConfig? _configuration;
    private readonly List<Lease> leases = new();
    /// <summary>
    /// Start of the grace window that Renew uses before it gives up on a game that is not running.
    /// </summary>
    private DateTimeOffset lastLaunch;

    public GameLaunchAccess(AccessService access, string root, string device, LauncherConfig? configuration = null) { _access = access; _root = root; _device = device; _configuration = configuration; }
    public bool HasLeases => leases.Count != 0;
    /// <summary>
    /// Each process handle is disposed, because only the count is needed.
    /// </summary>
    public static bool GameRunning { get { var processes = Process.GetProcessesByName("mywintercar"); try { return processes.Length != 0; } finally { foreach (var found in processes) found.Dispose(); } } }
    public async Task<string?> Prepare(string mode, CancellationToken ct, string? gamePath = null)
    {
        // Demo builds write no ticket, and callers receive null.
        if (BuildMode.Demo) return null;
        var nonce = Guid.NewGuid().ToString("N");
        // A play launch with a game path writes under the game's BepInEx config through SafePath.
        // Every other launch writes under the launcher root.
        var path = mode == "play" && gamePath != null ? PackageInstaller.SafePath(gamePath, $"BepInEx/config/TALREREL-Launch/{nonce}.ticket") : Path.Combine(_root, "game-access", nonce + ".ticket");
        var lease = new Lease(nonce, mode, path, GameTicket.MachineBinding());
        var token = await _access.GetGameTicket(_device, lease.Binding, nonce, mode, ct);
        Write(lease, token);
        if (_configuration != null)
        {
            lease.Api = new(_configuration, _access, null);
            var enabled = false;
            // If the capabilities call fails, enabled stays false and the lease is still kept.
            try { var capabilities = await lease.Api.Call("capabilities", null, ct); enabled = capabilities.GetProperty("enabled").GetBoolean(); }
            catch { }
            // For example, "local-client" maps to instances/client, and any other mode without a
            // game path maps to instances/host.
            var instance = gamePath ?? Path.Combine(_root, "instances", mode == "local-client" ? "client" : "host");
            if (File.Exists(Path.Combine(instance, "mywintercar.exe"))) lease.Agent = new(lease.Api, lease.Path, instance, enabled, null, true);
        }
        leases.Add(lease);
        lastLaunch = DateTimeOffset.UtcNow;
        return lease.Path;
    }
    public async Task Renew(CancellationToken ct)
    {
        if (!HasLeases) return;
        // Leases survive for two minutes after the last launch, even if no game process is found
        // yet.
        if (!GameRunning && DateTimeOffset.UtcNow - lastLaunch > TimeSpan.FromMinutes(2)) { Clear(); return; }
        // The first failure stops the loop. If the sign-in is gone, every lease is cleared before
        // the exception is rethrown.
        try { foreach (var lease in leases) { var token = await _access.GetGameTicket(_device, lease.Binding, lease.Nonce, lease.Mode, ct); Write(lease, token); } }
        catch { if (_access.Current == null) Clear(); throw; }
    }
    /// <summary>Adopt only machine-bound, unexpired tickets already projected for the signed-in account.</summary>
    public async Task Recover(string gamePath, CancellationToken ct)
    {
        // This runs only while the game is running and no leases are held, so adopted leases never
        // duplicate existing ones.
        if (_configuration == null || !GameRunning || HasLeases) return;
        using var capabilitiesApi = new OperationsApi(_configuration, _access, null);
        string? accountId;
        try { var capabilities = await capabilitiesApi.Call("capabilities", null, ct); accountId = capabilities.GetProperty("accountId").GetString(); }
        catch { return; }
        foreach (var path in new[] { Path.Combine(gamePath, "BepInEx", "config", "TALREREL-Launch"), Path.Combine(_root, "game-access") })
        {
            if (!Directory.Exists(path)) continue;
            // Only tickets that have an .ops sidecar are considered, at most eight per directory;
            // dropping the last four characters removes ".ops".
            foreach (var operationsFile in Directory.EnumerateFiles(path, "*.ticket.ops").Take(8))
            {
                var actual = operationsFile[..^4];
                OperationsApi? api = null;
                OperationsAgent? agent = null;
                try
                {
                    if (!File.Exists(actual) || new FileInfo(actual).Length > 4096) continue;
                    var token = File.ReadAllText(actual); var header = Encoding.UTF8.GetString(Convert.FromBase64String(token.Split('.')[0])).Split('\n');
                    // The decoded header must have exactly eight lines, its third line must match
                    // the signed-in account, and its seventh line must parse as the expiry.
                    if (header.Length != 8 || header[2] != accountId || !long.TryParse(header[6], out var headerExpiresAt)) continue;
                    // The check time is capped at one second before the header expiry, and the
                    // nonce comes from the file name.
                    if (!GameTicket.TryRead(token, AccessService.TicketModulus, "AQAB", Path.GetFileNameWithoutExtension(actual), GameTicket.MachineBinding(), header[7], Math.Min(GameTicket.UnixNow, headerExpiresAt - 1), out var ticket)) continue;
                    var instance = ticket.Mode == "play" ? gamePath : Path.Combine(_root, "instances", ticket.Mode == "local-client" ? "client" : "host");
                    api = new(_configuration, _access, null);
                    agent = new OperationsAgent(api, actual, instance, true, null, true);
                    var adopted = new Lease(ticket.Nonce, ticket.Mode, actual, ticket.Binding) { Agent = agent, Api = api };
                    // The adopted lease gets a freshly issued ticket at once.
                    Write(adopted, await _access.GetGameTicket(_device, adopted.Binding, adopted.Nonce, adopted.Mode, ct));
                    leases.Add(adopted); lastLaunch = DateTimeOffset.UtcNow;
                }
                catch { agent?.Dispose(); api?.Dispose(); }
            }
        }
    }
    /// <summary>
    /// A file that cannot be deleted is ignored, so the remaining leases are still cleaned up.
    /// </summary>
    public void Clear() { foreach (var lease in leases) { lease.Agent?.Dispose(); lease.Api?.Dispose(); try { File.Delete(lease.Path); } catch (IOException) { } } leases.Clear(); }
    /// <summary>
    /// The file is written to a temporary path and then moved over the target, so readers never see
    /// a partly written ticket.
    /// </summary>
    private static void Write(Lease lease, string token) { Directory.CreateDirectory(Path.GetDirectoryName(lease.Path)!); File.WriteAllText(lease.Path + ".tmp", token); File.Move(lease.Path + ".tmp", lease.Path, true); }
}
