/*
 * Pairs a status string with an integer interval as one immutable value compared by content.
 */
namespace Talrerel.Launcher.Core;

public sealed record LoginPending(string Status, int Interval);
