/*
 * Keeps one encrypted prelogon state file and named CNG machine keys, both confined to the local
 * system account. Save validates a state, creates the folder with a SYSTEM-only protected ACL if
 * it is absent, and writes data-protected JSON atomically. Load reverses this, rechecking the
 * folder and file ACLs, the size, decryption and validation, then applies a local stop file that
 * can force Enabled to false. OpenKey creates or opens a 3072-bit non-exportable RSA machine key
 * and rejects any key whose descriptor fails KeyAcl. Plaintext and ciphertext buffers are zeroed
 * after use.
 */
using System.Buffers.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using JetUpdater;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

// Protects the machine-scoped RSA key and confines ciphertext to its owner.
internal sealed class DotNetPrelogonStore {
    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    // Owner, group and DACL security information flags.
    private const CngPropertyOptions SecurityInformation = (CngPropertyOptions)7;
    private readonly string _directory;
    private readonly string _file;
    private readonly string _owner;
    internal DotNetPrelogonStore(string image, string owner) {
        // For an image at C:\App\x.exe the folder is C:\App.update\prelogon, because the suffix is
        // appended to the directory name rather than combined as a child path.
        _directory = Path.GetDirectoryName(image)! + ".update\\prelogon";
        _file = Path.Combine(_directory, "state.bin");
        _owner = owner;
    }
    /// <summary>
    /// True only for a protected DACL owned by SYSTEM that holds exactly one explicit,
    /// non-inherited Allow FullControl rule for SYSTEM; any extra or inherited rule fails.
    /// </summary>
    internal static bool SystemOnly(FileSystemSecurity security) {
        FileSystemAccessRule[] rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
        return security.AreAccessRulesProtected && security.GetOwner(typeof(SecurityIdentifier))?.Equals(SystemSid) is true &&
            rules is [{} rule] && rule.IdentityReference.Equals(SystemSid) && rule.AccessControlType == AccessControlType.Allow &&
            rule.FileSystemRights == FileSystemRights.FullControl && !rule.IsInherited;
    }
    private void CheckDirectory() {
        ReleaseSecurity.RejectLinks(_directory);
        // Load and Save both call this only when the folder exists.
        if (!SystemOnly(new DirectoryInfo(_directory).GetAccessControl())) throw new UnauthorizedAccessException("Prelogon state ACL rejected.");
    }
    internal DotNetPrelogonState? Load() {
        DotNetDesktopBridgeWindows.EnsureSystem();
        // A missing folder or file means nothing has been saved, so the result is null rather than
        // an error.
        if (!Directory.Exists(_directory)) return null;
        CheckDirectory();
        ReleaseSecurity.RejectLinks(_file);
        if (!File.Exists(_file)) return null;
        FileSecurity acl = new FileInfo(_file).GetAccessControl();
        FileSystemAccessRule[] rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToArray();
        // This file check is looser than SystemOnly: it needs SYSTEM as owner and one SYSTEM
        // FullControl Allow rule, but does not require protection or a non-inherited rule.
        if (acl.GetOwner(typeof(SecurityIdentifier))?.Equals(SystemSid) != true || rules.Length != 1 ||
                rules.Any(r=>!r.IdentityReference.Equals(SystemSid)||r.AccessControlType!=AccessControlType.Allow||r.FileSystemRights!=FileSystemRights.FullControl))
            throw new UnauthorizedAccessException("Prelogon file ACL rejected.");
        using FileStream stream = new(_file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Limits the read to 1 through 65,536 bytes, so the int cast below cannot overflow.
        if (stream.Length <= 0 || stream.Length > 65_536) throw new InvalidDataException("Prelogon state bounds.");
        byte[] encrypted = new byte[(int)stream.Length];
        stream.ReadExactly(encrypted);
        byte[] json = WindowsDataProtection.Unprotect(encrypted);
        try {
            DotNetPrelogonState state = JsonSerializer.Deserialize<DotNetPrelogonState>(json, ReleaseSecurity.Json)
                ?? throw new InvalidDataException();
            state.Validate(_owner, DateTimeOffset.UtcNow);
            // The stop file sits beside the prelogon folder, for example
            // C:\App.update\prelogon-stop.json; a matching proof yields a copy with Enabled false
            // and leaves the stored file unchanged.
            return LocallyRevoked(state, Path.Combine(Path.GetDirectoryName(_directory)!, "prelogon-stop.json"))
                ? state with { Enabled = false } : state;
        } finally {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }
    internal void Save(DotNetPrelogonState state) {
        DotNetDesktopBridgeWindows.EnsureSystem();
        // Validation runs first, so an invalid state never creates the folder or reaches disk.
        state.Validate(_owner, DateTimeOffset.UtcNow);
        ReleaseSecurity.RejectLinks(_directory);
        if (!Directory.Exists(_directory)) {
            DirectorySecurity security = new();
            security.SetOwner(SystemSid);
            // Protection without kept inherited rules leaves only the SYSTEM rule added next,
            // which passes down to subfolders and files such as state.bin.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(_directory).Create(security);
        }
        // The folder is rechecked even right after creation, which also rejects a folder that
        // already existed with other permissions.
        CheckDirectory();
        ReleaseSecurity.RejectLinks(_file);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state, ReleaseSecurity.Json);
        try {
            byte[] protectedBytes = WindowsDataProtection.Protect(json);
            try { UnattendedAccessProfileStore.WriteAtomically(_file, protectedBytes); }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        } finally { CryptographicOperations.ZeroMemory(json); }
    }
    /// <summary>
    /// Accepts a binary descriptor only when the owner and group are SYSTEM, the DACL is protected,
    /// and it holds one flagless SYSTEM Allow ACE whose mask is one of three accepted values.
    /// </summary>
    internal static bool KeyAcl(byte[] bytes) {
        RawSecurityDescriptor descriptor = new(bytes, 0);
        if (descriptor.Owner?.Equals(SystemSid) is not true || descriptor.Group?.Equals(SystemSid) is not true ||
                !descriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclProtected)) return false;
        RawAcl? discretionary = descriptor.DiscretionaryAcl;
        return discretionary is { Count: 1 } && discretionary[0] is CommonAce ace && ace.SecurityIdentifier.Equals(SystemSid) &&
            ace.AceQualifier == AceQualifier.AccessAllowed && ace.AceFlags == AceFlags.None &&
            (uint)ace.AccessMask is 0x001F01FF or 0x10000000 or 0xD01F01FF;
    }
    internal static RSA OpenKey(string name, bool create = false) {
        DotNetDesktopBridgeWindows.EnsureSystem();
        if (!name.StartsWith(DotNetPrelogonState.KeyPrefix, StringComparison.Ordinal) || name.Length != DotNetPrelogonState.KeyPrefix.Length + 32)
            throw new CryptographicException("Invalid service key name.");
        CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        CngKey key;
        if (create) {
            CngKeyCreationParameters parameters = new() {
                Provider = provider, ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Decryption | CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey
            };
            RawSecurityDescriptor systemAcl = new("O:SYG:SYD:P(A;;GA;;;SY)");
            byte[] systemAclBytes = new byte[systemAcl.BinaryLength];
            systemAcl.GetBinaryForm(systemAclBytes, 0);
            // The descriptor is persisted with the owner, group and DACL flags so that KeyAcl can
            // read it back below.
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            parameters.Parameters.Add(new CngProperty("Security Descr", systemAclBytes,
                CngPropertyOptions.Persist | SecurityInformation));
            key = CngKey.Create(CngAlgorithm.Rsa, name, parameters);
        } else {
            key = CngKey.Open(name, provider, CngKeyOpenOptions.MachineKey | CngKeyOpenOptions.Silent);
        }
        using (key) {
            try {
                // These checks apply to opened keys as well as created ones, so an existing key
                // with another size, export policy or descriptor is rejected.
                if (!key.IsMachineKey || key.ExportPolicy != CngExportPolicies.None || key.KeySize != 3072
                        || !KeyAcl(key.GetProperty("Security Descr", SecurityInformation).GetValue()
                            ?? throw new CryptographicException()))
                    throw new CryptographicException("Prelogon key protection rejected.");
                return new RSACng(key);
            } catch {
                // Only a key created by this call is deleted on failure; an opened key that fails
                // the checks stays in place.
                if (create) key.Delete();
                throw;
            }
        }
    }
    /// <summary>
    /// The key is opened through OpenKey, so the same protection checks run before it is deleted.
    /// </summary>
    internal static void DeleteKey(string name) { using RSA key = OpenKey(name); ((RSACng)key).Key.Delete(); }
    internal static bool LocallyRevoked(DotNetPrelogonState state, string path) {
        ReleaseSecurity.RejectLinks(path);
        if (!File.Exists(path)) return false;
        // A stop file that fails ProtectedImage or is outside 1 to 32,768 bytes makes Load throw
        // rather than be ignored.
        if (!SecureAttentionService.ProtectedImage(path) || new FileInfo(path).Length is <= 0 or > 32_768)
            throw new UnauthorizedAccessException("Unprotected local revocation.");
        HostServiceRevocationProof proof = JsonSerializer.Deserialize<HostServiceRevocationProof>(File.ReadAllBytes(path),
            ReleaseSecurity.Json) ?? throw new InvalidDataException();
        return RevokedBy(state, proof);
    }
    internal static bool RevokedBy(DotNetPrelogonState state, HostServiceRevocationProof proof) {
        // A proof for another generation, root key or locator is not an error; it simply means the
        // state is not revoked.
        if (proof.Generation != state.Generation || proof.RootKeyFingerprint != state.Certificate.Payload.RootKeyFingerprint ||
                proof.HostLocator != state.Locator)
            return false;
        // A proof that matches this binding but fails verification throws, which blocks Load; the
        // purpose is "local-stop" and the nonce comes from the proof itself.
        if (!HostServiceDelegationCrypto.VerifyRevocation(proof, state.RootSpki, state.Locator, state.Authority,
                    state.Generation, HostServiceDelegationCrypto.CertificateDigest(state.Certificate), "local-stop",
                    proof.ChallengeNonce))
            throw new CryptographicException("Local revocation signature rejected.");
        return true;
    }
}
