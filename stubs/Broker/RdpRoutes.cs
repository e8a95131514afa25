// Stand-in RDP host routes for the RDP extension service (006), on top of the broker stand-in.
// A fixed development account stands in for company sign-in: the bearer token AdminToken owns
// StandInCompany, MemberToken is a plain member of it. Devices prove their key by answering a
// registration challenge; the company directory, RDP provisioning and RDP host leases are kept in
// memory. RDP leases are ordinary host leases of BrokerState, so renew and release work as usual.
// The operator side of RDP (api/rdp/windows/open and the tunnel) is not part of this stand-in, so
// host-sessions stays empty.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

public static class RdpStandIn
{
    public static readonly Guid StandInCompany = new("5d1c7f4e-2b8a-4c3e-9f61-0a7b2c4d6e80");
    public const string AdminToken = "stand-in-admin-token";
    public const string MemberToken = "stand-in-member-token";
}

static class RdpRoutes
{
    sealed record Challenge(string Locator, string Nonce, DateTimeOffset ExpiresUtc);
    sealed record Device(Guid Company, string PublicKeySpki, string Name, DeviceDirectoryUpdate? Metadata = null, DateTimeOffset UpdatedUtc = default);
    sealed record Provision(int Port, string ServerIdentity, string[] AllowedUserIds, bool Enabled);
    sealed record RdpLease(string Token, string Locator);

