/*
 * Builds and checks a signed handshake between a host and an operator, then protects traffic with
 * AES-GCM envelopes. The host signs a length-prefixed encoding of the transcript with its RSA
 * identity key, and the peer checks that signature against a pinned SHA-256 fingerprint of that
 * key. Each side then runs ECDH P-256 over the two ephemeral keys named in the transcript. It uses
 * HKDF, salted with the transcript hash, to get one key per direction.
 * ManagedAuthenticatedEnvelopeCrypto then seals each message under one of those keys, with a
 * caller-supplied sequence number that travels in the header and forms part of the nonce.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolvoVex.Contracts;

/// <summary>
/// Every key field holds base64 of SPKI bytes, and EncodeTranscript rejects any form other than
/// canonical base64 within the size limits.
/// </summary>
public sealed record ManagedHandshakeTranscript(
    string SessionId, RemoteCapability Capabilities, string Carrier,
    string HostIdentityPublicKey, string HostEphemeralPublicKey,
    string OperatorEphemeralPublicKey);

/// <summary>
/// When both sides derive from the same transcript and channel, one side's SendKey equals the
/// other's ReceiveKey.
/// </summary>
public sealed record ManagedDirectionalKeys(byte[] SendKey, byte[] ReceiveKey);

public static partial class ManagedHandshakeCrypto
{
    /// <summary>
    /// Version and Suite are encoded into every transcript, so changing either changes every
    /// signature and every derived key.
    /// </summary>
    public const int Version = 2;
    public const string Suite = "P256-RSAPSS-SHA256-HKDFSHA256-AES256GCM";
    private const string Domain = "SolvoVex.ManagedHandshake.v2";

    /// <summary>
    /// Refuses to sign unless the RSA key's exported SPKI equals the decoded host identity key in
    /// the transcript byte for byte. A signature therefore never vouches for a different key.
    /// Returns base64 of an RSA-PSS SHA-256 signature.
    /// </summary>
    public static string Sign(RSA identity, ManagedHandshakeTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (!identity.ExportSubjectPublicKeyInfo().AsSpan()
                .SequenceEqual(Decode(transcript.HostIdentityPublicKey, 1024)))
            throw new CryptographicException("Handshake signer does not match identity.");
        return Convert.ToBase64String(identity.SignData(
            EncodeTranscript(transcript), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static bool Verify(
        ManagedHandshakeTranscript transcript, string signature, string trustedHostFingerprint)
    {
        try
        {
            // The pin must be 64 hex characters, the SHA-256 of the host identity SPKI bytes; any
            // other length returns false before parsing.
            if (trustedHostFingerprint is null || trustedHostFingerprint.Length != 64) return false;
            var fingerprint = Convert.FromHexString(trustedHostFingerprint);
            var publicKey = Decode(transcript.HostIdentityPublicKey, 1024);
            // The fingerprint comparison runs in fixed time, and the signature is only checked
            // once the embedded key matches the pin.
            if (!CryptographicOperations.FixedTimeEquals(fingerprint, SHA256.HashData(publicKey))) return false;
            var data = EncodeTranscript(transcript);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return rsa.VerifyData(data, Decode(signature, 512), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException or NullReferenceException)
        {
            // Bad hex, bad base64, an unparsable key or a null field all end here as false rather
            // than escaping as exceptions.
            return false;
        }
    }

    /// <summary>
    /// Hex SHA-256 of the operator's ephemeral SPKI, taken only after the key passes the same
    /// canonical P-256 check used by the transcript.
    /// </summary>
    public static string CreateOperatorCommitment(string operatorEphemeralPublicKey) =>
        Convert.ToHexString(SHA256.HashData(DecodeEphemeral(operatorEphemeralPublicKey)));

    public static ManagedDirectionalKeys DeriveDirectionalKeys(
        ECDiffieHellman local, ManagedHandshakeTranscript transcript,
        ManagedRelayParticipantRole localRole, ManagedRelayChannel channel)
    {
        // Subtracting 1 and casting to uint makes zero wrap to uint.MaxValue, so only underlying
        // values 1–2 for the role and 1–3 for the channel pass.
        if ((uint)(localRole - 1) > 1 || (uint)(channel - 1) > 2)
            throw new CryptographicException("Invalid handshake role or channel.");
        var transcriptBytes = EncodeTranscript(transcript);
        bool host = localRole == ManagedRelayParticipantRole.Host;
        var expectedLocal = DecodeEphemeral(
            host ? transcript.HostEphemeralPublicKey : transcript.OperatorEphemeralPublicKey);
        // The local private key must be the ephemeral key that the transcript lists for this role.
        // A wrong key or role throws instead of producing keys the peer cannot match.
        if (!local.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(expectedLocal))
            throw new CryptographicException("Local handshake key mismatch.");
        var peerValue = DecodeEphemeral(
            host ? transcript.OperatorEphemeralPublicKey : transcript.HostEphemeralPublicKey);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerValue, out _);
        var shared = local.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            // Salting with the transcript hash ties both keys to every transcript field. The
            // channel byte in each info string gives every channel its own pair of keys.
            var salt = SHA256.HashData(transcriptBytes);
            var hostToOperator = HKDF.DeriveKey(
                HashAlgorithmName.SHA256, shared, 32, salt,
                Encoding.ASCII.GetBytes($"{Domain}\n{(byte)channel}\nhost-to-operator"));
            var operatorToHost = HKDF.DeriveKey(
                HashAlgorithmName.SHA256, shared, 32, salt,
                Encoding.ASCII.GetBytes($"{Domain}\n{(byte)channel}\noperator-to-host"));
            // The host sends with the host-to-operator key and the operator receives with it, so
            // the two tuples are mirror images.
            return host ? new(hostToOperator, operatorToHost) : new(operatorToHost, hostToOperator);
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    /// <summary>
    /// Accepts a key only if all of these hold: it decodes to at most 256 bytes, parses fully as
    /// SPKI, is 256 bits on the P-256 curve OID, and re-exports to identical bytes. This rejects
    /// trailing data and alternate encodings.
    /// </summary>
    private static byte[] DecodeEphemeral(string value)
    {
        var bytes = Decode(value, 256);
        using var key = ECDiffieHellman.Create();
        key.ImportSubjectPublicKeyInfo(bytes, out var consumed);
        if (consumed != bytes.Length || key.KeySize != 256 ||
            key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" ||
            !key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(bytes))
            throw new CryptographicException("Handshake requires canonical P256 SPKI.");
        return bytes;
    }

    private static byte[] Decode(string value, int maximum)
    {
        // The character cap is the base64 length of the maximum size: for 1024, (1026 / 3) * 4 =
        // 1368 characters.
        if (string.IsNullOrEmpty(value) || value.Length > ((maximum + 2) / 3) * 4)
            throw new CryptographicException("Invalid handshake field length.");
        var bytes = Convert.FromBase64String(value);
        // The round-trip comparison rejects base64 that decodes but is not canonical, for example
        // text with whitespace inserted.
        if (bytes.Length > maximum || Convert.ToBase64String(bytes) != value)
            throw new CryptographicException("Invalid handshake field encoding.");
        return bytes;
    }

    /// <summary>
    /// Domain, version and suite come first, then every transcript field; keys enter as their
    /// decoded SPKI bytes, and the ephemeral keys must be canonical P-256.
    /// </summary>
    private static byte[] EncodeTranscript(ManagedHandshakeTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        using var stream = new MemoryStream();
        Span<byte> number = stackalloc byte[4];
        Field(stream, Encoding.ASCII.GetBytes(Domain));
        BinaryPrimitives.WriteInt32BigEndian(number, Version);
        Field(stream, number);
        Field(stream, Encoding.ASCII.GetBytes(Suite));
        Field(stream, Encoding.UTF8.GetBytes(transcript.SessionId));
        BinaryPrimitives.WriteInt32BigEndian(number, (int)transcript.Capabilities);
        Field(stream, number);
        Field(stream, Encoding.UTF8.GetBytes(transcript.Carrier));
        Field(stream, Decode(transcript.HostIdentityPublicKey, 1024));
        Field(stream, DecodeEphemeral(transcript.HostEphemeralPublicKey));
        Field(stream, DecodeEphemeral(transcript.OperatorEphemeralPublicKey));
        return stream.ToArray();
    }

    /// <summary>
    /// A 4-byte big-endian length precedes each field, so two different transcripts can never
    /// encode to the same bytes by shifting content between fields.
    /// </summary>
    private static void Field(Stream stream, ReadOnlySpan<byte> value)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, checked((uint)value.Length));
        stream.Write(length);
        stream.Write(value);
    }
}

/// <summary>
/// Seals one message per call under a 32-byte key. The 28-byte header supplies the nonce and is
/// also authenticated as associated data.
/// </summary>
public static class ManagedAuthenticatedEnvelopeCrypto
{
    /// <summary>
    /// Valid sequences run from 1 through uint.MaxValue; zero and anything larger are rejected on
    /// both encrypt and decrypt.
    /// </summary>
    public const ulong MaximumSequence = uint.MaxValue;
    /// <summary>
    /// A 28-byte header plus a 16-byte tag.
    /// </summary>
    public const int EnvelopeOverheadLength = 44;
    private const int HeaderLength = 28;
    private const int TagLength = 16;

    public static byte[] Encrypt(
        ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> key, string sessionId,
        ManagedRelayChannel channel, ulong sequence)
    {
        Validate(key, sessionId, channel);
        if (sequence is > MaximumSequence or 0 || plaintext.IsEmpty || plaintext.Length > ushort.MaxValue)
            throw new CryptographicException("Authenticated transport key budget or payload limit exceeded.");
        // A 100-byte plaintext gives 44 + 100 = 144 bytes: header, then ciphertext, then tag.
        var encoded = new byte[EnvelopeOverheadLength + plaintext.Length];
        var span = encoded.AsSpan();
        // The layout is magic (0–3), version 2 (4), channel (5), sequence (6–13), payload length
        // (14–15), "JRE2" (16–19) and sequence again (20–27).
        BinaryPrimitives.WriteUInt32BigEndian(span, 0x4A524531);
        span[4] = 2;
        span[5] = (byte)channel;
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(6, 8), sequence);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(14, 2), checked((ushort)plaintext.Length));
        "JRE2"u8.CopyTo(span.Slice(16, 4));
        // Bytes 16–27 are the 12-byte GCM nonce, so under one key the nonce is different for every
        // sequence number.
        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(20, 8), sequence);
        // The associated data covers the whole header, so altering the channel, length or sequence
        // makes the tag check fail.
        var additionalData = AdditionalData(sessionId, span[..HeaderLength]);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(span.Slice(16, 12), plaintext, span.Slice(HeaderLength, plaintext.Length), span[^TagLength..], additionalData);
            return encoded;
        }
        finally { CryptographicOperations.ZeroMemory(additionalData); }
    }

    public static bool TryDecrypt(
        ReadOnlySpan<byte> encoded, ReadOnlySpan<byte> key, string sessionId,
        ManagedRelayChannel expectedChannel, out ulong sequence, out byte[] plaintext)
    {
        sequence = 0; plaintext = [];
        try { Validate(key, sessionId, expectedChannel); }
        catch (CryptographicException) { return false; }
        // The less-or-equal test rejects empty payloads, matching Encrypt's refusal to seal zero
        // bytes.
        if (encoded.Length <= EnvelopeOverheadLength || BinaryPrimitives.ReadUInt32BigEndian(encoded) != 0x4A524531 ||
            encoded[4] != 2 || encoded[5] != (byte)expectedChannel)
            return false;
        var received = BinaryPrimitives.ReadUInt64BigEndian(encoded.Slice(6, 8));
        int length = BinaryPrimitives.ReadUInt16BigEndian(encoded.Slice(14, 2));
        // The copy of the sequence inside the nonce must equal the one at bytes 6–13, and the
        // total size must match the declared length exactly.
        if (received is > MaximumSequence or 0 || length == 0 || encoded.Length != EnvelopeOverheadLength + length ||
            !encoded.Slice(16, 4).SequenceEqual("JRE2"u8) ||
            BinaryPrimitives.ReadUInt64BigEndian(encoded.Slice(20, 8)) != received) return false;
        var buffer = new byte[length];
        var additionalData = AdditionalData(sessionId, encoded[..HeaderLength]);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(encoded.Slice(16, 12), encoded.Slice(HeaderLength, length), encoded[^TagLength..], buffer, additionalData);
            plaintext = buffer;
            sequence = received;
            return true;
        }
        catch (CryptographicException)
        {
            // On a failed tag the partly written buffer is wiped, and the out values stay empty
            // and zero.
            CryptographicOperations.ZeroMemory(buffer); return false;
        }
        finally { CryptographicOperations.ZeroMemory(additionalData); }
    }

    private static void Validate(ReadOnlySpan<byte> key, string sessionId, ManagedRelayChannel channel)
    {
        // The key must be 32 bytes for AES-256, and the session id must be 1–128 characters and
        // not all whitespace.
        if (key.Length != 32 || string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 128 ||
            !Enum.IsDefined(channel)) throw new CryptographicException("Invalid authenticated transport context.");
    }

    private static byte[] AdditionalData(string sessionId, ReadOnlySpan<byte> header)
    {
        // The domain prefix separates this associated data from other uses of the same session id.
        var session = Encoding.UTF8.GetBytes("SolvoVex.ManagedEnvelope.v2\n" + sessionId);
        var data = new byte[session.Length + header.Length];
        session.CopyTo(data, 0);
        header.CopyTo(data.AsSpan(session.Length));
        return data;
    }
}
