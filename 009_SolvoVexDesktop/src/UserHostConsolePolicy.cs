using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolvoVex.Desktop;

/// <summary>
/// Whether this process's Windows session is connected (at the console or remotely) or has been
/// disconnected into the background, where a host must not keep the lease.
/// </summary>
internal sealed class UserHostConsolePolicy
{
    private const int ConnectState = 8;
    private const int Disconnected = 4;

    public UserHostConsoleState Observe()
    {
        var session = Process.GetCurrentProcess().SessionId;
        if (!WTSQuerySessionInformationW(0, session, ConnectState, out var buffer, out var bytes)) return UserHostConsoleState.Unknown;
        try
        {
            return bytes >= sizeof(int) && Marshal.ReadInt32(buffer) == Disconnected
                ? UserHostConsoleState.DisconnectedBackground
                : UserHostConsoleState.Console;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int session, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
}
