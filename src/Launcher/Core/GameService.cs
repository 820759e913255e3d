using AssetsTools.NET.Extra;

namespace Talrerel.Launcher.Core;

public static class GameService
{
    public static void ValidateGame(string folder)
    {
        if (!File.Exists(Path.Combine(folder, "mywintercar.exe")) || !Directory.Exists(Path.Combine(folder, "mywintercar_Data")))
            throw new InvalidOperationException("Select the game folder");
    }

    /// <summary>
    /// The game keeps its settings under the product name in PlayerSettings, so adding the suffix
    /// once gives the copy settings of its own.
    /// </summary>
    public static void IsolateSettings(string mainData, string suffix)
    {
        var manager = new AssetsManager();
        var file = manager.LoadAssetsFile(mainData);
        var product = manager.GetBaseField(file, "PlayerSettings")["productName"];
        if (product.AsString.EndsWith(" " + suffix, StringComparison.Ordinal)) return;
        product.AsString += " " + suffix;
        manager.Save(file);
    }
}
