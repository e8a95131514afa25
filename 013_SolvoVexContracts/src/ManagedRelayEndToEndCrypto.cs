/*
 * Agrees on and applies a per-session, per-channel AES-256-GCM key for relay traffic between two
 * P-256 ECDH parties. DeriveSessionKey runs the key agreement and then HKDF, salted with a hash of
 * both public keys sorted by value, so either side gets the same key. Encrypt and TryDecrypt frame
 * each message with a 28-byte header that carries a random nonce. Their associated data is built
 * from the session id, the channel and the sequence. Temporary buffers are wiped after use.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolvoVex.Contracts;

public static partial class ManagedRelayEndToEndCrypto
{
    private const uint Magic = 0x4A524531;
    private const byte Version = 1;
    private const int HeaderLength = 28;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    public const int KeyLength = 32;
    public const int EnvelopeOverheadLength = 44;

    /// <summary>
    /// Rejects any key whose size is not 256 bits and returns its SPKI encoding.
    /// </summary>
    public static byte[] ExportPublicKey(ECDiffieHellman key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.KeySize != 256) throw new CryptographicException("MelteVo managed relay requires ECDH P-256.");
        return key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Both peers must pass the same session id and channel; these go into the HKDF info, so a
    /// mismatch yields keys that fail every decryption.
    /// </summary>
    public static byte[] DeriveSessionKey(
        ECDiffieHellman localKey, ReadOnlySpan<byte> peerPublicKey, string sessionId, ManagedRelayChannel channel)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        if (localKey.KeySize != 256 || string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 ||
            !Enum.IsDefined(channel))
            throw new CryptographicException("Invalid managed relay key agreement context.");
        byte[] peer = peerPublicKey.ToArray();
        var local = ExportPublicKey(localKey);
        byte[]? shared = null;
        try
        {
            using var peerKey = ECDiffieHellman.Create();
            // The peer key must parse fully with no trailing bytes and be 256 bits.
            peerKey.ImportSubjectPublicKeyInfo(peer, out var consumed);
            if (consumed != peer.Length || peerKey.KeySize != 256)
                throw new CryptographicException("Invalid managed relay peer key.");
            shared = localKey.DeriveRawSecretAgreement(peerKey.PublicKey);
            // Sorting the two SPKIs bytewise makes the salt independent of which side is local.
            // The party with the smaller key comes first on both ends.
            var first = Compare(local, peer) <= 0 ? local : peer;
            var second = ReferenceEquals(first, local) ? peer : local;
            var keys = Combine(first, second);
            var salt = SHA256.HashData(keys);
            CryptographicOperations.ZeroMemory(keys);
            var info = Encoding.UTF8.GetBytes($"SolvoVex.ManagedRelay.v1\n{sessionId}\n{(byte)channel}");
            try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, KeyLength, salt, info); }
            finally { CryptographicOperations.ZeroMemory(salt); CryptographicOperations.ZeroMemory(info); }
        }
        finally
        {
            // The copied peer key, the exported local key and the shared secret are wiped on
            // success and on failure.
            CryptographicOperations.ZeroMemory(peer);
            CryptographicOperations.ZeroMemory(local);
            if (shared is not null) CryptographicOperations.ZeroMemory(shared);
        }
    }

    public static byte[] Encrypt(
        ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, string sessionId,
        ManagedRelayChannel channel, ulong sequence)
    {
        ValidateContext(key, sessionId, channel);
        if (plaintext.IsEmpty || plaintext.Length > ushort.MaxValue)
            throw new InvalidDataException("Managed relay encrypted payload length is invalid.");
        // Same size as EnvelopeOverheadLength plus the payload, for example 44 + 10 = 54 bytes.
        var encoded = new byte[HeaderLength + plaintext.Length + TagLength];
        var span = encoded.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, Magic);
        span[4] = Version;
        span[5] = (byte)channel;
        BinaryPrimitives.WriteUInt64BigEndian(span[6..14], sequence);
        BinaryPrimitives.WriteUInt16BigEndian(span[14..16], checked((ushort)plaintext.Length));
        // The 12-byte nonce is random rather than derived from the sequence, so the sequence is
        // never range-checked here.
        RandomNumberGenerator.Fill(span.Slice(16, NonceLength));
        // The associated data holds the session id, the channel and the sequence, not the raw
        // header; the version and length bytes are checked separately on decrypt.
        byte[] aad = AdditionalData(sessionId, channel, sequence);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(span.Slice(16, NonceLength), plaintext, span.Slice(HeaderLength, plaintext.Length), span[^TagLength..], aad);
            return encoded;
        }
        finally { CryptographicOperations.ZeroMemory(aad); }
    }

    public static bool TryDecrypt(
        ReadOnlySpan<byte> encoded, ReadOnlySpan<byte> key, string sessionId,
        ManagedRelayChannel expectedChannel, out ulong sequence, out byte[] plaintext)
    {
        sequence = 0;
        plaintext = [];
        // Invalid context returns false rather than throwing, so callers only need to handle a
        // boolean.
        try { ValidateContext(key, sessionId, expectedChannel); } catch (CryptographicException) { return false; } catch (ArgumentException) { return false; }
        if (encoded.Length < EnvelopeOverheadLength || !BinaryPrimitives.ReadUInt32BigEndian(encoded).Equals(Magic) ||
            encoded[4] != Version || encoded[5] != (byte)expectedChannel)
            return false;
        int length = BinaryPrimitives.ReadUInt16BigEndian(encoded[14..16]);
        // The total must equal 28 + length + 16 exactly; trailing or missing bytes fail.
        if (length == 0 || encoded.Length != HeaderLength + length + TagLength) return false;
        // The sequence is set before authentication because it feeds the associated data, and it
        // is reset to zero if the tag fails.
        sequence = BinaryPrimitives.ReadUInt64BigEndian(encoded[6..14]);
        plaintext = new byte[length];
        byte[] aad = AdditionalData(sessionId, expectedChannel, sequence);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(encoded.Slice(16, NonceLength), encoded.Slice(HeaderLength, length), encoded[^TagLength..], plaintext, aad);
            return true;
        }
        catch (CryptographicException)
        {
            // The unauthenticated output is wiped and replaced with an empty array.
            CryptographicOperations.ZeroMemory(plaintext);
            plaintext = [];
            sequence = 0;
            return false;
        }
        finally { CryptographicOperations.ZeroMemory(aad); }
    }

    private static void ValidateContext(
        ReadOnlySpan<byte> key, string sessionId, ManagedRelayChannel channel)
    {
        if (key.Length != KeyLength || string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 ||
            !Enum.IsDefined(channel))
            throw new CryptographicException("Invalid managed relay encryption context.");
    }

    /// <summary>
    /// The layout is the session id in UTF-8, one channel byte, then an 8-byte big-endian sequence;
    /// session "abc" gives 3 + 9 = 12 bytes.
    /// </summary>
    private static byte[] AdditionalData(string sessionId, ManagedRelayChannel channel, ulong sequence)
    {
        var session = Encoding.UTF8.GetBytes(sessionId);
        var aad = new byte[session.Length + 9];
        session.CopyTo(aad, 0);
        aad[session.Length] = (byte)channel;
        BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(session.Length + 1), sequence);
        CryptographicOperations.ZeroMemory(session);
        return aad;
    }

    /// <summary>
    /// Lexicographic byte order, where a shorter array that is a prefix of a longer one sorts
    /// first.
    /// </summary>
    private static int Compare(byte[] left, byte[] right) => left.AsSpan().SequenceCompareTo(right);

    private static byte[] Combine(byte[] first, byte[] second)
    {
        var result = new byte[first.Length + second.Length];
        first.CopyTo(result, 0);
        second.CopyTo(result, first.Length);
        return result;
    }
}
