/*
 * Reads launcher assets from the assembly's manifest resources: Open throws when a named resource
 * is missing, Configuration deserializes the bundled JSON config, and Information joins the help,
 * notices and licence texts into one string. ContentMaintenance.BeforeLaunch does nothing unless
 * the content staging folder holds a transaction file or a ready marker. If one exists, it runs
 * the bundled content executable in maintenance mode and waits up to 60 seconds, throwing on a
 * missing executable, a timeout or a non-zero exit. GameBootstrap rewrites BepInEx.cfg so the
 * entrypoint section carries fixed keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Talrerel.Launcher.Core;
/// <summary>
/// Help and Notices come first, then the licences in sorted order, each titled without its prefix,
/// e.g. "TALREREL.Licenses.MIT.txt" becomes "MIT.txt".
/// </summary>
public static class BundledAssets{public static Stream Open(string name)=>typeof(BundledAssets).Assembly.GetManifestResourceStream(name)??throw new InvalidDataException("Missing launcher resource: "+name);public static LauncherConfig Configuration(){using var stream=Open("TALREREL.Config.json");return JsonSerializer.Deserialize<LauncherConfig>(stream,BuildMode.Json)??throw new InvalidDataException("Missing launcher configuration.");}public static string[] LicenseNames=>typeof(BundledAssets).Assembly.GetManifestResourceNames().Where(n=>n.StartsWith("TALREREL.Licenses.",StringComparison.Ordinal)).Order().ToArray();public static string Information(){var s=new System.Text.StringBuilder();foreach(var n in new[]{"TALREREL.Help","TALREREL.Notices"}.Concat(LicenseNames)){using var r=new StreamReader(Open(n));s.AppendLine(n.Replace("TALREREL.Licenses.","")).AppendLine().AppendLine(r.ReadToEnd()).AppendLine();}return s.ToString();}}
// Early enough to unpack staged mods or report unrecoverable recovery needs.
internal static class ContentMaintenance{internal static void BeforeLaunch(string game){var staging=PackageInstaller.SafePath(game,".talrerel-content");if(!File.Exists(Path.Combine(staging,"transaction.json"))&&!File.Exists(Path.Combine(staging,"pending",".ready")))return;var maintenance=PackageInstaller.SafePath(game,"BepInEx/plugins/TALREREL.Content/Talrerel.Content.exe");if(!File.Exists(maintenance))throw new IOException("Managed mods need recovery. Reinstall the complete TALREREL package before launching.");var startInfo=new System.Diagnostics.ProcessStartInfo(maintenance){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden,RedirectStandardError=true,ArgumentList={"--maintenance",game}};var process=System.Diagnostics.Process.Start(startInfo)??throw new IOException("Could not start managed-mod recovery.");using(process) { var errors=process.StandardError.ReadToEndAsync(); if(!process.WaitForExit(60_000))throw new IOException("Managed-mod recovery is still running. Wait for it to finish, then launch again.");if(process.ExitCode!=0)throw new IOException("Managed-mod recovery failed: "+errors.GetAwaiter().GetResult().Trim()); }}}
// Repairs an inactive Preloader.Entrypoint configuration before BepInEx starts.
public static class GameBootstrap
{
    /// <summary>
    /// Splits on LF after folding CRLF. Each entrypoint header, matched case-insensitively, is
    /// written in canonical case and followed at once by the three fixed keys, while the section's
    /// other lines are kept. For example, "[preloader.entrypoint]\nType = X\nFoo=1" becomes the
    /// header, the three fixed key lines, then "Foo=1".
    /// </summary>
    public static string Repair(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var repaired = new List<string>();
        var inEntry = false;
        var foundEntry = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Any bracketed line starts a new section, so the flag is reset here.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inEntry = line.Equals("[Preloader.Entrypoint]", StringComparison.OrdinalIgnoreCase);
                if (inEntry)
                {
                    repaired.Add("[Preloader.Entrypoint]");
                    AddKeys(repaired);
                    foundEntry = true;
                    continue;
                }
            }
            // Drops old Assembly, Type or Method lines only inside the section, in any letter
            // case, so the fixed keys are never duplicated.
            if (!inEntry || !Regex.IsMatch(rawLine, @"^\s*(Assembly|Type|Method)\s*=", RegexOptions.IgnoreCase))
                repaired.Add(rawLine);
        }

        // When no section was found, including for empty input, one is appended after a blank
        // line.
        if (!foundEntry)
        {
            repaired.Add("");
            repaired.Add("[Preloader.Entrypoint]");
            AddKeys(repaired);
        }
        // Any CRLF in the input makes the whole output use CRLF, so files with mixed line endings
        // come out uniform.
        return string.Join(text.Contains("\r\n") ? "\r\n" : "\n", repaired);
    }

    private static void AddKeys(List<string> lines)
    {
        lines.Add("Assembly = UnityEngine.dll");
        lines.Add("Type = MonoBehaviour");
        lines.Add("Method = .cctor");
    }

    public static void Ensure(string game)
    {
        var configuration = PackageInstaller.SafePath(game, "BepInEx/config/BepInEx.cfg");
        var old = File.Exists(configuration) ? File.ReadAllText(configuration) : "";
        var repaired = Repair(old);
        // A second pass over already repaired text returns it unchanged, so later launches skip
        // all writing.
        if (string.Equals(old, repaired, StringComparison.Ordinal))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(configuration)!);
        var backup = PackageInstaller.SafePath(game, "BepInEx/config/BepInEx.cfg.talrerel-before-bootstrap");
        // The backup is made only once, so it always holds the file as it was before the first
        // repair.
        if (File.Exists(configuration) && !File.Exists(backup))
            File.Copy(configuration, backup);
        // Writing to a temporary file and then moving it over the target means the config is
        // swapped in one step rather than left half written.
        var temporary = PackageInstaller.SafePath(game, "BepInEx/config/BepInEx.cfg.talrerel-tmp");
        File.WriteAllText(temporary, repaired);
        File.Move(temporary, configuration, true);
    }
}
