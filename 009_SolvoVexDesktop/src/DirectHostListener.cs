/*
 * Accepts TLS connections from viewers on one TCP port and sorts each into a discovery reply or an
 * admitted channel for a session. AcceptLoopAsync hands every accepted socket to ServeAsync, which
 * runs the TLS handshake and reads one JSON handshake under a ten-second budget. Admitted channels
 * are parked in _channels as completed slots keyed by session and channel kind, where
 * WaitForChannelAsync picks them up. AuthorizeSession must come before a viewer's channel is
 * admitted, and RevokeSession or RevokeChannel aborts parked or taken channels. DisposeAsync stops
 * accepting and drops every slot.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// The host's end of the direct TLS channel (DirectClientTransport is the viewer's). It listens on
/// all IPv4 addresses with a self-signed certificate whose fingerprint the lease advertises, answers
/// discovery with the host locator and a one-time proof, and admits a channel only for a session
/// the broker approved, with that session's token.
/// </summary>
public sealed class DirectHostListener : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _accepting;
    /// <summary>
    /// Discovery proofs issued but not yet consumed; the byte value is unused, so the dictionary
    /// acts as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _proofs = new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions the broker approved, keyed by session id, with the token a channel handshake must
    /// match and the capabilities that decide which channel kinds are allowed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, RemoteCapability Capabilities)> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot per session and channel kind; a completed slot keeps the admitted transport until a
    /// revocation or the stale check in WaitForChannelAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<(string Session, DirectChannelKind Channel), TaskCompletionSource<DirectClientTransport>> _channels = new();
    /// <summary>
    /// Channel kinds refused for a session until RevokeSession clears them.
    /// </summary>
    private readonly ConcurrentDictionary<(string Session, DirectChannelKind Channel), byte> _revoked = new();
    private string? _hostLocator;

    private DirectHostListener(TcpListener listener, X509Certificate2 certificate)
    {
        _listener = listener;
        _certificate = certificate;
        CertificateFingerprint = DirectClientTransport.Fingerprint(certificate);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // One https URL per up IPv4 address plus loopback, all on the bound port; with port 0 this
        // is the port the OS picked.
        Endpoints = LocalAddresses().Append(IPAddress.Loopback).Select(address => $"https://{address}:{port}/").ToArray();
        // Accepting starts in the constructor, so the listener serves as soon as TryStart returns
        // it.
        _accepting = AcceptLoopAsync();
    }

    public string CertificateFingerprint { get; }

    public IReadOnlyList<string> Endpoints { get; }

    /// <summary>
    /// Null when the port cannot be bound; the host then works through the relay only.
    /// </summary>
    public static DirectHostListener? TryStart(int port)
    {
        // Binds every IPv4 interface; IPv6 connections are not accepted.
        var listener = new TcpListener(IPAddress.Any, port);
        try
        {
            // Start throws SocketException when the port cannot be bound; the listener is then
            // stopped and null returned.
            listener.Start();
            return new DirectHostListener(listener, CreateCertificate());
        }
        catch (SocketException error)
        {
            listener.Stop();
            ClientDiagnostics.Exception("direct_listener", "start_failed", error, ("port", port));
            return null;
        }
    }

    /// <summary>
    /// The volatile write pairs with the volatile read in ServeAsync, so discovery on accept
    /// threads sees the latest locator.
    /// </summary>
    public void SetHostLocator(string hostLocator) => Volatile.Write(ref _hostLocator, hostLocator);

    /// <summary>
    /// A proof handed out by discovery admits one request.
    /// </summary>
    public bool ConsumeDiscoveryProof(string proof) => _proofs.TryRemove(proof, out _);

    /// <summary>
    /// A repeated call replaces the token and capabilities; channels already admitted stay.
    /// </summary>
    public void AuthorizeSession(string sessionId, string sessionToken, RemoteCapability capabilities) =>
        _sessions[sessionId] = (sessionToken, capabilities);

    public void RevokeSession(string sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
        // Parked and taken channels of the session are aborted, and waits on empty slots are
        // cancelled.
        foreach (var key in _channels.Keys.Where(key => key.Session == sessionId)) Drop(key);
        // Per-channel revocations go with the session, so a later AuthorizeSession of the same id
        // starts without them.
        foreach (var key in _revoked.Keys.Where(key => key.Session == sessionId)) _revoked.TryRemove(key, out _);
    }

    public void RevokeChannel(string sessionId, DirectChannelKind channel)
    {
        // The mark refuses later handshakes for this channel; Drop then ends whatever is already
        // there.
        _revoked[(sessionId, channel)] = 0;
        Drop((sessionId, channel));
    }

    /// <summary>
    /// The viewer's channel of this kind, or null when none arrives within the timeout or the
    /// session is revoked meanwhile.
    /// </summary>
    public async Task<IDesktopWebSocketTransport?> WaitForChannelAsync(
        string sessionId,
        DirectChannelKind channel,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var key = (sessionId, channel);
        // Waiting may start before the viewer connects; ServeAsync then completes the empty slot.
        var slot = _channels.GetOrAdd(key, static _ => NewSlot());
        // The slot keeps its channel so a revocation can cut it; one that has ended is not handed
        // out again.
        if (slot.Task.IsCompletedSuccessfully && slot.Task.Result.State != WebSocketState.Open)
        {
            // Removes only this exact slot, so a fresh slot another thread put in meanwhile is not
            // discarded.
            _channels.TryRemove(new(key, slot));
            slot = _channels.GetOrAdd(key, static _ => NewSlot());
        }
        try
        {
            // The caller's own cancellation is rethrown; the filter below absorbs only the timeout
            // and a slot cancelled by Drop.
            return await slot.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is TimeoutException || (error is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A revoked session cancels the wait; both end in the relay path.
            return null;
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a slot from ServeAsync or Drop does not run
    /// the waiter's code on that thread.
    /// </summary>
    private static TaskCompletionSource<DirectClientTransport> NewSlot() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Drop((string, DirectChannelKind) key)
    {
        // A slot that holds a transport has it aborted; an empty one cancels its waiter instead.
        // When nothing was removed, slot is null and nothing happens.
        if (_channels.TryRemove(key, out var slot) && slot.Task.IsCompletedSuccessfully) slot.Task.Result.Abort();
        else slot?.TrySetCanceled();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            // Stop in DisposeAsync makes the pending accept throw; once stopping is requested, any
            // exception ends the loop quietly.
            try { client = await _listener.AcceptTcpClientAsync(_stopping.Token).ConfigureAwait(false); }
            catch (Exception) when (_stopping.IsCancellationRequested) { return; }
            catch (SocketException error)
            {
                ClientDiagnostics.Exception("direct_listener", "accept_failed", error);
                // Other socket errors are logged and the loop keeps accepting.
                continue;
            }
            // Each connection is served without being awaited, so one slow handshake does not hold
            // up the next accept.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        client.NoDelay = true;
        // With false, disposing the SslStream leaves the inner stream open, which is why the
        // client is disposed separately in finally.
        var tls = new SslStream(client.GetStream(), false);
        var admitted = false;
        try
        {
            using var handshakeBudget = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
            // The TLS handshake and the JSON exchange must finish within 10 seconds and end early
            // when the listener stops.
            handshakeBudget.CancelAfter(TimeSpan.FromSeconds(10));
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, handshakeBudget.Token).ConfigureAwait(false);
            var handshake = await DirectClientTransport.ReadJsonAsync<DirectHandshake>(tls, handshakeBudget.Token).ConfigureAwait(false);
            if (handshake?.Mode == "discover")
            {
                // Before the lease names a locator there is nothing to answer.
                var locator = Volatile.Read(ref _hostLocator);
                // While no locator is set, the connection closes without a reply.
                if (locator is null) return;
                // Each discovery reply carries a fresh proof; ConsumeDiscoveryProof removes it on
                // first use, so it admits one request.
                var proof = SecretValue.CreateToken();
                _proofs[proof] = 0;
                await DirectClientTransport.WriteJsonAsync(tls, new DirectDiscoveryResponse(locator, proof, Environment.MachineName,
                    typeof(DirectHostListener).Assembly.GetName().Version?.ToString()), handshakeBudget.Token).ConfigureAwait(false);
                return;
            }
            // Every condition must pass: channel mode, a known session, a token matching in fixed
            // time, a capability for the channel kind, and no revocation for it. A refusal closes
            // the connection with no reply.
            if (handshake?.Mode != "channel" || handshake.SessionId is null
                || !_sessions.TryGetValue(handshake.SessionId, out var session)
                || !SecretValue.FixedTimeEquals(handshake.Token, session.Token)
                || !Permits(session.Capabilities, handshake.Channel)
                || _revoked.ContainsKey((handshake.SessionId, handshake.Channel)))
            {
                ClientDiagnostics.Warning("direct_listener", "channel_refused", ("channel", handshake?.Channel));
                return;
            }
            // The reply echoes the session and channel; only after it is written is the stream
            // handed to a transport.
            await DirectClientTransport.WriteJsonAsync(tls, new DirectHandshake("accepted", handshake.SessionId, null, handshake.Channel), handshakeBudget.Token).ConfigureAwait(false);
            var transport = new DirectClientTransport(tls);
            var key = (handshake.SessionId, handshake.Channel);
            // A reconnecting viewer replaces a channel nobody has taken yet.
            while (!_channels.GetOrAdd(key, static _ => NewSlot()).TrySetResult(transport)) Drop(key);
            // From here the transport owns the TLS stream and the socket, so finally must not
            // dispose them.
            admitted = true;
            ClientDiagnostics.Event("direct_listener", "channel_admitted", ("channel", handshake.Channel));
        }
        catch (Exception error) when (error is IOException or AuthenticationException or OperationCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            ClientDiagnostics.Warning("direct_listener", "handshake_failed", ("error", error.GetType().Name));
        }
        finally
        {
            if (!admitted)
            {
                await tls.DisposeAsync().ConfigureAwait(false);
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Data needs any one of File, Clipboard or Tunnel; an unknown kind is refused.
    /// </summary>
    private static bool Permits(RemoteCapability capabilities, DirectChannelKind channel) => channel switch
    {
        DirectChannelKind.View => capabilities.HasFlag(RemoteCapability.View),
        DirectChannelKind.Control => capabilities.HasFlag(RemoteCapability.Control),
        DirectChannelKind.Data => (capabilities & (RemoteCapability.File | RemoteCapability.Clipboard | RemoteCapability.Tunnel)) != 0,
        _ => false,
    };

    /// <summary>
    /// IPv4 unicast addresses of up, non-loopback adapters; on NetworkInformationException the list
    /// is empty and only loopback is advertised.
    /// </summary>
    private static IEnumerable<IPAddress> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .Distinct()
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    /// <summary>
    /// A fresh self-signed certificate per listener. It is re-imported from PKCS#12 because the
    /// Windows TLS stack cannot use an ephemeral key directly.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SolvoVex Direct", key, HashAlgorithmName.SHA256);
        // Back-dated five minutes, so a peer whose clock runs slightly behind still sees it as
        // valid; it expires after one year.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        // Exporting without a password and reloading gives a certificate whose key comes from
        // PKCS#12; it outlives the disposed key and original.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once because the token is already cancelled.
        if (_stopping.IsCancellationRequested) return;
        _stopping.Cancel();
        _listener.Stop();
        // Exceptions from the finished accept loop are ignored so disposal goes on.
        try { await _accepting.ConfigureAwait(false); } catch { }
        // Every parked or taken channel is aborted, or its waiter cancelled, before the
        // certificate is disposed.
        foreach (var key in _channels.Keys) Drop(key);
        _certificate.Dispose();
        _stopping.Dispose();
    }
}
