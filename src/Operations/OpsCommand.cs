namespace Talrerel.Operations;

/// <summary>
/// One moderation command for a game instance. SteamId 0 means no Steam identity.
/// </summary>
public sealed class OpsCommand
{
    public string Id = "";
    public string InstanceId = "";
    public long Expires;
    public string Action = "";
    public string Scope = "";
    public string Reason = "";
    public string AccountId = "";
    public ulong SteamId;
    public long BanExpires;
}
