using System.Security.Cryptography;
using System.Text;

namespace Talrerel.Access;

/// <summary>
/// A ticket is base64(header) "." base64(signature), RSA PKCS#1 v1.5 over SHA-256 of the header.
/// The header holds eight '\n'-separated fields: tag, nonce, account, binding, role, issued-at,
/// expires-at (Unix seconds) and mode.
/// </summary>
public sealed record GameTicket(string Nonce, string AccountId, string Binding, string Role, long IssuedAt, long ExpiresAt, string Mode)
{
    public const string Tag = "TALREREL-TICKET-1";

    public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Hex SHA-256 of this machine's and user's names.</summary>
    public static string MachineBinding() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName))).ToLowerInvariant();

    public static bool TryRead(string token, string modulus, string exponent, string nonce, string binding, string mode, long now, out GameTicket ticket) =>
        Check(token, modulus, exponent, nonce, binding, mode, now, out ticket) == GameTicketFailure.None;

    /// <summary>
    /// Checks in order: envelope, signature, payload, nonce, binding, mode, account, role,
    /// lifetime, then the clock against issued-at and expires-at.
    /// </summary>
    public static GameTicketFailure Check(string token, string modulus, string exponent, string nonce, string binding, string mode, long now, out GameTicket ticket)
    {
        ticket = null;
        var parts = (token ?? "").Split('.');
        byte[] header, signature;
        try
        {
            if (parts.Length != 2) return GameTicketFailure.MalformedEnvelope;
            header = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException) { return GameTicketFailure.MalformedEnvelope; }
        if (header.Length == 0 || signature.Length == 0) return GameTicketFailure.MalformedEnvelope;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
            if (!rsa.VerifyData(header, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return GameTicketFailure.InvalidSignature;
        }
        catch (CryptographicException) { return GameTicketFailure.CryptoFailure; }
        var fields = Encoding.UTF8.GetString(header).Split('\n');
        if (fields.Length != 8 || fields[0] != Tag || !long.TryParse(fields[5], out var issued) || !long.TryParse(fields[6], out var expires))
            return GameTicketFailure.InvalidPayload;
        if (fields[1] != nonce) return GameTicketFailure.NonceMismatch;
        if (fields[3] != binding) return GameTicketFailure.BindingMismatch;
        if (fields[7] != mode) return GameTicketFailure.ModeMismatch;
        if (!Guid.TryParse(fields[2], out _)) return GameTicketFailure.InvalidAccount;
        if (fields[4] is not ("player" or "owner")) return GameTicketFailure.InvalidRole;
        if (expires <= issued) return GameTicketFailure.InvalidTime;
        if (now < issued) return GameTicketFailure.ClockBehind;
        if (now >= expires) return GameTicketFailure.Expired;
        ticket = new(fields[1], fields[2], fields[3], fields[4], issued, expires, fields[7]);
        return GameTicketFailure.None;
    }
}
