using System.Text.Json;

namespace SolvoVex.Contracts;

/// <summary>
/// Host-device-signed management request. The signature covers the host, the
/// exact device lease proof, plus the Business metadata so a server-A device
/// cannot ask another organization/server section to bind or rename it.
/// </summary>
public sealed record ManagedHostRequest(
    Guid OrganizationId,
    string Operation,
    PersistentDeviceLeaseProof Proof,
    DeviceDirectoryUpdate Metadata,
    string Signature);

public sealed record VerifiedManagedDevice(string Locator, string Fingerprint);

public static class ManagementProof
{
    /// <summary>
    /// Signed bytes depend on these property names, their order, the v string and the Proof and
    /// Metadata shapes; changing any invalidates existing signatures. Signature stays outside the
    /// payload.
    /// </summary>
    public static byte[] Payload(ManagedHostRequest request) => JsonSerializer.SerializeToUtf8Bytes(
        new
        {
            v = "solvovex-company-host/v1",
            organizationId = request.OrganizationId,
            operation = request.Operation,
            proof = request.Proof,
            metadata = request.Metadata
        });
}
