/*
 * Hosts a delegate as a Win32 service through the advapi32 dispatcher. Run stores the delegate and
 * blocks in StartServiceCtrlDispatcher. The service control manager then calls ServiceMain on a
 * dispatcher thread, which registers Control, reports start-pending, starts the delegate with the
 * shared stop token and reports running. Control answers stop and shutdown by reporting
 * stop-pending and cancelling through the stop signal. ServiceMain then waits for both the
 * delegate and the cancellation before reporting stopped with an exit code.
 */
using System.Runtime.InteropServices;
using SolvoVex.RdpExtension.Core;
namespace SolvoVex.RdpExtension.Windows;
internal static class ServiceDispatcher
{
    private static Func<CancellationToken,Task>? _run; private static nint _handle;
    /// <summary>
    /// The second, empty entry ends the table, which the API needs. If the call fails, the Win32
    /// error code becomes the process exit code.
    /// </summary>
    public static int Run(Func<CancellationToken,Task> run) { _run = run; var entries = new[] { new Entry { Name = ExtensionProtocol.ServiceName, Main = MainDelegate }, new Entry() }; return StartServiceCtrlDispatcher(entries) ? 0 : Marshal.GetLastWin32Error(); }
    private static readonly CancellationTokenSource Stop = new();
    private static readonly ServiceStopSignal StopSignal = new(Stop);
    private static void ServiceMain(int argc, nint argv)
    {
        _handle = RegisterServiceCtrlHandler(ExtensionProtocol.ServiceName, ControlDelegate); if (_handle == IntPtr.Zero) return;
        ExtensionDiagnostics.Current.WriteStartup(typeof(ServiceDispatcher).Assembly.GetName().Version, Environment.ProcessId); Report(2);
        uint exitError = 0;
        try
        {
            var task = _run!.Invoke(Stop.Token);
            // A body that faulted synchronously is rethrown here, so the service never reports
            // running in that case.
            if (task.IsFaulted) task.GetAwaiter().GetResult();
            Report(4); ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ServiceReady);
            // A body that returns without a stop request counts as a failure. 1066 is
            // ERROR_SERVICE_SPECIFIC_ERROR, and Report pairs it with specific error 1.
            task.GetAwaiter().GetResult(); if (!Stop.IsCancellationRequested) exitError = 1066;
        }
        catch (OperationCanceledException) when (Stop.IsCancellationRequested) { }
        catch (Exception exception) { exitError = 1066; ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ServiceFailed, exception: exception); }
        finally
        {
            // Waits for the cancellation started by Request to finish its callbacks. Without a
            // stop request this is an already completed task.
            try { StopSignal.Completion.GetAwaiter().GetResult(); }
            catch (Exception exception) { exitError = 1066; ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ServiceFailed, exception: exception); }
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ServiceStopped); Report(1, exitError);
        }
    }
    private static void Control(uint control) { if (control is 1 or 5) { ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.ServiceStopping); Report(3); StopSignal.Request(); } }
    /// <summary>
    /// Reports an own-process service (0x10) and accepts stop and shutdown (5) only while running.
    /// Start-pending and stop-pending get a 15 second wait hint, and Checkpoint stays 0.
    /// </summary>
    private static void Report(uint state,uint error=0) { var status = new Status{Type=0x10,State=state,Controls=state==4?5u:0,Error=error,SpecificError=error!=0?1u:0,WaitHint=state is 2 or 3 ?15000u:0}; SetServiceStatus(_handle,ref status); }
    /// <summary>
    /// The delegates live in static fields, so the native function pointers stay valid for as long
    /// as the dispatcher may call them.
    /// </summary>
    private static readonly MainCallback MainDelegate = ServiceMain; private static readonly ControlCallback ControlDelegate = Control;
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void ControlCallback(uint control);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct Entry { public string? Name; public MainCallback Main; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void MainCallback(int argc, nint argv);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool StartServiceCtrlDispatcher(Entry[] entries);
    [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern nint RegisterServiceCtrlHandler(string name, ControlCallback callback);
    [DllImport("advapi32.dll",SetLastError=true)] private static extern bool SetServiceStatus(nint handle,ref Status status);
    private struct Status { public uint Type,State,Controls,Error,SpecificError,Checkpoint,WaitHint; }
}
