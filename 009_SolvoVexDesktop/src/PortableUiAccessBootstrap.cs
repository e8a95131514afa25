using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's uiAccess state (its signed, protected installation may drive the sign-in and UAC
/// desktops) and the arguments it hands to an elevated copy of itself.
/// </summary>
internal static class PortableUiAccessBootstrap
{
    /// <summary>
    /// Whether this process's token carries UI access.
    /// </summary>
    internal static bool IsUiAccessEnabled
    {
        get
        {
            if (!OpenProcessToken(GetCurrentProcess(), 0x0008, out var token)) return false;
            using (token) return GetTokenInformation(token, 26, out var access, sizeof(uint), out _) && access != 0;
        }
    }

    /// <summary>
    /// Only switches ("--name" or "--name=value") without spaces, quotes or control characters go
    /// to an elevated process.
    /// </summary>
    internal static IReadOnlyList<string> ValidateAgentArguments(IEnumerable<string> arguments)
    {
        var list = arguments.ToArray();
        if (list.Any(argument => argument is null || !argument.StartsWith("--", StringComparison.Ordinal)
                || argument.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '"')))
            throw new ArgumentException("Invalid agent argument.", nameof(arguments));
        return list;
    }

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int infoClass, out uint value, int size, out int returned);
}
