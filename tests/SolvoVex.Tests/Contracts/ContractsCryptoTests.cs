/*
 * Checks the contract-level crypto helpers, using fresh keys in each test. It covers
 * unattended-access challenges and password envelopes, password verifiers, the signed managed
 * handshake with its directional keys, relay end-to-end sealing, and host-service delegation
 * certificates with their challenge proofs. The two helpers at the end build a challenge from a
 * host RSA key and issue a delegation certificate under a root key. Most tests then change one
 * input, such as the key, locator, broker, purpose, fingerprint or session id, and expect the
 * check to fail.
 */
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Tests;

public class ContractsCryptoTests
{
    /// <summary>
    /// This broker address is written into every issued delegation certificate, so verifying
    /// against any other broker is expected to fail.
    /// </summary>
    private const string Broker = "https://broker.example";

    /// <summary>
    /// Row one uses the right key and locator and decrypts. Rows two and three swap in a different
    /// RSA key or a fresh locator, and both must fail.
    /// </summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void UnattendedEnvelope_DecryptsOnlyWithHostKeyAndLocator(bool otherKey, bool otherLocator, bool expected)
    {
        using var host = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var locator = HostLocator.Create();
        var challenge = Challenge(host);
        // The challenge is validated against its own fingerprint used as the pin before anything
        // is encrypted to it.
        Assert.True(UnattendedAccessCrypto.TryValidateChallenge(challenge, locator, challenge.HostKeyFingerprint, null, out _));

        // The envelope is bound to the challenge, the locator and the requested capabilities; the
        // decrypt call passes the same capabilities.
        var envelope = UnattendedAccessCrypto.EncryptAuthentication(challenge, locator,
            RemoteCapability.View | RemoteCapability.Control, "Secret-Pass1");
        var decrypted = UnattendedAccessCrypto.TryDecryptAuthentication(otherKey ? other : host, envelope,
            otherLocator ? HostLocator.Create() : locator, RemoteCapability.View | RemoteCapability.Control,
            DateTimeOffset.UtcNow, out var payload);

        Assert.Equal(expected, decrypted);
        // The decrypted payload echoes the challenge nonce, which ties the password to this single
        // challenge.
        if (expected) Assert.Equal(("Secret-Pass1", challenge.ChallengeNonce), (payload!.Password, payload.ChallengeNonce));
    }

    [Fact]
    public void UnattendedChallenge_WithWrongFingerprintOrPinIsRefused()
    {
        using var host = RSA.Create(2048);
        var challenge = Challenge(host);
        // 64 'A' characters have the shape of a hex SHA-256 fingerprint but match no key.
        var pin = new string('A', 64);
        // The challenge is genuine, but the pin does not equal its fingerprint.
        Assert.False(UnattendedAccessCrypto.TryValidateChallenge(challenge, HostLocator.Create(), pin, null, out _));
        // No pin is given, but the fingerprint inside the challenge no longer matches its key, and
        // that alone is refused.
        Assert.False(UnattendedAccessCrypto.TryValidateChallenge(challenge with { HostKeyFingerprint = pin }, HostLocator.Create(), null, null, out _));
        // The service role needs a delegation certificate.
        Assert.False(UnattendedAccessCrypto.TryValidateChallenge(challenge, HostLocator.Create(), challenge.HostKeyFingerprint, Broker, out _, serviceRole: true));
    }

    [Fact]
    public void PasswordVerifier_AcceptsOnlyThePasswordItWasMadeFrom()
    {
        var password = UnattendedAccessCrypto.CreateRandomPassword();
        var verifier = UnattendedAccessCrypto.CreatePasswordVerifier(password);

        Assert.True(UnattendedAccessCrypto.VerifyPassword(password, verifier));
        Assert.False(UnattendedAccessCrypto.VerifyPassword(password + "x", verifier));
        // Changing only the algorithm name in the verifier makes verification fail, so the stored
        // algorithm takes part in the check.
        Assert.False(UnattendedAccessCrypto.VerifyPassword(password, verifier with { Algorithm = "PBKDF2-HMAC-SHA1" }));
    }

