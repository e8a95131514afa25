using System.Runtime.InteropServices;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>The account sign-in the Manager may remember per broker origin.</summary>
internal sealed record EnrollmentCredentials(string Email, string Password);

/// <summary>
/// The enrollment steps named in codes such as "EnrollmentServiceConfigure:Timeout"; the last six
/// are the service's own stages.
/// </summary>
internal enum EnrollmentStage
{
    SignIn, AccountProfile, ServiceConfigure, ServiceEnroll, Pause, Identity, Profile, Challenge, Directory, RdpProvision, Activate
}

internal enum ManagerInstallMode { Install, Update }

/// <summary>
/// Unavailable: the service manager could not be asked; otherwise the service's state, numbered as
/// the service manager numbers it.
/// </summary>
internal enum ManagerServiceState
{
    Unavailable, Stopped, StartPending, StopPending, Running, ContinuePending, PausePending, Paused, NotInstalled
}

/// <summary>
/// The extension service at the service control manager (advapi32, as the service's own dispatcher
/// uses it; the installer runs from a copy of the Manager's top folder only).
/// </summary>
internal static class ManagerServiceControl
{
    private const uint Connect = 0x1, CreateService = 0x2, QueryStatus = 0x4, Start = 0x10, Stop = 0x20, Delete = 0x10000;

    /// <summary>Asks the service control manager about the extension service; never throws.</summary>
    internal static ManagerServiceState ReadState()
    {
        if (!OperatingSystem.IsWindows()) return ManagerServiceState.Unavailable;
        try
        {
            return (ManagerServiceState)Use(Connect, QueryStatus, State);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            return exception.NativeErrorCode == 1060 ? ManagerServiceState.NotInstalled : ManagerServiceState.Unavailable;
        }
    }

    /// <summary>Starts the service (or finds it running) and waits until it runs.</summary>
    internal static void StartService() => Use(Connect, Start | QueryStatus, service =>
    {
        // 1056: already running.
        if (State(service) != 4 && !StartServiceW(service, 0, 0) && Marshal.GetLastWin32Error() != 1056) throw new System.ComponentModel.Win32Exception();
        return Wait(service, 4);
    });

    /// <summary>Stops the service (or finds it stopped) and waits until it has stopped.</summary>
    internal static void StopService() => Use(Connect, Stop | QueryStatus, service =>
    {
        // 1062: not running.
        if (State(service) != 1 && !ControlService(service, 1, out _) && Marshal.GetLastWin32Error() != 1062) throw new System.ComponentModel.Win32Exception();
        return Wait(service, 1);
    });

    /// <summary>
    /// An automatically started own-process service under its virtual account, with the ImagePath
    /// and account ManagerUpdate.CheckInstalled expects.
    /// </summary>
    internal static void Register(string serviceExe)
    {
        var manager = OpenSCManagerW(null, null, Connect | CreateService);
        if (manager == 0) throw new System.ComponentModel.Win32Exception();
        try
        {
            var service = CreateServiceW(manager, ExtensionProtocol.ServiceName, "SolvoVex RDP Extension", QueryStatus | Start | Stop | Delete, 0x10, 2, 1,
                $"\"{serviceExe}\" --service", null, 0, null, @"NT SERVICE\" + ExtensionProtocol.ServiceName, null);
            if (service == 0) throw new System.ComponentModel.Win32Exception();
            CloseServiceHandle(service);
        }
        finally { CloseServiceHandle(manager); }
    }

    internal static void Remove() => Use(Connect, Delete, service => DeleteService(service) ? 0 : throw new System.ComponentModel.Win32Exception());

    private static int Use(uint managerAccess, uint serviceAccess, Func<nint, int> action)
    {
        var manager = OpenSCManagerW(null, null, managerAccess);
        if (manager == 0) throw new System.ComponentModel.Win32Exception();
        try
        {
            var service = OpenServiceW(manager, ExtensionProtocol.ServiceName, serviceAccess);
            if (service == 0) throw new System.ComponentModel.Win32Exception();
            try { return action(service); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    private static int State(nint service) =>
        QueryServiceStatus(service, out var status) ? status.CurrentState : throw new System.ComponentModel.Win32Exception();

    /// <summary>Polls for up to a minute; a service that ends up stopped while starting fails at once.</summary>
    private static int Wait(nint service, int state)
    {
        for (var deadline = Environment.TickCount64 + 60_000; Environment.TickCount64 < deadline; Thread.Sleep(250))
        {
            var current = State(service);
            if (current == state) return current;
            if (state == 4 && current == 1) throw new IOException("The service stopped while starting.");
        }
        throw new TimeoutException("The service did not reach its state in time.");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateServiceW(nint manager, string name, string displayName, uint access, uint type, uint start, uint error,
        string binaryPath, string? loadOrderGroup, nint tagId, string? dependencies, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceW(nint service, int arguments, nint vectors);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, int control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint service);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);
}
