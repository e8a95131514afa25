using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>An unattended-access password the viewer remembers for one host, pinned to the host's key.</summary>
internal sealed record SavedViewerCredential(string HostLocator, string HostKeyFingerprint, string Password);

/// <summary>
/// The viewer's remembered unattended-access passwords, one per host locator, in one DPAPI record
/// (%LOCALAPPDATA%\SolvoVex\viewer-credentials.bin).
/// </summary>
internal sealed class ViewerCredentialStore
{
    private const int MaximumBytes = 256 * 1024;
    private readonly IProtectedRecordStore _store;

    internal ViewerCredentialStore(IProtectedRecordStore? store = null) => _store = store ?? new WindowsProtectedRecordStore(
        Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "viewer-credentials.bin"));

    public SavedViewerCredential? Get(string locator)
    {
        using var gate = _store.Acquire();
        return Load().GetValueOrDefault(locator);
    }

    public IReadOnlyList<string> ListLocators()
    {
        using var gate = _store.Acquire();
        return Load().Keys.Order(StringComparer.Ordinal).ToArray();
    }

    public void Put(string locator, string hostKeyFingerprint, string password)
    {
        using var gate = _store.Acquire();
        var credentials = Load();
        credentials[locator] = new SavedViewerCredential(locator, hostKeyFingerprint, password);
        Save(credentials);
    }

    public void Remove(string locator)
    {
        using var gate = _store.Acquire();
        var credentials = Load();
        if (credentials.Remove(locator)) Save(credentials);
    }

    private Dictionary<string, SavedViewerCredential> Load()
    {
        var plaintext = _store.Read(MaximumBytes);
        if (plaintext is null) return new(StringComparer.Ordinal);
        try
        {
            var credentials = JsonSerializer.Deserialize<SavedViewerCredential[]>(plaintext)
                ?? throw new InvalidDataException("Invalid viewer credentials.");
            return credentials.ToDictionary(credential => credential.HostLocator, StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("Invalid viewer credentials.", exception);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    private void Save(Dictionary<string, SavedViewerCredential> credentials)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(credentials.Values.ToArray());
        try { _store.Write(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}