    [Fact]
    public void ManagedHandshake_SignedTranscriptVerifiesAndKeysPair()
    {
        using var identity = RSA.Create(2048);
        using var hostEphemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var operatorEphemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var identitySpki = identity.ExportSubjectPublicKeyInfo();
        var transcript = new ManagedHandshakeTranscript("session-1", RemoteCapability.View, "relay",
            Convert.ToBase64String(identitySpki), Convert.ToBase64String(hostEphemeral.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(operatorEphemeral.ExportSubjectPublicKeyInfo()));
        // The identity fingerprint is the uppercase hex SHA-256 of the DER SubjectPublicKeyInfo,
        // 64 characters long.
        var fingerprint = Convert.ToHexString(SHA256.HashData(identitySpki));

        var signature = ManagedHandshakeCrypto.Sign(identity, transcript);
        Assert.True(ManagedHandshakeCrypto.Verify(transcript, signature, fingerprint));
        // Adding Control to the capabilities invalidates the signature, which shows the
        // capabilities are signed.
        Assert.False(ManagedHandshakeCrypto.Verify(transcript with { Capabilities = RemoteCapability.View | RemoteCapability.Control }, signature, fingerprint));
        // A correct signature checked against a different expected identity fingerprint must fail.
        Assert.False(ManagedHandshakeCrypto.Verify(transcript, signature, new string('0', 64)));

        // Each side uses its own ephemeral key and the shared transcript, which carries both
        // ephemeral public keys. The host's send key must equal the operator's receive key, and
        // the reverse, while the two directions differ.
        var host = ManagedHandshakeCrypto.DeriveDirectionalKeys(hostEphemeral, transcript, ManagedRelayParticipantRole.Host, ManagedRelayChannel.View);
        var viewer = ManagedHandshakeCrypto.DeriveDirectionalKeys(operatorEphemeral, transcript, ManagedRelayParticipantRole.Operator, ManagedRelayChannel.View);
        Assert.Equal(host.SendKey, viewer.ReceiveKey);
        Assert.Equal(host.ReceiveKey, viewer.SendKey);
        Assert.NotEqual(host.SendKey, host.ReceiveKey);
    }

    [Fact]
    public void RelayEndToEnd_BothSidesDeriveOneKeyAndOpenWhatTheOtherSealed()
    {
        using var host = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var viewer = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // ECDH from either side gives the same key, with the session id and channel also mixed in.
        var hostKey = ManagedRelayEndToEndCrypto.DeriveSessionKey(host, ManagedRelayEndToEndCrypto.ExportPublicKey(viewer), "s1", ManagedRelayChannel.Data);
        var viewerKey = ManagedRelayEndToEndCrypto.DeriveSessionKey(viewer, ManagedRelayEndToEndCrypto.ExportPublicKey(host), "s1", ManagedRelayChannel.Data);
        Assert.Equal(hostKey, viewerKey);

        // 5 is the sequence number sealed with the payload, and TryDecrypt returns it.
        var sealedBytes = ManagedRelayEndToEndCrypto.Encrypt("payload"u8, hostKey, "s1", ManagedRelayChannel.Data, 5);
        Assert.True(ManagedRelayEndToEndCrypto.TryDecrypt(sealedBytes, viewerKey, "s1", ManagedRelayChannel.Data, out var sequence, out var plaintext));
        Assert.Equal((5UL, "payload"), (sequence, System.Text.Encoding.UTF8.GetString(plaintext)));
        // The same bytes opened under session id "s2" must fail, so the session id is bound into
        // the seal.
        Assert.False(ManagedRelayEndToEndCrypto.TryDecrypt(sealedBytes, viewerKey, "s2", ManagedRelayChannel.Data, out _, out _));
        // Flipping one bit at offset 30 must make authentication fail.
        sealedBytes[30] ^= 1;
        Assert.False(ManagedRelayEndToEndCrypto.TryDecrypt(sealedBytes, viewerKey, "s1", ManagedRelayChannel.Data, out _, out _));
    }

    [Fact]
    public void DelegationCertificate_IssuesAndVerifiesForItsBrokerOnly()
    {
        using var root = RSA.Create(2048);
        using var leaf = RSA.Create(2048);
        var (certificate, rootSpki, locator) = Certificate(root, leaf);

        Assert.True(HostServiceDelegationCrypto.VerifyCertificate(certificate, rootSpki, locator, Broker, 1, DateTimeOffset.UtcNow));
        // A different broker address fails against an otherwise valid certificate.
        Assert.False(HostServiceDelegationCrypto.VerifyCertificate(certificate, rootSpki, locator, "https://other.example", 1, DateTimeOffset.UtcNow));
        // Passing the leaf key as the root fails, because the certificate was signed by the root.
        Assert.False(HostServiceDelegationCrypto.VerifyCertificate(certificate, Convert.ToBase64String(leaf.ExportSubjectPublicKeyInfo()), locator, Broker, 1, DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData(HostServiceDelegationPurpose.Registration)]
    [InlineData(HostServiceDelegationPurpose.Lease)]
    [InlineData(HostServiceDelegationPurpose.Revocation)]
    public void DelegationChallenge_SignedForEachPurposeVerifiesOnlyForThatPurpose(HostServiceDelegationPurpose purpose)
    {
        using var root = RSA.Create(2048);
        using var leaf = RSA.Create(2048);
        var (certificate, rootSpki, locator) = Certificate(root, leaf);
        var nonce = SecretValue.CreateToken(24);

        var proof = HostServiceDelegationCrypto.SignChallenge(leaf, certificate, "challenge-1", nonce, purpose);

        Assert.True(HostServiceDelegationCrypto.VerifyChallenge(certificate, proof, rootSpki, locator, Broker, 1,
            "challenge-1", nonce, purpose, DateTimeOffset.UtcNow));
        // For each row, this picks a purpose different from the signed one: Registration when
        // Lease was signed, Lease otherwise.
        var otherPurpose = purpose == HostServiceDelegationPurpose.Lease ? HostServiceDelegationPurpose.Registration : HostServiceDelegationPurpose.Lease;
        Assert.False(HostServiceDelegationCrypto.VerifyChallenge(certificate, proof, rootSpki, locator, Broker, 1,
            "challenge-1", nonce, otherPurpose, DateTimeOffset.UtcNow));
    }

    private static UnattendedAuthenticationChallengeResponse Challenge(RSA host)
    {
        var spki = Convert.ToBase64String(host.ExportSubjectPublicKeyInfo());
        // The fingerprint is computed from the same SPKI, so it matches. The challenge expires one
        // minute from now.
        return new("challenge-1", SecretValue.CreateToken(24), spki, UnattendedAccessCrypto.PublicKeyFingerprint(spki),
            DateTimeOffset.UtcNow.AddMinutes(1));
    }

    private static (HostServiceDelegationCertificate Certificate, string RootSpki, string Locator) Certificate(RSA root, RSA leaf)
    {
        var rootSpki = Convert.ToBase64String(root.ExportSubjectPublicKeyInfo());
        var leafSpki = Convert.ToBase64String(leaf.ExportSubjectPublicKeyInfo());
        // The normalized form of a fresh locator goes into the payload and is returned for
        // verification. The bool result is ignored.
        HostLocator.TryNormalize(HostLocator.Create(), out var locator);
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The last timestamp is issued plus 3600, one hour after issue.
        var payload = new HostServiceDelegationPayload(HostServiceDelegationCrypto.CurrentVersion, locator,
            HostServiceDelegationCrypto.PublicKeyFingerprint(rootSpki), leafSpki, HostServiceDelegationCrypto.PublicKeyFingerprint(leafSpki),
            Broker, 1, issued, issued, issued + 3600, HostServiceDelegationCrypto.AllowedCapabilities);
        return (HostServiceDelegationCrypto.Issue(root, payload), rootSpki, locator);
    }
}
