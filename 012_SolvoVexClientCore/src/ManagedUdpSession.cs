/*
 * Carries reliable, encrypted messages over UDP on three logical channels, each with its own keys,
 * sequence counter, replay window, send gate, receive queue and congestion state. SendAsync splits
 * a message into fragments and encrypts each under a fresh per-channel sequence. It records each
 * fragment as pending and finishes once every fragment is acknowledged. A background receive loop
 * decrypts and replay-checks incoming datagrams, clears pending entries on acknowledgements, and
 * reassembles data fragments into messages for ReceiveAsync. The constructor also starts a
 * maintenance task and a path MTU probe, and the probe may raise the datagram size used by later
 * sends. Revocation, close and disposal share lock-guarded sets that stop sends and complete the
 * receive queues.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;


public sealed partial class ManagedUdpSession : IAsyncDisposable
{
    /// <summary>
    /// Sets the order of per-channel setup in the constructor. Each channel's byte value indexes
    /// the four-slot counter arrays below.
    /// </summary>
    private static readonly ManagedRelayChannel[] Channels = [ManagedRelayChannel.View, ManagedRelayChannel.Control, ManagedRelayChannel.Data];
    private readonly UdpClient _socket;
    private readonly IManagedDatagramRoute _route;
    private readonly ManagedRelayChannel _probeChannel;
    private readonly string _sessionId;
    private readonly bool _authenticated;
    private readonly bool _orderedDelivery;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _receiveTask;
    private readonly Task _maintenanceTask;
    private readonly Task _pathMtuTask;
    /// <summary>
    /// Sent datagrams that still await acknowledgement, keyed by channel and transport sequence.
    /// Acknowledge removes entries and completes their tasks. The number of entries per channel is
    /// what the congestion window limits.
    /// </summary>
    private readonly ConcurrentDictionary<(ManagedRelayChannel Channel, ulong Sequence), PendingDatagram> _pending = new();
    private readonly Dictionary<ManagedRelayChannel, byte[]> _keys = [];
    private readonly Dictionary<ManagedRelayChannel, byte[]> _receiveKeys = [];
    /// <summary>
    /// Highest message id fully delivered per channel. Only ordered mode reads it, to ignore
    /// already-delivered messages and to detect a stream that can no longer continue.
    /// </summary>
    private readonly ulong[] _deliveredMessages = new ulong[4];
    private readonly Dictionary<ManagedRelayChannel, Channel<byte[]>> _received = [];
    private readonly Dictionary<ManagedRelayChannel, TransportReplayWindow> _replay = [];
    private readonly Dictionary<ManagedRelayChannel, SemaphoreSlim> _sendGates = [];
    private readonly Dictionary<(ManagedRelayChannel Channel, ulong Message), FragmentAssembly> _assemblies = [];
    /// <summary>
    /// Counters read by Next, which increments atomically, so the first value handed out is one
    /// past the stored value.
    /// </summary>
    private readonly long[] _outgoingSequences = new long[4];
    private readonly long[] _messageIds = new long[4];
    private readonly object _receiveSync = new();
    /// <summary>
    /// Sequences whose acknowledgement is held back until their message reaches the receive queue.
    /// A replayed copy of such a fragment is not re-acknowledged.
    /// </summary>
    private readonly HashSet<(ManagedRelayChannel Channel, ulong Sequence)> _deferredAcknowledgements = [];
    /// <summary>
    /// Channels with a deferred queue write in flight; AcceptFragmentAsync allows at most one per
    /// channel.
    /// </summary>
    private readonly HashSet<ManagedRelayChannel> _deferredChannels = [];
    /// <summary>
    /// Deferred queue writes still running. The count is capped at 24, and DisposeAsync awaits
    /// them.
    /// </summary>
    private readonly List<Task> _deliveries = [];
    private readonly object _revocationSync = new();
    /// <summary>
    /// Channels that can no longer send. The receive loop also drops their incoming datagrams.
    /// </summary>
    private readonly HashSet<ManagedRelayChannel> _revoked = [];
    /// <summary>
    /// Channels whose local close is in progress; new sends are refused while a channel is listed
    /// here.
    /// </summary>
    private readonly HashSet<ManagedRelayChannel> _locallyClosing = [];
    /// <summary>
    /// Channels the peer closed with a Close fragment.
    /// </summary>
    private readonly HashSet<ManagedRelayChannel> _remoteClosed = [];
    internal bool WasClosedByPeer(ManagedRelayChannel channel) { lock (_revocationSync) return _remoteClosed.Contains(channel); }
    private readonly object _congestionSync = new();
    private readonly Dictionary<ManagedRelayChannel, CongestionState> _congestion = [];
    /// <summary>
    /// Datagram size used when fragmenting. It starts at the route's initial length, only the MTU
    /// probe raises it, and it is accessed with Volatile.
    /// </summary>
    private int _currentInnerDatagramLength;
    private int _pathRefreshRequested;
    private int _pathRefreshFailures;
    private WebSocketState _state = WebSocketState.Open;
    /// <summary>
    /// Overload for a plain peer endpoint. It wraps the endpoint in a direct route and leaves every
    /// option at its default, so keys come from the unauthenticated derivation.
    /// </summary>
    public ManagedUdpSession(
        UdpClient socket,
        IPEndPoint peer,
        string sessionId,
        System.Security.Cryptography.ECDiffieHellman localKey,
        byte[] peerPublicKey) : this(
            socket,
            new ManagedDirectDatagramRoute(peer, null),
            sessionId,
            localKey,
            peerPublicKey)
    {
    }
    public ManagedUdpSession(
        UdpClient socket,
        IManagedDatagramRoute route,
        string sessionId,
        System.Security.Cryptography.ECDiffieHellman localKey,
        byte[] peerPublicKey,
        bool dataOnly = false,
        global::SolvoVex.Contracts.RemoteCapability? capabilities = null,
        global::SolvoVex.Contracts.ManagedHandshakeTranscript? authenticatedHandshake = null,
        global::SolvoVex.Contracts.ManagedRelayParticipantRole localRole = global::SolvoVex.Contracts.ManagedRelayParticipantRole.Operator,
        bool orderedDelivery = false)
    {
        _orderedDelivery = orderedDelivery;
        _authenticated = authenticatedHandshake is not null;
        // The peer's ephemeral key comes from the role opposite to ours and must byte-match
        // peerPublicKey. The session id and capabilities must also match the transcript, or
        // construction fails before any state is stored.
        if (authenticatedHandshake is { } transcript)
        {
            var peerEphemeral = localRole == global::SolvoVex.Contracts.ManagedRelayParticipantRole.Operator ? transcript.HostEphemeralPublicKey : transcript.OperatorEphemeralPublicKey;
            if (transcript.SessionId != sessionId || capabilities != transcript.Capabilities || !global::System.Convert.FromBase64String(peerEphemeral).AsSpan().SequenceEqual(peerPublicKey) || !Enum.IsDefined(localRole)) throw new CryptographicException("Authenticated transport context mismatch.");
        }
        _socket = socket;
        _route = route;
        _sessionId = sessionId;
        // dataOnly permanently revokes View and Control and moves path probes to Data. Revoked
        // channels still get keys and queues, but they refuse every send.
        _probeChannel = dataOnly ? ManagedRelayChannel.Data : ManagedRelayChannel.View;
        if (dataOnly) { _revoked.Add(ManagedRelayChannel.View); _revoked.Add(ManagedRelayChannel.Control); }
        if (capabilities is { } effective)
        {
            if (!effective.HasFlag(RemoteCapability.Video)) _revoked.Add(ManagedRelayChannel.View);
            if (!effective.HasFlag(RemoteCapability.RemoteInput)) _revoked.Add(ManagedRelayChannel.Control);
            // Data stays usable if any one of Clipboard, File or Tunnel is granted. It is revoked
            // only when none of them is present.
            if ((effective & (RemoteCapability.Clipboard | RemoteCapability.File | RemoteCapability.Tunnel)) == 0) _revoked.Add(ManagedRelayChannel.Data);
        }
        // View sequences start above 1024, so the first View sequence handed out is 1025; the
        // other channels start at 1.
        _outgoingSequences[(byte)ManagedRelayChannel.View] = 1024;
        foreach (var channel in Channels)
        {
            if (authenticatedHandshake is { } handshake)
            {
                // An authenticated session gets separate send and receive keys per channel.
                // Otherwise both directions share one derived key.
                var directional = ManagedHandshakeCrypto.DeriveDirectionalKeys(localKey, handshake, localRole, channel);
                _keys[channel] = directional.SendKey; _receiveKeys[channel] = directional.ReceiveKey;
            }
            else { _keys[channel] = ManagedRelayEndToEndCrypto.DeriveSessionKey(localKey, peerPublicKey, sessionId, channel); _receiveKeys[channel] = _keys[channel]; }
            // The View queue holds two messages and the others hold 64. In Wait mode a full queue
            // makes TryWrite fail, which sends delivery down the deferred path in
            // AcceptFragmentAsync.
            _received[channel] = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(channel == ManagedRelayChannel.View ? 2 : 64) { FullMode = BoundedChannelFullMode.Wait, SingleReader = false, SingleWriter = true });
            _replay[channel] = new();
            _sendGates[channel] = new(1, 1);
            _congestion[channel] = new(channel);
        }
        _currentInnerDatagramLength = _route.InitialInnerDatagramLength;
        ViewTransport = new ManagedUdpChannelTransport(this, ManagedRelayChannel.View);
        ControlTransport = new ManagedUdpChannelTransport(this, ManagedRelayChannel.Control);
        DataTransport = new ManagedUdpChannelTransport(this, ManagedRelayChannel.Data);
        // The background tasks start only after every per-channel dictionary is filled, because
        // the receive loop reads those dictionaries straight away.
        _receiveTask = ReceiveLoopAsync(_stopping.Token);
        _maintenanceTask = MaintenanceLoopAsync(_stopping.Token);
        _pathMtuTask = ProbePathMtuAsync(_stopping.Token);
    }
    public IDesktopWebSocketTransport ViewTransport { get; }
    public IDesktopWebSocketTransport ControlTransport { get; }
    public IDesktopWebSocketTransport DataTransport { get; }
    public WebSocketState State => _state;
    internal int CurrentInnerDatagramLength => Volatile.Read(ref _currentInnerDatagramLength);
    public void RequestPathRefresh() => Interlocked.Exchange(ref _pathRefreshRequested, 1);

    /// <summary>
    /// Sends one whole binary message and returns only after every fragment is acknowledged. The
    /// per-channel gate serializes messages, so fragments of two messages never interleave on one
    /// channel.
    /// </summary>
    public async ValueTask SendAsync(ManagedRelayChannel channel, ReadOnlyMemory<byte> payload, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        if (_state != WebSocketState.Open) throw new WebSocketException(WebSocketError.InvalidState);
        lock (_revocationSync) if (_revoked.Contains(channel) || _locallyClosing.Contains(channel)) throw new UnauthorizedAccessException("Managed UDP channel was revoked.");
        if (messageType != WebSocketMessageType.Binary || !endOfMessage || payload.IsEmpty || payload.Length > MaximumMessageBytes(channel)) throw new InvalidDataException("Invalid managed UDP message.");
        var gate = _sendGates[channel];
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Revocation is checked again inside the gate because a revoke or CloseViewAsync can
            // happen while this call waits.
            lock (_revocationSync) if (_revoked.Contains(channel) || _locallyClosing.Contains(channel)) throw new UnauthorizedAccessException("Managed UDP channel was revoked.");
            var messageId = Next(_messageIds, channel);
            // Ordered mode leaves delivery at default, whose ExpiresAfter is null, so its
            // fragments never expire.
            var delivery = _orderedDelivery ? default : ManagedUdpSession.MessageDeliveryPolicy.Classify(channel, payload.Span);
            var innerDatagramLength = Volatile.Read(ref _currentInnerDatagramLength);
            // Data and every ordered send stay at the route's initial size even after the MTU
            // probe raises the current length.
            if (_orderedDelivery || channel == ManagedRelayChannel.Data) innerDatagramLength = Math.Min(innerDatagramLength, _route.InitialInnerDatagramLength);
            // Fragment payload size is the datagram length minus the envelope overhead and the
            // fragment header, capped at the protocol maximum.
            var fragmentBytes = Math.Min(ManagedTransportFragmentProtocol.MaximumFragmentPayloadLength, innerDatagramLength - ManagedRelayEndToEndCrypto.EnvelopeOverheadLength - ManagedTransportFragmentProtocol.HeaderLength);
            var fragments = ManagedTransportFragmentProtocol.Fragment(channel, messageId, payload.Span, fragmentBytes);
            var completions = new Task[fragments.Count];
            for (var index = 0; index < fragments.Count; index++)
            {
                // Each fragment waits for room in the window before it takes a sequence, so
                // sequences go out in order.
                await WaitForCongestionWindowAsync(channel, cancellationToken).ConfigureAwait(false);
                var sequence = NextSequence(channel);
                var encodedFragment = ManagedTransportFragmentProtocol.Encode(fragments[index]);
                var datagram = Encrypt(encodedFragment, channel, sequence);
                CryptographicOperations.ZeroMemory(encodedFragment);
                var now = DateTimeOffset.UtcNow;
                // The deadline is absolute. For example, a delta frame first sent at time T
                // expires at T+200 ms.
                var pending = new PendingDatagram(datagram, now, delivery.ExpiresAfter is { } lifetime ? now + lifetime : null);
                // The entry is added before the send, so an acknowledgement that arrives at once
                // finds it.
                if (!_pending.TryAdd((channel, sequence), pending)) throw new InvalidOperationException("Duplicate managed UDP sequence.");
                completions[index] = pending.Completion.Task;
                await _route.SendAsync(_socket, channel, datagram, cancellationToken).ConfigureAwait(false);
            }
            // Cancelling ends only this wait. Fragments already sent stay in _pending.
            await Task.WhenAll(completions).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async ValueTask<byte[]> ReceiveAsync(ManagedRelayChannel channel, CancellationToken cancellationToken)
    {
        // Once the session is not open, an empty array signals end of stream unless a message is
        // still queued. A completed queue makes ReadAsync throw instead.
        if (_state != WebSocketState.Open && !_received[channel].Reader.TryPeek(out _)) return [];
        return await _received[channel].Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sole reader of the route. Each datagram passes the revocation check, decryption, fragment
    /// decoding, the channel check and the replay check before its kind is acted on. Any unexpected
    /// exception aborts the session and fails all queues and pending sends with that exception.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var received = await _route.ReceiveAsync(_socket, cancellationToken).ConfigureAwait(false);
                // A null result means the route has ended. The loop exits and the session closes
                // normally.
                if (received is null) break;
                var channel = received.Channel;
                var datagram = received.Payload;
                // Datagrams on revoked channels are dropped without acknowledgement.
                lock (_revocationSync) if (_revoked.Contains(channel)) { CryptographicOperations.ZeroMemory(datagram); continue; }
                byte[] plaintext = [];
                // Datagrams that fail any of these checks are dropped silently and never
                // acknowledged. A successful decrypt yields the sender's transport sequence.
                if (!_receiveKeys.TryGetValue(channel, out var receiveKey) || !TryDecrypt(datagram, receiveKey, channel, out var sequence, out plaintext) || !ManagedTransportFragmentProtocol.TryDecode(plaintext, out var fragment))
                {
                    CryptographicOperations.ZeroMemory(datagram);
                    CryptographicOperations.ZeroMemory(plaintext);
                    continue;
                }
                CryptographicOperations.ZeroMemory(datagram);
                CryptographicOperations.ZeroMemory(plaintext);
                // The channel inside the decrypted fragment must match the channel the route
                // reported.
                if (fragment.Channel != channel)
                {
                    CryptographicOperations.ZeroMemory(fragment.Payload);
                    continue;
                }
                // A replayed non-ack is acknowledged again so the sender can clear it even if the
                // earlier acknowledgement was lost. Sequences whose acknowledgement is
                // deliberately deferred are the exception.
                if (!_replay[channel].Accept(sequence))
                {
                    // In ordered mode, a fragment of an undelivered message that is too old for
                    // the window can never be accepted, so the stream cannot continue and the loop
                    // fails.
                    if (_orderedDelivery && fragment.Kind == ManagedTransportFragmentKind.Data && fragment.MessageId > _deliveredMessages[(byte)channel] && _replay[channel].TooOld(sequence))
                        throw new InvalidDataException("Ordered fragment left the replay window.");
                    bool acknowledgementDeferred;
                    lock (_receiveSync) acknowledgementDeferred = _deferredAcknowledgements.Contains((channel, sequence));
                    if (fragment.Kind != ManagedTransportFragmentKind.Ack && !acknowledgementDeferred) await SendAcknowledgementAsync(channel, sequence, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // The route is told about a datagram only after it is authenticated and not a
                // replay.
                _route.OnAuthenticatedReceive(received);
                if (fragment.Kind == ManagedTransportFragmentKind.Ack)
                {
                    // In an Ack fragment the MessageId field carries the acknowledged transport
                    // sequence, as SendAcknowledgementAsync builds it.
                    Acknowledge(channel, fragment.MessageId);
                    continue;
                }
                if (fragment.Kind == ManagedTransportFragmentKind.Data)
                {
                    // Data fragments are acknowledged only when AcceptFragmentAsync returns true.
                    // Otherwise the acknowledgement is deferred or sent later by another path.
                    if (await AcceptFragmentAsync(fragment, sequence, cancellationToken).ConfigureAwait(false))
                        await SendAcknowledgementAsync(channel, sequence, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Other kinds, including path probes and Close, are acknowledged at once.
                    // Close then revokes the channel, marks it peer-closed and completes its queue
                    // without an error.
                    await SendAcknowledgementAsync(channel, sequence, cancellationToken).ConfigureAwait(false);
                    if (fragment.Kind == ManagedTransportFragmentKind.Close) { lock (_revocationSync) { _revoked.Add(channel); _remoteClosed.Add(channel); } _received[channel].Writer.TryComplete(); }
                }
            }
            // A normal end marks the session Closed unless it was already aborted.
            if (_state == WebSocketState.Open) _state = WebSocketState.Closed;
            foreach (var queue in _received.Values) queue.Writer.TryComplete();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any failure other than cancellation during shutdown aborts the session, faulting the
            // receive queues and pending sends.
            CoreDiagnostics.Exception("managed_transport", "receive_loop_failed", exception);
            _state = WebSocketState.Aborted;
            foreach (var queue in _received.Values) queue.Writer.TryComplete(exception);
            foreach (var pending in _pending.Values) pending.Completion.TrySetException(exception);
        }
    }
    /// <summary>
    /// Acknowledgements take a fresh sequence but are never added to _pending, so they are never
    /// waited on. The receive loop does not acknowledge replayed acks.
    /// </summary>
    private async Task SendAcknowledgementAsync(ManagedRelayChannel channel, ulong acknowledgedSequence, CancellationToken cancellationToken)
    {
        var plaintext = ManagedTransportFragmentProtocol.Encode(new(ManagedTransportFragmentKind.Ack, channel, acknowledgedSequence, 0, 0, []));
        var sequence = NextSequence(channel);
        var datagram = Encrypt(plaintext, channel, sequence);
        CryptographicOperations.ZeroMemory(plaintext);
        try { await _route.SendAsync(_socket, channel, datagram, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(datagram); }
    }
    /// <summary>
    /// Adds a data fragment to its message's assembly and writes the finished message to the
    /// receive queue. The result tells the caller whether to acknowledge this fragment's sequence
    /// now. Unordered mode drops bad or excess fragments but returns true, so they are acknowledged
    /// and the sender stops waiting. Ordered mode treats them as fatal to the receive loop.
    /// </summary>
    private async Task<bool> AcceptFragmentAsync(ManagedTransportFragment fragment, ulong sequence, CancellationToken cancellationToken)
    {
        var completeMessage = default(byte[]);
        var completionSequence = sequence;
        lock (_receiveSync)
        {
            // An already-delivered ordered message is acknowledged and ignored.
            if (_orderedDelivery && fragment.MessageId <= _deliveredMessages[(byte)fragment.Channel]) return true;
            // Ordered mode allows one message in assembly per channel, and none while a deferred
            // write is pending on that channel.
            if (_orderedDelivery && (_assemblies.Keys.Any(key => key.Channel == fragment.Channel && key.Message != fragment.MessageId) || _deferredChannels.Contains(fragment.Channel))) throw new InvalidDataException("Overlapping ordered messages.");
            var key = (fragment.Channel, fragment.MessageId);
            if (!_assemblies.TryGetValue(key, out var assembly))
            {
                // At most 128 assemblies exist across all channels. A new message beyond that is
                // dropped in unordered mode.
                if (_assemblies.Count >= 128) { if (_orderedDelivery) throw new InvalidDataException("Ordered assembly limit."); return true; }
                assembly = new(fragment.FragmentCount, DateTimeOffset.UtcNow);
                _assemblies.Add(key, assembly);
            }
            // Rejected when the fragment count differs from the first fragment's, the index is a
            // duplicate, or the total would exceed the channel cap.
            if (assembly.FragmentCount != fragment.FragmentCount || !assembly.TryAdd(fragment.FragmentIndex, fragment.Payload, MaximumMessageBytes(fragment.Channel)))
            {
                if (_orderedDelivery) throw new InvalidDataException("Invalid ordered fragment.");
                return true;
            }
            // In ordered mode the last fragment's acknowledgement is held back, so the sender
            // keeps that fragment pending until the whole message is delivered.
            if (_orderedDelivery && fragment.FragmentIndex == fragment.FragmentCount - 1) { assembly.CompletionSequence = sequence; _deferredAcknowledgements.Add((fragment.Channel, sequence)); }
            if (assembly.Complete)
            {
                completeMessage = assembly.Join();
                _assemblies.Remove(key);
                // The completion sequence belongs to the last fragment, which need not be the
                // fragment that finished the message.
                if (_orderedDelivery) { completionSequence = assembly.CompletionSequence; if (completionSequence == 0) throw new InvalidDataException("Missing ordered completion fragment."); _deliveredMessages[(byte)fragment.Channel] = fragment.MessageId; }
            }
        }
        // Incomplete message: acknowledge now, except for the ordered last fragment, whose
        // acknowledgement stays deferred.
        if (completeMessage is null) return !_orderedDelivery || fragment.FragmentIndex != fragment.FragmentCount - 1;
        // TryWrite fails when the bounded queue is full or completed.
        if (_received[fragment.Channel].Writer.TryWrite(completeMessage))
        {
            if (_orderedDelivery)
            {
                lock (_receiveSync) _deferredAcknowledgements.Remove((fragment.Channel, completionSequence));
                // Example: fragments 0, 1 and 2 arrive with sequences 10, 11 and 12. Fragment 2
                // arrives first and sequence 12 is deferred. When fragment 1 completes the
                // message, 12 is acknowledged here and the true result acknowledges 11.
                if (completionSequence != sequence) await SendAcknowledgementAsync(fragment.Channel, completionSequence, cancellationToken).ConfigureAwait(false);
            }
            return true;
        }
        lock (_receiveSync)
        {
            _deliveries.RemoveAll(static task => task.IsCompleted);
            // Completed writes are pruned first. Having 24 outstanding writes, or a second
            // deferred write on the same channel, ends the receive loop.
            if (_deliveries.Count >= 24 || !_deferredChannels.Add(fragment.Channel)) throw new InvalidDataException("Receive queue limit exceeded.");
            // The completion sequence stays unacknowledged until the queued write succeeds, so a
            // slow reader holds back the sender's final fragment.
            _deferredAcknowledgements.Add((fragment.Channel, completionSequence));
            _deliveries.Add(DeliverDeferredAsync(fragment.Channel, completionSequence, completeMessage, cancellationToken));
        }
        // In unordered mode this returns false, and DeliverDeferredAsync acknowledges the current
        // sequence after the write. Ordered mode returns true only if the current fragment is not
        // the deferred one.
        return _orderedDelivery && sequence != completionSequence;
    }
    private async Task DeliverDeferredAsync(ManagedRelayChannel channel, ulong sequence, byte[] message, CancellationToken ct)
    {
        // Waits for room in the full queue. The deferral is cleared before the withheld
        // acknowledgement is sent, so a replay arriving in between is re-acknowledged.
        try { await _received[channel].Writer.WriteAsync(message, ct).ConfigureAwait(false); message = []; lock (_receiveSync) { _deferredAcknowledgements.Remove((channel, sequence)); _deferredChannels.Remove(channel); } await SendAcknowledgementAsync(channel, sequence, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (ChannelClosedException) when (ChannelRevoked(channel)) { }
        catch (Exception exception) { CoreDiagnostics.Exception("managed_transport", "bounded_delivery_failed", exception); Abort(); }
        finally
        {
            // Runs on every exit path so the channel can accept another deferred write.
            lock (_receiveSync) if (_deferredAcknowledgements.Remove((channel, sequence))) _deferredChannels.Remove(channel);
        }
    }
    private bool ChannelRevoked(ManagedRelayChannel channel) { lock (_revocationSync) return _revoked.Contains(channel); }
    /// <summary>
    /// Matches an acknowledgement to its pending datagram, ends the sender's wait and grows the
    /// congestion window. An unknown or repeated acknowledgement is ignored. Round-trip time is
    /// floored at 0.1 ms and sampled only while Attempts is zero.
    /// </summary>
    private void Acknowledge(ManagedRelayChannel channel, ulong acknowledgedSequence)
    {
        if (!_pending.TryRemove((channel, acknowledgedSequence), out var pending)) return;
        var roundTrip = Math.Max(.1, (DateTimeOffset.UtcNow - pending.FirstSentUtc).TotalMilliseconds);
        CryptographicOperations.ZeroMemory(pending.Datagram);
        pending.Completion.TrySetResult();
        lock (_congestionSync)
        {
            var congestion = _congestion[channel];
            if (pending.Attempts == 0) congestion.ObserveRoundTrip(roundTrip);
            congestion.OnAcknowledgement(pending.DatagramLength);
        }
    }

    /// <summary>
    /// Cancels and disposes the socket first so the background tasks end, then waits for them and
    /// for deferred writes. Only then are the route disposed and the keys, pending datagrams and
    /// queued messages wiped. Pending sends complete as cancelled, and all errors during shutdown
    /// are swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_state == WebSocketState.Open) _state = WebSocketState.Closed;
        try { _stopping.Cancel(); } catch { }
        try { _socket.Dispose(); } catch { }
        try { await Task.WhenAll(_receiveTask, _maintenanceTask, _pathMtuTask).ConfigureAwait(false); } catch { }
        Task[] deliveries;
        lock (_receiveSync) deliveries = _deliveries.ToArray();
        try { await Task.WhenAll(deliveries).ConfigureAwait(false); } catch { }
        _route.Dispose();
        foreach (var key in _keys.Values) CryptographicOperations.ZeroMemory(key);
        foreach (var key in _receiveKeys.Values) CryptographicOperations.ZeroMemory(key);
        foreach (var pending in _pending.Values) { CryptographicOperations.ZeroMemory(pending.Datagram); pending.Completion.TrySetCanceled(); }
        foreach (var gate in _sendGates.Values) gate.Dispose();
        _pending.Clear();
        foreach (var queue in _received.Values)
        {
            queue.Writer.TryComplete();
            while (queue.Reader.TryRead(out _)) { }
        }
        lock (_receiveSync) { _assemblies.Clear(); _deliveries.Clear(); _deferredAcknowledgements.Clear(); _deferredChannels.Clear(); }
        _stopping.Dispose();
    }
    /// <summary>
    /// Returns at once if the session is already closed or aborted. It faults pending sends and
    /// queues with ConnectionClosedPrematurely and leaves keys, the route and buffers for
    /// DisposeAsync.
    /// </summary>
    public void Abort()
    {
        if (_state is WebSocketState.Aborted or WebSocketState.Closed) return;
        _state = WebSocketState.Aborted;
        try { _stopping.Cancel(); } catch { }
        try { _socket.Dispose(); } catch { }
        var exception = new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
        foreach (var pending in _pending.Values) pending.Completion.TrySetException(exception);
        foreach (var queue in _received.Values) queue.Writer.TryComplete(exception);
    }

    /// <summary>
    /// Only the first call per channel acts. Readers get UnauthorizedAccessException, and a Close
    /// is sent untracked in the background with any send failure ignored.
    /// </summary>
    public void RevokeChannel(ManagedRelayChannel channel)
    {
        bool first;
        lock (_revocationSync) first = _revoked.Add(channel);
        if (!first) return;
        _received[channel].Writer.TryComplete(new UnauthorizedAccessException("Managed UDP channel was revoked."));
        _ = Task.Run(async () => { try { await SendUntrackedAsync(channel, ManagedTransportFragmentKind.Close, CancellationToken.None).ConfigureAwait(false); } catch { } });
    }
    /// <summary>
    /// Revokes locally without telling the peer. The queue completes without an error, so readers
    /// see end of stream.
    /// </summary>
    internal void DetachChannel(ManagedRelayChannel channel)
    {
        lock (_revocationSync) _revoked.Add(channel);
        _received[channel].Writer.TryComplete();
    }
    /// <summary>
    /// Sends a tracked Close on View under the send gate, so it follows any message in progress,
    /// then waits for its acknowledgement. The channel is detached whether that wait succeeds,
    /// fails or is cancelled. Repeat calls, and calls after revocation, return at once.
    /// </summary>
    public async Task CloseViewAsync(CancellationToken ct)
    {
        lock (_revocationSync) { if (_revoked.Contains(ManagedRelayChannel.View) || !_locallyClosing.Add(ManagedRelayChannel.View)) return; }
        var gate = _sendGates[ManagedRelayChannel.View];
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var plaintext = ManagedTransportFragmentProtocol.Encode(new(ManagedTransportFragmentKind.Close, ManagedRelayChannel.View, 0, 0, 0, []));
            var sequence = NextSequence( ManagedRelayChannel.View);
            var datagram = Encrypt(plaintext, ManagedRelayChannel.View, sequence);
            CryptographicOperations.ZeroMemory(plaintext);
            var pending = new PendingDatagram(datagram, DateTimeOffset.UtcNow, null);
            if (!_pending.TryAdd((ManagedRelayChannel.View, sequence), pending)) throw new InvalidOperationException("Duplicate close sequence.");
            try
            {
                await _route.SendAsync(_socket, ManagedRelayChannel.View, datagram, ct).ConfigureAwait(false);
                await pending.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                if (_pending.TryRemove((ManagedRelayChannel.View, sequence), out var localPending)) {
                CryptographicOperations.ZeroMemory(localPending.Datagram);
            }
                DetachChannel(ManagedRelayChannel.View);
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Sends a single empty fragment of the given kind. It is not added to _pending, so nothing
    /// waits for its acknowledgement.
    /// </summary>
    private async Task SendUntrackedAsync(ManagedRelayChannel channel, ManagedTransportFragmentKind kind, CancellationToken cancellationToken)
    {
        var plaintext = ManagedTransportFragmentProtocol.Encode(new(kind, channel, 0, 0, 0, []));
        var sequence = NextSequence(channel);
        var datagram = Encrypt(plaintext, channel, sequence);
        CryptographicOperations.ZeroMemory(plaintext);
        try { await _route.SendAsync(_socket, channel, datagram, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(datagram); }
    }

    /// <summary>
    /// Polls every 2 ms until the channel has room, then paces. For example, View with a smoothed
    /// RTT of 180 ms and a window of 32 gives 5.6 ms, capped at 5 ms. Control never paces, and
    /// delays under 1 ms are skipped.
    /// </summary>
    private async Task WaitForCongestionWindowAsync(ManagedRelayChannel channel, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double delay;
            lock (_congestionSync)
            {
                // The count includes every pending entry on the channel, so close and probe
                // datagrams use window space too.
                if (_pending.Keys.Count(key => key.Channel == channel) < (int)Math.Floor(_congestion[channel].WindowPackets)) delay = _congestion[channel].PacingMilliseconds;
                else delay = -1;
            }
            if (delay >= 0)
            {
                if (delay >= 1) await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5, delay)), cancellationToken).ConfigureAwait(false);
                return;
            }
            await Task.Delay(2, cancellationToken).ConfigureAwait(false);
        }
    }


    /// <summary>
    /// After 2 s, tries each candidate larger than the initial size and within the route's maximum,
    /// in ascending order. Each confirmed size becomes the current datagram length. The first
    /// failure stops probing, and errors leave the last confirmed size in place.
    /// </summary>
    private async Task ProbePathMtuAsync(CancellationToken cancellationToken)
    {
        if (_route.MaximumInnerDatagramLength <= _route.InitialInnerDatagramLength) return;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            foreach (var target in new[] { 1340, 1452 }.Where(value => value > _route.InitialInnerDatagramLength && value <= _route.MaximumInnerDatagramLength))
            {
                if (!await TryProbePathMtuAsync(target, cancellationToken).ConfigureAwait(false)) break;
                Volatile.Write(ref _currentInnerDatagramLength, target);
                CoreDiagnostics.Event("managed_transport", "path_mtu_selected", ("datagram_bytes", target));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch { }
    }
    /// <summary>
    /// Builds a PathProbe whose random payload makes the encrypted datagram exactly targetLength.
    /// Success means the peer acknowledged it within 1.4 s. The entry is removed from _pending on
    /// every exit.
    /// </summary>
    private async Task<bool> TryProbePathMtuAsync(int targetLength, CancellationToken cancellationToken)
    {
        var fragmentPayloadBytes = targetLength - ManagedRelayEndToEndCrypto.EnvelopeOverheadLength - ManagedTransportFragmentProtocol.HeaderLength;
        if (fragmentPayloadBytes <= 0 || fragmentPayloadBytes > ManagedTransportFragmentProtocol.MaximumFragmentPayloadLength) return false;
        var fragmentPayload = new byte[fragmentPayloadBytes];
        System.Security.Cryptography.RandomNumberGenerator.Fill(fragmentPayload);
        var messageId = Next(_messageIds, _probeChannel);
        var plaintext = ManagedTransportFragmentProtocol.Encode(new(ManagedTransportFragmentKind.PathProbe, _probeChannel, messageId, 0, 0, fragmentPayload));
        CryptographicOperations.ZeroMemory(fragmentPayload);
        var sequence = NextSequence( _probeChannel);
        var datagram = Encrypt(plaintext, _probeChannel, sequence);
        CryptographicOperations.ZeroMemory(plaintext);
        // If the envelope is not the predicted size, this length cannot be tested.
        if (datagram.Length != targetLength) { CryptographicOperations.ZeroMemory(datagram); return false; }
        var pending = new PendingDatagram(datagram, DateTimeOffset.UtcNow, null);
        if (!_pending.TryAdd((_probeChannel, sequence), pending)) { CryptographicOperations.ZeroMemory(datagram); return false; }
        try
        {
            await _route.SendAsync(_socket, _probeChannel, datagram, cancellationToken).ConfigureAwait(false);
            await pending.Completion.Task.WaitAsync(TimeSpan.FromMilliseconds(1400), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException) { return false; }
        finally
        {
            if (_pending.TryRemove((_probeChannel, sequence), out var localPending))
            {
                CryptographicOperations.ZeroMemory(localPending.Datagram);
            }
        }
    }

    /// <summary>
    /// Authenticated sessions use the handshake envelope and others use the relay end-to-end
    /// envelope. Both calls take the session id, channel and sequence.
    /// </summary>
    private byte[] Encrypt(ReadOnlySpan<byte> plaintext, ManagedRelayChannel channel, ulong sequence) => _authenticated ? ManagedAuthenticatedEnvelopeCrypto.Encrypt(plaintext, _keys[channel], _sessionId, channel, sequence) : ManagedRelayEndToEndCrypto.Encrypt(plaintext, _keys[channel], _sessionId, channel, sequence);
    private bool TryDecrypt(ReadOnlySpan<byte> datagram, ReadOnlySpan<byte> key, ManagedRelayChannel channel, out ulong sequence, out byte[] plaintext) => _authenticated ? ManagedAuthenticatedEnvelopeCrypto.TryDecrypt(datagram, key, _sessionId, channel, out sequence, out plaintext) : ManagedRelayEndToEndCrypto.TryDecrypt(datagram, key, _sessionId, channel, out sequence, out plaintext);
    private ulong NextSequence(ManagedRelayChannel channel)
    {
        var value = Next(_outgoingSequences, channel);
        // Passing the authenticated envelope's sequence limit aborts the whole session rather than
        // just this channel.
        if (_authenticated && value > ManagedAuthenticatedEnvelopeCrypto.MaximumSequence) { Abort(); throw new CryptographicException("Authenticated transport key budget exhausted; reconnect required."); }
        return value;
    }
    private static ulong Next(long[] counters, ManagedRelayChannel channel)
    {
        // The increment is unchecked, so passing long.MaxValue wraps to a negative value, which
        // throws here.
        var value = Interlocked.Increment(ref counters[(byte)channel]);
        if (value <= 0) throw new InvalidOperationException("Managed UDP sequence exhausted.");
        return checked((ulong)value);
    }
    /// <summary>
    /// View and Data accept up to 8 MiB and Control up to 64 KiB. Any other channel gets 0, so
    /// every non-empty message is refused.
    /// </summary>
    private static int MaximumMessageBytes(ManagedRelayChannel channel) => channel switch { ManagedRelayChannel.View => 8 * 1024 * 1024, ManagedRelayChannel.Control => 64 * 1024, ManagedRelayChannel.Data => 8 * 1024 * 1024, _ => 0 };

    /// <summary>
    /// FirstSentUtc stays fixed for round-trip sampling, while SentUtc and Attempts can change.
    /// Completion runs continuations asynchronously, so completing it from the receive loop does
    /// not run the sender's continuation inline.
    /// </summary>
    private sealed class PendingDatagram(byte[] datagram, DateTimeOffset sentUtc, DateTimeOffset? expiresUtc)
    {
        public byte[] Datagram { get; } = datagram;
        public int DatagramLength { get; } = datagram.Length;
        public DateTimeOffset FirstSentUtc { get; } = sentUtc;
        public DateTimeOffset SentUtc { get; set; } = sentUtc;
        public DateTimeOffset? ExpiresUtc { get; } = expiresUtc;
        public int Attempts { get; set; }
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class CongestionState
    {
        private readonly ManagedRelayChannel _channel;
        /// <summary>
        /// The initial window is 16 packets for Control and 32 for the other channels.
        /// </summary>
        public CongestionState(ManagedRelayChannel channel) { _channel = channel; WindowPackets = channel == ManagedRelayChannel.Control ? 16 : 32; }
        private DateTimeOffset _lastLossUtc = DateTimeOffset.MinValue;
        public double WindowPackets { get; private set; }
        private double _smoothedRoundTrip = 180, _roundTripVariation = 45;
        public double SmoothedRoundTripMilliseconds => _smoothedRoundTrip;
        public long RoundTripSamples { get; private set; }
        /// <summary>
        /// With the defaults this is 180 + max(20, 4 × 45) = 360 ms, clamped to the 100–2000 ms
        /// range.
        /// </summary>
        public double RetransmitMilliseconds => Math.Clamp(_smoothedRoundTrip + Math.Max(20, 4 * _roundTripVariation), 100, 2000);
        public double PacingMilliseconds => _channel == ManagedRelayChannel.Control ? 0 : Math.Max(0, _smoothedRoundTrip / Math.Max(4, WindowPackets));
        public void ObserveRoundTrip(double milliseconds)
        {
            RoundTripSamples++;
            // Variation is updated first, using the old mean. With the defaults and a 100 ms
            // sample, variation = 0.75 × 45 + 0.25 × 80 = 53.75 and the smoothed RTT = 0.875 × 180
            // + 0.125 × 100 = 170.
            _roundTripVariation = .75 * _roundTripVariation + .25 * Math.Abs(_smoothedRoundTrip - milliseconds);
            _smoothedRoundTrip = .875 * _smoothedRoundTrip + .125 * milliseconds;
        }
        /// <summary>
        /// The window grows by max(1, bytes/1232) / sqrt(window), never less than 0.1, up to 256.
        /// For example, a 1232-byte datagram at window 16 adds 0.25.
        /// </summary>
        public void OnAcknowledgement(int bytes) { WindowPackets = Math.Min(256, WindowPackets + Math.Max(.1, Math.Max(1, bytes / 1232.0) / Math.Sqrt(WindowPackets))); }
        /// <summary>
        /// A loss within one smoothed RTT (at least 50 ms) of the last counted loss is ignored.
        /// Otherwise the window shrinks by a quarter, to no less than 12 for Control or 8 for other
        /// channels; for example, 32 becomes 24.
        /// </summary>
        public void OnLoss(DateTimeOffset now) { if (now - _lastLossUtc < TimeSpan.FromMilliseconds(Math.Max(50, _smoothedRoundTrip))) return; _lastLossUtc = now; WindowPackets = Math.Max(_channel == ManagedRelayChannel.Control ? 12 : 8, WindowPackets * .75); }
    }}
