/*
 * Covers the launcher's steps from a Steam library folder to a running game. These include
 * checking the install against its app manifest, staging a ticket, repairing the BepInEx
 * entrypoint config, verifying installed files by hash and refusing relative paths that leave a
 * root. The owner observer copy and its websocket relay bounds are covered too. Most tests build
 * fake folder trees under Support.Folder; the Steam launch test also copies a stub game and runs a
 * stub steam program from the repository.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Talrerel.Launcher.Core;
using Talrerel.Operations;
using Xunit;

namespace Talrerel.Tests;

public class LaunchTests
{
    /// <summary>A game folder under steamapps/common with its app manifest beside common.</summary>
    static string Library(string common = "common", string appId = SteamLaunch.AppId, string installDir = "Game")
    {
        var steamApps = Path.Combine(Support.Folder(), "steamapps");
        var game = Path.Combine(steamApps, common, "Game");
        Directory.CreateDirectory(Path.Combine(game, "mywintercar_Data"));
        // The manifest is written beside common in the quoted key-value layout of Steam app
        // manifests, holding only appid and installdir, so each argument can break one check on
        // its own.
        File.WriteAllText(Path.Combine(steamApps, "appmanifest_4164420.acf"), $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"installdir\"\t\t\"{installDir}\"\n}}\n");
        return game;
    }

    static string Ticket(string game, string nonce)
    {
        // Stages a ticket where the launcher looks for it:
        // BepInEx/config/TALREREL-Launch/<nonce>.ticket inside the game folder, holding a fixed
        // placeholder text.
        var ticket = Path.Combine(game, "BepInEx", "config", "TALREREL-Launch", nonce + ".ticket");
        Directory.CreateDirectory(Path.GetDirectoryName(ticket)!);
        File.WriteAllText(ticket, "ticket");
        return ticket;
    }

    [Fact]
    public async Task SteamLaunchStartsTheGameThroughSteam()
    {
        var game = Library();
        File.Copy(Path.Combine(Support.Repository, "stubs", "game", "out", "mywintercar.exe"), Path.Combine(game, "mywintercar.exe"));
        var ticket = Ticket(game, Guid.NewGuid().ToString("N"));
        // These are set on the test process before Start, so programs it starts inherit them.
        Environment.SetEnvironmentVariable("STEAM_GAME_DIR", game);
        Environment.SetEnvironmentVariable("MYWINTERCAR_SECONDS", "20");

        using var process = await SteamLaunch.Start(game, ticket, null, Path.Combine(Support.Repository, "stubs", "steam", "steam"));

        // The returned process must be the game executable itself, not the steam program used to
        // start it. Launch must also have installed the bridge patcher and written the .cctor
        // entrypoint setting.
        Assert.Equal(Path.Combine(game, "mywintercar.exe"), process.MainModule!.FileName);
        Assert.True(File.Exists(Path.Combine(game, "BepInEx", "patchers", "TALREREL.SteamBridge.dll")));
        Assert.Contains("Method = .cctor", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "BepInEx.cfg")));
        // The stub game keeps running otherwise, so it is killed and awaited before the test ends.
        process.Kill();
        process.WaitForExit();
    }

    [Fact]
    public async Task ObserverRunLeavesAnIsolatedCopy()
    {
        var source = Support.Folder();
        Directory.CreateDirectory(Path.Combine(source, "mywintercar_Data"));
        // The source install gets a mainData with a productName, an executable shell script marked
        // 0755 and one mod. It also gets an installed record whose SHA-256 matches that mod.
        File.WriteAllText(Path.Combine(source, "mywintercar_Data", "mainData"), "{\"PlayerSettings\":{\"productName\":\"Game\"}}");
        File.WriteAllText(Path.Combine(source, "mywintercar.exe"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(source, "mywintercar.exe"), (UnixFileMode)0b111_101_101);
        Directory.CreateDirectory(Path.Combine(source, "BepInEx", "plugins"));
        File.WriteAllText(Path.Combine(source, "BepInEx", "plugins", "Mod.dll"), "mod");
        JsonFile.Write(Path.Combine(source, ".talrerel-installed.json"), new Installed(98, [new("BepInEx/plugins/Mod.dll", Convert.ToHexString(SHA256.HashData("mod"u8)))]));
        // Only the observe request returns a session with a ticket and a loopback relay address;
        // every other call gets an empty object.
        var handler = new Handler(request => Handler.Json(request.RequestUri!.AbsolutePath.EndsWith("/observe")
            ? "{\"id\":\"o1\",\"ticket\":\"observer\",\"url\":\"ws://127.0.0.1:9/\"}" : "{}"));
        using var api = new OperationsApi(Support.Config, Support.SignedIn(Support.Folder()), handler);

        await ObserverLaunch.Run(api, source, Guid.NewGuid().ToString(), "0", false, default);

        // The copy lives under local application data, apart from the source folder. Its
        // productName gains an observer suffix and the mod is copied unchanged.
        var instance = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALREREL Owner Observer", "instance");
        Assert.Contains("\"Game observer\"", File.ReadAllText(Path.Combine(instance, "mywintercar_Data", "mainData")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(instance, "BepInEx", "plugins", "Mod.dll")));
        // The run must report a stop to the observation endpoint and leave the copy's observe
        // ticket folder empty.
        Assert.Contains(handler.Seen, seen => seen.Contains("/v1/operations/observation") && seen.Contains("\"stop\":\"stop\""));
        Assert.Empty(Directory.GetFiles(Path.Combine(instance, "BepInEx", "config", "TALREREL-Observe")));
    }

    [Fact]
    public void BundledAssetsHoldConfigurationAndInformationInOrder()
    {
        Assert.StartsWith("https://", BundledAssets.Configuration().ApiBaseUrl);
        var text = BundledAssets.Information();
        // The information text must start with the help section, then the notices, then the MIT
        // license, each found by its header line.
        int help = text.IndexOf("TALREREL.Help\n"), notices = text.IndexOf("\nTALREREL.Notices\n"), license = text.IndexOf("\nMIT.txt\n");
        Assert.True(help == 0 && help < notices && notices < license, text);
    }

    [Fact]
    public void EnsureRepairsOnceKeepingOneBackup()
    {
        var game = Support.Folder();
        var configuration = Path.Combine(game, "BepInEx", "config", "BepInEx.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(configuration)!);
        File.WriteAllText(configuration, "[Preloader.Entrypoint]\nAssembly = Other.dll\n");

        // The first Ensure rewrites the wrong entrypoint and saves the original as the backup. The
        // second repairs the changed config again but keeps the first backup, and the third
        // changes nothing. In the end the folder holds only the config and one backup.
        GameBootstrap.Ensure(game);
        File.WriteAllText(configuration, "[Preloader.Entrypoint]\nType = Other\n");
        GameBootstrap.Ensure(game);
        GameBootstrap.Ensure(game);

        Assert.Equal("[Preloader.Entrypoint]\nAssembly = UnityEngine.dll\nType = MonoBehaviour\nMethod = .cctor\n", File.ReadAllText(configuration));
        Assert.Equal("[Preloader.Entrypoint]\nAssembly = Other.dll\n", File.ReadAllText(configuration + ".talrerel-before-bootstrap"));
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(configuration)!).Length);
    }

    [Fact]
    public void RepairAddsOrReplacesTheEntrypointKeys()
    {
        // An empty config gets the section appended after two newlines, with no trailing newline.
        Assert.Equal("\n\n[Preloader.Entrypoint]\nAssembly = UnityEngine.dll\nType = MonoBehaviour\nMethod = .cctor", GameBootstrap.Repair(""));
        // The header matches case-insensitively and is rewritten in canonical case, CRLF endings
        // are kept and the entrypoint keys go first, ahead of other keys. Keys in later sections
        // are untouched, and repairing the result again changes nothing.
        var repaired = GameBootstrap.Repair("[preloader.entrypoint]\r\nAssembly = X.dll\r\nOther = 1\r\n[Next]\r\nAssembly = Y.dll");
        Assert.Equal("[Preloader.Entrypoint]\r\nAssembly = UnityEngine.dll\r\nType = MonoBehaviour\r\nMethod = .cctor\r\nOther = 1\r\n[Next]\r\nAssembly = Y.dll", repaired);
        Assert.Equal(repaired, GameBootstrap.Repair(repaired));
    }

    [Fact]
    public void SafePathRefusesPathsLeavingTheRoot()
    {
        var root = Support.Folder();
        // Dot segments that stay inside the root are resolved. Parent escapes, absolute paths, the
        // empty path and a sibling folder whose name begins with the root's name all throw
        // IOException, so the check is not a plain string prefix match.
        Assert.Equal(Path.Combine(root, "b"), PackageInstaller.SafePath(root, "a/../b"));
        foreach (var relative in new[] { "../x", "a/../../x", "/etc/passwd", "", "../" + Path.GetFileName(root) + "-other/x" })
            Assert.Throws<IOException>(() => PackageInstaller.SafePath(root, relative));
    }

    [Fact]
    public void ValidateInstallRefusesFoldersThatAreNotTheSteamInstall()
    {
        // Accepts only a folder directly under steamapps/common whose manifest beside common has
        // the expected app id and an installdir naming this folder. Each call below breaks one of
        // those, and the last deletes the manifest.
        SteamLaunch.ValidateInstall(Library());
        Assert.Throws<IOException>(() => SteamLaunch.ValidateInstall(Library(common: "other")));
        Assert.Throws<IOException>(() => SteamLaunch.ValidateInstall(Library(appId: "1")));
        Assert.Throws<IOException>(() => SteamLaunch.ValidateInstall(Library(installDir: "Other")));
        var missing = Library();
        File.Delete(Path.Combine(missing, "..", "..", "appmanifest_4164420.acf"));
        Assert.Throws<IOException>(() => SteamLaunch.ValidateInstall(missing));
    }

    [Fact]
    public void TicketNonceRefusesAnythingButTheStagedTicket()
    {
        var game = Support.Folder();
        var nonce = Guid.NewGuid().ToString("N");
        // Only a staged ticket named by its lower-case 32-character nonce inside the launch ticket
        // folder yields the nonce. An upper-case name and the same name elsewhere in the game
        // folder are refused.
        Assert.Equal(nonce, SteamLaunch.TicketNonce(Ticket(game, nonce), game));
        Assert.Throws<IOException>(() => SteamLaunch.TicketNonce(Ticket(game, nonce.ToUpperInvariant()), game));
        var elsewhere = Path.Combine(game, nonce + ".ticket");
        File.WriteAllText(elsewhere, "ticket");
        Assert.Throws<IOException>(() => SteamLaunch.TicketNonce(elsewhere, game));
        // Replaces the 32-character nonce in the staged path with a fresh one, naming a ticket in
        // the right folder that was never staged.
        Assert.Throws<IOException>(() => SteamLaunch.TicketNonce(Path.ChangeExtension(Ticket(game, nonce), null)[..^32] + Guid.NewGuid().ToString("N") + ".ticket", game));
    }

    [Fact]
    public void VerifyRefusesAChangedFile()
    {
        var folder = Support.Folder();
        File.WriteAllText(Path.Combine(folder, "Mod.dll"), "mod");
        // The record holds the upper-case hex SHA-256 of each file; changing one character of the
        // content makes Verify return false.
        var installed = new Installed(98, [new("Mod.dll", Convert.ToHexString(SHA256.HashData("mod"u8)))]);
        Assert.True(PackageInstaller.Verify(folder, installed));
        File.WriteAllText(Path.Combine(folder, "Mod.dll"), "moe");
        Assert.False(PackageInstaller.Verify(folder, installed));
    }

    [Fact]
    public async Task ObserverRelayKeepsItsBounds()
    {
        // A local HttpListener plays the observer endpoint. It accepts one websocket, sends a
        // settings message, then drains frames until the client closes.
        var port = Random.Shared.Next(20000, 60000);
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var serving = Task.Run(async () =>
        {
            var socket = (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await socket.SendAsync("{\"kind\":\"settings\",\"player\":\"7\",\"ghost\":true}"u8.ToArray(), WebSocketMessageType.Text, true, default);
            var buffer = new byte[300_000];
            while ((await socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
        });
        var folder = Support.Folder();
        using var api = new OperationsApi(Support.Config, Support.SignedIn(folder), new Handler(_ => Handler.Json("{}")));
        using var agent = new OperationsAgent(api, Path.Combine(folder, "t.ticket"), folder, false);
        var relay = new ObserverRelay("r1", $"ws://127.0.0.1:{port}/", "ticket");

        // Before the relay is attached to the agent, Send returns false.
        Assert.False(relay.Send([1], true));
        agent.AttachObserver(relay);
        OpsFrame frame = null;
        // Polls up to 100 times, 100 ms apart, for the first frame, which must be ObserveOpen.
        for (var i = 0; i < 100 && !relay.TryRead(out frame); i++) await Task.Delay(100);
        Assert.Equal(OpsKind.ObserveOpen, frame!.Kind);
        // A 262140-byte send is accepted and a 262141-byte one refused.
        Assert.True(relay.Send(new byte[262140], true));
        Assert.False(relay.Send(new byte[262141], false));
        // A numeric target, ghost 1 and stop are accepted. Ghost 2, a non-numeric target and start
        // are refused, and none of these leaves an Error.
        Assert.True(relay.SendControl("target|76561198000000000") && relay.SendControl("ghost|1") && relay.SendControl("stop"));
        Assert.False(relay.SendControl("ghost|2") || relay.SendControl("target|me") || relay.SendControl("start"));
        Assert.Equal("", relay.Error);
    }
}
