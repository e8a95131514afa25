using System.ServiceProcess;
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

/// <summary>Unavailable: the service manager could not be asked; otherwise the service's state.</summary>
internal enum ManagerServiceState
{
    Unavailable, NotInstalled, Stopped, StartPending, StopPending, Running, ContinuePending, PausePending, Paused
}

internal static class ManagerServiceControl
{
    /// <summary>Asks the service control manager about the extension service; never throws.</summary>
    internal static ManagerServiceState ReadState()
    {
        if (!OperatingSystem.IsWindows()) return ManagerServiceState.Unavailable;
        try
        {
            using var service = new ServiceController(ExtensionProtocol.ServiceName);
            return Enum.Parse<ManagerServiceState>(service.Status.ToString());
        }
        catch (InvalidOperationException exception) when (exception.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
        {
            return ManagerServiceState.NotInstalled;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or ArgumentException)
        {
            return ManagerServiceState.Unavailable;
        }
    }
}
