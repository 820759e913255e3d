/*
 * Message kinds for the operations channel, stored as ushort values numbered from one.
 */
namespace Talrerel.Operations;

public enum OpsKind : ushort
{
    Authenticate = 1,
    Sample = 2,
    Command = 3,
    Result = 4,
    CredentialRequest = 5,
    Credential = 6,
    Policy = 7,
    ObserveOpen = 8,
    ObservePacket = 9,
    ObserveClose = 10,
    ObserveControl = 11
}
