/*
 * Lists outcomes of checking a game ticket, from None through signature, payload, binding and time
 * failures.
 */
namespace Talrerel.Access;

public enum GameTicketFailure
{
    None,
    MalformedEnvelope,
    InvalidSignature,
    CryptoFailure,
    InvalidPayload,
    NonceMismatch,
    BindingMismatch,
    ModeMismatch,
    InvalidAccount,
    InvalidRole,
    InvalidTime,
    ClockBehind,
    Expired
}
