/*
 * Wraps a desktop WebSocket transport as a control channel. It connects with a lease, sends
 * encoded control events or presentation acknowledgements, and runs a loop that receives binary
 * messages. Each operation first enters the shared AbortableSocketLifetime and works with a token
 * linked through it. Each received message is rebuilt from its fragments in a fixed buffer. It
 * then goes either to the optional presentation-barrier callback or to the control-event callback.
 */
using System.Net.WebSockets;
using System.IO;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed class ControlSocketClient : IAsyncDisposable
{
    readonly AbortableSocketLifetime _lifetime;
    public ControlSocketClient(bool allowUntrustedLanCertificate = false)
        : this(new ClientWebSocketTransport(allowUntrustedLanCertificate)) { }

    internal ControlSocketClient(IDesktopWebSocketTransport transport)
    {
        _lifetime = new AbortableSocketLifetime(transport);
    }

    public async Task ConnectAsync(Uri endpoint, LeaseCredentials lease, CancellationToken cancellationToken)
    {
        using var _ = _lifetime.Enter();
        using var linked = _lifetime.Link(cancellationToken);
        _lifetime.Transport.Configure(endpoint, lease);
        CoreDiagnostics.Event("control_socket", "connect_started");
        try
        {
            await _lifetime.Transport.ConnectAsync(endpoint, linked.Token).ConfigureAwait(false);
            CoreDiagnostics.Event("control_socket", "connected", ("state", _lifetime.Transport.State));
        }
        catch (Exception error)
        {
            // Every failure, including cancellation, is logged with whether the linked token was
            // cancelled, then rethrown unchanged.
            CoreDiagnostics.Exception("control_socket", "connect_failed", error,
                ("cancelled", linked.IsCancellationRequested));
            throw;
        }
    }

    public async Task SendAsync(ControlEvent controlEvent, CancellationToken cancellationToken)
    {
        using var _ = _lifetime.Enter();
        using var linked = _lifetime.Link(cancellationToken);
        await _lifetime.Transport.SendAsync(controlEvent.Encode(),
            WebSocketMessageType.Binary, true, linked.Token).ConfigureAwait(false);
    }

    internal async Task SendServicePresentationBarrierAsync(
        ViewVideoControlPacket acknowledgement, CancellationToken cancellationToken)
    {
        // Any kind other than FramePresented is rejected before the lifetime is entered or the
        // socket is touched.
        if (acknowledgement.Kind != ViewVideoControlKind.FramePresented)
            throw new InvalidDataException("A service control barrier must acknowledge presentation.");
        byte[] bytes = acknowledgement.Encode();
        using var _ = _lifetime.Enter();
        using var linked = _lifetime.Link(cancellationToken);
        await _lifetime.Transport.SendAsync(bytes, WebSocketMessageType.Binary, true, linked.Token)
            .ConfigureAwait(false);
    }

    public async Task ReceiveAsync(Func<ControlEvent, Task> callback, CancellationToken cancellationToken,
        Func<ViewVideoControlPacket, Task>? presentationBarrier = null)
    {
        using var _ = _lifetime.Enter();
        using var linked = _lifetime.Link(cancellationToken);
        // Reassigning the parameter makes the loop condition and each receive use the linked token
        // instead of only the caller's token.
        cancellationToken = linked.Token;
        // The buffer is exactly as long as the largest message that is accepted. That is 52 bytes
        // when barrier packets are expected, and otherwise ControlEvent.PacketLength.
        byte[] buffer = new byte[presentationBarrier == null ? ControlEvent.PacketLength : 52];
        // The loop ends without an error when the socket is no longer Open or the token is
        // cancelled. A Close message also returns without throwing.
        while (_lifetime.Transport.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            int count = 0; ValueWebSocketReceiveResult result;
            do
            {
                result = await _lifetime.Transport.ReceiveAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    CoreDiagnostics.Warning("control_socket", "close_received");
                    return;
                }

                // Non-binary or empty fragments are rejected, as is any fragment that would push
                // count past buffer.Length. So a message longer than the buffer fails instead of
                // being cut short.
                if (result.MessageType != WebSocketMessageType.Binary || result.Count <= 0 ||
                    count > buffer.Length - result.Count)
                    throw new InvalidDataException("Invalid control packet.");
                count += result.Count;
            } while (!result.EndOfMessage);

            // Only a 52-byte FramePresented packet goes to the barrier callback. Every other
            // message must decode as a 28-byte control event.
            if (presentationBarrier != null && count == 52 &&
                ViewVideoControlPacket.TryDecode(buffer.AsSpan(0, count), out ViewVideoControlPacket? barrier) &&
                barrier != null && barrier.Kind == ViewVideoControlKind.FramePresented)
            {
                await presentationBarrier(barrier).ConfigureAwait(false);
                continue;
            }

            // A 52-byte packet that is not a valid FramePresented falls through to this check and
            // throws, because its length is not PacketLength.
            if (count != ControlEvent.PacketLength ||
                !ControlEvent.TryDecode(buffer.AsSpan(0, count), out ControlEvent? packet) || packet == null)
                throw new InvalidDataException("Invalid control packet.");
            // Each callback is awaited before the next receive, so control events are handled one
            // at a time, in the order they arrive.
            await callback(packet).ConfigureAwait(false);
        }
    }
    public ValueTask DisposeAsync()
    {
        CoreDiagnostics.Event("control_socket", "dispose", ("state", _lifetime.Transport.State));
        // The socket is not awaited here. Abort and disposal are handed to the lifetime, and an
        // already-completed task is returned.
        _lifetime.AbortAndDisposeDeferred();
        return ValueTask.CompletedTask;
    }
}
