using System.Net.WebSockets;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

// Per-channel adapter that makes ManagedUdpSession look like a WebSocket so that SolvoVex.Video.Transport doesn't need any changes.
public sealed class ManagedUdpChannelTransport : IDesktopWebSocketTransport
{
    private readonly ManagedUdpSession _session;
    private readonly ManagedRelayChannel _channel;
    /// <summary>
    /// Holds the unread rest of a frame that was larger than the caller's buffer. It is drained
    /// before the session is read again, so frames never interleave.
    /// </summary>
    private byte[]? _pending;
    private int _pendingOffset;

    public ManagedUdpChannelTransport(ManagedUdpSession session, ManagedRelayChannel channel)
    {
        _session = session;
        _channel = channel;
    }

    public bool AuthenticatedPeerClose => _session.WasClosedByPeer(_channel);

    public WebSocketState State => _session.State;

    public void Configure(Uri endpoint, LeaseCredentials lease, string? viewGrant = null)
    {
        // The adapter is bound to the already-open managed-UDP session, so there is nothing to configure.
    }

    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keep this method trivially completed: calling it twice (caller paranoia, retry)
        // should not throw spurious "already connected".
        if (State != WebSocketState.Open)
        {
            throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
        }

        return Task.CompletedTask;
    }

    public ValueTask SendAsync(
        ReadOnlyMemory<byte> payload,
        WebSocketMessageType messageType,
        bool endOfMessage,
        CancellationToken cancellationToken) =>
        _session.SendAsync(_channel, payload, messageType, endOfMessage, cancellationToken);

    public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (_pending is not null)
        {
            var available = _pending.Length - _pendingOffset;
            var take = Math.Min(available, buffer.Length);
            _pending.AsMemory(_pendingOffset, take).CopyTo(buffer);
            _pendingOffset += take;
            if (_pendingOffset >= _pending.Length)
            {
                _pending = null;
                _pendingOffset = 0;
            }

            // EndOfMessage is true only once the held frame is fully drained. For example, a
            // 3000-byte frame read into 1024-byte buffers returns 1024, 1024 and 952, with the end
            // flag set on the last read.
            return new ValueWebSocketReceiveResult(take, WebSocketMessageType.Binary, _pending is null);
        }

        // Every frame is reported as Binary, whatever message type the sender passed.
        var frame = await _session.ReceiveAsync(_channel, cancellationToken).ConfigureAwait(false);
        var toCopy = Math.Min(frame.Length, buffer.Length);
        frame.AsMemory(0, toCopy).CopyTo(buffer);
        if (frame.Length > toCopy)
        {
            _pending = frame;
            _pendingOffset = toCopy;
        }

        return new ValueWebSocketReceiveResult(toCopy, WebSocketMessageType.Binary, _pending is null);
    }

    public void Abort()
    {
        // Only the view channel tears down the whole session; other channels are detached locally.
        if (_channel == ManagedRelayChannel.View)
        {
            _session.Abort();
        }
        else
        {
            _session.DetachChannel(_channel);
        }
    }

    public void Dispose()
    {
    }
}
