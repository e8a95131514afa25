/*
 * Carries binary view frames over a WebSocket for one session. ClientWebSocketTransport sets lease
 * headers and certificate policy before connecting, and refuses any endpoint other than the
 * configured one. AbortableSocketLifetime counts in-flight operations, so an abort can cancel and
 * break the socket at once while disposal waits until every entered operation has left.
 * ViewSocketClient wraps each connect, send and receive in such an operation and serialises sends
 * through a one-slot gate. It also reassembles fragmented messages before handing each one to a
 * callback.
 */
using System.Net.WebSockets;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public interface IDesktopWebSocketTransport : IDisposable
{
    WebSocketState State { get; }
    void Configure(Uri endpoint, LeaseCredentials lease, string? viewGrant = null);
    Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken);
    ValueTask SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken);
    ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    void Abort();
    /// <summary>
    /// This is a default interface member, so any transport that does not override it reports
    /// false; ClientWebSocketTransport does not override it.
    /// </summary>
    bool AuthenticatedPeerClose => false;
}
public sealed class ClientWebSocketTransport(bool allowUntrustedLanCertificate) : IDesktopWebSocketTransport
{
    private readonly ClientWebSocket _socket = new();
    private Uri? _configuredEndpoint;
    public WebSocketState State => _socket.State;
    public void Configure(Uri endpoint, LeaseCredentials lease, string? viewGrant)
    {
        // The endpoint is checked before any option is set, so if this call throws, the socket
        // options stay untouched.
        LanTestCertificatePolicy.EnsureEndpointAllowed(endpoint, allowUntrustedLanCertificate);
        _socket.Options.RemoteCertificateValidationCallback = LanTestCertificatePolicy.Create(endpoint, allowUntrustedLanCertificate);
        // The lease travels as request headers, so Configure must run before ConnectAsync, because
        // ClientWebSocket accepts option changes only before it connects.
        _socket.Options.SetRequestHeader("X-SolvoVex-Lease-Id", lease.LeaseId);
        _socket.Options.SetRequestHeader("X-SolvoVex-Lease", lease.LeaseToken);
        // A null, empty or whitespace grant adds no header.
        if (!String.IsNullOrWhiteSpace(viewGrant)) _socket.Options.SetRequestHeader("X-SolvoVex-View-Grant", viewGrant);
        _configuredEndpoint = endpoint;
    }
    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        // Uri's inequality operator compares by value. Calling ConnectAsync without Configure also
        // throws here, because the configured endpoint is still null.
        if (_configuredEndpoint != endpoint) throw new InvalidOperationException("WebSocket-Ziel stimmt nicht mit der konfigurierten Sitzung überein.");
        return _socket.ConnectAsync(endpoint, cancellationToken);
    }
    public ValueTask SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) => _socket.SendAsync(payload, messageType, endOfMessage, cancellationToken);
    public ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) => _socket.ReceiveAsync(buffer, cancellationToken);
    public void Abort() => _socket.Abort();
    public void Dispose() => _socket.Dispose();
}
/// <summary>Single owner of transport liveness.</summary>
public sealed class AbortableSocketLifetime
{
    /// <summary>
    /// Cancelled once when the lifetime stops; every operation token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Completes when stopped with no operation active. Continuations run asynchronously, so the
    /// caller of the last Exit does not run disposal inline.
    /// </summary>
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _activeOperations;
    private int _stopped;
    public AbortableSocketLifetime(IDesktopWebSocketTransport transport) => Transport = transport;
    public IDesktopWebSocketTransport Transport { get; }
    public CancellationToken StoppingToken => _stopping.Token;
    public OperationLease Enter()
    {
        if (Volatile.Read(ref _stopped) != 0) throw new ObjectDisposedException(nameof(IDesktopWebSocketTransport));
        Interlocked.Increment(ref _activeOperations);
        // Increment, then check again: if a stop lands between the first check and the increment,
        // this backs out, so no operation starts after the drain could have completed.
        if (Volatile.Read(ref _stopped) != 0) { Exit(); throw new ObjectDisposedException(nameof(IDesktopWebSocketTransport)); }
        return new(this);
    }
    public CancellationTokenSource Link(CancellationToken cancellationToken) => CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopping.Token);
    public void AbortAndDisposeDeferred(Action? afterDrain = null)
    {
        // Only the first call proceeds; later calls neither abort again nor schedule a second
        // disposal.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        try { _stopping.Cancel(); } catch (ObjectDisposedException) { }
        // Aborting breaks any pending send or receive at once, so operations finish and leave,
        // which lets the drain complete.
        try { Transport.Abort(); } catch { }
        // Completes the drain here when no operation is active; otherwise the last Exit completes
        // it.
        TryCompleteDrain();
        // Not awaited: the caller returns while active operations still use the transport, and
        // disposal follows the drain.
        _ = DisposeWhenDrainedAsync(afterDrain);
    }
    private async Task DisposeWhenDrainedAsync(Action? afterDrain)
    {
        try { await _drained.Task.ConfigureAwait(false); }
        finally
        {
            // The caller's cleanup runs before the transport and token source are disposed. Its
            // exceptions are swallowed so that disposal still runs.
            try { afterDrain?.Invoke(); } catch { }
            try { Transport.Dispose(); } catch { }
            _stopping.Dispose();
        }
    }
    /// <summary>
    /// Reaching zero completes the drain only once stopped; while running, zero has no effect.
    /// </summary>
    private void Exit() { if (Interlocked.Decrement(ref _activeOperations) == 0) TryCompleteDrain(); }
    private void TryCompleteDrain()
    {
        if (Volatile.Read(ref _stopped) != 0 && Volatile.Read(ref _activeOperations) == 0) _drained.TrySetResult();
    }
    /// <summary>
    /// Disposing a lease twice exits only once, because the owner reference is swapped out
    /// atomically.
    /// </summary>
    public sealed class OperationLease(AbortableSocketLifetime owner) : IDisposable
    {
        private AbortableSocketLifetime? _owner = owner;
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Exit();
    }
}
public sealed class ViewSocketClient : IAsyncDisposable
{
    private readonly AbortableSocketLifetime _lifetime;
    public Boolean NetworkInterrupted { get; private set; }
    public Exception? RemoteException { get; private set; }
    public Boolean AuthenticatedPeerClose => _lifetime.Transport.AuthenticatedPeerClose;
    public ViewSocketClient(bool allowUntrustedLanCertificate = false) : this(new ClientWebSocketTransport(allowUntrustedLanCertificate)) { }
    internal ViewSocketClient(IDesktopWebSocketTransport transport) { _lifetime = new(transport); }
    /// <summary>
    /// A WebSocket allows only one send at a time, so concurrent SendFrameAsync callers queue on
    /// this one-slot gate.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    public async Task ConnectAsync(Uri endpoint, LeaseCredentials lease, String? viewGrant = null, CancellationToken ct = default)
    {
        // Entering first makes a connect after disposal throw ObjectDisposedException; the linked
        // token lets disposal cancel a connect in progress.
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        _lifetime.Transport.Configure(endpoint, lease, viewGrant);
        CoreDiagnostics.Event("view_socket", "connect_started", ("grant", viewGrant is not null));
        try { await _lifetime.Transport.ConnectAsync(endpoint, linked.Token).ConfigureAwait(false); CoreDiagnostics.Event("view_socket", "connected", ("state", _lifetime.Transport.State)); }
        catch (Exception error) { CoreDiagnostics.Exception("view_socket", "connect_failed", error, ("cancelled", linked.IsCancellationRequested)); throw; }
    }
    public Task SendFrameAsync(Byte[] frame, CancellationToken ct) => SendFrameAsync(frame.AsMemory(), ct);
    public async Task SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken ct)
    {
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        // Waiting on the linked token lets disposal release queued senders. The gate is disposed
        // only after the drain, when no sender holds it any more.
        await _sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try { await _lifetime.Transport.SendAsync(frame, WebSocketMessageType.Binary, true, linked.Token).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Hands each binary message, at most the 8 MiB of a screen packet, to the callback in its own
    /// buffer, and awaits the callback before reading on. A close ends the loop normally; a failing
    /// transport is recorded in RemoteException and NetworkInterrupted before it is rethrown.
    /// </summary>
    public async Task ReceiveFramesAsync(Func<ReadOnlyMemory<byte>, Task> callback, CancellationToken ct)
    {
        using var operation = _lifetime.Enter();
        using var linked = _lifetime.Link(ct);
        ct = linked.Token;
        // The 64 KiB read buffer is reused across fragments. Each message gets a new MemoryStream,
        // so memory already handed to the callback is never overwritten by a later read.
        var buffer = new byte[64 * 1024];
        // The loop ends without throwing once the socket leaves Open or the token is cancelled.
        while (_lifetime.Transport.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                try { result = await _lifetime.Transport.ReceiveAsync(buffer, ct).ConfigureAwait(false); }
                catch (Exception error) when (!ct.IsCancellationRequested && error is WebSocketException or IOException)
                {
                    RemoteException = error;
                    NetworkInterrupted = true;
                    CoreDiagnostics.Exception("view_socket", "receive_failed", error);
                    throw;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    CoreDiagnostics.Warning("view_socket", "close_received");
                    return;
                }
                // Text messages are rejected, and so is any message whose accumulated size would
                // pass ScreenPacket.MaxPacketBytes. For example, a message already at the limit
                // fails on one more fragment byte, before that byte is copied.
                if (result.MessageType != WebSocketMessageType.Binary || message.Length + result.Count > ScreenPacket.MaxPacketBytes)
                    throw new InvalidDataException("Invalid view packet.");
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // GetBuffer avoids a copy, and the slice is cut to Length because the array can be
            // larger. The callback is awaited before the next read, so a slow consumer slows
            // receiving.
            await callback(message.GetBuffer().AsMemory(0, (int)message.Length)).ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        CoreDiagnostics.Event("view_socket", "dispose", ("state", _lifetime.Transport.State));
        // Generation retirement must not wait for ReceiveAsync to observe a
        // graceful close.
        _lifetime.AbortAndDisposeDeferred(() => _sendGate.Dispose());
        // Returns at once; the transport and send gate are disposed later, after every entered
        // operation has left.
        return ValueTask.CompletedTask;
    }
}
