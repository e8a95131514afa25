/*
 * Immutable positional request records. When omitted, Enabled is true, AllowWindowsLogon is false
 * and LifetimeSeconds is 300.
 */
namespace SolvoVex.Contracts;

public sealed record RdpProvisionRequest(
    string HostLocator,
    string DeviceFingerprint,
    int Port,
    string ServerIdentity,
    string[] AllowedUserIds,
    bool Enabled = true);

public sealed record RdpHostRegistrationRequest(
    Guid OrganizationId,
    int Port,
    PersistentDeviceLeaseProof Proof,
    string Signature,
    bool AllowWindowsLogon = false);

public sealed record RdpOpenRequest(string HostLocator, int Port, int LifetimeSeconds = 300);
