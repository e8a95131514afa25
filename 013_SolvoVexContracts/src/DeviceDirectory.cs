using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace SolvoVex.Contracts;

/// <summary>
/// Kind is null for the key-protected server directory; the company directory asks for "solvovex".
/// </summary>
public sealed record DeviceDirectoryQuery(string Search, int Offset, int Limit, string? Kind = null);

public sealed record DeviceDirectoryEntry(
    string HostLocator,
    string DeviceNote,
    string ComputerName,
    string[] LocalAddresses,
    string ClientVersion,
    bool Online,
    DateTimeOffset UpdatedUtc,
    string? DeviceKind = null);

public sealed record DeviceDirectoryPage(
    DeviceDirectoryEntry[] Devices,
    int Offset,
    int Total,
    string? DirectoryKind = null);

public static class DeviceDirectoryRules
{
    public const int MinimumAccessKeyLength = 32;
    public const int MaximumAccessKeyLength = 128;
    public const int MaximumNoteLength = 100;

    /// <summary>
    /// An access key is a SecretValue token: 32 to 128 characters of [A-Za-z0-9_-]. Surrounding
    /// whitespace is dropped.
    /// </summary>
    public static bool TryNormalizeAccessKey(string? key, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        var value = key?.Trim();
        if (value is null || value.Length is < MinimumAccessKeyLength or > MaximumAccessKeyLength ||
            !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-'))
            return false;
        normalized = value;
        return true;
    }

    public static bool IsNote(string? note)
        => !string.IsNullOrWhiteSpace(note) && note.Length <= MaximumNoteLength && !note.Any(char.IsControl);

    /// <summary>
    /// IPv4 10/8, 172.16/12 and 192.168/16, and IPv6 unique local addresses.
    /// </summary>
    public static bool IsPrivateAddress(string? address)
    {
        if (!IPAddress.TryParse(address, out var parsed)) return false;
        if (parsed.AddressFamily == AddressFamily.InterNetworkV6) return parsed.IsIPv6UniqueLocal;
        if (parsed.AddressFamily != AddressFamily.InterNetwork) return false;
        var bytes = parsed.GetAddressBytes();
        return bytes[0] == 10 || bytes[0] == 172 && (bytes[1] & 0xF0) == 16 || bytes[0] == 192 && bytes[1] == 168;
    }
}
