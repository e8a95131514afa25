// Stand-in service-delegation routes: the challenge, enrolment and lease registration that a
// desktop's pre-logon service (009 DotNetPrelogonProvisioning / DotNetPrelogonBroker) calls.
// The stand-in keeps no registry of desktop device root keys, so it cannot check a certificate's
// root signature: the first enrolled certificate of a locator is trusted, and a lease is granted
// only for that certificate, with a proof that answers an unused, unexpired challenge of the
// Lease purpose for the same locator and generation. The lease keeps the certificate's locator.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

sealed class ServiceDelegationRoutes(BrokerState state)
{
    sealed record Challenge(string Locator, HostServiceDelegationPurpose Purpose, long Generation, string Nonce, DateTimeOffset ExpiresUtc);

    readonly ConcurrentDictionary<string, Challenge> _challenges = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, HostServiceDelegationCertificate> _enrolled = new(StringComparer.Ordinal);

    public void Map(WebApplication app)
    {
        app.MapPost("api/devices/service-delegation/challenge", (HostServiceDelegationChallengeRequest body) =>
        {
            if (!HostLocator.TryNormalize(body.HostLocator, out var locator) || body.Generation <= 0 ||
                body.Purpose is < (int)HostServiceDelegationPurpose.Registration or > (int)HostServiceDelegationPurpose.Revocation)
                return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            var challenge = new Challenge(locator, (HostServiceDelegationPurpose)body.Purpose, body.Generation,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddMinutes(2));
            _challenges[id] = challenge;
            return Results.Ok(new PersistentDeviceRegistrationChallengeResponse(id, challenge.Nonce, challenge.ExpiresUtc));
        });
        app.MapPost("api/devices/service-delegation/enroll", (HttpRequest request, HostServiceLeaseRegistration body) =>
        {
            if (!Answers(request, body, HostServiceDelegationPurpose.Registration, out var locator)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var pinned = _enrolled.GetOrAdd(locator, body.Certificate);
            if (pinned.Payload.RootKeyFingerprint != body.Certificate.Payload.RootKeyFingerprint) return Results.Conflict();
            _enrolled[locator] = body.Certificate;
            return Results.Ok(true);
        });
    }

    public IResult CreateLease(HttpRequest request, CreateHostLeaseRequest body)
    {
        if (body.ServiceDelegation is not { } registration ||
            !Answers(request, registration, HostServiceDelegationPurpose.Lease, out var locator) ||
            !_enrolled.TryGetValue(locator, out var enrolled) ||
            HostServiceDelegationCrypto.CertificateDigest(enrolled) != HostServiceDelegationCrypto.CertificateDigest(registration.Certificate) ||
            body.PublicKeyFingerprint != registration.Certificate.Payload.DelegateKeyFingerprint)
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return state.CreateHostLease(body, registration.Certificate.Payload.HostLocator);
    }

    /// <summary>
    /// The proof must name this broker, the certificate it comes with, and a challenge issued here
    /// for the certificate's locator and generation with the expected purpose; the challenge is used up.
    /// </summary>
    bool Answers(HttpRequest request, HostServiceLeaseRegistration? registration, HostServiceDelegationPurpose purpose, out string locator)
    {
        locator = "";
        if (registration?.Certificate?.Payload is not { } payload || registration.Proof is not { } proof ||
            !HostLocator.TryNormalize(payload.HostLocator, out locator) ||
            !_challenges.TryRemove(proof.ChallengeId ?? "", out var challenge)) return false;
        var authority = $"{request.Scheme}://{request.Host}";
        try
        {
            return challenge.Locator == locator && challenge.Purpose == purpose && proof.Purpose == purpose &&
                challenge.Generation == payload.Generation && challenge.Nonce == proof.ChallengeNonce &&
                challenge.ExpiresUtc > DateTimeOffset.UtcNow && payload.BrokerAuthority == authority &&
                proof.BrokerAuthority == authority && !string.IsNullOrEmpty(proof.Signature) &&
                proof.CertificateDigest == HostServiceDelegationCrypto.CertificateDigest(registration.Certificate);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException) { return false; }
    }
}
