/*
 * Carries many TCP byte streams over one WebSocket connection, using binary frames made of a
 * 9-byte header (4-byte fixed marker, 1-byte kind, 4-byte big-endian stream id) and an optional
 * payload. On the client side, Init sends the target port, and the host authorizes it and replies
 * Ready. After that, each local connection, whether accepted from a listener or supplied directly,
 * is announced with Open, and the host dials that port on loopback and answers Opened.
 * RunCoreAsync owns the lifetime: a receive loop dispatches frames to per-stream StreamState
 * objects, a response pump sends queued control replies, and a heartbeat pings every five seconds.
 * Every outgoing frame passes through SendAsync, and each stream's data flow is limited by Credit
 * frames.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace SolvoVex.Client.Core;

public sealed class TcpTunnelSession
{
    /// <summary>
    /// Wire values of the kind byte: Init is 1, so Ready is 2 and so on up to Pong at 10.
    /// ReceiveAsync rejects any other byte through Enum.IsDefined.
    /// </summary>
    private enum Kind : byte
    {
        Init = 1, Ready, Open, Opened, Data, Credit, End, Close, Ping, Pong
    }

    /// <summary>
    /// Largest payload of one Data frame; it also sizes the read buffer and the receive buffer.
    /// </summary>
    internal const int ChunkBytes = 32 * 1024;
    /// <summary>
    /// Cap on concurrent streams, checked both when accepting locally and when handling Open.
    /// </summary>
    internal const int MaxConnections = 32;
    /// <summary>
    /// Number of Data frames a sender may have unacknowledged before it must wait for a Credit.
    /// </summary>
    private const int Window = 8;
    private const int HeaderBytes = 9;
    private readonly IDesktopWebSocketTransport _transport;
    private readonly bool _host;
    private readonly bool _requireNla;
    /// <summary>
    /// Host-side check of the requested port. When null, every Init is denied.
    /// </summary>
    private readonly Func<int, CancellationToken, Task<bool>>? _authorize;
    private readonly ConcurrentDictionary<int, StreamState> _streams = new();
    /// <summary>
    /// Stream tasks still running, so shutdown can await them all.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> _jobs = new();
    /// <summary>
    /// Serializes whole frames so two senders never interleave bytes on the transport.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    /// <summary>
    /// Control replies produced while receiving (Ready, Pong, Close) are queued here instead of
    /// sent inline, so the receive loop never waits on a send. More than 64 pending ends the
    /// session through QueueResponse.
    /// </summary>
    private readonly Channel<(Kind Kind, int Id)> _responses = Channel.CreateBounded<(Kind, int)>(new BoundedChannelOptions(64)
    {
        SingleReader = true,
        SingleWriter = true
    });
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal TunnelTerminationDiagnostics Diagnostics { get; set; } = new(false);
    private CancellationToken _token;
    /// <summary>
    /// _nextId numbers client-side connections starting at 1. _lastRemoteId lets the host require
    /// strictly increasing ids. _initialized becomes 1 once the handshake frame is accepted.
    /// </summary>
    private int _port, _nextId, _lastRemoteId, _nextJob, _initialized;
    /// <summary>
    /// TickCount64 of the last Pong, reset when the handshake finishes. It is compared against a
    /// 20-second limit.
    /// </summary>
    private long _lastPong;
    private long _pingSent, _pongReceived, _pingReceived, _pongSent, _rxFrames, _txFrames;
    /// <summary>
    /// Frames waiting on or inside SendAsync, reported in heartbeat diagnostics.
    /// </summary>
    private long _sendPending;
    /// <summary>
    /// In single-connection mode the session ends when its one stream ends, and stream outcomes set
    /// the session's termination reason.
    /// </summary>
    private bool _singleConnection;
    private readonly TaskCompletionSource _singleFinished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal TcpTunnelSession(IDesktopWebSocketTransport transport, bool host = false,
        Func<int, CancellationToken, Task<bool>>? authorize = null, bool requireNla = false)
    {
        _transport = transport;
        _host = host;
        _requireNla = requireNla;
        _authorize = authorize;
        // Replaces the default diagnostics with one that knows which side this is.
        Diagnostics = new(host);
    }

    /// <summary>
    /// Client mode with a listener, or host mode with a null listener, where streams come from Open
    /// frames.
    /// </summary>
    internal Task RunAsync(TcpListener? listener, int remotePort, Action? ready,
        CancellationToken ct) => RunCoreAsync(listener, remotePort, ready, null, null, false, ct);

    /// <summary>
    /// One client stream over an existing Stream; opened runs after the host confirms with Opened.
    /// </summary>
    internal Task RunSingleAsync(Stream stream, int remotePort, Action? opened,
        CancellationToken ct) => RunCoreAsync(null, remotePort, null, stream, opened, true, ct);

    private async Task RunCoreAsync(TcpListener? listener, int remotePort, Action? ready,
        Stream? directStream, Action? opened, bool singleConnection, CancellationToken ct)
    {
        _singleConnection = singleConnection;
        // A client needs a listener or a stream plus a port from 1 to 65535. A host skips this
        // because its port arrives in Init.
        if (!_host && (listener == null && directStream == null || remotePort is < 1 or > 65535))
            throw new ArgumentException("Invalid tunnel ports.");
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _token = lifetime.Token;
        // Cancelling stops the listener and aborts the transport so pending accept and receive
        // calls unblock.
        using var abort = _token.Register(() => { listener?.Stop(); _transport.Abort(); });
        Task? receiver = null, acceptor = null, heartbeat = null, responses = null;
        try
        {
            await _transport.ConnectAsync(new Uri("wss://tunnel.invalid/data"), _token).ConfigureAwait(false);
            // The pump and receiver start before Init is sent so the Ready reply can be read.
            responses = SendResponsesAsync();
            receiver = ReceiveAsync();
            if (!_host)
            {
                var initialize = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(initialize, (ushort)remotePort);
                await SendAsync(Kind.Init, 0, initialize).ConfigureAwait(false);
            }
            // Waits up to 90 seconds for the handshake. It also wakes early if the receiver or
            // pump ends first, for example after a transport close or a denied port.
            await Task.WhenAny(_ready.Task, receiver, responses).WaitAsync(
                TimeSpan.FromSeconds(90), _token).ConfigureAwait(false);
            // Rethrows a fault from the pump.
            if (responses.IsCompleted) await responses.ConfigureAwait(false);
            if (!_ready.Task.IsCompletedSuccessfully)
            {
                // The receiver ended without a handshake; awaiting it surfaces its error, and a
                // plain close falls through to the IOException.
                await receiver.ConfigureAwait(false);
                throw new IOException("Tunnel handshake ended.");
            }
            ready?.Invoke();
            _lastPong = Environment.TickCount64;
            heartbeat = HeartbeatAsync();
            if (!_host && directStream != null)
            {
                var direct = new StreamState(directStream, _token, opened);
                // A direct stream always uses id 1.
                _streams[1] = direct;
                acceptor = RunStreamAsync(1, direct);
            }
            else if (!_host) acceptor = AcceptAsync(listener!);
            else if (singleConnection) acceptor = _singleFinished.Task;
            // The first task to finish ends the session. The awaits that follow rethrow any fault
            // so the catch can classify it.
            await Task.WhenAny(receiver, acceptor ?? receiver, heartbeat, responses).ConfigureAwait(false);
            if (responses.IsCompleted) await responses.ConfigureAwait(false);
            if (receiver.IsCompleted) await receiver.ConfigureAwait(false);
            if (acceptor?.IsCompleted == true) await acceptor.ConfigureAwait(false);
            if (heartbeat.IsCompleted) await heartbeat.ConfigureAwait(false);
            // Without an exception, the reason is local cancellation, a normal remote close, or a
            // transport error.
            Diagnostics.Set(ct.IsCancellationRequested ? RdpTunnelTerminationReason.LocalCancellation
                : receiver.IsCompletedSuccessfully ? RdpTunnelTerminationReason.RemoteTransportClosed
                : RdpTunnelTerminationReason.TransportError);
        }
        catch (Exception ex)
        {
            Diagnostics.Set(TunnelTerminationDiagnostics.Classify(ex, ct.IsCancellationRequested));
            throw;
        }
        finally
        {
            WriteHeartbeatState();
            Diagnostics.Write("terminated", Diagnostics.Reason);
            // Cancelling first unblocks every loop before the awaits below. The transport and
            // semaphore are disposed last, after all senders have finished.
            lifetime.Cancel();
            _responses.Writer.TryComplete();
            _singleFinished.TrySetResult();
            listener?.Stop();
            foreach (var stream in _streams.Values) stream.Cancel();
            if (receiver != null) try { await receiver.ConfigureAwait(false); } catch { }
            if (acceptor != null) try { await acceptor.ConfigureAwait(false); } catch { }
            if (heartbeat != null) try { await heartbeat.ConfigureAwait(false); } catch { }
            if (responses != null) try { await responses.ConfigureAwait(false); } catch { }
            try { await Task.WhenAll(_jobs.Values).ConfigureAwait(false); } catch { }
            _transport.Dispose();
            _send.Dispose();
        }
    }

    private void QueueResponse(Kind kind, int id)
    {
        // TryWrite fails when 64 replies are pending or the channel is already completed, and both
        // cases end the session.
        if (!_responses.Writer.TryWrite((kind, id)))
            throw new InvalidDataException("Tunnel control response limit exceeded.");
    }

    private async Task SendResponsesAsync()
    {
        await foreach (var response in _responses.Reader.ReadAllAsync(_token).ConfigureAwait(false))
            await SendAsync(response.Kind, response.Id).ConfigureAwait(false);
    }

    /// <summary>
    /// Every 5 seconds, logs state for the first 180 ticks (15 minutes), fails when no Pong has
    /// arrived for over 20 seconds (about four missed pings), and then sends a Ping. A throw here
    /// ends RunCoreAsync's wait.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        var samples = 0;
        while (await timer.WaitForNextTickAsync(_token).ConfigureAwait(false))
        {
            if (samples++ < 180) WriteHeartbeatState();
            if (Environment.TickCount64 - Interlocked.Read(ref _lastPong) > 20_000)
            {
                Diagnostics.Set(RdpTunnelTerminationReason.HeartbeatTimeout);
                throw new IOException("Tunnel peer timed out.");
            }
            await SendAsync(Kind.Ping, 0).ConfigureAwait(false);
        }
    }

    private void WriteHeartbeatState()
    {
        Diagnostics.WriteHeartbeatState(Interlocked.Read(ref _pingSent),
            Interlocked.Read(ref _pongReceived), Interlocked.Read(ref _pingReceived),
            Interlocked.Read(ref _pongSent), Interlocked.Read(ref _rxFrames),
            Interlocked.Read(ref _txFrames), Interlocked.Read(ref _sendPending),
            _lastPong == 0 ? 0 : Math.Max(0, Environment.TickCount64 -
                Interlocked.Read(ref _lastPong)));
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            var socket = await listener.AcceptTcpClientAsync(_token).ConfigureAwait(false);
            // Connections over the cap are closed at once rather than held.
            if (_streams.Count >= MaxConnections) { socket.Dispose(); continue; }
            var id = Interlocked.Increment(ref _nextId);
            // Incrementing past int.MaxValue wraps negative, which stops accepting.
            if (id <= 0) { socket.Dispose(); throw new IOException("Tunnel connection limit reached."); }
            var stream = new StreamState(socket, _token);
            _streams[id] = stream;
            Track(RunStreamAsync(id, stream));
        }
    }

    /// <summary>
    /// Records a stream task under its own job number. The continuation reads Exception so faults
    /// count as observed, then removes the entry.
    /// </summary>
    private void Track(Task task)
    {
        var id = Interlocked.Increment(ref _nextJob);
        _jobs[id] = task;
        task.ContinueWith(completed =>
        {
            _ = completed.Exception;
            _jobs.TryRemove(id, out _);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs one stream's open handshake and then two pumps: local socket to tunnel, and tunnel to
    /// local socket.
    /// </summary>
    private async Task RunStreamAsync(int id, StreamState stream)
    {
        Task? read = null, write = null;
        var graceful = false;
        try
        {
            try
            {
            if (stream.Client != null) stream.Client.NoDelay = true;
            // The host connects to loopback on the authorized port within 10 seconds, optionally
            // wraps the stream in RdpNlaGateStream, then confirms with Opened. The client sends
            // Open and waits up to 15 seconds for Opened.
            if (_host)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stream.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await stream.Client!.ConnectAsync(IPAddress.Loopback, _port, timeout.Token).ConfigureAwait(false);
                if (_requireNla)
                    stream.Guard = new RdpNlaGateStream(stream.Client.GetStream());
                await SendAsync(Kind.Opened, id).ConfigureAwait(false);
            }
            else
            {
                await SendAsync(Kind.Open, id).ConfigureAwait(false);
                await stream.Opened.Task.WaitAsync(TimeSpan.FromSeconds(15), stream.Token).ConfigureAwait(false);
            }
            stream.OnOpened?.Invoke();
            read = ReadSocketAsync(id, stream);
            write = WriteSocketAsync(id, stream);
            // Awaits the first pump to finish so its fault surfaces immediately. Then it waits for
            // the other, because after local EOF sends End the write side keeps delivering until
            // the peer's End.
            await (await Task.WhenAny(read, write).ConfigureAwait(false)).ConfigureAwait(false);
            await Task.WhenAll([read, write]).ConfigureAwait(false);
            graceful = true;
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                or OperationCanceledException or TimeoutException or ObjectDisposedException
                or ChannelClosedException)
            {
                // In single mode, a cancellation caused by a remote Close keeps RemoteStreamClosed
                // instead of being reclassified.
                var reason = _singleConnection && ex is OperationCanceledException &&
                    Diagnostics.Reason == RdpTunnelTerminationReason.RemoteStreamClosed
                    ? RdpTunnelTerminationReason.RemoteStreamClosed
                    : TunnelTerminationDiagnostics.Classify(ex, _token.IsCancellationRequested);
                if (_singleConnection) Diagnostics.Set(reason);
                Diagnostics.Write("stream_ended", reason);
            }
        }
        finally
        {
            if (graceful && _singleConnection) Diagnostics.Set(RdpTunnelTerminationReason.StreamCompleted);
            // Cancelling stops both pumps and closes the socket. Removing the id before sending
            // Close makes later frames for it fall through without effect.
            stream.Cancel();
            if (read != null) try { await read.ConfigureAwait(false); } catch { }
            if (write != null) try { await write.ConfigureAwait(false); } catch { }
            _streams.TryRemove(id, out _);
            // Close is sent only after a failure, since a graceful end already exchanged End in
            // both directions.
            if (!graceful) try { await SendAsync(Kind.Close, id).ConfigureAwait(false); } catch { }
            stream.Dispose();
            if (_singleConnection) _singleFinished.TrySetResult();
        }
    }

    private async Task ReadSocketAsync(int id, StreamState stream)
    {
        var buffer = new byte[ChunkBytes];
        var socket = stream.Socket;
        while (true)
        {
            // Each chunk read consumes one credit, so at most 8 Data frames are outstanding until
            // the peer returns Credits.
            await stream.Credits.WaitAsync(stream.Token).ConfigureAwait(false);
            var read = await socket.ReadAsync(buffer, stream.Token).ConfigureAwait(false);
            // Local EOF becomes End.
            if (read == 0) { await SendAsync(Kind.End, id).ConfigureAwait(false); return; }
            await SendAsync(Kind.Data, id, buffer.AsMemory(0, read)).ConfigureAwait(false);
        }
    }

    private async Task WriteSocketAsync(int id, StreamState stream)
    {
        var socket = stream.Socket;
        await foreach (var data in stream.Incoming.Reader.ReadAllAsync(stream.Token).ConfigureAwait(false))
        {
            // An empty array is the End marker queued by ReceiveAsync; it half-closes the local
            // side.
            if (data.Length == 0) { stream.EndSend(); return; }
            await socket.WriteAsync(data, stream.Token).ConfigureAwait(false);
            // Each chunk written locally returns one credit to the peer.
            await SendAsync(Kind.Credit, id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads one WebSocket message at a time into a buffer of 9 + 32768 bytes. A larger message
    /// throws, and a Close message returns normally.
    /// </summary>
    private async Task ReceiveAsync()
    {
        var buffer = new byte[HeaderBytes + ChunkBytes];
        while (true)
        {
            var length = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                if (length == buffer.Length) throw new InvalidDataException("Oversized tunnel message.");
                result = await _transport.ReceiveAsync(buffer.AsMemory(length), _token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (result.MessageType != WebSocketMessageType.Binary) throw new InvalidDataException("Invalid tunnel message.");
                length += result.Count;
            } while (!result.EndOfMessage);
            // Rejects frames shorter than the header or without the fixed marker.
            if (length < HeaderBytes || BinaryPrimitives.ReadUInt32BigEndian(buffer) != 0x4A525431)
                throw new InvalidDataException("Unsupported tunnel protocol.");
            var type = (Kind)buffer[4];
            Interlocked.Increment(ref _rxFrames);
            var id = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(5));
            var payloadLength = length - HeaderBytes;
            // Init is accepted only on the host, only once, with id 0 and exactly a 2-byte port.
            if (type == Kind.Init && _host && id == 0 && payloadLength == 2 && _initialized == 0)
            {
                _port = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(9));
                if (_port == 0 || _authorize == null || !await _authorize(_port, _token).ConfigureAwait(false))
                {
                    Diagnostics.Set(RdpTunnelTerminationReason.AuthorizationDenied);
                    throw new IOException("Tunnel access denied.");
                }
                _initialized = 1;
                QueueResponse(Kind.Ready, 0);
                _ready.TrySetResult();
            }
            else if (type == Kind.Ready && !_host && id == 0 && payloadLength == 0 && _initialized == 0)
            {
                _initialized = 1;
                _ready.TrySetResult();
            }
            else if (_initialized != 0 && id == 0 && payloadLength == 0
                && type is Kind.Ping or Kind.Pong)
            {
                if (type == Kind.Ping)
                {
                    Interlocked.Increment(ref _pingReceived);
                    QueueResponse(Kind.Pong, 0);
                }
                else
                {
                    Interlocked.Increment(ref _pongReceived);
                    Interlocked.Exchange(ref _lastPong, Environment.TickCount64);
                }
            }
            else if (_initialized == 0 || id <= 0 || !Enum.IsDefined(type)
                || type is Kind.Init or Kind.Ready
                || (type == Kind.Data ? payloadLength == 0 : payloadLength != 0))
                throw new InvalidDataException("Invalid tunnel state.");
            else if (type == Kind.Open)
            {
                // Only the host takes Open, ids must rise strictly, and single mode accepts only
                // one Open.
                if (!_host || id <= _lastRemoteId || _singleConnection && _lastRemoteId != 0)
                    throw new InvalidDataException("Invalid tunnel connection.");
                _lastRemoteId = id;
                if (_streams.Count < MaxConnections)
                {
                    var stream = new StreamState(new TcpClient(AddressFamily.InterNetwork), _token);
                    _streams[id] = stream;
                    Track(RunStreamAsync(id, stream));
                }
                else
                {
                    // Over the cap, the stream is refused with Close instead of dialed.
                    QueueResponse(Kind.Close, id);
                }
            }
            else if (_streams.TryGetValue(id, out var stream))
            {
                switch (type)
                {
                    case Kind.Opened when _host: throw new InvalidDataException("Invalid tunnel direction.");
                    case Kind.Opened: stream.Opened.TrySetResult(); break;
                    case Kind.Data:
                        // The channel holds Window + 1 entries, so a peer that respects credits
                        // never fills it; a full channel means the peer sent beyond its credits.
                        if (stream.RemoteEnded || !stream.Incoming.Writer.TryWrite(buffer.AsSpan(HeaderBytes, payloadLength).ToArray()))
                            throw new InvalidDataException("Tunnel flow control exceeded.");
                        break;
                    case Kind.End when stream.RemoteEnded
                        || !stream.Incoming.Writer.TryWrite([]): throw new InvalidDataException("Invalid tunnel end.");
                    case Kind.End: stream.RemoteEnded = true; break;
                    case Kind.Credit:
                        // A Credit beyond the maximum of 8 throws SemaphoreFullException and is
                        // treated as a protocol error.
                        try { stream.Credits.Release(); }
                        catch (SemaphoreFullException) { throw new InvalidDataException("Invalid tunnel credit."); }
                        break;
                    case Kind.Close:
                        if (_singleConnection) Diagnostics.Set(RdpTunnelTerminationReason.RemoteStreamClosed);
                        stream.Cancel();
                        break;
                    // Reached by Ping or Pong carrying a stream id.
                    default: throw new InvalidDataException("Invalid tunnel direction.");
                }
            }
        }
    }

    private async Task SendAsync(Kind kind, int id, ReadOnlyMemory<byte> payload = default)
    {
        // Counted before waiting, so frames queued on the semaphore are included.
        Interlocked.Increment(ref _sendPending);
        var entered = false;
        try
        {
            await _send.WaitAsync(_token).ConfigureAwait(false);
            entered = true;
            // Example: Credit for stream 3 is 9 bytes: the marker, kind byte 6, then 00 00 00 03.
            var data = new byte[HeaderBytes + payload.Length];
            BinaryPrimitives.WriteUInt32BigEndian(data, 0x4A525431);
            data[4] = (byte)kind;
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(5), id);
            payload.CopyTo(data.AsMemory(HeaderBytes));
            await _transport.SendAsync(data, WebSocketMessageType.Binary, true, _token).ConfigureAwait(false);
            Interlocked.Increment(ref _txFrames);
            if (kind == Kind.Ping) Interlocked.Increment(ref _pingSent);
            if (kind == Kind.Pong) Interlocked.Increment(ref _pongSent);
        }
        finally
        {
            // Released only if acquired, because WaitAsync throws on cancellation.
            if (entered) _send.Release();
            Interlocked.Decrement(ref _sendPending);
        }
    }

    /// <summary>
    /// Per-stream state: local endpoint, credits for outgoing data, a queue of incoming chunks, and
    /// its own cancellation linked to the session.
    /// </summary>
    private sealed class StreamState : IDisposable
    {
        /// <summary>
        /// Starts with the full window of 8 credits.
        /// </summary>
        public SemaphoreSlim Credits { get; } = new(Window, Window);
        /// <summary>
        /// Window data chunks plus one slot for the End marker.
        /// </summary>
        public Channel<byte[]> Incoming { get; } = Channel.CreateBounded<byte[]>(Window + 1);
        public TaskCompletionSource Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly CancellationTokenSource _stop;
        private bool _disposed;
        private readonly Stream? _direct;
        private readonly object _gate = new();
        public StreamState(TcpClient client, CancellationToken token)
        {
            Client = client;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            Token = _stop.Token;
        }
        public StreamState(Stream stream, CancellationToken token, Action? onOpened)
        {
            _direct = stream;
            OnOpened = onOpened;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            Token = _stop.Token;
        }
        public TcpClient? Client { get; }
        public Stream? Guard { get; set; }
        /// <summary>
        /// Prefers the NLA gate wrapper, then the direct stream, then the TcpClient's stream.
        /// </summary>
        public Stream Socket => Guard ?? _direct ?? Client!.GetStream();
        public Action? OnOpened { get; }
        /// <summary>
        /// Half-closes sending, so the local application sees EOF while reads continue.
        /// </summary>
        public void EndSend()
        {
            if (_direct is RdpTunnelDuplexStream direct) direct.CompleteWriting();
            else Client!.Client.Shutdown(SocketShutdown.Send);
        }
        public CancellationToken Token { get; }
        public bool RemoteEnded { get; set; }
        /// <summary>
        /// May run repeatedly and after Dispose. The lock keeps _stop from being cancelled once
        /// disposed.
        /// </summary>
        public void Cancel()
        {
            lock (_gate) if (!_disposed) _stop.Cancel();
            Client?.Dispose();
            Guard?.Dispose();
            _direct?.Dispose();
        }
        /// <summary>
        /// The _disposed flag makes a second call return early; the endpoints are disposed outside
        /// the lock.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _stop.Dispose();
            }
            Client?.Dispose();
            Guard?.Dispose();
            _direct?.Dispose();
        }
    }
}
