/*
 * Holds one side's credentials for the authenticated transport handshake. An operator context
 * keeps its ECDH key and a host fingerprint it was given separately. A host context keeps its
 * identity public key, a signing delegate and the commitment the operator's key must match. The
 * host calls CreateExchange, then CreateHostProof to sign a transcript that binds session,
 * capabilities, carrier and both ephemeral keys. The operator calls CreateExchange, then
 * VerifyPeerProof to check that transcript against its own values and the pinned fingerprint,
 * while one lock serializes key export and signing.
 */
using System.Security.Cryptography;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// Binds one known pairing's device identity pin to an authenticated role and endpoint.
/// The transport never implicitly accepts the first certificate it sees.
/// </summary>
public sealed class ManagedTransportAuthenticationContext
{
    private readonly ECDiffieHellman? exchange;
    private readonly Func<ManagedHandshakeTranscript, string>? sign;
    internal string? HostIdentityPublicKey { get; }
    public string? TrustedHostFingerprint { get; }
    /// <summary>
    /// The role depends on which factory ran: only host contexts carry a signing delegate.
    /// </summary>
    internal bool IsHost => sign is not null;
    public string OperatorKeyCommitment { get; }
    private readonly object sync = new();

    private ManagedTransportAuthenticationContext(
        ECDiffieHellman? exchange,
        string? fingerprint,
        string? identity,
        Func<ManagedHandshakeTranscript, string>? sign,
        string commitment)
    {
        // Every context needs a commitment of exactly 64 hex characters; anything else throws
        // CryptographicException.
        if (commitment.Length != 64 || commitment.Any(c => !char.IsAsciiHexDigit(c)))
            throw new CryptographicException("Missing authenticated operator key commitment.");
        this.exchange = exchange;
        this.TrustedHostFingerprint = fingerprint;
        this.HostIdentityPublicKey = identity;
        this.sign = sign;
        this.OperatorKeyCommitment = commitment;
    }

    /// <summary>Creates the operator-side verifier from a host identity obtained out-of-band.</summary>
    public static ManagedTransportAuthenticationContext ForOperator(
        ECDiffieHellman exchange,
        string trustedHostFingerprint)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        // The fingerprint must also be exactly 64 hex characters; a null, shorter or non-hex value
        // throws.
        if (trustedHostFingerprint is not { Length: 64 } ||
            trustedHostFingerprint.Any(c => !char.IsAsciiHexDigit(c)))
            throw new CryptographicException("Missing independently validated host fingerprint.");
        // The commitment is derived from the operator's own ECDH public key, so a host given the
        // same commitment can match that key later.
        string commitment = ManagedHandshakeCrypto.CreateOperatorCommitment(
            Convert.ToBase64String(exchange.ExportSubjectPublicKeyInfo()));
        return new ManagedTransportAuthenticationContext(
            exchange,
            trustedHostFingerprint,
            null,
            null,
            commitment);
    }

    /// <summary>Creates the host-side verifier/signer for one validated request.</summary>
    public static ManagedTransportAuthenticationContext ForHost(
        RSA identity,
        string expectedOperatorCommitment) => ForHost(
            Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo()),
            transcript => ManagedHandshakeCrypto.Sign(identity, transcript),
            expectedOperatorCommitment);

    /// <summary>Creates a host context whose key stays behind <paramref name="sign"/>.</summary>
    public static ManagedTransportAuthenticationContext ForHost(
        string hostIdentityPublicKey,
        Func<ManagedHandshakeTranscript, string> sign,
        string expectedOperatorCommitment)
    {
        ArgumentNullException.ThrowIfNull(sign);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostIdentityPublicKey);
        // Only null is rejected here; the constructor checks the commitment's format.
        ArgumentNullException.ThrowIfNull(expectedOperatorCommitment);
        return new ManagedTransportAuthenticationContext(
            null,
            null,
            hostIdentityPublicKey,
            sign,
            expectedOperatorCommitment);
    }

    internal ECDiffieHellman CreateExchange(bool host)
    {
        // Requesting the other role's key throws, so a host context never returns the operator
        // key, and an operator context never creates a fresh host key.
        if (host != IsHost)
            throw new CryptographicException("Transport authentication role mismatch.");
        // A host gets a new P-256 key on every call, and the caller owns it.
        if (host) return ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        lock (sync)
        {
            // The operator instead gets an independent copy of its stored key through PKCS#8
            // export and import, so disposing the copy leaves the stored key intact. The exported
            // bytes are always zeroed, and the copy is disposed if the import fails.
            byte[] pkcs8 = exchange!.ExportPkcs8PrivateKey();
            ECDiffieHellman copy = ECDiffieHellman.Create();
            try
            {
                copy.ImportPkcs8PrivateKey(pkcs8, out _);
                return copy;
            }
            catch
            {
                copy.Dispose();
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pkcs8);
            }
        }
    }

    internal ManagedHandshakeProof CreateHostProof(
        string session,
        RemoteCapability capabilities,
        string carrier,
        string localPublicKey,
        string peerPublicKey)
    {
        // The peer's ephemeral public key must yield the same commitment as the one the request
        // carried. The comparison runs in fixed time over the decoded bytes, and an operator
        // context is refused outright.
        if (!IsHost || !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(OperatorKeyCommitment),
                Convert.FromHexString(ManagedHandshakeCrypto.CreateOperatorCommitment(peerPublicKey))))
        {
            throw new CryptographicException("Transport peer does not match authenticated request.");
        }
        var transcript = new ManagedHandshakeTranscript(
            session,
            capabilities,
            carrier,
            HostIdentityPublicKey!,
            localPublicKey,
            peerPublicKey);
        // Signing runs under the lock, so concurrent proofs never call the signing delegate at the
        // same time.
        lock (sync)
            return new ManagedHandshakeProof(transcript, sign!(transcript));
    }

    internal ManagedHandshakeTranscript VerifyPeerProof(
        ManagedHandshakeProof proof,
        string session,
        RemoteCapability capabilities,
        string carrier,
        string localPublicKey,
        string peerPublicKey)
    {
        var transcript = proof.Transcript;
        // From the operator's side, the host's ephemeral key is the peer key and the operator's
        // key is the local one. Every transcript field must equal the operator's own values, and
        // the signature must verify against the pinned fingerprint; otherwise
        // CryptographicException is thrown.
        if (IsHost ||
            transcript.SessionId != session ||
            transcript.Capabilities != capabilities ||
            transcript.Carrier != carrier ||
            transcript.HostEphemeralPublicKey != peerPublicKey ||
            transcript.OperatorEphemeralPublicKey != localPublicKey ||
            !ManagedHandshakeCrypto.Verify(transcript, proof.Signature, TrustedHostFingerprint!))
        {
            throw new CryptographicException("Authenticated transport handshake rejected.");
        }
        return transcript;
    }
}
