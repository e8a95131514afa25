/*
 * Builds and opens an encrypted password-authentication message addressed to a host service that
 * holds a delegated RSA leaf key. EncryptAuthentication checks the root challenge and delegation
 * certificate through ValidateContext, serializes the payload to JSON, encrypts it under a fresh
 * AES-256-GCM key, and wraps that key with the delegate public key using OAEP-SHA256.
 * TryDecryptAuthentication runs the same context checks against state the receiver kept and checks
 * the envelope's structure and binding. It then unwraps the key, decrypts, and re-checks the
 * payload fields. Both sides derive identical additional data from the challenge, normalized
 * locator and binding, so any mismatch fails the GCM tag. Temporary byte buffers are zeroed in
 * finally blocks.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvoVex.Contracts;

/// <summary>
/// Ties an envelope to one delegate key fingerprint, certificate digest, generation and capability
/// set; these values also feed the GCM additional data.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceAuthenticationBinding(
    [property: JsonRequired] int Version,
    [property: JsonRequired] string DelegateKeyFingerprint,
    [property: JsonRequired] string CertificateDigest,
    [property: JsonRequired] long Generation,
    [property: JsonRequired] RemoteCapability RequestedCapabilities);

/// <summary>
/// If Authentication carries its own service binding, IsEnvelopeStructurallyValid requires it to
/// equal Binding.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostServiceAuthenticationEnvelope(
    [property: JsonRequired] UnattendedAuthenticationEnvelope Authentication,
    [property: JsonRequired] HostServiceAuthenticationBinding Binding);

public static class HostServiceAuthenticationCrypto
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Caps both the plaintext and the ciphertext; GCM ciphertext is as long as its plaintext, so
    /// the sender's check keeps the result within the receiver's Decode limit.
    /// </summary>
    private const int MaximumPartBytes = 4096;
    /// <summary>
    /// Upper bound accepted for CreatedUnixSeconds in a decrypted payload.
    /// </summary>
    private const long MaximumUnixSeconds = 253_402_300_799L;
    /// <summary>
    /// First field of the additional data, so a tag computed for a different purpose over otherwise
    /// equal fields does not verify here.
    /// </summary>
    private const string Domain = "SolvoVex-HostService-Password-Authentication-v1";
    /// <summary>
    /// Unknown JSON members are rejected, and MaxDepth 8 limits nesting when the payload is parsed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };

    public static HostServiceAuthenticationEnvelope EncryptAuthentication(UnattendedAuthenticationChallengeResponse rootChallenge, HostServiceDelegationCertificate certificate, string expectedRootFingerprint, string expectedBrokerAuthority, string hostLocator, RemoteCapability requestedCapabilities, string password, DateTimeOffset now, string? operatorKeyCommitment = null)
    {
        // Input checks run before any key material is created; unlike the decrypt path, these
        // throw instead of returning false.
        UnattendedAccessCrypto.ValidateAuthenticationPassword(password);
        if (!UnattendedAccessCrypto.IsOperatorKeyCommitmentValid(operatorKeyCommitment))
            throw new ArgumentException("Invalid operator key commitment.", nameof(operatorKeyCommitment));
        // Throws CryptographicException on any context mismatch; returns the normalized locator
        // used in both the payload and the additional data.
        var normalized = ValidateContext(rootChallenge, certificate, expectedRootFingerprint, expectedBrokerAuthority, hostLocator, requestedCapabilities, now);
        var binding = new HostServiceAuthenticationBinding(CurrentVersion, certificate.Payload.DelegateKeyFingerprint, HostServiceDelegationCrypto.CertificateDigest(certificate), certificate.Payload.Generation, requestedCapabilities);
        // Declared outside try so finally can zero whichever buffers were allocated before a
        // failure.
        byte[]? publicKeyBytes = null, aesKey = null, nonce = null, plaintext = null, ciphertext = null, tag = null, encryptedKey = null, clientNonce = null, additionalData = null;
        try
        {
            publicKeyBytes = Decode(certificate.Payload.DelegatePublicKeySpki, HostServiceDelegationCrypto.MaximumPublicKeyBytes);
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(publicKeyBytes, out var consumed);
            // Consumed must equal the input length, so trailing bytes are rejected; a 2048–4096
            // bit key wraps to 256–512 bytes, the range IsEnvelopeStructurallyValid accepts.
            Require(consumed == publicKeyBytes.Length && key.KeySize is >= 2048 and <= 4096);
            // The 12-byte nonce is the standard GCM size; the 24-byte client nonce matches the
            // exact length the receiver requires.
            aesKey = RandomNumberGenerator.GetBytes(32); nonce = RandomNumberGenerator.GetBytes(12); clientNonce = RandomNumberGenerator.GetBytes(24);
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new UnattendedAuthenticationPayload(rootChallenge.ChallengeId, rootChallenge.ChallengeNonce, normalized, expectedRootFingerprint,
                requestedCapabilities, now.ToUnixTimeSeconds(), Convert.ToBase64String(clientNonce), password, operatorKeyCommitment), Json);
            // An oversized password or commitment that pushes the JSON past 4096 bytes throws
            // here.
            Require(plaintext.Length <= MaximumPartBytes);
            ciphertext = new byte[plaintext.Length]; tag = new byte[16];
            additionalData = AdditionalData(rootChallenge, normalized, binding);
            // With a 2048-bit key the wrapped key is 256 bytes long.
            encryptedKey = key.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
            using var gcm = new AesGcm(aesKey, tag.Length);
            // The additional data is not transmitted; the receiver rebuilds it from its own
            // retained challenge and certificate.
            gcm.Encrypt(nonce, plaintext, ciphertext, tag, additionalData);
            return new HostServiceAuthenticationEnvelope(
                new UnattendedAuthenticationEnvelope(rootChallenge.ChallengeId, rootChallenge.ChallengeNonce, expectedRootFingerprint,
                    Convert.ToBase64String(encryptedKey), Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag)), binding);
        }
        finally
        { Clear(publicKeyBytes, aesKey, nonce, plaintext, ciphertext, tag, encryptedKey, clientNonce, additionalData); }
    }

    public static bool TryDecryptAuthentication(RSA privateLeafKey,
        HostServiceAuthenticationEnvelope envelope,
        UnattendedAuthenticationChallengeResponse retainedRootChallenge,
        HostServiceDelegationCertificate retainedCertificate,
        string expectedRootFingerprint,
        string expectedBrokerAuthority,
        string expectedHostLocator,
        RemoteCapability expectedCapabilities,
        DateTimeOffset now,
        out UnattendedAuthenticationPayload? payload)
    {
        // Stays null on every path that returns false.
        payload = null;
        byte[]? encryptedKey = null, nonce = null, ciphertext = null, tag = null, aesKey = null, plaintext = null, additionalData = null, leafSpki = null, clientNonce = null;
        // ThrowIfNull sits inside try, so a null key becomes a false result, because
        // ArgumentNullException is an ArgumentException.
        try
        {
            ArgumentNullException.ThrowIfNull(privateLeafKey);
            // Uses the receiver's retained challenge and certificate, so the sender cannot
            // substitute its own.
            var normalized = ValidateContext(retainedRootChallenge, retainedCertificate, expectedRootFingerprint, expectedBrokerAuthority, expectedHostLocator, expectedCapabilities, now);
            Require(IsEnvelopeStructurallyValid(envelope));
            var envelopeAuthentication = envelope.Authentication;
            var binding = envelope.Binding;
            // Cheap equality checks run before any RSA work.
            Require(envelopeAuthentication.ChallengeId == retainedRootChallenge.ChallengeId
                && envelopeAuthentication.ChallengeNonce == retainedRootChallenge.ChallengeNonce
                && envelopeAuthentication.HostKeyFingerprint == expectedRootFingerprint
                && binding.Generation == retainedCertificate.Payload.Generation
                && binding.RequestedCapabilities == expectedCapabilities
                && binding.DelegateKeyFingerprint == retainedCertificate.Payload.DelegateKeyFingerprint
                && binding.CertificateDigest == HostServiceDelegationCrypto.CertificateDigest(retainedCertificate));
            // The uppercase hex SHA-256 of this key's SPKI must equal the binding's
            // DelegateKeyFingerprint, which shows the private key is the one the envelope names.
            leafSpki = privateLeafKey.ExportSubjectPublicKeyInfo();
            var leafBits = privateLeafKey.KeySize;
            Require(leafBits is >= 2048 and <= 4096
                && Convert.ToHexString(SHA256.HashData(leafSpki)) == binding.DelegateKeyFingerprint);
            encryptedKey = Decode(envelopeAuthentication.EncryptedKey, 512);
            // An OAEP ciphertext is exactly the modulus length: 256 bytes for 2048 bits, 512 bytes
            // for 4096 bits.
            Require(encryptedKey.Length == privateLeafKey.KeySize / 8);
            nonce = Decode(envelopeAuthentication.Nonce, 12);
            ciphertext = Decode(envelopeAuthentication.Ciphertext, MaximumPartBytes);
            tag = Decode(envelopeAuthentication.AuthenticationTag, 16);
            // A wrong key or bad padding throws CryptographicException, which becomes false.
            aesKey = privateLeafKey.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
            Require(aesKey.Length == 32);
            plaintext = new byte[ciphertext.Length];
            additionalData = AdditionalData(retainedRootChallenge, normalized, binding);
            using var gcm = new AesGcm(aesKey, 16);
            // A tag mismatch, from a tampered ciphertext or a differing challenge, locator or
            // binding, throws a CryptographicException.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, additionalData);
            // JSON is parsed only after authentication succeeds; a malformed payload raises
            // JsonException.
            var decrypted = JsonSerializer.Deserialize<UnattendedAuthenticationPayload>(plaintext, Json);
            Require(decrypted is not null);
            var nowSeconds = now.ToUnixTimeSeconds();
            // The clock window is ±120 seconds; for example, with now at 1000 seconds,
            // CreatedUnixSeconds from 880 to 1120 is accepted.
            Require(decrypted.ChallengeId == retainedRootChallenge.ChallengeId
                && decrypted.ChallengeNonce == retainedRootChallenge.ChallengeNonce
                && decrypted.HostKeyFingerprint == expectedRootFingerprint && decrypted.HostLocator == normalized
                && decrypted.RequestedCapabilities == expectedCapabilities
                && decrypted.CreatedUnixSeconds is >= 0 and <= MaximumUnixSeconds
                && decrypted.CreatedUnixSeconds >= nowSeconds - 120 && decrypted.CreatedUnixSeconds <= nowSeconds + 120
                && UnattendedAccessCrypto.IsAuthenticationPasswordValid(decrypted.Password)
                && UnattendedAccessCrypto.IsOperatorKeyCommitmentValid(decrypted.OperatorKeyCommitment));
            // Decode accepts up to 24 bytes of canonical base64; the next check requires exactly
            // 24.
            clientNonce = Decode(decrypted.ClientNonce, 24);
            Require(clientNonce.Length == 24);
            payload = decrypted;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException or JsonException)
        {
            // Only the four listed exception types map to false; any other exception propagates.
            return false;
        }
        finally { Clear(encryptedKey, nonce, ciphertext, tag, aesKey, plaintext, additionalData, leafSpki, clientNonce); }
    }

    /// <summary>
    /// Checks format only, with no keys and no comparison against retained state, so it is cheap
    /// enough to run before decryption.
    /// </summary>
    public static bool IsEnvelopeStructurallyValid(HostServiceAuthenticationEnvelope envelope)
    {
        byte[]? encryptedKey = null, nonce = null, ciphertext = null, tag = null;
        try
        {
            Require(envelope is not null && envelope.Authentication is not null && envelope.Binding is not null);
            var authentication = envelope.Authentication;
            var binding = envelope.Binding;
            // Record equality, so every binding field must match.
            Require(!authentication.HasServiceBinding || authentication.ServiceBinding == binding);
            // Rejects version mismatches, non-positive generations and unsupported capability
            // sets.
            Require(binding.Version == CurrentVersion && binding.Generation > 0 && Supported(binding.RequestedCapabilities)
                && Fingerprint(binding.DelegateKeyFingerprint) && Fingerprint(binding.CertificateDigest) && Fingerprint(authentication.HostKeyFingerprint)
                && Token(authentication.ChallengeId, 128) && Token(authentication.ChallengeNonce, 256));
            encryptedKey = Decode(authentication.EncryptedKey, 512); nonce = Decode(authentication.Nonce, 12);
            ciphertext = Decode(authentication.Ciphertext, MaximumPartBytes); tag = Decode(authentication.AuthenticationTag, 16);
            // The ciphertext needs no further check here, since Decode already requires 1–4096
            // bytes.
            return encryptedKey.Length is >= 256 and <= 512 && nonce.Length == 12 && tag.Length == 16;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException)
        { return false; }
        finally { Clear(encryptedKey, nonce, ciphertext, tag); }
    }

    private static string ValidateContext(UnattendedAuthenticationChallengeResponse challenge,
        HostServiceDelegationCertificate certificate,
        string expectedRootFingerprint,
        string expectedBrokerAuthority,
        string hostLocator,
        RemoteCapability capabilities,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(certificate);
        // A challenge that carries its own delegation must carry this exact certificate.
        Require(!challenge.HasServiceDelegation || challenge.ServiceDelegation == certificate);
        // The first call only gates validity; the second call, after the gate, yields the
        // normalized value.
        Require(hostLocator is { Length: <= 64 }
                && HostLocator.TryNormalize(hostLocator, out _));
        _ = HostLocator.TryNormalize(hostLocator, out var normalized);
        // Rejects expired challenges and challenges issued for a different root fingerprint.
        Require(Fingerprint(expectedRootFingerprint) && Supported(capabilities)
            && Token(challenge.ChallengeId, 128) && Token(challenge.ChallengeNonce, 256)
            && challenge.HostKeyFingerprint == expectedRootFingerprint && now.ToUnixTimeSeconds() >= 0
            && challenge.ExpiresUtc > now && certificate.Payload is not null);
        // The host public key in the challenge must hash to the expected root fingerprint before
        // it is trusted to verify the certificate.
        Require(HostServiceDelegationCrypto.PublicKeyFingerprint(challenge.HostPublicKeySpki) == expectedRootFingerprint);
        Require(HostServiceDelegationCrypto.VerifyCertificate(certificate, challenge.HostPublicKeySpki, normalized, expectedBrokerAuthority,
            certificate.Payload.Generation, now));
        return normalized;
    }

    private static byte[] AdditionalData(UnattendedAuthenticationChallengeResponse challenge,
        string locator,
        HostServiceAuthenticationBinding binding)
    {
        using var stream = new MemoryStream();
        // Each string is written with a 4-byte big-endian UTF-8 length prefix, so "ab" followed by
        // "c" encodes differently from "a" followed by "bc".
        void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); stream.Write(b); }
        void Text(string value) { var bytes = Encoding.UTF8.GetBytes(value); Int32(bytes.Length); stream.Write(bytes); }
        Text(Domain); Int32(binding.Version); Text(challenge.HostKeyFingerprint); Text(binding.DelegateKeyFingerprint); Text(binding.CertificateDigest);
        // Generation is written as a fixed 8 bytes without a prefix; both sides must keep this
        // exact field order.
        Span<byte> generation = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(generation, binding.Generation); stream.Write(generation);
        Text(challenge.ChallengeId); Text(challenge.ChallengeNonce); Text(locator); Int32((int)binding.RequestedCapabilities);
        return stream.ToArray();
    }

    /// <summary>
    /// Accepts View alone or View with Control; Control alone, or any other flag, is rejected.
    /// </summary>
    private static bool Supported(RemoteCapability capabilities)
        => capabilities is RemoteCapability.View or (RemoteCapability.View | RemoteCapability.Control);
    /// <summary>
    /// Exactly 64 uppercase hex characters, the form Convert.ToHexString produces for a SHA-256
    /// hash.
    /// </summary>
    private static bool Fingerprint(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Allows 1 to maximum characters drawn from ASCII letters, digits, underscore and hyphen.
    /// </summary>
    private static bool Token(string? value, int maximum)
        => value is { Length: > 0 } && value.Length <= maximum
            && value.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or '-');
    private static byte[] Decode(string? value, int maximum)
    {
        // (maximum+2)/3*4 is the longest base64 string for maximum bytes, for example 12 gives 16
        // and 512 gives 684, so oversized input is rejected before decoding.
        Require(!string.IsNullOrWhiteSpace(value) && value.Length <= (maximum + 2) / 3 * 4);
        var bytes = Convert.FromBase64String(value!);
        // The round-trip comparison rejects non-canonical encodings such as embedded whitespace,
        // so each byte sequence has exactly one accepted string; empty results are rejected too.
        if (bytes.Length > 0 && bytes.Length <= maximum && Convert.ToBase64String(bytes) == value) return bytes;
        CryptographicOperations.ZeroMemory(bytes); throw new CryptographicException("Invalid service authentication input.");
    }
    /// <summary>
    /// DoesNotReturnIf lets nullable analysis treat the condition as true after the call.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool condition)
    { if (!condition) throw new CryptographicException("Invalid service authentication input."); }
    private static void Clear(params byte[]?[] buffers)
    { foreach (var buffer in buffers) if (buffer is not null) CryptographicOperations.ZeroMemory(buffer); }
}
