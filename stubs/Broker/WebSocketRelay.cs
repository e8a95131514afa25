using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;

namespace SolvoVex.Stubs.Broker;

/// <summary>
/// Pairs the host's and the operator's socket of one session and channel. Each end's messages are
/// forwarded to the other end unchanged (type, bytes and message boundaries), once the other end
/// has arrived; a close on one end is passed on to the other.
/// </summary>
sealed class WebSocketRelay
{
    static readonly TimeSpan PeerDrainTimeout = TimeSpan.FromSeconds(5);
    readonly object _gate = new();
    readonly Dictionary<(string SessionId, string Channel), Pair> _pairs = new();

    public async Task RunAsync(HttpContext context, string sessionId, string channel, bool host)
    {
        Pair? pair;
        lock (_gate)
        {
            if (!_pairs.TryGetValue((sessionId, channel), out pair) || pair.Ended.IsCancellationRequested)
                _pairs[(sessionId, channel)] = pair = new Pair(sessionId, channel);
            if (!pair.Reserve(host)) pair = null;
        }
        if (pair is null)
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }
        try
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            var own = new End(socket);
            (host ? pair.Host : pair.Operator).TrySetResult(own);
            await PumpAsync(own, host ? pair.Operator.Task : pair.Host.Task, pair.Ended.Token).ConfigureAwait(false);
            own.Done.TrySetResult();
            await pair.CloseAsync("peer closed").ConfigureAwait(false);
            var peer = host ? pair.Operator.Task : pair.Host.Task;
            if (peer.IsCompletedSuccessfully &&
                await Task.WhenAny(peer.Result.Done.Task, Task.Delay(PeerDrainTimeout)).ConfigureAwait(false) !=
                peer.Result.Done.Task)
                peer.Result.Socket.Abort();
        }
        finally
        {
            (host ? pair.Host : pair.Operator).TrySetCanceled();
            pair.Ended.Cancel();
            lock (_gate)
                if (_pairs.TryGetValue((sessionId, channel), out var current) && current == pair)
                    _pairs.Remove((sessionId, channel));
        }
    }

    /// <summary>Closes the relayed sockets of a session, of one channel or (null) of all.</summary>
    public Task CloseAsync(string sessionId, string? channel, string reason)
    {
        Pair[] pairs;
        lock (_gate)
            pairs = _pairs.Values.Where(x => x.SessionId == sessionId && (channel is null || x.Channel == channel)).ToArray();
        return Task.WhenAll(pairs.Select(x => x.CloseAsync(reason)));
    }

    public void AbortAll()
    {
        Pair[] pairs;
        lock (_gate) pairs = _pairs.Values.ToArray();
        foreach (var pair in pairs)
        {
            pair.Ended.Cancel();
            foreach (var end in pair.Ends) end.Socket.Abort();
        }
    }

    static async Task PumpAsync(End own, Task<End> peerArrival, CancellationToken ended)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await own.Socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (peerArrival.IsCompletedSuccessfully)
                        await peerArrival.Result.CloseOutputAsync(own.Socket.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                            own.Socket.CloseStatusDescription).ConfigureAwait(false);
                    return;
                }
                var peer = await peerArrival.WaitAsync(ended).ConfigureAwait(false);
                await peer.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException
            or InvalidOperationException or ObjectDisposedException or IOException)
        {
        }
    }

    sealed class Pair(string sessionId, string channel)
    {
        bool _hostReserved, _operatorReserved;
        public string SessionId { get; } = sessionId;
        public string Channel { get; } = channel;
        public TaskCompletionSource<End> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<End> Operator { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Ended { get; } = new();

        public IEnumerable<End> Ends => new[] { Host.Task, Operator.Task }
            .Where(x => x.IsCompletedSuccessfully).Select(x => x.Result);

        public bool Reserve(bool host)
        {
            if (host ? _hostReserved : _operatorReserved) return false;
            if (host) _hostReserved = true;
            else _operatorReserved = true;
            return true;
        }

        public async Task CloseAsync(string reason)
        {
            Ended.Cancel();
            foreach (var end in Ends)
                await end.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason).ConfigureAwait(false);
        }
    }

    /// <summary>One accepted socket. Sends to it are serialised, as WebSocket allows one at a time.</summary>
    sealed class End(WebSocket socket)
    {
        readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType type, bool endOfMessage)
        {
            await _send.WaitAsync().ConfigureAwait(false);
            try { await Socket.SendAsync(payload, type, endOfMessage, CancellationToken.None).ConfigureAwait(false); }
            finally { _send.Release(); }
        }

        public async Task CloseOutputAsync(WebSocketCloseStatus status, string? description)
        {
            await _send.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(status, description, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or IOException)
            {
            }
            finally { _send.Release(); }
        }
    }
}
