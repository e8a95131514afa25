using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// The account tokens for one broker, DPAPI-protected in the profile folder. Each broker has its own
/// file, named by a hash of its address.
/// </summary>
internal sealed class WindowsAccountTokenStore(string broker, string? root = null) : IAccountTokenStore
{
    private readonly WindowsProtectedRecordStore _record = new(PathForBroker(broker, root));
    private readonly string _path = PathForBroker(broker, root);

    internal static string PathForBroker(string broker, string? root = null)
    {
        var authority = new Uri(broker.TrimEnd('/') + "/", UriKind.Absolute).AbsoluteUri;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authority.ToLowerInvariant())))[..32];
        return Path.Combine(Path.GetFullPath(root ?? UnattendedAccessProfileStore.SolvoVexLocalDirectory()), "account-" + hash.ToLowerInvariant());
    }

    public async Task<IDisposable> AcquireAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (InterprocessFileLock.TryAcquire(_path, out var held)) return held!;
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("The account tokens are in use by another process.");
            await Task.Delay(50, cancellationToken);
        }
    }

    public AccountTokens? Load()
    {
        var plaintext = _record.Read(64 * 1024);
        if (plaintext is null) return null;
        try { return JsonSerializer.Deserialize<AccountTokens>(plaintext) ?? throw new InvalidDataException("Invalid account tokens."); }
        catch (JsonException) { throw new InvalidDataException("Invalid account tokens."); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public void Save(AccountTokens? tokens)
    {
        if (tokens is null) { File.Delete(_path); return; }
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(tokens);
        try { _record.Write(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}
