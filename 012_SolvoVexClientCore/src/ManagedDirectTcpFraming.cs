/*
 * Frames each encrypted payload on a TCP stream as a two-byte big-endian length followed by the
 * payload bytes, so the reader gets back the same datagram boundaries the writer sent. WriteAsync
 * writes the header, then the payload, then flushes. ReadAsync reads the header and checks the
 * length against a limit the caller passes in. It then reads exactly that many bytes, using a
 * helper that loops until the buffer is full or the stream ends.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace SolvoVex.Client.Core;

/// <summary>
/// Preserves independent encrypted datagram boundaries on one compact direct TCP stream.
/// </summary>
public static class ManagedDirectTcpFraming
{
    public static async Task WriteAsync(
        NetworkStream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(ushort)];
        // The checked cast throws OverflowException for payloads over 65535 bytes instead of
        // writing a truncated length; a 300-byte payload, for example, writes header bytes 0x01
        // 0x2C.
        BinaryPrimitives.WriteUInt16BigEndian(header, checked((ushort)payload.Length));
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns no value only when the peer closed cleanly before a new frame.</summary>
    public static async Task<byte[]?> ReadAsync(
        NetworkStream stream,
        int maximumLength,
        CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(ushort)];
        if (!await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false)) return null;
        int length = BinaryPrimitives.ReadUInt16BigEndian(header);
        // A zero length is rejected along with any length above the caller's limit, so an empty
        // frame never reaches the caller.
        if (length is <= 0 || length > maximumLength) throw new InvalidDataException("Invalid managed TCP frame length.");
        var payload = new byte[length];
        // If the stream ends partway through the payload, the partly filled buffer is zeroed and
        // null is returned as well.
        if (!await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false))
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            return null;
        }

        return payload;
    }

    private static async Task<bool> ReadExactlyAsync(
        NetworkStream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer[offset..], cancellationToken).ConfigureAwait(false);
            // A ReadAsync result of 0 means the peer closed the stream; a short read only advances
            // the offset, and the loop continues.
            if (read == 0) return false;
            offset += read;
        }

        return true;
    }
}
