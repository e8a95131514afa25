/*
 * Connects the host or operator side of a managed WAN session by picking, per transport mode, a
 * direct path, a relay path or a race between them. Auto mode starts a direct attempt at once and
 * a relay attempt 350 ms later on one linked token, keeps the first non-null session, then cancels
 * the loser and disposes any session it still yields. The ordered-bridge and DirectFirst modes
 * hand a direct factory and a relay factory to DirectFirstConnectionPolicy, and other modes run a
 * single path. The lower-level helpers bind UDP sockets, gather STUN reflexive candidates and
 * punch a UDP path by exchanging encrypted hello fragments that each side checks for role and
 * selection before building a proof. Hello payloads, envelopes and intermediate key material are
 * zeroed once they are no longer needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>Establishes managed WAN sessions over direct UDP/TCP paths with relay fallback.</summary>
public static partial class ManagedWanSessionFactory
{
    private static readonly TimeSpan RendezvousTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Bounds one whole PunchAsync run. Each round inside it sends to every candidate and then
    /// listens for 150 ms, so a run holds at most about twenty rounds.
    /// </summary>
    private static readonly TimeSpan PunchTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Adds up to 12 seconds: 4 s of rendezvous, 3 s of punching and 5 s more.
    /// </summary>
    private static readonly TimeSpan DirectAttemptBudget = RendezvousTimeout + PunchTimeout + TimeSpan.FromSeconds(5);

    /// <summary>
    /// A punched UDP path: the socket that received a valid peer hello, the endpoint that hello
    /// came from, and a proof built from both hellos. DisposePathAttemptResultsAsync disposes the
    /// Socket of any path it is given.
    /// </summary>
    private sealed record ManagedDirectUdpPath(
        UdpClient Socket,
        IPEndPoint Peer,
        string Proof);

    /// <summary>
    /// The outcome of one direct attempt. The Run*PathAttemptAsync helpers set Carrier to "udp"
    /// with only Udp filled in, or to "tcp" with only Tcp filled in.
    /// </summary>
    private sealed record DirectPathAttempt(
        string Carrier,
        ManagedDirectUdpPath? Udp,
        ManagedDirectTcpPath? Tcp);

    /// <summary>
    /// Holds one socket's clear hello payload together with its encrypted envelope. Envelope has a
    /// setter because the host replaces it after changing the selection byte in the payload.
    /// </summary>
    private sealed class UdpPunchHello : IDisposable
    {
        public UdpPunchHello(
            byte[] payload,
            byte[] envelope)
        {
            Payload = payload;
            Envelope = envelope;
        }

        public byte[] Payload { get; }
        public byte[] Envelope { get; set; }

        /// <summary>
        /// Wipes only the envelope, so the host can zero the old buffer before it assigns a
        /// re-encrypted one.
        /// </summary>
        public void DisposeEnvelope() => CryptographicOperations.ZeroMemory(Envelope);

        /// <summary>
        /// Wipes both buffers. PunchAsync calls this for every hello in its finally block, whether
        /// punching succeeded or failed.
        /// </summary>
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Payload);
            DisposeEnvelope();
        }
    }

    /// <summary>
    /// Host entry point: it passes no view grant and host: true. RequireAuthenticatedAsync then
    /// turns a null result into an error whenever an authentication context is supplied.
    /// </summary>
    public static Task<ManagedWanSession?> ConnectHostAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        RemoteCapability capabilities,
        CancellationToken cancellationToken,
        ManagedWanTransportMode mode = ManagedWanTransportMode.Auto,
        bool allowUntrustedLanCertificate = false,
        ManagedTransportAuthenticationContext? authentication = null)
        => RequireAuthenticatedAsync(ConnectAsync(
            broker,
            lease,
            sessionId,
            null,
            capabilities,
            host: true,
            cancellationToken,
            mode,
            allowUntrustedLanCertificate,
            authentication),
            authentication);

    /// <summary>
    /// Operator entry point: the same path as the host, but it passes the caller's viewGrant and
    /// host: false.
    /// </summary>
    public static Task<ManagedWanSession?> ConnectOperatorAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string viewGrant,
        RemoteCapability capabilities,
        CancellationToken cancellationToken,
        ManagedWanTransportMode mode = ManagedWanTransportMode.Auto,
        bool allowUntrustedLanCertificate = false,
        ManagedTransportAuthenticationContext? authentication = null)
        => RequireAuthenticatedAsync(ConnectAsync(
            broker,
            lease,
            sessionId,
            viewGrant,
            capabilities,
            host: false,
            cancellationToken,
            mode,
            allowUntrustedLanCertificate,
            authentication),
            authentication);

    /// <summary>
    /// When an authentication context is present, a null session becomes an
    /// AuthenticationException, so authenticated callers never receive null. Without a context,
    /// null passes through and means that no path connected. Exceptions thrown by the attempt
    /// propagate unchanged.
    /// </summary>
    private static async Task<ManagedWanSession?> RequireAuthenticatedAsync(
        Task<ManagedWanSession?> attempt,
        ManagedTransportAuthenticationContext? authentication)
    {
        ManagedWanSession? session = await attempt.ConfigureAwait(false);
        if (authentication is not null && session is null)
        {
            throw new AuthenticationException(
                "Authenticated transport unavailable; legacy fallback is disabled.");
        }

        return session;
    }

    /// <summary>
    /// Derives the Control-channel directional keys for this side's role. It then feeds the host's
    /// SendKey, or the operator's ReceiveKey, into HKDF-SHA256 with no salt and a fixed info label,
    /// producing 32 bytes. The two roles get the same path key only if DeriveDirectionalKeys pairs
    /// the host's send key with the operator's receive key.
    /// </summary>
    private static byte[] DeriveAuthenticatedPathKey(
        ECDiffieHellman exchange,
        ManagedHandshakeTranscript transcript,
        bool host)
    {
        ManagedDirectionalKeys keys = ManagedHandshakeCrypto.DeriveDirectionalKeys(
            exchange,
            transcript,
            host
                ? ManagedRelayParticipantRole.Host
                : ManagedRelayParticipantRole.Operator,
            ManagedRelayChannel.Control);
        try
        {
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                host ? keys.SendKey : keys.ReceiveKey,
                32,
                null,
                "SolvoVex.ManagedPath.v2"u8.ToArray());
        }
        finally
        {
            // Both directional keys are wiped even when HKDF throws, so the derived 32-byte key is
            // the only secret that leaves this method.
            CryptographicOperations.ZeroMemory(keys.SendKey);
            CryptographicOperations.ZeroMemory(keys.ReceiveKey);
        }
    }

    private static async Task<ManagedWanSession?> ConnectAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        RemoteCapability capabilities,
        bool host,
        CancellationToken cancellationToken,
        ManagedWanTransportMode mode,
        bool allowUntrustedLanCertificate,
        ManagedTransportAuthenticationContext? authentication)
    {
        // The desktop's default prefers the real-time media paths: the race of Auto.
        if (mode == ManagedWanTransportMode.ZenvaNixRealtimeMediaPreferred) mode = ManagedWanTransportMode.Auto;
        // The pre-logon service's host and the operator of a service session need the same
        // authenticated reliable channel as a bridge: they take the ordered bridge path.
        if (mode is ManagedWanTransportMode.PrelogonDirectTls or ManagedWanTransportMode.SecureServiceCombined)
            mode = ManagedWanTransportMode.OrderedBridgeAuto;
        // Tries the ordered-bridge direct path first, with the ordered-bridge relay as the
        // alternative. Both use strict failures, and DirectFirstConnectionPolicy decides when to
        // switch between them.
        if (mode == ManagedWanTransportMode.OrderedBridgeAuto)
        {
            return await DirectFirstConnectionPolicy.ConnectAsync(
                token => ConnectSinglePathAsync(
                    broker,
                    lease,
                    sessionId,
                    viewGrant,
                    capabilities,
                    host,
                    token,
                    ManagedWanTransportMode.OrderedBridgeDirect,
                    allowUntrustedLanCertificate,
                    authentication,
                    null,
                    strictFailures: true),
                token => ConnectSinglePathAsync(
                    broker,
                    lease,
                    sessionId,
                    viewGrant,
                    capabilities,
                    host,
                    token,
                    ManagedWanTransportMode.OrderedBridgeRelay,
                    allowUntrustedLanCertificate,
                    authentication,
                    null,
                    strictFailures: true),
                cancellationToken).ConfigureAwait(false);
        }

        // Same shape as the ordered-bridge branch, but it pairs DirectOnly with
        // RelayWebSocketOnly.
        if (mode == ManagedWanTransportMode.DirectFirst)
        {
            return await DirectFirstConnectionPolicy.ConnectAsync(
                token => ConnectSinglePathAsync(
                    broker,
                    lease,
                    sessionId,
                    viewGrant,
                    capabilities,
                    host,
                    token,
                    ManagedWanTransportMode.DirectOnly,
                    allowUntrustedLanCertificate,
                    authentication,
                    null,
                    strictFailures: true),
                token => ConnectSinglePathAsync(
                    broker,
                    lease,
                    sessionId,
                    viewGrant,
                    capabilities,
                    host,
                    token,
                    ManagedWanTransportMode.RelayWebSocketOnly,
                    allowUntrustedLanCertificate,
                    authentication,
                    null,
                    strictFailures: true),
                cancellationToken).ConfigureAwait(false);
        }

        // Any other explicit mode runs exactly one path, with no preference window and non-strict
        // failures.
        if (mode != ManagedWanTransportMode.Auto)
        {
            return await ConnectSinglePathAsync(
                broker,
                lease,
                sessionId,
                viewGrant,
                capabilities,
                host,
                cancellationToken,
                mode,
                allowUntrustedLanCertificate,
                authentication,
                null,
                false).ConfigureAwait(false);
        }

        // Auto mode from here on. The start tick feeds the setup_ms value that is logged for both
        // a win and a failure.
        long raceStarted = Environment.TickCount64;
        using CancellationTokenSource race = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One window is shared by both attempts and is told about the direct task, so the two
        // attempts can coordinate their preference. Its RaceNumber is logged with the winner.
        DirectPreferenceWindow preference = new(1000, 2500, null);
        // The direct attempt starts at once on the linked race token, so cancelling the race stops
        // it without cancelling the caller's token.
        Task<ManagedWanSession?> direct = ConnectSinglePathAsync(
            broker,
            lease,
            sessionId,
            viewGrant,
            capabilities,
            host,
            race.Token,
            ManagedWanTransportMode.DirectOnly,
            allowUntrustedLanCertificate,
            authentication,
            preference,
            false);
        preference.TrackDirect(direct);
        // The relay attempt waits 350 ms first. If the direct attempt wins sooner, race.Cancel
        // interrupts that delay and the relay never dials.
        Task<ManagedWanSession?> relay = ConnectAfterDelayAsync(
            TimeSpan.FromMilliseconds(350),
            broker,
            lease,
            sessionId,
            viewGrant,
            capabilities,
            host,
            race.Token,
            ManagedWanTransportMode.RelayOnly,
            allowUntrustedLanCertificate,
            authentication,
            preference);
        // Holds the tasks not yet consumed. The finally block drains whatever is left, so no
        // attempt goes unobserved.
        List<Task<ManagedWanSession?>> remaining = [direct, relay];
        try
        {
            while (remaining.Count > 0)
            {
                // Takes attempts in the order they finish. For example, if direct returns null at
                // 900 ms, the loop removes it and then waits for the relay.
                Task<ManagedWanSession?> winner =
                    await Task.WhenAny(remaining).ConfigureAwait(false);
                remaining.Remove(winner);
                ManagedWanSession? session = null;
                // Cancellation is swallowed only when the caller has not cancelled, which covers
                // an attempt stopped by the race token. Caller cancellation and any other
                // exception leave the method, and the finally block still cleans up the other
                // attempt.
                try
                {
                    session = await winner.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested)
                {
                }

                if (session is not null)
                {
                    // Cancels the race before returning, so the losing attempt stops working. The
                    // finally block cancels again, which does no harm.
                    race.Cancel();
                    CoreDiagnostics.Event("managed_transport", "path_race_winner",
                        ("race_no", preference.RaceNumber),
                        ("mode", session.IsRelay ? "relay" : "direct"),
                        ("setup_ms", Math.Max(0L, Environment.TickCount64 - raceStarted)));
                    return session;
                }
            }

            // Both attempts yielded null. RequireAuthenticatedAsync turns this null into an
            // exception when an authentication context was given.
            CoreDiagnostics.Warning("managed_transport", "path_race_failed",
                ("setup_ms", Math.Max(0L, Environment.TickCount64 - raceStarted)));
            return null;
        }
        finally
        {
            // Awaits every leftover attempt, so a loser that still finished with a session gets
            // disposed. On an early exception, this also includes the attempt that has not yet
            // been consumed.
            race.Cancel();
            foreach (Task<ManagedWanSession?> task in remaining)
            {
                await ObserveAndDisposeLoserAsync(task).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The delay honours the token. If the race is cancelled during the wait, it throws
    /// OperationCanceledException, which the race loop swallows as long as the caller has not
    /// cancelled.
    /// </summary>
    private static async Task<ManagedWanSession?> ConnectAfterDelayAsync(
        TimeSpan delay,
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        RemoteCapability capabilities,
        bool host,
        CancellationToken cancellationToken,
        ManagedWanTransportMode mode,
        bool allowUntrustedLanCertificate,
        ManagedTransportAuthenticationContext? authentication,
        DirectPreferenceWindow preference)
    {
        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        return await ConnectSinglePathAsync(
            broker,
            lease,
            sessionId,
            viewGrant,
            capabilities,
            host,
            cancellationToken,
            mode,
            allowUntrustedLanCertificate,
            authentication,
            preference,
            false).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for a losing attempt and disposes any session it produced. Every exception is dropped,
    /// because the winner's outcome, or the caller's, is the one reported.
    /// </summary>
    private static async Task ObserveAndDisposeLoserAsync(Task<ManagedWanSession?> task)
    {
        try
        {
            ManagedWanSession? session = await task.ConfigureAwait(false);
            if (session is not null)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // The winner already owns the terminal session outcome.
        }
    }

    /// <summary>
    /// Picks the wildcard address for the family. Any family other than InterNetwork gets IPv6Any.
    /// </summary>
    internal static UdpClient CreateBoundUdpSocket(AddressFamily family)
        => CreateBoundUdpSocket(family == AddressFamily.InterNetwork
            ? IPAddress.Any
            : IPAddress.IPv6Any);

    /// <summary>
    /// Binds to port 0 on the given address, so the OS chooses an ephemeral port. On failure the
    /// socket is disposed before rethrowing, so the caller receives either a bound socket or an
    /// exception.
    /// </summary>
    internal static UdpClient CreateBoundUdpSocket(IPAddress address)
    {
        AddressFamily family = address.AddressFamily;
        UdpClient socket = new(family);
        try
        {
            if (family == AddressFamily.InterNetworkV6)
            {
                // Turning DualMode off keeps an IPv6 socket IPv6-only. This fits the
                // address-family filters that send IPv4 candidates only through IPv4 sockets.
                socket.Client.DualMode = false;
            }

            ClientPlatform.Network.ConfigureProbeSocket(socket.Client);
            // Both buffers are set to 4 MiB, which is 4,194,304 bytes.
            socket.Client.ReceiveBufferSize = 4 * 1024 * 1024;
            socket.Client.SendBufferSize = 4 * 1024 * 1024;
            socket.Client.Bind(new IPEndPoint(address, 0));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Punches a UDP path across every local socket and peer candidate. It returns the first
    /// validated exchange, or throws TimeoutException once the 3 s budget runs out.
    /// </summary>
    private static async Task<ManagedDirectUdpPath?> PunchAsync(
        IReadOnlyList<UdpClient> sockets,
        IReadOnlyList<IPEndPoint> candidates,
        byte[] key,
        string sessionId,
        ManagedRelayParticipantRole role,
        CancellationToken cancellationToken,
        bool ordered = false)
    {
        // Throws InvalidDataException here, which TryPunchAsync turns into null unless the caller
        // has cancelled.
        if (sockets.Count == 0 || candidates.Count == 0)
        {
            throw new InvalidDataException("Managed direct peer has no candidates.");
        }

        // Each socket gets its own hello with a fresh random payload. All of them start with the
        // selection byte at 0.
        Dictionary<UdpClient, UdpPunchHello> hellos = sockets.ToDictionary(
            socket => socket,
            _ => CreateUdpHello(role, selectedByHost: false, key, sessionId, ordered));
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(PunchTimeout);
        try
        {
            // Each round sends every socket's hello to each candidate of the same family, then
            // listens on all sockets for up to 150 ms before the next round.
            while (!timeout.IsCancellationRequested)
            {
                foreach (UdpClient socket in sockets)
                {
                    // Address families must match. An IPv4 candidate goes only through IPv4
                    // sockets, because IPv6 sockets here have DualMode off.
                    foreach (IPEndPoint candidate in candidates.Where(candidate => candidate.AddressFamily == socket.Client.AddressFamily))
                    {
                        try
                        {
                            await socket.SendAsync(hellos[socket].Envelope, candidate, timeout.Token).ConfigureAwait(false);
                        }
                        catch (SocketException)
                        {
                            // Continue probing other sockets; the unavailable datagram path is reported after the full timeout.
                        }
                    }
                }

                using CancellationTokenSource receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
                // A short receive window, so outbound punches are repeated often. When it closes,
                // the remaining receives return null and the outer loop sends again.
                receiveTimeout.CancelAfter(TimeSpan.FromMilliseconds(150));
                try
                {
                    List<Task<(UdpClient Socket, IPEndPoint Peer, byte[] Payload)?>> remaining =
                        sockets.Select(socket => ReceivePunchAsync(socket, key, sessionId, role, receiveTimeout.Token, ordered)).ToList();
                    while (remaining.Count > 0 && !receiveTimeout.IsCancellationRequested)
                    {
                        Task<(UdpClient Socket, IPEndPoint Peer, byte[] Payload)?> completed =
                            await Task.WhenAny(remaining).ConfigureAwait(false);
                        remaining.Remove(completed);
                        (UdpClient Socket, IPEndPoint Peer, byte[] Payload)? result = await completed.ConfigureAwait(false);
                        // The first socket to yield a valid hello wins. Cancelling the receive
                        // window stops the other sockets' receives.
                        if (result is not null)
                        {
                            receiveTimeout.Cancel();
                            try
                            {
                                UdpPunchHello localHello = hellos[result.Value.Socket];
                                // The operator accepts only hellos whose selection byte is 1, so
                                // it finishes only after the host acknowledges. The host's first
                                // hellos carry 0 and do not satisfy the operator on their own.
                                if (role == ManagedRelayParticipantRole.Host)
                                {
                                    // The host is always authoritative. If a client initially
                                    // selected a different socket, re-encrypt its acknowledgement
                                    // with the authoritative role byte and repeat it briefly.
                                    localHello.DisposeEnvelope();
                                    localHello.Payload[1] = 1;
                                    localHello.Envelope = EncryptUdpHello(localHello.Payload, key, sessionId);
                                }
                                // Sends three times, at about 0, 25 and 50 ms, so a single lost
                                // datagram does not leave the peer without an acknowledgement.
                                for (int repeat = 0; repeat < 3; repeat++)
                                {
                                    await result.Value.Socket.SendAsync(
                                        localHello.Envelope,
                                        result.Value.Peer,
                                        timeout.Token).ConfigureAwait(false);
                                    if (repeat < 2)
                                    {
                                        await Task.Delay(25, timeout.Token).ConfigureAwait(false);
                                    }
                                }
                                // The proof label depends on ordered mode, and the proof binds
                                // this side's payload, the peer's payload and the path key.
                                string proof = ManagedDirectTcpCandidateSet.CreateProof(
                                    ordered ? "udp-ordered-bridge-v1" : "udp",
                                    role,
                                    localHello.Payload,
                                    result.Value.Payload,
                                    key);
                                return new ManagedDirectUdpPath(
                                    result.Value.Socket,
                                    result.Value.Peer,
                                    proof);
                            }
                            finally
                            {
                                // Wipes the received peer payload once the proof is built. The
                                // path that is returned holds only the socket, the peer endpoint
                                // and the proof.
                                CryptographicOperations.ZeroMemory(result.Value.Payload);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested)
                {
                    // Retry the outbound punches.
                }
            }
        }
        finally
        {
            // Every hello is wiped on success, on timeout and on any exception.
            foreach (UdpPunchHello hello in hellos.Values)
            {
                hello.Dispose();
            }
        }

        // Reached when the punch budget ends without a valid hello arriving.
        throw new TimeoutException("Managed direct UDP punching timed out.");
    }

    /// <summary>
    /// Turns socket, timeout, data and non-caller cancellation failures into null. When the
    /// caller's token is cancelled, the exception propagates instead.
    /// </summary>
    private static async Task<ManagedDirectUdpPath?> TryPunchAsync(
        IReadOnlyList<UdpClient> sockets,
        IReadOnlyList<IPEndPoint> candidates,
        byte[] key,
        string sessionId,
        ManagedRelayParticipantRole role,
        CancellationToken cancellationToken,
        bool ordered = false)
    {
        try
        {
            return await PunchAsync(
                    sockets,
                    candidates,
                    key,
                    sessionId,
                    role,
                    cancellationToken,
                    ordered)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when ((exception is SocketException or TimeoutException
            or InvalidDataException or OperationCanceledException) &&
            !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps a punched path as a "udp" attempt. Cancellation by the caller becomes null here, so
    /// attempt tasks end with a value rather than a fault.
    /// </summary>
    private static async Task<DirectPathAttempt?> RunUdpPathAttemptAsync(
        IReadOnlyList<UdpClient> sockets,
        IReadOnlyList<IPEndPoint> candidates,
        byte[] key,
        string sessionId,
        ManagedRelayParticipantRole role,
        CancellationToken cancellationToken,
        bool ordered = false)
    {
        try
        {
            ManagedDirectUdpPath? path = await TryPunchAsync(
                    sockets,
                    candidates,
                    key,
                    sessionId,
                    role,
                    cancellationToken,
                    ordered)
                .ConfigureAwait(false);
            return path is null
                ? null
                : new DirectPathAttempt("udp", path, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// The TCP counterpart of the UDP attempt. It passes strictFailures through to the candidate
    /// set and wraps a path as a "tcp" attempt.
    /// </summary>
    private static async Task<DirectPathAttempt?> RunTcpPathAttemptAsync(
        ManagedDirectTcpCandidateSet candidates,
        IReadOnlyList<string> peerCandidates,
        byte[] key,
        string sessionId,
        ManagedRelayParticipantRole role,
        CancellationToken cancellationToken,
        bool strictFailures)
    {
        try
        {
            ManagedDirectTcpPath? path = await candidates
                .ConnectAsync(peerCandidates, key, sessionId, role, cancellationToken, strictFailures)
                .ConfigureAwait(false);
            return path is null
                ? null
                : new DirectPathAttempt("tcp", null, path);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Awaits each attempt and disposes the UDP socket or the TCP client of every attempt that
    /// produced a path. Faulted attempts are skipped.
    /// </summary>
    private static async Task DisposePathAttemptResultsAsync(
        IEnumerable<Task<DirectPathAttempt?>> attempts)
    {
        foreach (Task<DirectPathAttempt?> attempt in attempts)
        {
            try
            {
                DirectPathAttempt? attemptResult = await attempt.ConfigureAwait(false);
                attemptResult?.Udp?.Socket.Dispose();
                attemptResult?.Tcp?.Client.Dispose();
            }
            catch
            {
                // The winner selection path owns observing individual failures.
            }
        }
    }

    /// <summary>
    /// Loops on one socket until a datagram decrypts under the key and session on the Control
    /// channel and passes every hello check. Datagrams that fail decryption or a check are ignored.
    /// </summary>
    private static async Task<(UdpClient Socket, IPEndPoint Peer, byte[] Payload)?> ReceivePunchAsync(
        UdpClient socket,
        byte[] key,
        string sessionId,
        ManagedRelayParticipantRole role,
        CancellationToken cancellationToken,
        bool ordered = false)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                UdpReceiveResult received = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (ManagedRelayEndToEndCrypto.TryDecrypt(
                    received.Buffer,
                    key,
                    sessionId,
                    ManagedRelayChannel.Control,
                    out _,
                    out byte[] clear))
                {
                    try
                    {
                        ManagedTransportFragment? fragment = null;
                        // The sender's role byte must equal 3 minus this side's role, so the two
                        // role values sum to 3. The length must be 33, or 41 with the 8-byte
                        // marker at offset 33. The selection byte must be 0 for a host and 1 for
                        // an operator.
                        if (ManagedTransportFragmentProtocol.TryDecode(clear, out fragment) &&
                            fragment is not null &&
                            fragment.Kind == ManagedTransportFragmentKind.Hello &&
                            fragment.Channel == ManagedRelayChannel.Control &&
                            fragment.Payload.Length == (ordered ? 41 : 33) &&
                            (!ordered || fragment.Payload.AsSpan(33).SequenceEqual("JROUDP01"u8)) &&
                            fragment.Payload[0] == (byte)(3 - (int)role) &&
                            ((role == ManagedRelayParticipantRole.Host && fragment.Payload[1] == 0) ||
                                (role == ManagedRelayParticipantRole.Operator && fragment.Payload[1] == 1)))
                        {
                            return (socket, received.RemoteEndPoint, fragment.Payload);
                        }
                    }
                    finally
                    {
                        // The decrypted buffer is wiped whether or not the fragment is accepted.
                        CryptographicOperations.ZeroMemory(clear);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The receive round has ended.
        }
        catch (SocketException)
        {
            // Another configured socket family may still answer.
        }

        // Null means the receive window closed or the socket failed. The caller keeps waiting on
        // its other sockets.
        return null;
    }

    /// <summary>
    /// Payload layout: byte 0 is the role, byte 1 is the selection flag, and the rest is random.
    /// That makes 33 bytes in total, with 31 of them random, and ordered mode appends the 8-byte
    /// marker at offset 33, for 41 bytes.
    /// </summary>
    private static UdpPunchHello CreateUdpHello(
        ManagedRelayParticipantRole role,
        bool selectedByHost,
        byte[] key,
        string sessionId,
        bool ordered = false)
    {
        byte[] payload = RandomNumberGenerator.GetBytes(ordered ? 41 : 33);
        if (ordered)
        {
            "JROUDP01"u8.CopyTo(payload.AsSpan(33));
        }
        payload[0] = (byte)role;
        payload[1] = selectedByHost ? (byte)1 : (byte)0;
        return new UdpPunchHello(payload, EncryptUdpHello(payload, key, sessionId));
    }

    /// <summary>
    /// Wraps the payload in a Hello fragment on the Control channel with its numeric fields set to
    /// 0, then encrypts it for the session. The clear encoded fragment is wiped afterwards.
    /// </summary>
    private static byte[] EncryptUdpHello(byte[] payload, byte[] key, string sessionId)
    {
        byte[] fragment = ManagedTransportFragmentProtocol.Encode(new ManagedTransportFragment(
            ManagedTransportFragmentKind.Hello,
            ManagedRelayChannel.Control,
            0,
            0,
            0,
            payload));
        try
        {
            return ManagedRelayEndToEndCrypto.Encrypt(
                fragment,
                key,
                sessionId,
                ManagedRelayChannel.Control,
                1);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fragment);
        }
    }

    private static IPEndPoint[] ParseUdpCandidates(IReadOnlyList<string> candidates)
        => candidates
            .Where(value => value.StartsWith("udp://", StringComparison.OrdinalIgnoreCase))
            .Select(ManagedStunClient.ParseEndpoint)
            .Distinct()
            .Take(32)
            .ToArray();

    private static bool IsTcpCandidate(string value)
        => value.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("tcp-so://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For each local address, it binds a socket, asks up to two same-family STUN servers for the
    /// mapped endpoint, and builds that socket's candidate list. Only sockets with at least one
    /// candidate are returned, and the caller then owns them.
    /// </summary>
    private static async Task<IReadOnlyList<(UdpClient Socket, IReadOnlyList<string> Candidates)>> GatherDirectCandidatesAsync(
        ManagedTransportConfiguration configuration,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<IPEndPoint> stunEndpoints = await ResolveConfiguredStunEndpointsAsync(
            configuration,
            cancellationToken).ConfigureAwait(false);

        List<(UdpClient Socket, IReadOnlyList<string> Candidates)> result = [];
        // Uses at most 8 local addresses.
        IPAddress[] candidateAddresses = ManagedStunClient.GetCandidateAddresses().Take(8).ToArray();
        if (candidateAddresses.Length == 0)
        {
            // Falls back to the IPv6 and IPv4 wildcards, in that order, when no local address is
            // reported.
            candidateAddresses = [IPAddress.IPv6Any, IPAddress.Any];
        }
        int reflexiveCount = 0;
        bool mappingVariance = false;
        foreach (IPAddress bindAddress in candidateAddresses)
        {
            UdpClient? candidateSocket = null;
            try
            {
                AddressFamily family = bindAddress.AddressFamily;
                candidateSocket = CreateBoundUdpSocket(bindAddress);
                List<IPEndPoint> reflexiveCandidates = new(2);
                // Queries at most two distinct STUN endpoints per family. Each mapped endpoint is
                // recorded once.
                foreach (IPEndPoint endpoint in stunEndpoints.Where(endpoint =>
                    endpoint.AddressFamily == family).Distinct().Take(2))
                {
                    try
                    {
                        IPEndPoint mapped = await ManagedStunClient.DiscoverAsync(
                                candidateSocket,
                                endpoint,
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (!reflexiveCandidates.Contains(mapped))
                        {
                            reflexiveCandidates.Add(mapped);
                        }
                    }
                    catch (Exception exception)
                        when (exception is SocketException or TimeoutException)
                    {
                        // Use every remaining STUN server and independent IP
                        // family instead of losing the whole transfer path.
                    }
                }

                reflexiveCount += reflexiveCandidates.Count;
                // Set when one socket's STUN servers report different mapped ports, for example
                // 50000 and 50012. Distinct leaves two ports, so Skip(1).Any is true.
                mappingVariance |= reflexiveCandidates
                    .Select(endpoint => endpoint.Port)
                    .Distinct()
                    .Skip(1)
                    .Any();
                IReadOnlyList<string> candidates = ManagedStunClient.GatherCandidates(
                    candidateSocket,
                    reflexiveCandidates);
                // A socket with no candidates is disposed and skipped.
                if (candidates.Count == 0)
                {
                    candidateSocket.Dispose();
                    continue;
                }

                result.Add((candidateSocket, candidates));
                // Clearing the local variable hands the socket to the result, so the finally block
                // does not dispose it.
                candidateSocket = null;
            }
            catch (Exception exception)
                when (exception is SocketException or PlatformNotSupportedException)
            {
                // Some local addresses can be unavailable.
            }
            finally
            {
                // Disposes the socket on every path except the hand-off, including the caught
                // socket and platform errors.
                candidateSocket?.Dispose();
            }
        }

        CoreDiagnostics.Event(
            "managed_transport",
            "direct_candidate_summary",
            ("udp_sockets", result.Count),
            ("reflexive_candidates", reflexiveCount),
            ("mapping_variance", mappingVariance));
        return result;
    }

    /// <summary>
    /// Uses the endpoint list when it is non-empty, otherwise the single endpoint, otherwise
    /// nothing. It takes up to 8 case-insensitively distinct names, skips any that fail to resolve,
    /// and removes duplicate resolved endpoints.
    /// </summary>
    private static async Task<IReadOnlyList<IPEndPoint>> ResolveConfiguredStunEndpointsAsync(
        ManagedTransportConfiguration configuration,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> configured =
            configuration.StunDatagramEndpoints is { Count: > 0 }
                ? configuration.StunDatagramEndpoints
                : !string.IsNullOrWhiteSpace(configuration.StunDatagramEndpoint)
                    ? [configuration.StunDatagramEndpoint]
                    : [];
        List<IPEndPoint> stunEndpoints = [];
        foreach (string endpoint in configured.Distinct(StringComparer.OrdinalIgnoreCase).Take(8))
        {
            try
            {
                stunEndpoints.AddRange(await ManagedStunClient
                    .ResolveEndpointsAsync(endpoint, cancellationToken)
                    .ConfigureAwait(false));
            }
            catch (Exception exception) when (
                exception is SocketException or InvalidDataException)
            {
                // Try every remaining provider.
            }
        }

        return stunEndpoints.Distinct().ToArray();
    }

    /// <summary>
    /// Tests whether UDP reaches the relay's datagram endpoints, within a shared 700 ms budget. It
    /// returns true on the first successful STUN discovery from this socket.
    /// </summary>
    private static async Task<bool> ProbeManagedRelayUdpAsync(
        UdpClient socket,
        IReadOnlyList<ManagedRelayCredentials> credentials,
        CancellationToken cancellationToken)
    {
        // Reads only the first credential entry, so the list must hold at least one. It prefers
        // the endpoint list over the single endpoint.
        IReadOnlyList<string> configured = credentials[0].DatagramEndpoints is { Count: > 0 }
            ? credentials[0].DatagramEndpoints!
            : [credentials[0].DatagramEndpoint!];
        using CancellationTokenSource budget =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromMilliseconds(700));
        foreach (string endpoint in configured.Distinct(StringComparer.OrdinalIgnoreCase).Take(8))
        {
            try
            {
                IReadOnlyList<IPEndPoint> stunEndpoints = await ManagedStunClient
                    .ResolveEndpointsAsync(endpoint, budget.Token)
                    .ConfigureAwait(false);
                // Only endpoints of the socket's family are tried. A failed discovery leaves this
                // inner loop and moves on to the next configured name.
                foreach (IPEndPoint stunEndpoint in stunEndpoints.Where(candidate =>
                    candidate.AddressFamily == socket.Client.AddressFamily))
                {
                    await ManagedStunClient.DiscoverAsync(
                            socket,
                            stunEndpoint,
                            budget.Token)
                        .ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception exception) when (
                exception is SocketException or TimeoutException or OperationCanceledException
                    or InvalidDataException)
            {
                // Failures, including budget expiry, move on to the next configured name. Only
                // caller cancellation is rethrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
        }

        // False means that no configured endpoint answered within the budget.
        return false;
    }
}
