using System.ServiceProcess;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's starts of its pre-logon parts; Program.Main hands its arguments here first.
/// --prelogon-service: the Windows service SolvoVexPrelogon (LocalSystem, this image) running
/// the coordinator and the provisioning pipe. --desktop-bridge-agent NAME: a bridge agent on a
/// session's sign-in desktop, started by that service with the name of its pipe.
/// </summary>
internal static class DotNetPrelogonStartup
{
    internal const string ServiceSwitch = "--prelogon-service";

    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args is [DotNetDesktopBridgeAgentProcess.Switch, var pipe])
        {
            exitCode = DotNetDesktopBridgeServer.RunAgentAsync(pipe, CancellationToken.None).GetAwaiter().GetResult();
            return true;
        }
        if (args is not [ServiceSwitch]) return false;
        using var service = new Service();
        ServiceBase.Run(service);
        exitCode = service.ExitCode;
        return true;
    }

    private sealed class Service : ServiceBase
    {
        private readonly CancellationTokenSource _stop = new();
        private DotNetPrelogonCoordinator? _coordinator;
        private Task? _coordination, _provisioning;

        internal Service() => ServiceName = DotNetDesktopBridgeWindows.ServiceName;

        protected override void OnStart(string[] args)
        {
            DotNetDesktopBridgeWindows.EnsureSystem();
            // The installation's owner and this image's signed digest bind both parts.
            var trust = DotNetDesktopBridgeTrust.Load();
            _coordinator = new DotNetPrelogonCoordinator(trust);
            _coordination = _coordinator.RunAsync(_stop.Token);
            _provisioning = DotNetPrelogonProvisioning.ServeAsync(trust, _coordinator, _stop.Token);
            // A part that ends without a stop request ends the service as failed.
            _ = Task.WhenAny(_coordination, _provisioning).ContinueWith(_ =>
            {
                if (_stop.IsCancellationRequested) return;
                ExitCode = 1066;
                Stop();
            }, TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            _stop.Cancel();
            try { Task.WhenAll(_coordination ?? Task.CompletedTask, _provisioning ?? Task.CompletedTask).Wait(TimeSpan.FromSeconds(15)); }
            catch (AggregateException) { }
            try { _coordinator?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(15)); }
            catch (AggregateException) { }
        }
    }
}
