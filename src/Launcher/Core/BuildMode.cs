using System.Text.Json;

namespace Talrerel.Launcher.Core;

public static class BuildMode
{
#if DEMO
    public const bool Demo = true;
#else
    public const bool Demo = false;
#endif

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
