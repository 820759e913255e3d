namespace Talrerel.Launcher.Core;

/// <summary>
/// An empty OperationsBaseUrl sends operations calls to ApiBaseUrl.
/// </summary>
public sealed record LauncherConfig(string ApiBaseUrl, string OperationsBaseUrl);
