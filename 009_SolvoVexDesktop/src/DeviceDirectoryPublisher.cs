/*
 * Builds the directory entry published for an unattended-access profile and keeps per-server
 * directory viewer keys in a local file. Keys are stored as JSON protected by
 * WindowsDataProtection and written atomically. An interprocess lock is held around each load and
 * each read-modify-write.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Contracts;
using System.Runtime.Versioning;

namespace SolvoVex.Desktop;

internal static class DeviceDirectoryPublisher
{
    public static DeviceDirectoryUpdate Capture(UnattendedAccessProfile profile)
    {
        // An unconfigured profile yields an empty entry with the final flag set. A configured
        // profile without a valid note throws instead.
        if (!profile.IsConfigured) return new("", "", "", [], null, true);
        if (!DeviceDirectoryRules.IsNote(profile.DeviceNote)) throw new InvalidDataException("Directory note required.");
        // Only adapters that are up and not loopback count. Addresses are deduplicated and sorted
        // ordinally before the first eight are taken, so the list stays stable between calls.
        var lan = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address.ToString()).Where(DeviceDirectoryRules.IsPrivateAddress)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(8).ToArray();
        return new(profile.DeviceNote, Environment.MachineName,
            typeof(DeviceDirectoryPublisher).Assembly.GetName().Version?.ToString() ?? "1.5.8",
            lan, profile.DirectoryReadKeyHash, false);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class DirectoryViewerKeyStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    private readonly string _path;
    public DirectoryViewerKeyStore(string? path = null) => _path = path ?? Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "directory-viewer.bin");
    public string? Load(string broker)
    {
        using var mutex = InterprocessFileLock.Acquire(_path);
        // Read validates the whole file, so a damaged store makes Load throw. A server with no
        // entry gives null.
        return Read().GetValueOrDefault(Scope(broker));
    }
    public void Save(string broker, string? key)
    {
        using var mutex = InterprocessFileLock.Acquire(_path);
        var values = Read(); var scope = Scope(broker);
        // A null key removes the entry. The limit of 16 is checked after the change but before
        // writing, so an over-limit save leaves the file untouched.
        if (key is null) values.Remove(scope);
        else { if (!DeviceDirectoryRules.TryNormalizeAccessKey(key, out var normalized)) throw new InvalidDataException("Invalid directory key."); values[scope] = normalized; }
        if (values.Count>16) throw new InvalidDataException("Too many directory servers.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(values, Json);
        try { UnattendedAccessProfileStore.WriteAtomically(_path, WindowsDataProtection.Protect(plain)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private Dictionary<string,string> Read()
    {
        if (!File.Exists(_path)) return new(StringComparer.Ordinal);
        // Empty files and files over 64 KiB are rejected before unprotecting.
        var length=new FileInfo(_path).Length; if (length <= 0 || length > 64*1024) throw new InvalidDataException("Invalid directory key store.");
        var plain = WindowsDataProtection.Unprotect(File.ReadAllBytes(_path));
        try {
            var values = JsonSerializer.Deserialize<Dictionary<string,string>>(plain, Json) ?? throw new InvalidDataException("Invalid directory key store.");
            // Each stored name must already be in canonical Scope form and each value must
            // normalize, or the whole store is rejected.
            if (values.Count>16 || values.Any(pair=>Scope(pair.Key)!=pair.Key || !DeviceDirectoryRules.TryNormalizeAccessKey(pair.Value,out _))) throw new InvalidDataException("Invalid directory key store.");
            return values;
        } catch(JsonException) { throw new InvalidDataException("Invalid directory key store.");}
        finally { CryptographicOperations.ZeroMemory(plain);} }
    private static string Scope(string broker){ var uri=new Uri(broker.TrimEnd('/')+"/",UriKind.Absolute); if(uri.Scheme is not ("http"or"https")||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0) throw new InvalidDataException("Invalid directory server."); return uri.AbsoluteUri; }
}
