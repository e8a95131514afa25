using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// The operator's half of an authenticated unattended connection: a key exchange committed to in
/// the encrypted authentication request, and the transport context that later checks the host
/// signed its handshake with the key the challenge named.
/// </summary>
internal sealed class ManagedOperatorHandshake : IDisposable
{
    private readonly ECDiffieHellman _exchange = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public ManagedOperatorHandshake(UnattendedAuthenticationChallengeResponse challenge)
    {
        try { Authentication = ManagedTransportAuthenticationContext.ForOperator(_exchange, challenge.HostKeyFingerprint); }
        catch { _exchange.Dispose(); throw; }
    }

    public ManagedTransportAuthenticationContext Authentication { get; }

    /// <summary>The authentication request for the host, bound to this handshake's key commitment.</summary>
    public UnattendedAuthenticationEnvelope Encrypt(BrokerApiClient broker, UnattendedAuthenticationChallengeResponse challenge,
        string locator, RemoteCapability capabilities, string password, string rootPin, bool sessionContinuity)
        => broker.EncryptUnattendedAuthentication(challenge, locator, capabilities, password, rootPin,
            operatorKeyCommitment: Authentication.OperatorKeyCommitment, sessionContinuity: sessionContinuity);

    public void Dispose() => _exchange.Dispose();
}
