using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Ctrl+Alt+Del on the host through SendSAS, as far as the machine's SoftwareSASGeneration policy
/// allows it: a service (system account) needs policy 1 or 3, a user process with UI access 2 or 3.
/// A probe (send false) only reports whether a request could be made.
/// </summary>
internal static class SecureAttentionService
{
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const int TokenUiAccess = 26;
    private static readonly SecurityIdentifier TrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public static Task<SecureAttentionStatus> CallAsync(bool send, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var identity = WindowsIdentity.GetCurrent();
        var policy = SoftwareSasGeneration();
        var permitted = identity.IsSystem ? policy is 1 or 3 : policy is 2 or 3 && HasUiAccess(identity);
        if (!permitted) return Task.FromResult(SecureAttentionStatus.PolicyDenied);
        if (!send) return Task.FromResult(SecureAttentionStatus.Available);
        SendSAS(!identity.IsSystem);
        return Task.FromResult(SecureAttentionStatus.Requested);
    }

    /// <summary>
    /// The pre-logon service's form: only for the console session it serves.
    /// </summary>
    public static SecureAttentionStatus PrelogonSas(bool send, uint session, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (WTSGetActiveConsoleSessionId() != session) return SecureAttentionStatus.Unavailable;
        if (SoftwareSasGeneration() is not (1 or 3)) return SecureAttentionStatus.PolicyDenied;
        if (!send) return SecureAttentionStatus.Available;
        SendSAS(false);
        return SecureAttentionStatus.Requested;
    }

    /// <summary>
    /// True when only the system account, administrators and the installer service own the file
    /// and may change it; a missing or unreadable file is not protected.
    /// </summary>
    public static bool ProtectedImage(string path)
    {
        try
        {
            var security = new FileInfo(path).GetAccessControl();
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner)) return false;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                    && !Trusted((SecurityIdentifier)rule.IdentityReference)) return false;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool Trusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid == TrustedInstaller;

    private static int SoftwareSasGeneration()
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        return key?.GetValue("SoftwareSASGeneration") is int value ? value : 0;
    }

    private static bool HasUiAccess(WindowsIdentity identity) =>
        GetTokenInformation(identity.Token, TokenUiAccess, out var uiAccess, sizeof(int), out _) && uiAccess != 0;

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);
}
