/*
 * Frames DotNetPrelogonMessage records on a stream as a four-byte length followed by UTF-8 JSON,
 * for both ends of the prelogon pipe. Write and Read share the 32,768-byte limit and serializer
 * options, and both zero their payload buffer when done.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed record DotNetPrelogonMessage(
    string Operation,
    string? Locator = null,
    string? RootSpki = null,
    string? Authority = null,
    UnattendedPasswordVerifier? Verifier = null,
    string? Ticket = null,
    string? DelegateSpki = null,
    long Generation = 0,
    long Issued = 0,
    HostServiceDelegationCertificate? Certificate = null);

internal static class DotNetPrelogonProtocol
{
    internal const string PipeName = "SolvoVex.DotNet.Prelogon.v1";
    /// <summary>
    /// Web defaults use camelCase names; disallowing unmapped members makes any message with an
    /// unknown property fail to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 10,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    internal static async Task Write(Stream stream, DotNetPrelogonMessage message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        try
        {
            // Checked after serializing, so an oversized message is refused before any byte is
            // written.
            if (bytes.Length is <= 0 or > 32_768)
                throw new InvalidDataException("Provisioning bounds.");
            await stream.WriteAsync(BitConverter.GetBytes(bytes.Length), ct).ConfigureAwait(false);
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    internal static async Task<DotNetPrelogonMessage> Read(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        // The prefix is read as little-endian; zero, negative or above 32,768 is rejected before
        // the body buffer is allocated.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is <= 0 or > 32_768) throw new InvalidDataException("Provisioning bounds.");
        var bytes = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
            // A JSON null body deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<DotNetPrelogonMessage>(bytes, Json) ??
                   throw new InvalidDataException();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
