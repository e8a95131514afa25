using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SolvoVex.Desktop;

/// <summary>
/// The Windows checks of the desktop bridge and the pre-logon service: who runs this process,
/// which process is at the other end of a pipe, and whether that process is still the one that was
/// checked (same pid, same creation time, same image, same account and session).
/// </summary>
internal static class DotNetDesktopBridgeWindows
{
    /// <summary>
    /// The Windows service that runs this image with --prelogon-service as LocalSystem.
    /// </summary>
    internal const string ServiceName = "SolvoVexPrelogon";
    private const uint ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000, TokenQuery = 0x0008;

    internal static void Require(bool condition)
    {
        if (!condition) throw new UnauthorizedAccessException("Desktop bridge check failed.");
    }

    /// <summary>
    /// For the result of a Win32 call that sets the last error.
    /// </summary>
    internal static void Check(bool succeeded)
    {
        if (!succeeded) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    internal static string Image => Path.GetFullPath(Environment.ProcessPath ?? throw new InvalidOperationException("No process image."));

    internal static void EnsureSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!identity.IsSystem) throw new UnauthorizedAccessException("The pre-logon service runs as LocalSystem only.");
    }

    /// <summary>
    /// uint.MaxValue while no session is attached to the console.
    /// </summary>
    internal static uint ConsoleSession => WTSGetActiveConsoleSessionId();

    /// <summary>
    /// One instance, created by this process only, open to SYSTEM and the installation's owner.
    /// </summary>
    internal static NamedPipeServerStream Pipe(string name, string ownerSid)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(ownerSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    internal static uint ClientPid(NamedPipeServerStream pipe)
    {
        Check(GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid));
        return pid;
    }

    internal static uint ServerPid(NamedPipeClientStream pipe)
    {
        Check(GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid));
        return pid;
    }

    /// <summary>
    /// The pid of the running pre-logon service, from the service control manager.
    /// </summary>
    internal static uint ServicePid()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        Check(manager != 0);
        try
        {
            var service = OpenService(manager, ServiceName, 0x0004);
            Check(service != 0);
            try
            {
                var status = new ServiceStatusProcess();
                Check(QueryServiceStatusEx(service, 0, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _));
                Require(status.CurrentState == 4 && status.ProcessId != 0);
                return status.ProcessId;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    internal static SafeProcessHandle Process(uint pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, pid);
        if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastPInvokeError()); }
        return handle;
    }

    internal static uint Session(SafeProcessHandle process)
    {
        Check(ProcessIdToSessionId(GetProcessId(process), out var session));
        return session;
    }

    internal static long Created(SafeProcessHandle process)
    {
        Check(GetProcessTimes(process, out var created, out _, out _, out _));
        return created;
    }

    /// <summary>
    /// The installation owner's process running the given image in its session.
    /// </summary>
    internal static bool UserPermitted(SafeProcessHandle process, uint pid, long created, string image, string ownerSid, uint session)
    {
        try { return Same(process, pid, created, image) && Session(process) == session && session != 0 && User(process) == ownerSid; }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>
    /// The service's process: this image in session 0. The caller has matched the pid with the
    /// service control manager, which runs the service as LocalSystem.
    /// </summary>
    internal static bool SystemPermitted(SafeProcessHandle process, uint pid, long created, string image)
    {
        try { return Same(process, pid, created, image) && Session(process) == 0; }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>
    /// The pipe's client must present the owner's identity (the client connects allowing
    /// impersonation), the same account that runs the checked process.
    /// </summary>
    internal static void AuthenticatePipe(NamedPipeServerStream pipe, SafeProcessHandle process, string ownerSid)
    {
        string? client = null;
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            client = identity.ImpersonationLevel >= TokenImpersonationLevel.Impersonation ? identity.User?.Value : null;
        });
        Require(client == ownerSid && User(process) == ownerSid);
    }

    /// <summary>
    /// Still alive, still the same pid and creation time, and running exactly this image.
    /// </summary>
    private static bool Same(SafeProcessHandle process, uint pid, long created, string image)
    {
        if (WaitForSingleObject(process, 0) != 0x102 || GetProcessId(process) != pid || Created(process) != created) return false;
        var buffer = new char[32_768];
        var length = buffer.Length;
        Check(QueryFullProcessImageName(process, 0, buffer, ref length));
        return string.Equals(Path.GetFullPath(new string(buffer, 0, length)), Path.GetFullPath(image), StringComparison.OrdinalIgnoreCase);
    }

    private static string? User(SafeProcessHandle process)
    {
        Check(OpenProcessToken(process, TokenQuery, out var token));
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            return identity.User?.Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetProcessId(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ProcessIdToSessionId(uint pid, out uint session);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, char[] name, ref int size);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(nint service, int level, ref ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(nint handle);
}

internal static class DotNetPrelogonWindows
{
    /// <summary>
    /// True while the session exists and nobody is signed in to it (its sign-in screen shows).
    /// </summary>
    internal static bool LoggedOff(uint session)
    {
        if (!WTSQuerySessionInformation(0, session, 5, out var buffer, out var bytes)) return false;
        try { return bytes <= 2 || string.IsNullOrEmpty(Marshal.PtrToStringUni(buffer)); }
        finally { WTSFreeMemory(buffer); }
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint server, uint session, int infoClass, out nint buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
}
