namespace Talrerel.Operations;

public sealed class OpsFrame
{
    public OpsKind Kind;
    public byte[] Data = [];
}
