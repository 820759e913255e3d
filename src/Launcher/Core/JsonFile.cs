using System.Text.Json;

namespace Talrerel.Launcher.Core;

/// <summary>
/// Writes go to ".tmp" and are moved over the target, so a reader sees the whole file or the old one.
/// </summary>
public static class JsonFile
{
    public static T Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, OperationsApi.Json);
    }

    public static void Write(string path, object value)
    {
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(value, OperationsApi.Json));
        File.Move(path + ".tmp", path, true);
    }
}
