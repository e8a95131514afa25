using System.ServiceProcess;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's starts of its pre-logon parts; Program.Main hands its arguments here first.
/// --prelogon-service: the Windows service SolvoVexPrelogon (LocalSystem, this image) running
/// the coordinator, the provisioning pipe and the signed-in host's bridge pipe. --desktop-bridge-agent
/// NAME: a bridge agent on a session's sign-in desktop, started by that service with the name of its pipe.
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
        /// <summary>
        /// The signed-in hosts' bridges: a session's ends when it signs off, and all while
        /// provisioning quiesces the service.
        /// </summary>
        private readonly DotNetDesktopBridgePolicy _bridges = new();
        private DotNetPrelogonCoordinator? _coordinator;
        private Task? _coordination, _provisioning, _bridging;

        internal Service()
        {
            ServiceName = DotNetDesktopBridgeWindows.ServiceName;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            DotNetDesktopBridgeWindows.EnsureSystem();
            // The installation's owner and this image's signed digest bind both parts.
            var trust = DotNetDesktopBridgeTrust.Load();
            _coordinator = new DotNetPrelogonCoordinator(trust);
            _coordination = _coordinator.RunAsync(_stop.Token);
            _provisioning = DotNetPrelogonProvisioning.ServeAsync(trust, _coordinator, _bridges, _stop.Token);
            _bridging = UacBridgeLauncher.ServeAsync(trust, _bridges, _stop.Token);
            // A part that ends without a stop request ends the service as failed.
            _ = Task.WhenAny(_coordination, _provisioning, _bridging).ContinueWith(_ =>
            {
                if (_stop.IsCancellationRequested) return;
                ExitCode = 1066;
                Stop();
            }, TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            _stop.Cancel();
            try
            {
                Task.WhenAll(_coordination ?? Task.CompletedTask, _provisioning ?? Task.CompletedTask, _bridging ?? Task.CompletedTask)
                    .Wait(TimeSpan.FromSeconds(15));
            }
            catch (AggregateException) { }
            try { _coordinator?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(15)); }
            catch (AggregateException) { }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff) _bridges.SessionChanged((uint)changeDescription.SessionId);
        }
    }
}
