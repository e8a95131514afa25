using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's persistent device identity: a non-exportable RSA-3072 key in the TPM's provider,
/// or in the Windows software provider where no TPM is available, and its metadata in the local
/// SolvoVex folder (device-identity.json). The key's public half and fingerprint are what an
/// unattended profile and the broker bind a fixed locator to.
/// </summary>
internal sealed class PersistentDeviceIdentityStore
{
    private const string KeyPrefix = "SolvoVex.Device.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "device-identity.json");

    /// <summary>
    /// The stored identity, checked against its key. Without one, requireExisting refuses, and
    /// otherwise a new identity is made (and stored when activate is set).
    /// </summary>
    internal PersistentDeviceIdentityMetadata LoadOrCreate(bool requireExisting, bool activate)
    {
        if (File.Exists(_path))
        {
            var stored = JsonSerializer.Deserialize<PersistentDeviceIdentityMetadata>(File.ReadAllBytes(_path), Json)
                ?? throw new InvalidDataException("Invalid device identity.");
            using (OpenPrivateKey(stored)) return stored;
        }
        if (requireExisting) throw new CryptographicException("The device identity is missing.");
        var created = Create();
        if (activate) Save(created);
        return created;
    }

    /// <summary>
    /// A new key and identity take the place of the stored one; the old key is deleted once the
    /// new identity is stored.
    /// </summary>
    internal PersistentDeviceIdentityMetadata CreateReplacement()
    {
        PersistentDeviceIdentityMetadata? previous = null;
        try { previous = LoadOrCreate(true, false); }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or JsonException or IOException) { }
        var created = Create();
        Save(created);
        if (previous is not null && previous.KeyName != created.KeyName)
        {
            try { Keys(previous).Delete(previous.KeyName); }
            catch (CryptographicException) { }
        }
        return created;
    }

    /// <summary>
    /// A profile that names a device key must name this identity's.
    /// </summary>
    internal static void ValidateProfileBinding(UnattendedAccessProfile profile, PersistentDeviceIdentityMetadata identity)
    {
        if (profile.DeviceKeyFingerprint is { } fingerprint
            && !string.Equals(fingerprint, identity.PublicKeyFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The unattended profile belongs to another device key.");
    }

    /// <summary>
    /// The device's answer to a broker registration challenge for the locator.
    /// </summary>
    internal PersistentDeviceLeaseProof CreateLeaseProof(PersistentDeviceIdentityMetadata identity, string locator,
        PersistentDeviceRegistrationChallengeResponse challenge)
    {
        using var key = OpenPrivateKey(identity);
        return new PersistentDeviceLeaseProof(locator, identity.PublicKeySpki, challenge.ChallengeId, challenge.ChallengeNonce,
            UnattendedAccessCrypto.SignDeviceRegistration(key, locator, identity.PublicKeySpki, challenge.ChallengeId, challenge.ChallengeNonce));
    }

    /// <summary>
    /// The identity's key, which must still be the key the identity describes.
    /// </summary>
    internal RSA OpenPrivateKey(PersistentDeviceIdentityMetadata identity)
    {
        var key = Keys(identity).Open(identity.KeyName);
        if (Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) == identity.PublicKeySpki) return key;
        key.Dispose();
        throw new CryptographicException(UiLanguage.Text("identity.tpmRequired"));
    }

    private static WindowsDeviceKeys Keys(PersistentDeviceIdentityMetadata identity) =>
        identity.Version != 1 || identity.ProtectedPrivateKeyFile is not null ? throw new InvalidDataException("Unsupported device identity.")
        : identity.HardwareBacked ? new TpmDeviceKeys()
        : identity.Provider == CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider ? new SoftwareDeviceKeys()
        : throw new InvalidDataException("Unsupported device key provider.");

    /// <summary>
    /// The TPM first; the software provider where the TPM cannot make the key.
    /// </summary>
    private static PersistentDeviceIdentityMetadata Create()
    {
        var name = KeyPrefix + Guid.NewGuid().ToString("N");
        WindowsDeviceKeys keys = new TpmDeviceKeys();
        RSA key;
        try { key = keys.Create(name); }
        catch (CryptographicException) { keys = new SoftwareDeviceKeys(); key = keys.Create(name); }
        using (key)
        {
            var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            var provider = keys is TpmDeviceKeys ? CngProvider.MicrosoftPlatformCryptoProvider : CngProvider.MicrosoftSoftwareKeyStorageProvider;
            return new PersistentDeviceIdentityMetadata(name, provider.Provider, spki, HostServiceDelegationCrypto.PublicKeyFingerprint(spki));
        }
    }

    private void Save(PersistentDeviceIdentityMetadata identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        UnattendedAccessProfileStore.WriteAtomically(_path, JsonSerializer.SerializeToUtf8Bytes(identity, Json));
    }
}
