/*
 * Defines the settings, status and request/response records exchanged between a client and the
 * extension service, plus the framing that carries them over a stream. ExtensionSettings checks
 * its own fields through Validate, which uses NormalizeDeviceName for the device name.
 * ExtensionProtocol writes each message as a 4-byte little-endian length followed by UTF-8 JSON,
 * and reads it back the same way. The interfaces describe the backend operations the service can
 * call.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvoVex.RdpExtension.Core;

public sealed record ExtensionSettings(
    string BrokerUrl = ExtensionSettings.DefaultBrokerUrl,
    string CompanyId = "",
    int RdpPort = 3389,
    bool Enabled = false,
    string ServerIdentity = "",
    bool AllowWindowsLogon = false,
    bool AllowDirectTransport = true,
    string DeviceName = "")
{
    public const string DefaultBrokerUrl = "https://remote-broker.example:8443";

    public bool IsConfigured => BrokerUrl.Length > 0 && CompanyId.Length > 0;

    /// <summary>
    /// Control and format characters are rejected before trimming. An input that is empty to begin
    /// with is returned as empty when allowLegacyEmpty is true, but "   " is not empty before the
    /// trim, so it trims to length 0 and throws. "  Desk  " returns "Desk".
    /// </summary>
    public static string NormalizeDeviceName(string name, bool allowLegacyEmpty = true)
    {
        if (name is null)
            throw new ArgumentException("InvalidDeviceName");
        if (name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.Format))
            throw new ArgumentException("InvalidDeviceName");
        var legacyEmpty = name.Length == 0;
        name = name.Trim();
        if (legacyEmpty && allowLegacyEmpty)
            return name;
        if (name.Length is < 1 or > 120)
            throw new ArgumentException("InvalidDeviceName");
        return name;
    }

    public void Validate()
    {
        // Only checks the name; the normalized value is not kept, and an empty name passes.
        NormalizeDeviceName(DeviceName);
        if (BrokerUrl is null || CompanyId is null || ServerIdentity is null ||
            BrokerUrl.Length > 2048 || CompanyId.Length > 128 ||
            RdpPort is < 1 or > 65535)
            throw new ArgumentException("InvalidSettings");
        if (BrokerUrl.Length > 0)
        {
            if (!Uri.TryCreate(BrokerUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Query.Length > 0 ||
                uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
                throw new ArgumentException("HttpsBrokerRequired");
        }
        // An empty company id is allowed while unconfigured; otherwise it must parse as a
        // non-empty GUID.
        if (CompanyId.Length > 0 && (!Guid.TryParse(CompanyId, out var company) || company == Guid.Empty))
            throw new ArgumentException("InvalidCompany");
        // Accepts up to 253 characters that Uri.CheckHostName recognizes as a DNS name or IP
        // address.
        if (ServerIdentity.Length > 253 || (ServerIdentity.Length > 0 && Uri.CheckHostName(ServerIdentity) == UriHostNameType.Unknown))
            throw new ArgumentException("InvalidServerIdentity");
        // Enabling requires a broker URL, a company id and a server identity.
        if (Enabled && (!IsConfigured || ServerIdentity.Length == 0))
            throw new ArgumentException("NotConfigured");
    }
}

public sealed record ExtensionStatus(
    string State,
    bool TransportReady = false,
    int ActiveConnections = 0,
    string Path = "None",
    string? DeviceFingerprint = null,
    string? HostLocator = null);

public sealed record ExtensionRequest(int Version, string Command, ExtensionSettings? Settings = null, string? EnrollmentAccessToken = null);
public sealed record ExtensionResponse(int Version, string Code, ExtensionStatus? Status = null, ExtensionSettings? Settings = null);

public static class ExtensionProtocol
{
    public const int Version = 1;
    public const int MaximumMessageBytes = 32 * 1024;
    public const string PipeName = "SolvoVex.RdpExtension.v1";
    public const string ServiceName = "SolvoVexRDPExtension";
    /// <summary>
    /// Unknown JSON members raise an error, nesting is limited to depth 8, and property names must
    /// match case exactly.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// ReadExactlyAsync throws if the stream ends before the header or body is complete. A length
    /// outside 1..32768 is refused before the body buffer is allocated, and a body that
    /// deserializes to null throws.
    /// </summary>
    public static async Task<T> ReadAsync<T>(System.IO.Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 1 or > MaximumMessageBytes)
            throw new InvalidDataException("MessageLimit");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct);
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("NullMessage");
    }

    public static async Task WriteAsync<T>(System.IO.Stream stream, T message, CancellationToken ct)
    {
        // Serializing first means an oversized message throws before any header bytes reach the
        // stream.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (bytes.Length > MaximumMessageBytes) throw new InvalidDataException("MessageLimit");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }
}

public interface IExtensionBackend : IAsyncDisposable
{
    ExtensionStatus Status { get; }
    Task ConfigureAsync(ExtensionSettings settings, CancellationToken ct);
    Task EnrollAsync(ExtensionSettings settings, string oneTimeCode, CancellationToken ct);
    Task PauseAsync(CancellationToken ct);
    Task<bool> ProbeRdpAsync(ExtensionSettings settings, CancellationToken ct);
}

public interface IExtensionSettingsStore
{
    ExtensionSettings Load();
    void Save(ExtensionSettings settings);
}

public interface IExtensionIdentityStateBackend
{
    bool HasRecordedIdentity { get; }
}

public interface IExtensionMaintenanceBackend
{
    Task<string> ReconcileAfterUpdateAsync(ExtensionSettings settings, CancellationToken ct);
}

public interface IExtensionUpdateBackend
{
    Task PrepareForUpdateAsync(CancellationToken ct);
}

public interface IExtensionRenameBackend
{
    Task RenameDeviceAsync(ExtensionSettings settings, string? accessToken, CancellationToken ct);
}
