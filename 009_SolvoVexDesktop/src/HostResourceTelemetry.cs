/*
 * Positional records that carry a snapshot of host memory, drive, network adapter and display
 * details, with value equality and no logic of their own.
 */
using System.Collections.Generic;

namespace SolvoVex.Desktop;

internal sealed record HostMemoryInformation(
    long TotalBytes,
    long AvailableBytes);

internal sealed record HostDriveInformation(
    string Name,
    string Label,
    string FileSystem,
    string DriveType,
    string MediaType,
    long TotalBytes,
    long FreeBytes);

/// <summary>
/// DhcpEnabled is a nullable bool, so a missing value stays distinct from false.
/// </summary>
internal sealed record HostNetworkAdapterInformation(
    string Name,
    string Description,
    string InterfaceType,
    string Status,
    long SpeedBitsPerSecond,
    string MacAddress,
    bool? DhcpEnabled,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);

internal sealed record HostDisplayInformation(
    string DeviceName,
    int Width,
    int Height,
    int BitsPerPixel,
    bool Primary);
