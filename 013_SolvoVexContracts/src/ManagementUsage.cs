namespace SolvoVex.Contracts;

/// <summary>
/// Free or Business usage counters. Capacities are omitted for Enterprise
/// sales/contract minimums; exact usage numbers still stay inside the management
/// pairing and entitlement envelopes.
/// </summary>
public sealed record ManagementUsage(
    int Users,
    int Devices,
    int UserCapacity,
    int DeviceCapacity,
    string Plan);
