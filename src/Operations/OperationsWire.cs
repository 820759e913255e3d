using System.Buffers.Binary;
using System.Text;

namespace Talrerel.Operations;

/// <summary>
/// A frame is the kind (ushort), the payload length (int), both little-endian, then the payload.
/// Text is an int byte count followed by UTF-8.
/// </summary>
public static class OperationsWire
{
    public const int MaximumPayload = 262_144;

    public static void Write(Stream stream, OpsKind kind, byte[] payload)
    {
        var header = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)kind);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(2), payload.Length);
        stream.Write(header);
        stream.Write(payload);
        stream.Flush();
    }

    /// <summary>
    /// A length below zero or past MaximumPayload is refused before the payload is allocated.
    /// </summary>
    public static async Task<OpsFrame> Read(Stream stream, CancellationToken ct)
    {
        var header = new byte[6];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2));
        if (length < 0 || length > MaximumPayload) throw new InvalidDataException("Operations frame exceeds bound");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, ct);
        return new OpsFrame { Kind = (OpsKind)BinaryPrimitives.ReadUInt16LittleEndian(header), Data = data };
    }

    public static byte[] Payload(Action<BinaryWriter> write)
    {
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes, Encoding.UTF8, true)) write(writer);
        return bytes.ToArray();
    }

    public static void Text(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    public static string Text(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid operations text");
        return Encoding.UTF8.GetString(reader.ReadBytes(length));
    }
}
