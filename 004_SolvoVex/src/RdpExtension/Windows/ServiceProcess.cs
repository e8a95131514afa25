/*
 * Keeps the service's device key and its settings in one program-data directory whose allow rules
 * may name only the service account, local system and administrators. ServiceDeviceIdentity
 * creates or reopens a non-exportable 3072-bit RSA signing key in a CNG store. It prefers the
 * platform crypto provider, falls back to the software provider, and records the public key,
 * fingerprint and host locator in identity.json. ServiceStorage supplies the directory path, the
 * service SID and the directory check that both the identity code and the settings store run
 * before touching files. ProtectedSettingsStore reads settings.json within size and reparse-point
 * limits and writes it through a temporary file that then replaces the old one.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Security.Principal;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// This is what identity.json holds. Open checks KeyName, Provider, Locator and PublicKeySpki
/// against the stored key. Fingerprint is written as uppercase hex of the SHA-256 of the SPKI bytes
/// and is not checked again.
/// </summary>
public sealed record ServiceIdentityMetadata(
    string KeyName, string Provider, string PublicKeySpki, string Fingerprint, string Locator);
public sealed class ServiceDeviceIdentity
{
    private readonly string _path = Path.Combine(ServiceStorage.DirectoryPath, "identity.json");
    internal bool HasRecordedIdentity => ProbeRecordedIdentity(() => File.GetAttributes(_path));
    /// <summary>
    /// Returns false only when the file or its directory is not found. IO and access errors count
    /// as present, so an unreadable identity file is reported as recorded, and any other exception
    /// propagates.
    /// </summary>
    internal static bool ProbeRecordedIdentity(Func<FileAttributes> attributes)
    {
        try
        {
            attributes();
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// The caller must run as the service account. An existing identity is read back and checked,
    /// and a new one is created only when none is recorded and requireExisting is false.
    /// </summary>
    public ServiceIdentityMetadata LoadOrCreateForEnrollment(bool requireExisting = false)
    {
        using var current = WindowsIdentity.GetCurrent();
        if (current.User == null || !current.User.Equals(ServiceStorage.ServiceSid))
            throw new UnauthorizedAccessException("ServiceIdentityRequired");
        ServiceStorage.ValidateDirectory(ServiceStorage.DirectoryPath);
        if (File.Exists(_path))
        {
            // Files over 8192 bytes or that are reparse points are refused before being read.
            if (new FileInfo(_path).Length > 8 * 1024 ||
                (File.GetAttributes(_path) & FileAttributes.ReparsePoint) != 0)
                throw new CryptographicException("InvalidIdentity");
            var existing = JsonSerializer.Deserialize<ServiceIdentityMetadata>(File.ReadAllBytes(_path)) ??
                throw new CryptographicException("InvalidIdentity");
            // The opened key is disposed at the end of the block; opening it only confirms that
            // the metadata matches a real key.
            using var opened = Open(existing);
            return existing;
        }
        if (requireExisting) throw new CryptographicException("NotEnrolled");
        // If a key with this name already exists in either provider while the file is absent,
        // CreateNewKey throws IdentityMetadataMissing instead of creating another key.
        using var key = CreateNewKey(
            provider => CngKey.Exists("SolvoVexRDPExtension.Device.v1", provider),
            provider => Create("SolvoVexRDPExtension.Device.v1", provider));
        using var rsa = new RSACng(key);
        byte[] spki = rsa.ExportSubjectPublicKeyInfo();
        var identity = new ServiceIdentityMetadata("SolvoVexRDPExtension.Device.v1", key.Provider.Provider,
            Convert.ToBase64String(spki), Convert.ToHexString(SHA256.HashData(spki)), HostLocator.Create());
        try
        {
            // CreateNew fails if the file has appeared in the meantime, and WriteThrough with
            // Flush(true) pushes the metadata to disk before returning.
            using var stream = new FileStream(_path, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough);
            JsonSerializer.Serialize(stream, identity);
            stream.Flush(true);
        }
        catch
        {
            // Deleting the new key on a failed write keeps the next attempt from stopping at
            // IdentityMetadataMissing.
            key.Delete();
            throw;
        }
        return identity;
    }

    /// <summary>
    /// True only for a CryptographicException carrying one of these two HResult values, which
    /// CreateNewKey treats as the platform provider being unavailable.
    /// </summary>
    internal static bool IsUnavailablePlatformProvider(Exception error) =>
        error is CryptographicException crypto && crypto.HResult is unchecked((int)0x80090029) or unchecked((int)0x80090030);

    internal static T CreateNewKey<T>(Func<CngProvider, bool> exists, Func<CngProvider, T> create)
    {
        bool platformExists;
        try { platformExists = exists(CngProvider.MicrosoftPlatformCryptoProvider); }
        catch (CryptographicException error) when (IsUnavailablePlatformProvider(error))
        { platformExists = false; }
        // An error from probing the software provider propagates.
        if (platformExists || exists(CngProvider.MicrosoftSoftwareKeyStorageProvider))
            throw new CryptographicException("IdentityMetadataMissing");
        // Any CryptographicException from the platform provider falls back to the software
        // provider, and errors there propagate.
        try { return create(CngProvider.MicrosoftPlatformCryptoProvider); }
        catch (CryptographicException) { return create(CngProvider.MicrosoftSoftwareKeyStorageProvider); }
    }

    private static CngKey Create(string name, CngProvider provider)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        };
        // Sets the key length to 3072 bits, which Open checks again.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, name, parameters);
    }

    /// <summary>
    /// The caller owns the returned RSA and must dispose it. Silent opening means no prompt is
    /// shown.
    /// </summary>
    public RSA Open(ServiceIdentityMetadata metadata)
    {
        if (!HostLocator.TryNormalize(metadata.Locator, out var expectedLocator) ||
            metadata.KeyName != "SolvoVexRDPExtension.Device.v1" ||
            metadata.Provider is not (
                "Microsoft Platform Crypto Provider" or
                "Microsoft Software Key Storage Provider"))
            throw new CryptographicException("InvalidIdentity");
        using var key = CngKey.Open(metadata.KeyName, new CngProvider(metadata.Provider), CngKeyOpenOptions.Silent);
        var rsa = new RSACng(key);
        try
        {
            // A different key stored under the same name fails here because its exported public
            // key differs from the recorded one.
            if (key.ExportPolicy != CngExportPolicies.None || key.KeySize != 3072 ||
                Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) != metadata.PublicKeySpki)
                throw new CryptographicException("InvalidIdentity");
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }
}

public static class ServiceStorage
{
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolvoVexRDPExtension");
    /// <summary>
    /// Each access translates the account name again, so this throws if the service account does
    /// not exist.
    /// </summary>
    public static SecurityIdentifier ServiceSid => (SecurityIdentifier)
        new NTAccount("NT SERVICE", "SolvoVexRDPExtension").Translate(typeof(SecurityIdentifier));
    public static void ValidateDirectory(string directory)
    {
        var info = new DirectoryInfo(directory);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("ProtectedStorageRequired");
        // Walks every ancestor up to the root, because a redirected parent would move the whole
        // tree.
        for (var parent = info.Parent; parent != null; parent = parent.Parent)
        {
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("ReparseStorage");
        }
        var access = info.GetAccessControl();
        // Inheritance must be switched off, so only explicitly set rules apply.
        if (!access.AreAccessRulesProtected)
            throw new UnauthorizedAccessException("ProtectedStorageRequired");
        // Both explicit and inherited rules are returned. Deny rules are skipped, and every allow
        // rule must name one of the three permitted SIDs.
        foreach (FileSystemAccessRule rule in access.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            var sid = (SecurityIdentifier)rule.IdentityReference;
            if (!sid.Equals(ServiceSid) && !sid.IsWellKnown(WellKnownSidType.LocalSystemSid) &&
                !sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                throw new UnauthorizedAccessException("UnexpectedStorageAccess");
        }
    }
}

public sealed class ProtectedSettingsStore : IExtensionSettingsStore
{
    private readonly string _directory;
    public ProtectedSettingsStore()
    {
        _directory = ServiceStorage.DirectoryPath;
        // Failing here stops the store from being built on a bad directory, and Load and Save
        // still check again on every call.
        ServiceStorage.ValidateDirectory(_directory);
    }
    public ExtensionSettings Load()
    {
        ServiceStorage.ValidateDirectory(_directory);
        var path = Path.Combine(_directory, "settings.json");
        // When no settings file exists, built-in defaults are returned without writing anything.
        if (!File.Exists(path)) return new ExtensionSettings("https://remote.test.example:8443",
            "", 3389, false, "", false, true, "");
        // Reparse points and files over 32768 bytes are refused.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
            new FileInfo(path).Length > 32 * 1024) throw new InvalidDataException("InvalidSettingsFile");
        return JsonSerializer.Deserialize<ExtensionSettings>(File.ReadAllBytes(path),
            ExtensionProtocol.Json) ?? throw new InvalidDataException("InvalidSettingsFile");
    }
    public void Save(ExtensionSettings settings)
    {
        settings.Validate();
        ServiceStorage.ValidateDirectory(_directory);
        var path = Path.Combine(_directory, "settings.json");
        // The temporary file sits in the same directory so that the move stays on one volume.
        var temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, settings, ExtensionProtocol.Json);
                stream.Flush(true);
            }
            // Overwriting replaces any existing settings.json in one step.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
