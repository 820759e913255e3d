namespace Talrerel.Operations;

/// <summary>
/// One state report from the game's mod. UnixTime is in seconds.
/// </summary>
public sealed class OpsSample
{
    public long UnixTime;
    public string Role = "";
    public string SessionId = "";
    public string Transport = "";
}
