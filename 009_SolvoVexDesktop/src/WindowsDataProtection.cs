using System.Security.Cryptography;

namespace SolvoVex.Desktop;

/// <summary>
/// DPAPI in the current user's scope: what one user (or SYSTEM, for the service's stores) protects,
/// only that account on this machine can read back.
/// </summary>
public static class WindowsDataProtection
{
    public static byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] protectedBytes) =>
        ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
}
