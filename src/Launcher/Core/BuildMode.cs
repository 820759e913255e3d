using System.Text.Json;

namespace Talrerel.Launcher.Core;

public static class BuildMode
{
    /// <summary>True only in a build that defines DEMO.</summary>
    public static readonly bool Demo =
#if DEMO
        true;
#else
        false;
#endif

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
