using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using VideoCaptureDevice = ZenvaNix.Realtime.Video.VideoCaptureDevice;
using VideoCaptureDevices = ZenvaNix.Realtime.Video.VideoCaptureDevices;

namespace SolvoVex.Desktop;

    /// <summary>
    /// Records compare by value, but the three list members compare by reference, so equal drives,
    /// adapters and displays make snapshots equal only when they share the same lists.
    /// </summary>
    internal sealed record HostSystemInformation(
        DateTimeOffset CollectedUtc,
        string ComputerName,
        string UserName,
        string UserDomain,
        string OperatingSystem,
        string OperatingSystemVersion,
        string OperatingSystemArchitecture,
        string ProcessArchitecture,
        string Manufacturer,
        string Model,
        string Baseboard,
        string Bios,
        string Processor,
        int LogicalProcessorCount,
        HostMemoryInformation Memory,
        TimeSpan Uptime,
        string TimeZone,
        IReadOnlyList<HostDriveInformation> Drives,
        IReadOnlyList<HostNetworkAdapterInformation> NetworkAdapters,
        IReadOnlyList<HostDisplayInformation> Displays);
    /// <summary>
    /// Error defaults to null, and the constructor still requires Information when Error is set.
    /// </summary>
    internal sealed record HostInformationResponse(HostSystemInformation Information, string? Error = null);
    internal sealed record SolvoVexDiscoveredHost(string Address, string Locator, string ComputerName, string Version);
    /// <summary>
    /// Error defaults to null; the counts, networks and hosts are required alongside it.
    /// </summary>
    internal sealed record SolvoVexNetworkSearchResult(
        DateTimeOffset CompletedUtc,
        int AddressesChecked,
        long DurationMilliseconds,
        IReadOnlyList<string> ScannedNetworks,
        IReadOnlyList<SolvoVexDiscoveredHost> Hosts,
        string? Error = null);
