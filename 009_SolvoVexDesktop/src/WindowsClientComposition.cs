using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's platform: the Windows network platform it shares with the RDP extension service,
/// plus the desktop's local-path rule.
/// </summary>
internal sealed class WindowsClientNetworkPlatform :
    WindowsNetworkPlatform,
    IClientFilePlatform
{
    public string ValidateLocalPath(string path) =>
        FileSystemSessionService.ValidateLocalPath(path);
}

internal static class WindowsClientComposition
{
    /// <summary>
    /// Runs on module load before other code in this assembly, so the core sees the Windows
    /// platform and diagnostic sinks before its first use.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        var network = new WindowsClientNetworkPlatform();
        ClientPlatform.ConfigureNetwork(network);
        ClientPlatform.Files = network;
        CoreDiagnostics.Sink = (level, component, name, fields) =>
        {
            // Only the exact level "warning" maps to a warning. Every other level, including
            // unknown ones, is logged as an event.
            if (level == "warning")
                ClientDiagnostics.Warning(component, name, fields);
            else
                ClientDiagnostics.Event(component, name, fields);
        };
        CoreDiagnostics.ExceptionSink = ClientDiagnostics.Exception;
    }
}
