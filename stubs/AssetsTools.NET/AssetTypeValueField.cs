// Stand-in for AssetsTools.NET's value field: one named value of a plain-JSON asset file.
using System.Text.Json.Nodes;

namespace AssetsTools.NET;

public sealed class AssetTypeValueField(JsonObject parent, string name)
{
    public AssetTypeValueField this[string child] =>
        new(parent[name] as JsonObject ?? throw new InvalidDataException("Missing asset field " + name), child);

    public string AsString
    {
        get => parent[name]?.GetValue<string>() ?? throw new InvalidDataException("Missing asset field " + name);
        set => parent[name] = value;
    }
}
