/*
 * Contract for a session mod adapter: checking compatibility, taking payloads from verified
 * senders, sending snapshots, forgetting owners.
 */
namespace Talrerel.Content;

interface ISessionModAdapter : IDisposable
{
    string Id { get; }
    bool Compatible(SessionModEntry entry, out string reason);
    bool Receive(int verifiedSender, string payload, bool authoritative);
    void Snapshot(Action<string> send);
    void Forget(int owner);
}
