/*
 * Gathers a one-time snapshot of the local Windows machine into immutable records: identity, OS,
 * firmware strings from the registry, processor, memory, uptime, time zone, ready drives, active
 * network adapters and screens. Collect is the collector's only non-private method. It reads each
 * source through Read, which turns any failure other than OutOfMemoryException into a logged
 * warning and an empty value. Drives and Adapters build their lists item by item and drop items
 * that fail. The other records carry the snapshot, or network search results, along with an
 * optional error text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;

namespace SolvoVex.Desktop;

    /// <summary>
    /// Snapshot of the host. Text fields hold an empty string when their source could not be read.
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
    /// Pairs a snapshot with an error text, which is null by default.
    /// </summary>
    internal sealed record HostInformationResponse(HostSystemInformation Information, string? Error = null);
    internal sealed record SolvoVexDiscoveredHost(string Address, string Locator, string ComputerName, string Version);
    /// <summary>
    /// Result of a network search for hosts, with the counts, duration and networks it covered.
    /// </summary>
    internal sealed record SolvoVexNetworkSearchResult(
        DateTimeOffset CompletedUtc,
        int AddressesChecked,
        long DurationMilliseconds,
        IReadOnlyList<string> ScannedNetworks,
        IReadOnlyList<SolvoVexDiscoveredHost> Hosts,
        string? Error = null);
    /// <summary>
    /// The host-tools request names the contract version the requester speaks; only 1 exists.
    /// </summary>
    internal sealed record HostToolsRequest(int Contract);

    /// <summary>
    /// Collects the host's information for the host-tools request. Each source is read on its own:
    /// one that fails leaves its field empty or its list without that item, never the whole report.
    /// </summary>
    internal static class HostSystemInformationCollector
    {
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        internal static HostSystemInformation Collect()
        {
            // Reopens the BIOS key for every value it reads. A missing key or non-string value
            // gives an empty string.
            string Bios(string name) => Read(() => Registry.LocalMachine.OpenSubKey(BiosKey)?.GetValue(name) as string ?? "");
            var memory = GC.GetGCMemoryInfo();
            // Arguments are evaluated in order, so the sources are read one after another on the
            // calling thread.
            return new HostSystemInformation(
                DateTimeOffset.UtcNow,
                Environment.MachineName,
                Read(() => WindowsIdentity.GetCurrent().Name),
                Environment.UserDomainName,
                System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                Environment.OSVersion.VersionString,
                System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                Bios("SystemManufacturer"),
                Bios("SystemProductName"),
                (Bios("BaseBoardManufacturer") + " " + Bios("BaseBoardProduct")).Trim(),
                (Bios("BIOSVendor") + " " + Bios("BIOSVersion")).Trim(),
                Read(() => Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")?.GetValue("ProcessorNameString") as string ?? "").Trim(),
                Environment.ProcessorCount,
                new HostMemoryInformation(memory.TotalAvailableMemoryBytes, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes),
                TimeSpan.FromMilliseconds(Environment.TickCount64),
                TimeZoneInfo.Local.DisplayName,
                Drives(),
                Adapters(),
                Read<List<HostDisplayInformation>>(() => [.. System.Windows.Forms.Screen.AllScreens.Select(screen =>
                    new HostDisplayInformation(screen.DeviceName, screen.Bounds.Width, screen.Bounds.Height, screen.BitsPerPixel, screen.Primary))]) ?? []);
        }

        private static List<HostDriveInformation> Drives()
        {
            var drives = new List<HostDriveInformation>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready are skipped before their size or format is read.
                    if (drive.IsReady)
                        drives.Add(new(drive.Name, drive.VolumeLabel, drive.DriveFormat, drive.DriveType.ToString(), drive.DriveType.ToString(), drive.TotalSize, drive.AvailableFreeSpace));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
            return drives;
        }

        private static List<HostNetworkAdapterInformation> Adapters()
        {
            var adapters = new List<HostNetworkAdapterInformation>();
            // A failed enumeration yields no adapters instead of an exception.
            foreach (var adapter in Read(NetworkInterface.GetAllNetworkInterfaces) ?? [])
            {
                // Only adapters that are up and are not loopback are reported.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var information = Read(() =>
                {
                    var properties = adapter.GetIPProperties();
                    return new HostNetworkAdapterInformation(adapter.Name, adapter.Description, adapter.NetworkInterfaceType.ToString(), adapter.OperationalStatus.ToString(), adapter.Speed,
                        string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(value => value.ToString("X2"))),
                        Read<bool?>(() => properties.GetIPv4Properties()?.IsDhcpEnabled),
                        [.. properties.UnicastAddresses.Select(address => address.Address.AddressFamily == AddressFamily.InterNetwork
                            ? $"{address.Address}/{address.PrefixLength}" : address.Address.ToString())],
                        [.. properties.GatewayAddresses.Select(gateway => gateway.Address.ToString())],
                        [.. properties.DnsAddresses.Select(server => server.ToString())]);
                });
                // An adapter whose properties could not be read is left out.
                if (information is not null) adapters.Add(information);
            }
            return adapters;
        }

        /// <summary>
        /// Catches everything except OutOfMemoryException. The warning logs only the exception type
        /// name, and the method returns default, which is null for reference types.
        /// </summary>
        private static T? Read<T>(Func<T> read)
        {
            try { return read(); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                ClientDiagnostics.Warning("host_tools", "information_source_failed", ("error", exception.GetType().Name));
                return default;
            }
        }

        /// <summary>
        /// Maps a failed or null string read to "", so text fields are never null.
        /// </summary>
        private static string Read(Func<string> read) => Read<string>(read) ?? "";
    }