    public static WebApplication MapRdpRoutes(this WebApplication app, BrokerState state)
    {
        var challenges = new ConcurrentDictionary<string, Challenge>(StringComparer.Ordinal);
        var devices = new ConcurrentDictionary<string, Device>(StringComparer.Ordinal);
        var provisions = new ConcurrentDictionary<string, Provision>(StringComparer.Ordinal);
        var leases = new ConcurrentDictionary<string, RdpLease>(StringComparer.Ordinal);

        // The proof must answer an unused, unexpired challenge for its locator and carry a valid
        // device signature; the request signature is checked with the same key.
        bool Proven(PersistentDeviceLeaseProof? proof, byte[] payload, string signature)
        {
            if (proof is null || !HostLocator.TryNormalize(proof.HostLocator, out var locator) ||
                !challenges.TryRemove(proof.ChallengeId ?? "", out var challenge) ||
                challenge.Locator != locator || challenge.Nonce != proof.ChallengeNonce ||
                challenge.ExpiresUtc <= DateTimeOffset.UtcNow ||
                !UnattendedAccessCrypto.VerifyDeviceRegistration(proof))
                return false;
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(proof.PublicKeySpki), out _);
                return rsa.VerifyData(payload, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        static string Raw(string locator) => HostLocator.TryNormalize(locator, out var raw) ? raw : "";

        static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

        static ManagementProfile? Profile(HttpRequest request) => request.Headers.Authorization.ToString() switch
        {
            "Bearer " + RdpStandIn.AdminToken => new("stand-in-admin", "admin@stand-in.invalid",
                [new OrganizationInfo(RdpStandIn.StandInCompany, "Stand-in Company", "Owner")]),
            "Bearer " + RdpStandIn.MemberToken => new("stand-in-member", "member@stand-in.invalid",
                [new OrganizationInfo(RdpStandIn.StandInCompany, "Stand-in Company", "Member")]),
            _ => null
        };

        static bool Administers(ManagementProfile? profile, Guid company) =>
            profile?.Organizations.Any(x => x.Id == company && x.Role is "Owner" or "Admin") == true;

        RdpLease? Lease(HttpRequest request) =>
            leases.TryGetValue(request.Headers["X-SolvoVex-Lease-Id"].ToString(), out var lease) &&
            lease.Token == request.Headers["X-SolvoVex-Lease"].ToString() ? lease : null;

        app.MapPost("api/persistent-devices/registration-challenges", (PersistentDeviceRegistrationChallengeRequest body) =>
        {
            if (!HostLocator.TryNormalize(body.HostLocator, out var locator)) return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            var challenge = new Challenge(locator, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddMinutes(2));
            challenges[id] = challenge;
            return Results.Ok(new PersistentDeviceRegistrationChallengeResponse(id, challenge.Nonce, challenge.ExpiresUtc));
        });

        app.MapGet("api/management/profile", (HttpRequest request) =>
            Profile(request) is { } profile ? Results.Ok(profile) : Results.Unauthorized());

        // Enroll adds the device to the company directory; update renames a device already there.
        app.MapPost("api/management/hosts", (HttpRequest request, ManagedHostRequest body) =>
        {
            var profile = Profile(request);
            if (profile is null) return Results.Unauthorized();
            if (!Administers(profile, body.OrganizationId)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!Proven(body.Proof, ManagementProof.Payload(body), body.Signature)) return Error(StatusCodes.Status403Forbidden, "management_proof_rejected");
            var locator = Raw(body.Proof.HostLocator);
            var known = devices.TryGetValue(locator, out var device);
            if (known && (device!.PublicKeySpki != body.Proof.PublicKeySpki || device.Company != body.OrganizationId))
                return Error(StatusCodes.Status409Conflict, "device_identity_conflict");
            if (body.Operation == "enroll" || body.Operation == "update" && known)
            {
                devices[locator] = new Device(body.OrganizationId, body.Proof.PublicKeySpki, body.Metadata.DeviceNote, body.Metadata, DateTimeOffset.UtcNow);
                return Results.Ok(true);
            }
            if (body.Operation == "remove" && known)
            {
                devices.TryRemove(locator, out _);
                return Results.Ok(true);
            }
            return Results.NotFound();
        });

        // The company directory of SolvoVex hosts (kind "solvovex"), for any member of the company.
        app.MapPost("api/management/companies/{company:guid}/devices", (HttpRequest request, Guid company, DeviceDirectoryQuery query) =>
        {
            if (Profile(request) is not { } profile) return Results.Unauthorized();
            if (!profile.Organizations.Any(x => x.Id == company)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (query.Offset < 0 || query.Limit is < 1 or > 100) return Results.BadRequest();
            var matches = devices.Where(x => x.Value.Company == company && x.Value.Metadata is not null)
                .Where(x => string.IsNullOrEmpty(query.Search) || x.Value.Name.Contains(query.Search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Value.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key, StringComparer.Ordinal).ToArray();
            var page = matches.Skip(query.Offset).Take(query.Limit).Select(x => new DeviceDirectoryEntry(x.Key, x.Value.Name,
                x.Value.Metadata!.ComputerName, x.Value.Metadata.LocalAddresses, x.Value.Metadata.ClientVersion, state.IsOnline(x.Key),
                x.Value.UpdatedUtc, "solvovex")).ToArray();
            return Results.Ok(new DeviceDirectoryPage(page, query.Offset, matches.Length, "solvovex"));
        });

        app.MapPost("api/management/companies/{company:guid}/rdp-hosts", (HttpRequest request, Guid company, RdpProvisionRequest body) =>
        {
            if (Profile(request) is not { } profile) return Results.Unauthorized();
            if (!Administers(profile, company)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var locator = Raw(body.HostLocator);
            if (!devices.TryGetValue(locator, out var device) || device.Company != company) return Results.NotFound();
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(device.PublicKeySpki))), body.DeviceFingerprint, StringComparison.OrdinalIgnoreCase))
                return Error(StatusCodes.Status409Conflict, "device_identity_conflict");
            if (body.Port is < 1 or > 65535 || Uri.CheckHostName(body.ServerIdentity) == UriHostNameType.Unknown) return Results.BadRequest();
            provisions[locator] = new Provision(body.Port, body.ServerIdentity, body.AllowedUserIds, body.Enabled);
            return Results.Ok(true);
        });

        app.MapPost("api/rdp/host-leases", (RdpHostRegistrationRequest body) =>
        {
            if (!Proven(body.Proof, RdpHostProof.Payload(body), body.Signature)) return Error(StatusCodes.Status403Forbidden, "rdp_binding_mismatch");
            var locator = Raw(body.Proof.HostLocator);
            if (!devices.TryGetValue(locator, out var device) || !provisions.TryGetValue(locator, out var provision) || !provision.Enabled)
                return Error(StatusCodes.Status403Forbidden, "rdp_device_unavailable");
            if (device.PublicKeySpki != body.Proof.PublicKeySpki) return Error(StatusCodes.Status409Conflict, "device_identity_conflict");
            if (device.Company != body.OrganizationId || provision.Port != body.Port) return Error(StatusCodes.Status403Forbidden, "rdp_binding_mismatch");
            // A new registration takes over from an earlier RDP lease of the same device.
            foreach (var old in leases.Where(x => x.Value.Locator == locator).Select(x => x.Key).ToArray())
                leases.TryRemove(old, out _);
            if (state.CreateHostLease(new CreateHostLeaseRequest(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(device.PublicKeySpki))), ""))
                is not Ok<CreateHostLeaseResponse> { Value: { } created })
                return Results.StatusCode(StatusCodes.Status500InternalServerError);
            leases[created.LeaseId] = new RdpLease(created.LeaseToken, locator);
            return Results.Ok(created with { HostLocator = HostLocator.Format(locator), PersistentDevice = true });
        });

        app.MapGet("api/rdp/host-sessions", (HttpRequest request) =>
            Lease(request) is null ? Results.Unauthorized() : Results.Ok(Array.Empty<RdpHostSession>()));

        app.MapGet("api/rdp/sessions/{id}", (HttpRequest request, string id) =>
            Lease(request) is null ? Results.Unauthorized() : Results.NotFound());

        // Restores the device's RDP provisioning after an update, signed by the device alone.
        app.MapPost("api/rdp/install-update/reconcile", (RdpMaintenanceRequest body) =>
        {
            if (!Proven(body.Proof, RdpMaintenanceProof.Payload(body), body.Signature)) return Error(StatusCodes.Status403Forbidden, "maintenance_proof_rejected");
            var locator = Raw(body.Proof.HostLocator);
            if (!devices.TryGetValue(locator, out var device) || device.PublicKeySpki != body.Proof.PublicKeySpki)
                return Error(StatusCodes.Status409Conflict, "maintenance_identity_conflict");
            if (device.Company != body.OrganizationId) return Error(StatusCodes.Status403Forbidden, "maintenance_binding_mismatch");
            var outcome = !provisions.TryGetValue(locator, out var provision) ? "Created"
                : provision.Enabled && provision.Port == body.Port && provision.ServerIdentity == body.ServerIdentity ? "AlreadyActive"
                : "Restored";
            provisions[locator] = new Provision(body.Port, body.ServerIdentity, provision?.AllowedUserIds ?? [], true);
            return Results.Ok(new { outcome });
        });
        return app;
    }
}
