/*
 * Wraps an error's code and message inside an envelope record whose only member holds that error.
 */
namespace Talrerel.Launcher.Core;

public sealed record ApiErrorEnvelope(ApiError Error);
public sealed record ApiError(string Code, string Message);
