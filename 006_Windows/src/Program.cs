/*
 * Picks one of four modes from the command line: verify or commit an update package folder, relay
 * an update-control request, or run as the Windows service. The package modes print a fixed marker
 * and return 0 on success or 2 on any exception. Any other arguments, or any non-Windows host,
 * exit with 2 unless the argument is exactly --service. In service mode the diagnostics sinks are
 * wired first, and then the service body builds a controller, initializes it and serves the pipe
 * until the stop token ends it.
 */
using SolvoVex.Client.Core;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;
using System.Text.Json;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The list pattern matches exactly two arguments, and the flag must come first.
        if (args is [_, var packageRoot] && args[0] == "--verify-update-package")
        {
            try { ExtensionPackageTrust.VerifyFolder(packageRoot); Console.WriteLine("PACKAGE_TRUST_OK"); return 0; }
            catch { Console.Error.WriteLine("PACKAGE_TRUST_REJECTED"); return 2; }
        }
        if (args is [_, var commitRoot] && args[0] == "--commit-update-package")
        {
            try { ExtensionPackageTrust.CommitFolder(commitRoot); Console.WriteLine("PACKAGE_RECEIPT_OK"); return 0; }
            catch { Console.Error.WriteLine("PACKAGE_RECEIPT_REJECTED"); return 2; }
        }
        if (OperatingSystem.IsWindows() && args is ["--update-control"])
            return await UpdateControl.RunAsync();
        if (!OperatingSystem.IsWindows() || args is not ["--service"])
        {
            Console.Error.WriteLine("SolvoVexRDPExtension: installed Windows service only (--service).");
            return 2;
        }
        // Keep SCM dispatcher off async/await before RegisterServiceCtrlHandler.
        CoreDiagnostics.Sink = ExtensionDiagnostics.Current.CoreEvent;
        CoreDiagnostics.ExceptionSink = ExtensionDiagnostics.Current.CoreException;
        return ServiceDispatcher.Run(async ct =>
        {
            ClientPlatform.ConfigureNetwork(new WindowsNetworkPlatform());
            var controller = new ExtensionController(new ProtectedSettingsStore(), new ManagedExtensionBackend(ct));
            try
            {
                await controller.InitializeAsync(ct);
                await new ExtensionPipeServer(controller).RunAsync(ct);
            }
            finally
            {
                // This runs even when initialization or the pipe server throws, so the controller
                // is disposed before the service task completes and the dispatcher reports
                // stopped.
                if (controller is not null) await controller.DisposeAsync();
            }
        });
    }
}
