/*
 * Runs an unattended pre-logon remote session on the host. Authenticate checks a remote request
 * against the stored state and private key and yields the operator key commitment. Session uses
 * that commitment to connect the brokered transport and a view socket, then runs capture, input,
 * view commands, secure-attention notifications and authority monitoring concurrently. When the
 * first of these finishes, the session either hands the viewer over to the user session, closes
 * the view, or rethrows the failure.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed partial class DotNetPrelogonHost
{
    /// <summary>
    /// The current and loggedOff delegates are polled throughout Session. Capture and input stay
    /// active only while both return true and no handoff has been requested.
    /// </summary>
    DotNetPrelogonState state; RSA key; IDotNetPrelogonBroker broker;
    Func<bool> current, loggedOff;
    Func<bool, CancellationToken, Task<IDotNetDesktopBridgeChannel>> openAgent;
    Func<bool, CancellationToken, Task<SecureAttentionStatus>> sasCall;
    /// <summary>
    /// Completed by RequestHandoff. Running continuations asynchronously keeps the caller of
    /// TrySetResult from running session code inline.
    /// </summary>
    readonly TaskCompletionSource _yield =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal LeaseCredentials RetiringLease { get; private set; }
    /// <summary>
    /// Idempotent: TrySetResult ignores every call after the first.
    /// </summary>
    internal void RequestHandoff() => _yield.TrySetResult();

    public DotNetPrelogonHost(DotNetPrelogonState state, RSA key,
        IDotNetPrelogonBroker broker, Func<bool> current,
        Func<bool> loggedOff,
        Func<bool, CancellationToken, Task<IDotNetDesktopBridgeChannel>> openAgent,
        Func<bool, CancellationToken, Task<SecureAttentionStatus>> sasCall)
    {
        this.state = state; this.key = key; this.broker = broker;
        this.current = current; this.loggedOff = loggedOff;
        this.openAgent = openAgent;
        this.sasCall = sasCall;
    }

    /// <summary>
    /// Returns false unless every check passes. Requests are rejected when expired, when asking for
    /// neither View nor Control, or when carrying a direct discovery proof, display switch,
    /// Jrs5Video or secure desktop bridge. They are also rejected when lacking a challenge,
    /// authentication or service binding, when decryption against the stored certificate, authority
    /// and locator fails, when the commitment is blank, or when the password fails against the
    /// stored verifier.
    /// </summary>
    internal static bool Authenticate(DotNetPrelogonState state, RSA key,
        RemoteRequestInfo request, DateTimeOffset now, out string? commitment)
    {
        commitment = null;
        if (request.ExpiresUtc <= now ||
            ((request.RequestedCapabilities & (RemoteCapability.View |
                RemoteCapability.Control)) == 0) ||
            request.DirectDiscoveryProof != null || request.DisplaySwitch ||
            request.Jrs5Video || request.SecureDesktopBridge ||
            request.ServiceChallenge is not { } challenge ||
            request.UnattendedAuthentication is not { } authentication ||
            authentication.ServiceBinding is not { } binding ||
            !HostServiceAuthenticationCrypto.TryDecryptAuthentication(key,
                new HostServiceAuthenticationEnvelope(authentication, binding), challenge, state.Certificate,
                state.Certificate.Payload.RootKeyFingerprint, state.Authority,
                state.Locator, request.RequestedCapabilities, now,
                out var payload) ||
            string.IsNullOrWhiteSpace(payload.OperatorKeyCommitment) ||
            !UnattendedAccessCrypto.VerifyPassword(payload.Password,
                state.Verifier)) return false;
        commitment = payload.OperatorKeyCommitment;
        return true;
    }

    /// <summary>
    /// Renews the lease every 30 seconds until stop is cancelled. Any exception, cancellation
    /// included, cancels stop before rethrowing, so a failed renewal tears down everything that
    /// uses stop.
    /// </summary>
    async Task RenewAsync(LeaseCredentials lease, CancellationTokenSource stop)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(30),
                    stop.Token).ConfigureAwait(false);
                await broker.Renew(lease, stop.Token).ConfigureAwait(false);
            }
        }
        catch { stop.Cancel(); throw; }
    }

    async Task Session(LeaseCredentials lease, string session,
        RemoteCapability caps, string commitment, bool secureAttention,
        bool textInput, CancellationToken ct)
    {
        // stop ends all session tasks together and can be cancelled without cancelling the
        // caller's ct.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var authority = new SessionAuthority(session, caps);
        // The authority's status and capabilities must be loaded before the transport is
        // connected, because later handoff and input checks read them.
        await authority.InitializeAsync(
            token => broker.Status(lease, session, token), stop.Token)
            .ConfigureAwait(false);
        var transport = await broker.Connect(lease, session, caps,
            ManagedTransportAuthenticationContext.ForHost(key, commitment),
            stop.Token).ConfigureAwait(false);
        try
        {
        var view = new ViewSocketClient(transport.ViewTransport);
        try
        {
            await view.ConnectAsync(new Uri(
                "wss://prelogon.invalid/view"), lease, ct: stop.Token)
                .ConfigureAwait(false);
            // A secure-attention session exists only when it was requested and Control was
            // granted; otherwise sas stays null.
            using var sas = secureAttention &&
                caps.HasFlag(RemoteCapability.Control)
                ? new HostSecureAttentionSession(stop.Token, sasCall) : null;
            if (sas != null) await sas.InitializeAsync(
                desktopReady: true).ConfigureAwait(false);
            var channel = await openAgent(caps.HasFlag(RemoteCapability.Control),
                stop.Token).ConfigureAwait(false);
            await using var bridge = new DotNetHostBridgeSession(channel, sas,
                caps.HasFlag(RemoteCapability.Control), stop.Token);
            // If the authority later drops Control, the secure-attention channel and bridge input
            // are revoked, while View can continue.
            authority.ApplyCapabilitiesAsync = async remaining =>
            {
                if (!remaining.HasFlag(RemoteCapability.Control))
                {
                    transport.RevokeChannel(DirectChannelKind.SecureAttention);
                    await bridge.RevokeAsync().ConfigureAwait(false);
                }
            };
            using var pipeline = new AdaptiveScreenPipeline {
                QualityMode = ScreenQualityMode.Automatic,
                WanAdaptiveEnabled = true,
            };
            // Set to 1 by a viewer RecoveryRequest and swapped back to 0 by Capture. Several
            // requests arriving between two frames force only one key frame.
            int recovery = 0;
            // Any undecodable packet or unexpected kind throws, which ends the receive task and so
            // wakes the WhenAny below.
            var receive = view.ReceiveFramesAsync(async bytes =>
            {
                if (!ViewVideoControlPacket.TryDecode(bytes.Span,
                    out var packet) || packet is null)
                    throw new InvalidDataException(
                        "Unexpected prelogon view command.");
                if (packet.Kind == ViewVideoControlKind.FramePresented)
                    await bridge.AcknowledgeAsync(packet, false, stop.Token)
                        .ConfigureAwait(false);
                else if (packet.Kind == ViewVideoControlKind.RecoveryRequest)
                    Interlocked.Exchange(ref recovery, 1);
                else
                    throw new InvalidDataException(
                        "Unexpected prelogon control kind.");
            }, stop.Token);
            var capture = Capture();
            // Without Control, an infinite delay stands in for input so that it can never be the
            // first task to complete.
            var input = caps.HasFlag(RemoteCapability.Control) ?
                Input() : Task.Delay(Timeout.Infinite, stop.Token);
            var notification = sas?.SendNotificationsAsync((bytes, token) =>
                view.SendFrameAsync(bytes, token), stop.Token) ??
                Task.Delay(Timeout.Infinite, stop.Token);
            var monitor = authority.MonitorAsync(token => broker.Status(
                lease, session, token), stop.Token);
            var shutdown = ShutdownAsync();
            var cleanup = CleanupAsync(stop.Token);
            var tasks = new[] { receive, capture, input, notification, monitor,
                shutdown, cleanup };
            try
            {
                var completed = await Task.WhenAny(tasks).ConfigureAwait(false);
                // A handoff is sent only if this host is still current, time remains and View is
                // still held. It also requires that a handoff was requested or the user has logged
                // on. For example, if ShutdownAsync ends because loggedOff() became false while
                // current() is true and time remains with View, the handoff branch runs.
                if (current() && authority.Remaining > TimeSpan.Zero &&
                    authority.Capabilities.HasFlag(RemoteCapability.View) &&
                    (_yield.Task.IsCompleted || !loggedOff()))
                {
                    // Linked to ct so that outer cancellation also cuts the 2-second handoff
                    // short.
                    using var deadline = CancellationTokenSource.
                        CreateLinkedTokenSource(ct);
                    deadline.CancelAfter(TimeSpan.FromSeconds(2));
                    await bridge.SendUserHandoffAsync((bytes, token) =>
                        view.SendFrameAsync(bytes, token),
                        () => current() &&
                            authority.Remaining > TimeSpan.Zero,
                        deadline.Token).ConfigureAwait(false);
                    return;
                }
                else if (!current())
                {
                    // Independent of ct, so closing the view still gets up to 2 seconds after the
                    // caller has cancelled.
                    using var deadline = new CancellationTokenSource(
                        TimeSpan.FromSeconds(2));
                    transport.RevokeChannel(DirectChannelKind.SecureAttention);
                    await transport.CloseViewAsync(deadline.Token)
                        .ConfigureAwait(false);
                    return;
                }
                // No handoff or close applies, so awaiting the completed task surfaces its
                // exception, if any.
                await completed.ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit path, returns included, and stops all sibling tasks. Their
                // exceptions are reported under code 85 only when the caller's ct was not
                // cancelled.
                stop.Cancel();
                try { await Task.WhenAll(tasks).ConfigureAwait(false);
                } catch (Exception ex)
                    when (!ct.IsCancellationRequested)
                { DotNetDesktopBridgeDiagnostics.Failure(85, ex); }
            }
            async Task Capture()
            {
                // Rechecked before each frame and before each packet, so capture stops mid-frame
                // once the user logs on, the host is no longer current, or a handoff is requested.
                bool MayCapture() => current() && loggedOff() &&
                    !_yield.Task.IsCompleted;
                while (MayCapture())
                {
                    using var frame = await bridge.CaptureAsync(0, 0,
                        stop.Token).ConfigureAwait(false);
                    if (Interlocked.Exchange(ref recovery, 0) != 0)
                        pipeline.ForceKeyFrame();
                    // A false result skips encoding this frame entirely.
                    if (!await bridge.PrepareAsync(frame, (bytes, token) =>
                        view.SendFrameAsync(bytes, token),
                        stop.Token).ConfigureAwait(false)) continue;
                    foreach (var packet in pipeline
                        .Encode(frame, DateTimeOffset.UtcNow))
                    {
                        if (!MayCapture()) return;
                        // Every packet except a Delta is reported to the bridge with its sequence
                        // before it is sent.
                        if (packet.Kind != ScreenPacketKind.Delta)
                            await bridge.EmittedAsync(frame, packet.Sequence,
                                stop.Token).ConfigureAwait(false);
                        var bytes = packet.Encode();
                        await view.SendFrameAsync(bytes, stop.Token).
                            ConfigureAwait(false);
                    }
                    // The 100 ms pause caps capture at about ten frames per second, plus capture
                    // and encoding time.
                    await Task.Delay(100, stop.Token).ConfigureAwait(false);
                }
            }
            async Task Input()
            {
                var control = new ControlSocketClient(transport.ControlTransport);
                try
                {
                    await control.ConnectAsync(new Uri(
                        "wss://prelogon.invalid/control"), lease,
                        cancellationToken: stop.Token).ConfigureAwait(false);
                    await control.ReceiveAsync(async packet =>
                    {
                        // Text events the session did not negotiate are a protocol error and end
                        // the session. Other events arriving while input is not allowed are
                        // dropped silently.
                        if (packet.Kind == ControlEventKind.Text &&
                            !textInput)
                            throw new InvalidDataException(
                                "Text input was not negotiated.");
                        if (!current() || !loggedOff() ||
                            _yield.Task.IsCompleted ||
                            !authority.Capabilities.HasFlag(
                                RemoteCapability.Control))
                            return;
                        await bridge.InputAsync(packet, stop.Token)
                            .ConfigureAwait(false);
                    }, stop.Token, presentationBarrier: packet =>
                        bridge.AcknowledgeAsync(
                            packet, true, stop.Token)).ConfigureAwait(false);
                    // When the control stream ends, bridge input is revoked and the task then
                    // waits until stop. Losing input alone therefore never ends the session
                    // through WhenAny.
                    await bridge.RevokeAsync().ConfigureAwait(false);
                    await Task.Delay(Timeout.Infinite,
                        stop.Token).ConfigureAwait(false);
                }
                finally { await control.DisposeAsync(); }
            }
            // Polls every 25 ms and completes once the host stops being current, the user logs on,
            // or a handoff is requested, which wakes the WhenAny in Session.
            async Task ShutdownAsync()
            {
                while (current() && loggedOff() &&
                    !_yield.Task.IsCompleted)
                    await Task.Delay(25, stop.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // The view is disposed here, before the transport is disposed in the outer finally.
            await view.DisposeAsync();
        }
        }
        finally { await transport.DisposeAsync(); }
    }
}
