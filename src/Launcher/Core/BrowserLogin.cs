/*
 * Immutable data returned when starting a browser-based device-code login.
 */
namespace Talrerel.Launcher.Core;
public sealed record BrowserLogin(string DeviceCode, string UserCode, string VerificationUrl, DateTimeOffset ExpiresAt, int Interval);
