/*
 * Maps a ticket failure value to a stable short code and a user-facing message, and appends one
 * line per rejected ticket to a size-capped log file. The exception builds its message from
 * Message, which embeds the same code exposed by Code. Rejected writes beside the storage path's
 * directory and rotates the log before an append would push it past the cap.
 */
using System.Globalization;
using System.Text;

namespace Talrerel.Launcher.Core;

/// <summary>
/// Stable diagnostic identifiers for a ticket TALREREL has definitively proved was invalid.
///
/// Raw ticket and response material is never persisted by this class.
/// </summary>
public sealed class GameTicketValidationException : InvalidOperationException
{
    public Talrerel.Access.GameTicketFailure Failure { get; }
    /// <summary>
    /// Derived from the failure via Code, so any unlisted value becomes "ticket_unknown".
    /// </summary>
    public string Code { get; }

    public GameTicketValidationException(Talrerel.Access.GameTicketFailure failure)
        : base(GameTicketDiagnostics.Message(failure))
    {
        Failure = failure;
        Code = GameTicketDiagnostics.Code(failure);
    }
}

internal static class GameTicketDiagnostics
{
    /// <summary>
    /// Byte cap for game-access.log, checked before each append. When the append would exceed it,
    /// the current file becomes the single ".previous" backup.
    /// </summary>
    internal const int MaximumBytes = 65_536;

    /// <summary>
    /// Values not named below, including integers cast to the enum, fall through to
    /// "ticket_unknown".
    /// </summary>
    internal static string Code(Talrerel.Access.GameTicketFailure failure) => failure switch
    {
        Talrerel.Access.GameTicketFailure.MalformedEnvelope => "ticket_envelope",
        Talrerel.Access.GameTicketFailure.InvalidSignature => "ticket_signature",
        Talrerel.Access.GameTicketFailure.CryptoFailure => "ticket_crypto",
        Talrerel.Access.GameTicketFailure.InvalidPayload => "ticket_payload",
        Talrerel.Access.GameTicketFailure.NonceMismatch => "ticket_nonce",
        Talrerel.Access.GameTicketFailure.BindingMismatch => "ticket_binding",
        Talrerel.Access.GameTicketFailure.ModeMismatch => "ticket_mode",
        Talrerel.Access.GameTicketFailure.InvalidAccount => "ticket_account",
        Talrerel.Access.GameTicketFailure.InvalidRole => "ticket_role",
        Talrerel.Access.GameTicketFailure.InvalidTime => "ticket_lifetime",
        Talrerel.Access.GameTicketFailure.ClockBehind => "clock_behind",
        Talrerel.Access.GameTicketFailure.Expired => "ticket_expired",
        _ => "ticket_unknown"
    };

    /// <summary>
    /// Only four failures get their own text, and every other failure shares the
    /// incompatible-ticket wording. Each message ends with its bracketed code, so Expired produces
    /// "... sign in again. [ticket_expired]".
    /// </summary>
    internal static string Message(Talrerel.Access.GameTicketFailure failure) => string.Format(
        CultureInfo.InvariantCulture,
        failure == Talrerel.Access.GameTicketFailure.ClockBehind
            ? "Windows time is behind the signed launch ticket. Sync Windows date and time, then retry. [{0}]"
            : failure == Talrerel.Access.GameTicketFailure.Expired
                ? "The launch ticket has already expired. Sync Windows time and retry; if it continues, sign in again. [{0}]"
                : failure == Talrerel.Access.GameTicketFailure.InvalidSignature
                    ? "The launch ticket signature could not be verified. Update the launcher; if it continues, send launcher logs to TALREREL support. [{0}]"
                    : failure == Talrerel.Access.GameTicketFailure.CryptoFailure
                        ? "Windows could not verify the launch ticket. Send launcher logs to TALREREL support. [{0}]"
                        : "The server returned an incompatible launch ticket. Update the launcher; if it continues, send launcher logs to TALREREL support. [{0}]",
        Code(failure));

    internal static void Rejected(string storage, Talrerel.Access.GameTicketFailure failure, DateTimeOffset? serverDate, DateTimeOffset receivedAt)
    {
        // Only I/O, permission and argument errors are swallowed, so logging cannot fail the
        // caller through them. Any other exception still propagates.
        try
        {
            // For storage "C:\App\data\store.db" this gives "C:\App\data\logs". An empty storage
            // path or a root path throws an ArgumentException subtype, which is caught below.
            string logs = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(storage))!, "logs");
            string log = Path.Combine(logs, "game-access.log");
            // A server time 30 seconds after receipt gives "30", and a negative value means the
            // local clock is ahead. Math.Round uses banker's rounding, so 2.5 becomes "2".
            string delta = serverDate is { } observed
                ? Math.Round((observed - receivedAt).TotalSeconds).ToString(CultureInfo.InvariantCulture)
                : "unavailable";
            // Version may be null, which leaves nothing after "launcher=".
            string line = receivedAt.ToString("O", CultureInfo.InvariantCulture) + " diagnostic=access1 event=ticket_rejected reason=" +
                Code(failure) + " server_minus_local_seconds=" + delta + " launcher=" +
                typeof(GameTicketDiagnostics).Assembly.GetName().Version?.ToString() + Environment.NewLine;
            Directory.CreateDirectory(logs);
            // The line's size is measured in UTF-8 bytes, matching the encoding used for the
            // append.
            if (File.Exists(log) && new FileInfo(log).Length + Encoding.UTF8.GetByteCount(line) > MaximumBytes)
            {
                File.Move(log, log + ".previous", overwrite: true);
            }
            // The encoding writes no byte-order mark when it creates the file.
            File.AppendAllText(log, line, new UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (ArgumentException)
        {
        }
    }
}
