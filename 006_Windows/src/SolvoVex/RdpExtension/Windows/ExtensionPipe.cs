using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// The service did not answer within the client's deadline. It is a cancellation, so enrollment
/// reports it as Timeout.
/// </summary>
public sealed class ExtensionPipeTimeoutException() : OperationCanceledException("The RDP extension service did not answer in time.");

/// <summary>
/// Serves one request per connection on a single pipe instance: read one framed request, answer
/// it, disconnect.
/// </summary>
internal sealed class ExtensionPipeServer(ExtensionController controller, string pipeName = ExtensionProtocol.PipeName)
{
    /// <summary>
    /// Stays below the client's deadline, so a slow command answers with a timeout code instead of
    /// a broken pipe.
    /// </summary>
    internal static readonly TimeSpan RequestLimit = TimeSpan.FromSeconds(75);

    internal async Task RunAsync(CancellationToken ct)
    {
        await using var pipe = Create();
        while (!ct.IsCancellationRequested)
        {
            await pipe.WaitForConnectionAsync(ct);
            try
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(RequestLimit);
                var request = await ExtensionProtocol.ReadAsync<ExtensionRequest>(pipe, limit.Token);
                var response = await controller.HandleAsync(request, limit.Token);
                await ExtensionProtocol.WriteAsync(pipe, response, limit.Token);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.PipeFailed, exception: exception);
            }
            finally
            {
                if (pipe.IsConnected) pipe.Disconnect();
            }
        }
    }

    private NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Only Administrators, SYSTEM and the service itself may open the pipe. FirstPipeInstance
        // makes the service fail rather than share a name another process created first.
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), ServiceStorage.ServiceSid })
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        security.SetOwner(ServiceStorage.ServiceSid);
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }
}

public static class ExtensionPipeClient
{
    /// <summary>
    /// Covers connecting, sending and the whole answer; longer than the server's request limit.
    /// </summary>
    internal static readonly TimeSpan Deadline = TimeSpan.FromSeconds(90);

    public static Task<ExtensionResponse> CallAsync(ExtensionRequest request, CancellationToken ct) =>
        CallAsync(request, ExtensionProtocol.PipeName, ct);

    internal static async Task<ExtensionResponse> CallAsync(ExtensionRequest request, string pipeName, CancellationToken ct, TimeSpan? limit = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(limit ?? Deadline);
        try
        {
            // Identification lets the service check who calls without acting as the caller.
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(deadline.Token);
            await ExtensionProtocol.WriteAsync(pipe, request, deadline.Token);
            return await ExtensionProtocol.ReadAsync<ExtensionResponse>(pipe, deadline.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new ExtensionPipeTimeoutException();
        }
    }
}
