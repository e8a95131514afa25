using System.Buffers.Binary;
using System.IO;

namespace SolvoVex.Desktop;

/// <summary>
/// The wire form is a 44-byte little-endian header followed by the payload. The header holds the
/// magic at 0, version 1 at 4, kind at 5, zero at 6-7, length at 8, epoch at 12, grant at 20,
/// sequence at 28 and frame at 36.
/// </summary>
internal sealed record DotNetDesktopBridgePacket(DotNetDesktopBridgeCommand Kind,
    ulong Epoch, ulong Grant, ulong Sequence, ulong Frame, byte[] Payload)
{
    internal const int HeaderSize = 44;
    /// <summary>
    /// 32 MiB.
    /// </summary>
    internal const int MaximumPayload = 32 << 20;
    private const uint Magic = 0x4442524A;

    internal byte[] Encode()
    {
        // A zero epoch, grant or sequence is rejected on both encode and decode, but a zero frame
        // is allowed.
        if (!Enum.IsDefined(Kind) || Epoch == 0 || Grant == 0 || Sequence == 0
            || Payload.Length > MaximumPayload) throw new InvalidDataException("Invalid desktop bridge packet.");
        var buffer = new byte[HeaderSize + Payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, Magic);
        buffer[4] = 1; buffer[5] = (byte)Kind;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), Payload.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(12), Epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(20), Grant);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(28), Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(36), Frame);
        Payload.CopyTo(buffer, HeaderSize);
        return buffer;
    }

    internal static DotNetDesktopBridgePacket Header(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic
            || bytes[4] != 1 || !Enum.IsDefined((DotNetDesktopBridgeCommand)bytes[5])
            || bytes[6] != 0 || bytes[7] != 0) throw new InvalidDataException("Invalid desktop bridge header.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]);
        var epoch = BinaryPrimitives.ReadUInt64LittleEndian(bytes[12..]);
        var grant = BinaryPrimitives.ReadUInt64LittleEndian(bytes[20..]);
        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(bytes[28..]);
        var frame = BinaryPrimitives.ReadUInt64LittleEndian(bytes[36..]);
        if (length < 0 || length > MaximumPayload || epoch == 0 || grant == 0 || sequence == 0)
            throw new InvalidDataException("Invalid desktop bridge bounds.");
        // The payload buffer is allocated at the declared length and left for ReadAsync to fill.
        return new((DotNetDesktopBridgeCommand)bytes[5], epoch, grant, sequence, frame, new byte[length]);
    }

    internal static async Task<DotNetDesktopBridgePacket> ReadAsync(Stream stream,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 15-second deadline covers the header and payload together, so a stalled peer cannot
        // hold a read open.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        var header = new byte[HeaderSize];
        await stream.ReadExactlyAsync(header, deadline.Token).ConfigureAwait(false);
        var packet = Header(header);
        await stream.ReadExactlyAsync(packet.Payload, deadline.Token).ConfigureAwait(false);
        return packet;
    }

    internal async Task WriteAsync(Stream stream, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Writes get their own 8-second deadline linked to the caller's token.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        await stream.WriteAsync(Encode(), deadline.Token).ConfigureAwait(false);
    }
}
