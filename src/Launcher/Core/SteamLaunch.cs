/*
 * Launches the game through the Steam client and returns the game process that appears afterwards.
 * Start first validates the install against the Steam library layout and app manifest, then checks
 * the ticket file's nonce and location. Next it refreshes bootstrap, bridge and content files and
 * asks Steam to run the app with the nonce as an argument. It then polls for up to 45 seconds for
 * a game process whose image path matches the install, and binds the ticket to that process.
 * FindRunningLauncher and CanDispatch decide whether a running Steam client is available to use.
 */
using System.Diagnostics;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace Talrerel.Launcher.Core;

public static class SteamLaunch
{
    public const string AppId = "4164420";

    /// <summary>
    /// Returns true only when Steam is running, its executable exists and the install validates;
    /// file, access and security errors from ValidateInstall become false instead of propagating.
    /// </summary>
    internal static bool CanDispatch(string game, string? executable, bool running)
    {
        if (!running || string.IsNullOrEmpty(executable) || !File.Exists(executable)) return false;
        try { ValidateInstall(game); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Reads Steam's executable path from the current user's registry and counts processes named
    /// steam; each process object is disposed even if the check throws, and registry, access or
    /// Win32 errors yield null.
    /// </summary>
    internal static string? FindRunningLauncher(string game)
    {
        try
        {
            var executable = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string;
            var processes = Process.GetProcessesByName("steam");
            try { return CanDispatch(game, executable, processes.Length > 0) ? executable : null; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// The folder must sit directly under a folder named common, with appmanifest_&lt;AppId&gt;.acf
    /// one level above that. Example: D:\Lib\steamapps\common\Game has parent common, whose parent
    /// is steamapps, so the manifest must be D:\Lib\steamapps\appmanifest_4164420.acf.
    /// </summary>
    public static void ValidateInstall(string game)
    {
        var canonical = new DirectoryInfo(Path.GetFullPath(game));
        var steamApps = canonical.Parent;
        // Without a grandparent the path stays empty, so File.Exists fails and the same error is
        // thrown.
        string manifestPath = steamApps?.Parent is null
            ? ""
            : Path.Combine(steamApps.Parent.FullName, "appmanifest_" + AppId + ".acf");
        if (!string.Equals(steamApps?.Name, "common", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(manifestPath))
            throw new IOException("Vyber instalaci My Winter Car ve Steam knihovně.");
        string manifest = File.ReadAllText(manifestPath);
        // If a key is absent, the failed match gives an empty group value, which cannot equal
        // AppId or the folder name.
        string appId = Regex.Match(manifest, "\"appid\"\\s+\"([^\"]+)\"").Groups[1].Value;
        string installDir = Regex.Match(manifest, "\"installdir\"\\s+\"([^\"]+)\"").Groups[1].Value;
        if (appId != AppId || !string.Equals(installDir, canonical.Name, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Vyber instalaci My Winter Car ve Steam knihovně.");
    }

    /// <summary>
    /// The nonce is the ticket's file name without its extension; it must be 32 lowercase hex
    /// digits, and the ticket must lie exactly at the staging path built from it under
    /// BepInEx/config, so a copy elsewhere is rejected.
    /// </summary>
    public static string TicketNonce(string ticketPath, string game)
    {
        var nonce = Path.GetFileNameWithoutExtension(ticketPath);
        string staging = PackageInstaller.SafePath(game, "BepInEx/config/TALREREL-Launch/" + nonce + ".ticket");
        if (!Regex.IsMatch(nonce, @"\A[0-9a-f]{32}\z")
            || !Path.GetFullPath(ticketPath).Equals(staging, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(ticketPath)) throw new IOException("Neplatné předání přístupu do hry.");
        return nonce;
    }

    /// <summary>
    /// Skips writing when the installed patcher already matches the bundled bytes. Otherwise the
    /// old file is kept as .before-update, and the new bytes are written to .tmp and then moved
    /// over the target, so an interrupted write leaves the partial file at .tmp.
    /// </summary>
    public static void InstallBridge(string game)
    {
        string path = PackageInstaller.SafePath(game, "BepInEx/patchers/TALREREL.SteamBridge.dll");
        byte[] current;
        using (var resource = BundledAssets.Open("TALREREL.SteamBridge"))
        using (var copy = new MemoryStream())
        {
            resource.CopyTo(copy);
            current = copy.ToArray();
        }
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(current)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path)) File.Copy(path, path + ".before-update", true);
        File.WriteAllBytes(path + ".tmp", current);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Rechecks the nonce because this method is public, and passes each argument separately
    /// through ArgumentList so paths with spaces need no quoting.
    /// </summary>
    public static ProcessStartInfo Command(string steamExe, string nonce, string logPath)
    {
        if (!Regex.IsMatch(nonce, @"\A[0-9a-f]{32}\z")) throw new ArgumentException("Invalid nonce");
        var start = new ProcessStartInfo(steamExe) { UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(steamExe)! };
        // The game ticket and launch nonce must not be inherited through the environment.
        start.Environment.Remove("TALREREL_GAME_TICKET");
        start.Environment.Remove("TALREREL_GAME_NONCE");
        // Example: the result is steam -applaunch 4164420 --talrerel-launch=<nonce> -logFile
        // <logPath>.
        foreach (var argument in new[] { "-applaunch", AppId,
            "--talrerel-launch=" + nonce, "-logFile", logPath })
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Install and ticket checks run before any file is written, and bootstrap, bridge and content
    /// maintenance all complete before Steam is asked to launch.
    /// </summary>
    public static async Task<Process> Start(string game, string ticketPath, Action<string>? log, string steamExe)
    {
        ValidateInstall(game);
        string nonce = TicketNonce(ticketPath, game);
        GameBootstrap.Ensure(game);
        InstallBridge(game);
        ContentMaintenance.BeforeLaunch(game);
        // The timestamp includes milliseconds, so repeated launches get distinct log file names.
        string logPath = PackageInstaller.SafePath(game,
            "BepInEx/LogOutput_Unity_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log");
        using var dispatch = Process.Start(Command(steamExe, nonce, logPath))
            ?? throw new IOException("Hru se nepodařilo spustit.");
        log?.Invoke("Steam launch requested: AppID=" + AppId);
        // A process counts only if its main module path equals this executable inside the
        // validated install.
        string expected = Path.GetFullPath(Path.Combine(game, "mywintercar.exe"));
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(45))
        {
            foreach (var process in Process.GetProcessesByName("mywintercar"))
            {
                var retained = false;
                // Reading Handle opens the process before it is returned. Only the matched process
                // leaves undisposed; every other candidate is disposed in finally, and access or
                // exited-process errors simply skip it.
                try { if (!process.HasExited && string.Equals(process.MainModule?.FileName, expected,
                    StringComparison.OrdinalIgnoreCase)) { _ = process.Handle; retained = true;
                        log?.Invoke("Steam game detected: PID=" + process.Id + ", AppID=" + AppId);
                        OperationsAgent.Bind(ticketPath, process); return process; } }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
                finally { if (!retained) process.Dispose(); }
            }
            // Polls every 250 ms until 45 seconds have passed, then throws.
            await Task.Delay(250);
        }
        throw new IOException("Steam hru nespustil. Zkontroluj jeho okno a dokonči případné aktualizace nebo potvrzení.");
    }
}
