// Stand-in for AssetsTools.NET's asset manager: the members GameService calls, over a Unity data
// file kept as plain JSON, one object per asset type, e.g. {"PlayerSettings":{"productName":"…"}}.
using System.Text.Json.Nodes;

namespace AssetsTools.NET.Extra;

public sealed class AssetsFileInstance(string path, JsonObject root)
{
    public string Path { get; } = path;
    internal JsonObject Root { get; } = root;
}

public sealed class AssetsManager
{
    public AssetsFileInstance LoadAssetsFile(string path) =>
        new(path, JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? throw new InvalidDataException("Empty assets file"));

    public AssetTypeValueField GetBaseField(AssetsFileInstance file, string type) => new(file.Root, type);

    public void Save(AssetsFileInstance file)
    {
        File.WriteAllText(file.Path + ".tmp", file.Root.ToJsonString());
        File.Move(file.Path + ".tmp", file.Path, true);
    }
}
