namespace SolvoVex.Desktop;

/// <summary>
/// The signed-in host's way to a bridge: through the pre-logon service of this installation
/// (DotNetPrelogonClient's checks, on the service's bridge pipe, UacBridgeLauncher).
/// </summary>
internal sealed partial class DotNetDesktopBridgeClient
{
    /// <summary>
    /// True when a bridge can be opened now (the pre-logon service of this installation answers).
    /// </summary>
    internal static async Task<bool> ProbeAsync(CancellationToken ct)
    {
        try { await (await ConnectAsync(1, false, ct).ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false); return true; }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            DotNetDesktopBridgeDiagnostics.Failure(88, ex);
            return false;
        }
    }

    /// <summary>
    /// A bridge through the pre-logon service of this installation, checked as
    /// DotNetPrelogonClient checks it.
    /// </summary>
    internal static async Task<DotNetDesktopBridgeClient> ConnectAsync(ulong epoch, bool control, CancellationToken ct)
    {
        var pipe = await DotNetPrelogonClient.Connect(ct, UacBridgeLauncher.PipeName).ConfigureAwait(false);
        try { return await OpenAsync(pipe, epoch, control, ct).ConfigureAwait(false); }
        catch { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
    }
}
