/*
 * Builds a 20-byte STUN binding request with a random transaction ID, then checks a reply against
 * that same ID and extracts the reflexive address from it. CreateRequest must run first, because
 * TryParseResponse needs its out transaction ID both to match the reply and to unmask the address.
 * TryParseResponse validates the header through TryReadHeader, then walks the attributes until it
 * finds a well-formed XOR-MAPPED-ADDRESS.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace SolvoVex.Contracts;

/// <summary>
/// RFC 5389 binding primitives for the server-reflexive transport hint. The request never asks for or relies on
/// TURN relay allocation.
/// </summary>
public static class StunBindingProtocol
{
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccessResponse = 0x0101;
    private const ushort XorMappedAddress = 0x0020;
    /// <summary>
    /// Every message carries this value in bytes 4 to 7; its high 16 bits mask the port, and its
    /// full value masks the first four address bytes.
    /// </summary>
    private const uint MagicCookie = 0x2112_A442;
    private const int HeaderLength = 20;
    private const int TransactionIdLength = 12;

    public const int MaximumMessageLength = 512;

    /// <summary>
    /// Creates a binding request and immediately returns its exact transaction ID for response correlation.
    /// </summary>
    public static byte[] CreateRequest(out byte[] transactionId)
    {
        transactionId = RandomNumberGenerator.GetBytes(TransactionIdLength);
        // Bytes 2 and 3, the attribute length, stay zero because the request carries no
        // attributes.
        var request = new byte[HeaderLength];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        transactionId.CopyTo(request, 8);
        return request;
    }

    /// <summary>
    /// Parses and authenticates a matching success response. Only the first valid XOR-MAPPED-ADDRESS endpoint is
    /// returned; all other STUN attributes are skipped without allocating or retaining response bytes.
    /// </summary>
    public static bool TryParseResponse(ReadOnlySpan<byte> response, ReadOnlySpan<byte> expectedTransactionId,
        out IPEndPoint? mappedEndpoint)
    {
        mappedEndpoint = null;
        // The exact-length check rejects bytes past the declared attribute length, and the
        // fixed-time compare keeps timing independent of how many ID bytes match.
        if (expectedTransactionId.Length != TransactionIdLength
            || !TryReadHeader(response, BindingSuccessResponse, out var attributeBytes, out var transactionId)
            || !CryptographicOperations.FixedTimeEquals(transactionId, expectedTransactionId)
            || response.Length != HeaderLength + attributeBytes)
        {
            return false;
        }

        var index = HeaderLength;
        while (index + 4 <= response.Length)
        {
            var attributeType = BinaryPrimitives.ReadUInt16BigEndian(response[index..]);
            var attributeLength = BinaryPrimitives.ReadUInt16BigEndian(response[(index + 2)..]);
            // Values are padded to a multiple of four, so a length of 5 advances past 8 value
            // bytes.
            var paddedLength = (attributeLength + 3) & ~3;
            if (attributeLength < 0 || index + 4 + paddedLength > response.Length)
            {
                return false;
            }

            // Length 8 with family 1 is IPv4 (4 address bytes) and length 20 with family 2 is IPv6
            // (16 bytes); the reserved first value byte must be zero.
            if (attributeType == XorMappedAddress
                && attributeLength is 8 or 20
                && response[index + 4] == 0
                && response[index + 5] == (attributeLength == 8 ? 1 : 2))
            {
                // The port is XORed with 0x2112, so a wire value of 0xA147 decodes to 0x8055,
                // which is port 32853.
                var decodedPort = BinaryPrimitives.ReadUInt16BigEndian(response[(index + 6)..]) ^ (int)(MagicCookie >> 16);
                var addressLength = attributeLength - 4;
                Span<byte> decodedAddress = stackalloc byte[16];
                Span<byte> xorMask = stackalloc byte[16];
                // The mask is the cookie followed by the transaction ID, so IPv4 uses only the
                // cookie bytes.
                BinaryPrimitives.WriteUInt32BigEndian(xorMask, MagicCookie);
                expectedTransactionId.CopyTo(xorMask[4..]);
                for (var byteIndex = 0; byteIndex < addressLength; byteIndex++)
                {
                    decodedAddress[byteIndex] = (byte)(response[index + 8 + byteIndex] ^ xorMask[byteIndex]);
                }

                mappedEndpoint = new IPEndPoint(new IPAddress(decodedAddress[..addressLength]), decodedPort);
                // Port 0 is refused; the upper bound always holds because the value came from 16
                // bits.
                return decodedPort is > 0 and <= ushort.MaxValue;
            }

            index += 4 + paddedLength;
        }

        return false;
    }

    private static bool TryReadHeader(ReadOnlySpan<byte> message, ushort expectedType, out int attributeBytes,
        out ReadOnlySpan<byte> transactionId)
    {
        attributeBytes = 0;
        transactionId = default;
        // Messages with either of the top two bits set are not STUN and are refused, as are sizes
        // outside 20 to 512 bytes.
        if (message.Length is < HeaderLength or > MaximumMessageLength
            || (message[0] & 0b1100_0000) != 0
            || BinaryPrimitives.ReadUInt16BigEndian(message) != expectedType
            || BinaryPrimitives.ReadUInt32BigEndian(message[4..]) != MagicCookie)
        {
            return false;
        }

        attributeBytes = BinaryPrimitives.ReadUInt16BigEndian(message[2..]);
        // The declared length must be a multiple of four and fit inside the buffer.
        if ((attributeBytes & 3) != 0 || HeaderLength + attributeBytes > message.Length)
        {
            return false;
        }

        transactionId = message.Slice(8, TransactionIdLength);
        return true;
    }
}
