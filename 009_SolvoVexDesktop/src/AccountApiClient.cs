using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// The company this device's unattended host is enrolled in (or about to be). Registered once the
/// broker took it; PendingRemoval until the broker dropped it, Next being the company queued after.
/// </summary>
internal sealed record HostCompany(Guid Id, string Name, string Locator, bool Registered, bool PendingRemoval = false, HostCompany? Next = null);

/// <summary>
/// The desktop's company account: AccountSessionClient with the tokens in the Windows token store,
/// plus the host company kept beside them.
/// </summary>
internal sealed class AccountApiClient : AccountSessionClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WindowsProtectedRecordStore _company;
    private readonly string _companyPath;

    public AccountApiClient(string broker, string? root = null) : base(broker, new WindowsAccountTokenStore(broker, root))
    {
        _companyPath = WindowsAccountTokenStore.PathForBroker(broker, root) + ".host-company";
        _company = new WindowsProtectedRecordStore(_companyPath);
    }

    public HostCompany? HostCompany()
    {
        using (_company.Acquire()) return ReadCompany();
    }

    /// <summary>Null removes the stored company.</summary>
    public void SaveHostCompany(HostCompany? company)
    {
        using (_company.Acquire()) WriteCompany(company);
    }

    /// <summary>Saves replacement only while the stored company still equals expected; false when another pass changed it.</summary>
    public bool TrySaveHostCompany(HostCompany? expected, HostCompany? replacement)
    {
        using (_company.Acquire())
        {
            if (ReadCompany() != expected) return false;
            WriteCompany(replacement);
            return true;
        }
    }

    public void OpenPortal() => Process.Start(new ProcessStartInfo(PortalUrl) { UseShellExecute = true })?.Dispose();

    private HostCompany? ReadCompany()
    {
        var plain = _company.Read(32 * 1024);
        if (plain is null) return null;
        try { return JsonSerializer.Deserialize<HostCompany>(plain, Json) ?? throw new InvalidDataException("Invalid host company."); }
        catch (JsonException) { throw new InvalidDataException("Invalid host company."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private void WriteCompany(HostCompany? company)
    {
        if (company is null) { File.Delete(_companyPath); return; }
        var plain = JsonSerializer.SerializeToUtf8Bytes(company, Json);
        try { _company.Write(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
