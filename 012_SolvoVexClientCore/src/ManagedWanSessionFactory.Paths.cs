/*
 * Sets up one managed transport path for a session through the broker. The path is either direct
 * (UDP hole punching, direct TCP or both, optionally limited to local-network addresses) or
 * relayed (UDP relay with WebSocket fallback). Both kinds follow the same order: open with the
 * local key-exchange public key, poll until the peer is ready, run the signed handshake when an
 * authentication context is given (the host signs, the operator verifies), then commit with the
 * broker and poll until the commit is confirmed. The winning socket and route go to a new
 * ManagedUdpSession. On any other exit, the finally blocks dispose the sockets, routes and
 * attempts and ask the broker to abort.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public static partial class ManagedWanSessionFactory
{
    private const string DirectHandshakeCarrier = "managed-direct";
    private const string RelayHandshakeCarrier = "managed-relay";
    private static readonly ManagedRelayChannel[] RelayChannels = [ManagedRelayChannel.View, ManagedRelayChannel.Control, ManagedRelayChannel.Data];
    private static readonly TimeSpan BrokerPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Runs one path of one mode: direct (UDP punching and/or direct TCP) or relay (UDP relay with
    /// WebSocket fallback, or WebSocket only). Both ends meet at the broker, agree on a path and
    /// commit it there; the broker lets only one kind of path commit per session, so host and
    /// operator end on the same one. Modes without a managed path give null. Without strict
    /// failures any failure ends as null; with them it escapes to the caller's policy.
    /// </summary>
    private static async Task<ManagedWanSession?> ConnectSinglePathAsync(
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
        DirectPreferenceWindow? preference,
        bool strictFailures)
    {
        // Each mode is either relay or direct; the LAN and ordered-bridge modes are variants of
        // these. A mode in neither set returns null before any broker call is made.
        bool relay = mode is ManagedWanTransportMode.RelayOnly or ManagedWanTransportMode.RelayWebSocketOnly
            or ManagedWanTransportMode.OrderedBridgeRelay;
        bool direct = mode is ManagedWanTransportMode.DirectOnly or ManagedWanTransportMode.DirectUdpOnly
            or ManagedWanTransportMode.DirectTcpOnly or ManagedWanTransportMode.OrderedBridgeDirect
            or ManagedWanTransportMode.OrderedBridgeTcpOnly or ManagedWanTransportMode.OrderedBridgeUdpOnly
            or ManagedWanTransportMode.Lan or ManagedWanTransportMode.LanApi or ManagedWanTransportMode.BridgeLan;
        if (!relay && !direct) return null;
        // Tick count at the start, used to log setup_ms once a path is established or found
        // unavailable.
        long started = Environment.TickCount64;
        using ECDiffieHellman exchange = authentication?.CreateExchange(host)
            ?? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One budget covers the whole setup, relay setups included. Cancellation caused by this
        // budget alone is caught below as a timeout, while cancellation by the caller propagates.
        budget.CancelAfter(DirectAttemptBudget);
        try
        {
            ManagedTransportConfiguration configuration = await broker
                .GetManagedTransportConfigurationAsync(budget.Token).ConfigureAwait(false);
            ManagedWanSession? session = direct
                ? await ConnectDirectPathAsync(broker, lease, sessionId, viewGrant, capabilities, host, mode,
                    authentication, preference, strictFailures, exchange, configuration, budget.Token).ConfigureAwait(false)
                : await ConnectRelayPathAsync(broker, lease, sessionId, viewGrant, capabilities, host, mode,
                    allowUntrustedLanCertificate, authentication, preference, exchange, configuration, budget.Token).ConfigureAwait(false);
            // path_unavailable also covers quieter outcomes, such as no usable candidates on
            // either end or the relay being disabled.
            CoreDiagnostics.Event("managed_transport", session is null ? "path_unavailable" : "path_established",
                ("mode", mode.ToLogValue()),
                ("setup_ms", Math.Max(0L, Environment.TickCount64 - started)));
            if (session is null && strictFailures) throw new TimeoutException("Managed transport path is unavailable.");
            return session;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The attempt's own budget ran out.
            CoreDiagnostics.Warning("managed_transport", "path_timeout", ("mode", mode.ToLogValue()));
            if (strictFailures) throw new TimeoutException("Managed transport path setup timed out.");
            return null;
        }
        catch (Exception exception) when (!strictFailures && !cancellationToken.IsCancellationRequested)
        {
            // Other errors become null only when failures are not strict and the caller has not
            // cancelled; in strict mode they escape unchanged.
            CoreDiagnostics.Exception("managed_transport", "path_failed", exception, ("mode", mode.ToLogValue()));
            return null;
        }
    }

    private static async Task<ManagedWanSession?> ConnectDirectPathAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        RemoteCapability capabilities,
        bool host,
        ManagedWanTransportMode mode,
        ManagedTransportAuthenticationContext? authentication,
        DirectPreferenceWindow? preference,
        bool strictFailures,
        ECDiffieHellman exchange,
        ManagedTransportConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // Ordered delivery applies to the three ordered-bridge direct modes and to BridgeLan.
        bool ordered = mode is ManagedWanTransportMode.OrderedBridgeDirect or ManagedWanTransportMode.OrderedBridgeTcpOnly
            or ManagedWanTransportMode.OrderedBridgeUdpOnly or ManagedWanTransportMode.BridgeLan;
        // The LAN modes are the direct path offering only local-network addresses.
        bool lan = mode is ManagedWanTransportMode.Lan or ManagedWanTransportMode.LanApi or ManagedWanTransportMode.BridgeLan;
        // UDP is off only in the two TCP-only modes, and TCP only in the two UDP-only modes. For
        // example, DirectOnly and Lan try both.
        bool useUdp = mode is not (ManagedWanTransportMode.DirectTcpOnly or ManagedWanTransportMode.OrderedBridgeTcpOnly);
        bool useTcp = mode is not (ManagedWanTransportMode.DirectUdpOnly or ManagedWanTransportMode.OrderedBridgeUdpOnly);
        ManagedRelayParticipantRole role = host ? ManagedRelayParticipantRole.Host : ManagedRelayParticipantRole.Operator;
        string localPublicKey = Convert.ToBase64String(exchange.ExportSubjectPublicKeyInfo());
        // Version 1 is offered when there is no authentication context. Otherwise the handshake
        // version is offered, and the peer must report the same version further down.
        int authVersion = authentication is null ? 1 : ManagedHandshakeCrypto.Version;
        IReadOnlyList<(UdpClient Socket, IReadOnlyList<string> Candidates)> gathered =
            await GatherDirectCandidatesAsync(configuration, cancellationToken).ConfigureAwait(false);
        // This method owns these sockets; the finally disposes every one except the socket of the
        // selected UDP path.
        List<UdpClient> sockets = gathered.Select(entry => entry.Socket).ToList();
        List<Task<DirectPathAttempt?>> attempts = [];
        DirectPathAttempt? selected = null;
        bool opened = false;
        byte[]? key = null;
        ManagedDirectTcpCandidateSet? tcp = null;
        try
        {
            // Candidates are deduplicated across sockets. In LAN modes only loopback, IPv6
            // link-local and private addresses remain.
            List<string> udpCandidates = gathered.SelectMany(entry => entry.Candidates).Distinct()
                .Where(candidate => !lan || IsLocalNetwork(ManagedStunClient.ParseEndpoint(candidate).Address)).ToList();
            if (useTcp)
            {
                // TCP candidates reuse the addresses of the UDP candidates, and only the host
                // listens.
                tcp = new ManagedDirectTcpCandidateSet(ParseUdpCandidates(udpCandidates).Select(endpoint => endpoint.Address), listen: host);
            }
            // In TCP-only modes the UDP sockets are closed here, after their addresses have
            // already fed the TCP candidates.
            if (!useUdp)
            {
                foreach (UdpClient socket in sockets) socket.Dispose();
                sockets.Clear();
            }
            List<string> candidates = [.. useUdp ? udpCandidates : [], .. tcp?.Candidates ?? []];
            // The first request carries no valid paths and no handshake; later re-opens send
            // copies of it with those filled in.
            ManagedDirectOpenRequest request = new(candidates, localPublicKey, [], 1, authVersion, null);
            ManagedDirectPeerInfo peer = await broker.OpenManagedDirectAsync(lease, sessionId, viewGrant!, request, cancellationToken).ConfigureAwait(false);
            // From here on, any exit that does not return a session asks the broker to abort the
            // direct attempt.
            opened = true;
            using (CancellationTokenSource rendezvous = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The rendezvous has its own timeout inside the overall budget. When it fires,
                // ConnectSinglePathAsync sees cancellation that did not come from the caller and
                // reports a timeout.
                rendezvous.CancelAfter(RendezvousTimeout);
                // The operator needs the host's signed handshake; the host signs once it knows the
                // operator's key.
                peer = await PollDirectPeerAsync(broker, lease, sessionId, viewGrant, peer,
                    info => info.Ready && (authentication is null || host || info.PeerHandshake is not null),
                    rendezvous.Token).ConfigureAwait(false);
            }
            if (authentication is not null && peer.PeerAuthVersion != ManagedHandshakeCrypto.Version)
                throw new CryptographicException("Managed direct peer is not authenticated.");
            ManagedHandshakeTranscript? transcript = null;
            if (authentication is not null && host)
            {
                // The host's proof covers the session, capabilities, the direct carrier label and
                // both public keys. Re-opening with it publishes the proof to the operator, and
                // its transcript feeds the path key.
                ManagedHandshakeProof proof = authentication.CreateHostProof(sessionId, capabilities,
                    DirectHandshakeCarrier, localPublicKey, peer.PeerKeyExchangePublicKey);
                request = request with { Handshake = proof };
                peer = await broker.OpenManagedDirectAsync(lease, sessionId, viewGrant!, request, cancellationToken).ConfigureAwait(false);
                transcript = proof.Transcript;
            }
            else if (authentication is not null)
            {
                // The operator rebuilds the transcript from the same session, capabilities and
                // carrier label, using its own key and the host's key.
                transcript = authentication.VerifyPeerProof(peer.PeerHandshake, sessionId, capabilities,
                    DirectHandshakeCarrier, localPublicKey, peer.PeerKeyExchangePublicKey);
            }
            byte[] peerPublicKey = Convert.FromBase64String(peer.PeerKeyExchangePublicKey);
            // The key is zeroed in the finally on every exit. The session receives the exchange
            // and the peer key and derives its own keys from them.
            key = transcript is not null
                ? DeriveAuthenticatedPathKey(exchange, transcript, host)
                : DeriveUnauthenticatedPathKey(exchange, peerPublicKey, sessionId);
            preference?.ReportDirectProgress();

            IPEndPoint[] peerUdp = ParseUdpCandidates(peer.PeerCandidates ?? []);
            // UDP is attempted only with at least one local socket and at least one parsed peer
            // UDP endpoint.
            if (useUdp && sockets.Count > 0 && peerUdp.Length > 0)
                attempts.Add(RunUdpPathAttemptAsync(sockets, peerUdp, key, sessionId, role, cancellationToken, ordered));
            // The host tries TCP when it has its own TCP candidates to listen on. The operator
            // tries TCP only when the peer advertised a TCP candidate to dial.
            if (tcp is not null && (host ? tcp.Candidates.Count > 0 : (peer.PeerCandidates ?? []).Any(IsTcpCandidate)))
                attempts.Add(RunTcpPathAttemptAsync(tcp, peer.PeerCandidates ?? [], key, sessionId, role, cancellationToken, strictFailures));
            if (attempts.Count == 0) return null;
            // Every attempt runs to its end, so both ends offer the same set of paths.
            DirectPathAttempt?[] results = await Task.WhenAll(attempts).ConfigureAwait(false);
            // Each attempt that succeeded becomes a proof for its carrier, taking the UDP proof
            // when present and otherwise the TCP proof.
            List<ManagedDirectPathProof> validPaths = results
                .Where(result => result is not null)
                .Select(result => new ManagedDirectPathProof(result!.Carrier, result.Udp?.Proof ?? result.Tcp!.Proof))
                .ToList();
            if (validPaths.Count == 0) return null;
            request = request with { ValidPaths = validPaths };
            // Publishing the valid paths lets the broker choose a carrier; both ends then poll
            // until the broker names it.
            peer = await broker.OpenManagedDirectAsync(lease, sessionId, viewGrant!, request, cancellationToken).ConfigureAwait(false);
            peer = await PollDirectPeerAsync(broker, lease, sessionId, viewGrant, peer,
                info => info.SelectedCarrier is not null, cancellationToken).ConfigureAwait(false);
            // The chosen result must match the broker's carrier and selected proof. The proofs are
            // compared in constant time over their UTF-8 bytes.
            selected = results.FirstOrDefault(result => result is not null &&
                result.Carrier == peer.SelectedCarrier &&
                CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(result.Udp?.Proof ?? result.Tcp!.Proof),
                    Encoding.UTF8.GetBytes(peer.SelectedPathProof ?? string.Empty)));
            if (selected is null) throw new CryptographicException("Managed direct path proof mismatch.");

            // Commits, then polls every 100 ms until the broker confirms the commit.
            await broker.CommitManagedDirectAsync(lease, sessionId, viewGrant!, cancellationToken).ConfigureAwait(false);
            while (!await broker.GetManagedDirectCommitStatusAsync(lease, sessionId, cancellationToken).ConfigureAwait(false))
                await Task.Delay(BrokerPollInterval, cancellationToken).ConfigureAwait(false);

            // A UDP path keeps its punched socket, its chosen peer endpoint and the full list of
            // peer endpoints. A TCP path carries data over the TCP route and gets a fresh
            // UdpClient of the connection's address family, since the session takes a UDP socket.
            ManagedUdpSession transport = selected.Udp is { } udp
                ? new ManagedUdpSession(udp.Socket, new ManagedDirectDatagramRoute(udp.Peer, peerUdp), sessionId,
                    exchange, peerPublicKey, false, capabilities, transcript, role, ordered)
                : new ManagedUdpSession(new UdpClient(selected.Tcp!.AddressFamily), new ManagedDirectTcpRoute(selected.Tcp.Client),
                    sessionId, exchange, peerPublicKey, false, capabilities, transcript, role, ordered);
            // Clearing this flag stops the finally from aborting a path that is now committed.
            opened = false;
            return new ManagedWanSession(transport) { IsRelay = false };
        }
        finally
        {
            // The path key is zeroed on every exit, success included.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            // Every path but the one handed to the session is closed, with its sockets.
            await DisposePathAttemptResultsAsync(attempts.Where(attempt =>
                selected is null || !attempt.IsCompletedSuccessfully || !ReferenceEquals(attempt.Result, selected))).ConfigureAwait(false);
            foreach (UdpClient socket in sockets)
            {
                // Only the selected UDP socket survives, and it now belongs to the session.
                if (!ReferenceEquals(socket, selected?.Udp?.Socket)) socket.Dispose();
            }
            // The TCP candidate set is disposed on every exit.
            tcp?.Dispose();
            // The abort is sent only while the attempt is open and uncommitted.
            if (opened) await AbortQuietlyAsync(token => broker.AbortManagedDirectAsync(lease, sessionId, token)).ConfigureAwait(false);
        }
    }

    private static async Task<ManagedWanSession?> ConnectRelayPathAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        RemoteCapability capabilities,
        bool host,
        ManagedWanTransportMode mode,
        bool allowUntrustedLanCertificate,
        ManagedTransportAuthenticationContext? authentication,
        DirectPreferenceWindow? preference,
        ECDiffieHellman exchange,
        ManagedTransportConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // With the relay disabled, the method returns before any broker call, so there is nothing
        // to abort.
        if (!configuration.ManagedRelayEnabled) return null;
        bool ordered = mode == ManagedWanTransportMode.OrderedBridgeRelay;
        // OrderedBridgeRelay is both ordered and WebSocket-only.
        bool webSocketOnly = mode is ManagedWanTransportMode.RelayWebSocketOnly or ManagedWanTransportMode.OrderedBridgeRelay;
        ManagedRelayParticipantRole role = host ? ManagedRelayParticipantRole.Host : ManagedRelayParticipantRole.Operator;
        string localPublicKey = Convert.ToBase64String(exchange.ExportSubjectPublicKeyInfo());
        int authVersion = authentication is null ? 1 : ManagedHandshakeCrypto.Version;
        bool opened = false;
        UdpClient? socket = null;
        IManagedDatagramRoute? route = null;
        try
        {
            List<ManagedRelayCredentials> credentials = [];
            foreach (ManagedRelayChannel channel in RelayChannels)
            {
                // The flag is set before each open call, so even a failure on the first channel
                // triggers the abort.
                opened = true;
                // Opens one allocation per channel in View, Control, Data order. The credentials
                // keep that order, so index 0 belongs to View.
                credentials.Add(await broker.OpenManagedRelayAsync(lease, sessionId, viewGrant!,
                    new ManagedRelayOpenRequest(channel, localPublicKey, authVersion, null), cancellationToken).ConfigureAwait(false));
            }
            List<ManagedRelayPeerInfo> peers = [];
            foreach (ManagedRelayCredentials credential in credentials)
            {
                // Channels are polled one after another, each until its peer is ready and, for an
                // authenticated operator, until the host's handshake is present.
                peers.Add(await PollRelayPeerAsync(broker, sessionId, credential,
                    info => info.Ready && (authentication is null || host || info.PeerHandshake is not null),
                    cancellationToken).ConfigureAwait(false));
            }
            string peerKey = peers[0].PeerKeyExchangePublicKey;
            // One key exchange covers all channels, so every allocation must name the same peer key.
            if (peers.Any(peer => peer.PeerKeyExchangePublicKey != peerKey))
                throw new CryptographicException("Managed relay peer keys differ between channels.");
            // Every channel's peer must report the handshake version, not just the first
            // channel's.
            if (authentication is not null && peers.Any(peer => peer.PeerAuthVersion != ManagedHandshakeCrypto.Version))
                throw new CryptographicException("Managed relay peer is not authenticated.");
            ManagedHandshakeTranscript? transcript = null;
            if (authentication is not null && host)
            {
                // The host re-sends one proof in each channel's open. The operator verifies only
                // the proof read from the first channel.
                ManagedHandshakeProof proof = authentication.CreateHostProof(sessionId, capabilities,
                    RelayHandshakeCarrier, localPublicKey, peerKey);
                foreach (ManagedRelayChannel channel in RelayChannels)
                {
                    await broker.OpenManagedRelayAsync(lease, sessionId, viewGrant!,
                        new ManagedRelayOpenRequest(channel, localPublicKey, authVersion, proof), cancellationToken).ConfigureAwait(false);
                }
                transcript = proof.Transcript;
            }
            else if (authentication is not null)
            {
                transcript = authentication.VerifyPeerProof(peers[0].PeerHandshake, sessionId, capabilities,
                    RelayHandshakeCarrier, localPublicKey, peerKey);
            }

            if (!webSocketOnly)
            {
                // All channels share one UDP socket and one relay address, taken from the first
                // credential's first endpoint and its first resolved address.
                string endpoint = credentials[0].DatagramEndpoints is { Count: > 0 } endpoints
                    ? endpoints[0]
                    : credentials[0].DatagramEndpoint;
                IPEndPoint relayEndpoint = (await ManagedStunClient.ResolveEndpointsAsync(endpoint, cancellationToken).ConfigureAwait(false))[0];
                socket = CreateBoundUdpSocket(relayEndpoint.AddressFamily);
                // A relay port that does not answer STUN is unreachable over UDP here, and the
                // WebSocket relay takes over.
                if (await ProbeManagedRelayUdpAsync(socket, credentials, cancellationToken).ConfigureAwait(false))
                {
                    ManagedRelayDatagramRoute datagramRoute = new(credentials, relayEndpoint, role);
                    route = datagramRoute;
                    // A bind that is never acknowledged throws rather than falling back to the
                    // WebSocket relay, so the whole path fails and the finally cleans up.
                    await datagramRoute.BindAsync(socket, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    CoreDiagnostics.Event("managed_transport", "relay_udp_unreachable");
                    socket.Dispose();
                    socket = null;
                }
            }
            if (route is null)
            {
                route = await ManagedRelayWebSocketRoute.ConnectAsync(credentials, allowUntrustedLanCertificate, cancellationToken).ConfigureAwait(false);
                // The WebSocket route does not use the UDP socket, but the session takes one, so
                // an unused IPv4 client is created.
                socket = new UdpClient(AddressFamily.InterNetwork);
            }

            // When a direct preference window is given, its wait runs before the relay commits.
            if (preference is not null) await preference.WaitBeforeRelayCommitAsync(cancellationToken).ConfigureAwait(false);
            await broker.CommitManagedRelayAsync(lease, sessionId, viewGrant!, cancellationToken).ConfigureAwait(false);
            while (!await broker.GetManagedRelayCommitStatusAsync(lease, sessionId, cancellationToken).ConfigureAwait(false))
                await Task.Delay(BrokerPollInterval, cancellationToken).ConfigureAwait(false);

            // The socket is not null here: it is either the bound relay socket or the client
            // created for the WebSocket route.
            ManagedUdpSession transport = new(socket!, route, sessionId, exchange, Convert.FromBase64String(peerKey),
                false, capabilities, transcript, role, ordered);
            // Clearing these fields hands the socket and route to the session, so the finally
            // neither disposes them nor aborts.
            socket = null;
            route = null;
            opened = false;
            return new ManagedWanSession(transport) { IsRelay = true };
        }
        finally
        {
            // Disposes the route and socket when setup did not finish.
            route?.Dispose();
            socket?.Dispose();
            if (opened) await AbortQuietlyAsync(token => broker.AbortManagedRelayAsync(lease, sessionId, token)).ConfigureAwait(false);
        }
    }

    private static async Task<ManagedDirectPeerInfo> PollDirectPeerAsync(
        BrokerApiClient broker,
        LeaseCredentials lease,
        string sessionId,
        string? viewGrant,
        ManagedDirectPeerInfo current,
        Func<ManagedDirectPeerInfo, bool> done,
        CancellationToken cancellationToken)
    {
        // The current info is checked first, so info that is already done returns without a broker
        // call. Each later check waits 100 ms and then fetches fresh info.
        while (!done(current))
        {
            await Task.Delay(BrokerPollInterval, cancellationToken).ConfigureAwait(false);
            current = await broker.GetManagedDirectPeerAsync(lease, sessionId, viewGrant!, cancellationToken).ConfigureAwait(false);
        }
        return current;
    }

    private static async Task<ManagedRelayPeerInfo> PollRelayPeerAsync(
        BrokerApiClient broker,
        string sessionId,
        ManagedRelayCredentials credentials,
        Func<ManagedRelayPeerInfo, bool> done,
        CancellationToken cancellationToken)
    {
        // Unlike the direct poll, this one fetches before its first check and waits 100 ms only
        // between checks.
        while (true)
        {
            ManagedRelayPeerInfo current = await broker.GetManagedRelayPeerAsync(sessionId, credentials, cancellationToken).ConfigureAwait(false);
            if (done(current)) return current;
            await Task.Delay(BrokerPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Without a signed transcript the hello key comes from the plain key agreement. The label
    /// keeps it apart from the session's Control key, so late hellos never decrypt as session data.
    /// </summary>
    private static byte[] DeriveUnauthenticatedPathKey(ECDiffieHellman exchange, byte[] peerPublicKey, string sessionId)
    {
        // Starts from the Control channel's session key and derives a separate 32-byte key from it
        // with HKDF-SHA256, using no salt and its own label. The intermediate key is zeroed
        // afterwards.
        byte[] sessionKey = ManagedRelayEndToEndCrypto.DeriveSessionKey(exchange, peerPublicKey, sessionId, ManagedRelayChannel.Control);
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey, 32, null, "SolvoVex.ManagedPath.v2"u8.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionKey);
        }
    }

    /// <summary>
    /// Counts loopback, IPv6 link-local and addresses that DeviceDirectoryRules calls private as
    /// local.
    /// </summary>
    private static bool IsLocalNetwork(IPAddress address)
        => IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal
            || DeviceDirectoryRules.IsPrivateAddress(address.ToString());

    /// <summary>Tells the broker the attempt is over; a failure here changes nothing for the caller.</summary>
    private static async Task AbortQuietlyAsync(Func<CancellationToken, Task> abort)
    {
        // The abort gets its own 2-second timeout that is not linked to the caller's token, so it
        // is still sent after the caller cancels. Any exception is swallowed.
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
            await abort(timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
