using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SolvoVex.Desktop;

/// <summary>
/// One sharing host per Windows session, in whichever process it runs: the lock
/// host-session-{session}.lock in the profile folder (the file ProfileProcessOwner.PreviousHostBusy
/// reads), with the holder's process and window published beside it.
/// </summary>
internal sealed class HostInstanceLease : IDisposable
{
    private const int ActivateMessage = 0x804A;
    private readonly InterprocessFileLock _lease;

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint pid);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    private HostInstanceLease(InterprocessFileLock lease) => _lease = lease;

    private static string LockPath
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), $"host-session-{process.SessionId}");
        }
    }

    internal static bool TryAcquire([NotNullWhen(true)] out HostInstanceLease? lease)
    {
        lease = InterprocessFileLock.TryAcquire(LockPath, out var held) ? new HostInstanceLease(held!) : null;
        return lease is not null;
    }

    internal void SetWindowHandle(nint window) =>
        _lease.WriteOwnerInfo(JsonSerializer.Serialize(new Owner(Environment.ProcessId, window.ToInt64())));

    /// <summary>Asks the holder's window to come forward (the message its WndProc restores on).</summary>
    internal static bool TryActivateExisting()
    {
        try
        {
            var owner = JsonSerializer.Deserialize<Owner>(File.ReadAllText(LockPath + ".owner"));
            if (owner is null || owner.Window == 0) return false;
            var window = new nint(owner.Window);
            // A stale handle must still belong to the recorded process.
            if (GetWindowThreadProcessId(window, out var pid) == 0 || pid != owner.Pid) return false;
            AllowSetForegroundWindow(pid);
            return PostMessage(window, ActivateMessage, nint.Zero, nint.Zero);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    public void Dispose() => _lease.Dispose();

    private sealed record Owner(int Pid, long Window);
}
