namespace Talrerel.Content;

/// <summary>
/// One mod of a session, as an adapter is asked whether it is compatible.
/// </summary>
sealed class SessionModEntry
{
}
