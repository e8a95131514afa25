/*
 * Opens and owns one operator session through the broker. ConnectAsync waits for the host's
 * challenge, sends the encrypted unattended password, polls for the host's decision, connects the
 * managed WAN transport and then starts background lease renewal. Lease, SessionId and Transport
 * are set in that order and are later read by DataUri, RenewAsync and DisposeAsync. The renewal
 * delay and calls observe the linked _lifetime token, so cancelling the caller's token or
 * disposing stops renewal. ResolveAsync separately turns user input into a host locator, either
 * directly or through IP discovery.
 */
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using System.IO;
using System.Security.Authentication;

namespace SolvoVex.Desktop;

/// <summary>
/// Retains an independent broker lease with its own renewal and release lifecycle.
/// </summary>
internal sealed class AuxiliaryConnection : IAsyncDisposable
{
    private readonly BrokerApiClient _broker;
    /// <summary>
    /// Linked to the caller's token, so the caller, DisposeAsync or a renewal failure can each
    /// cancel renewal.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    /// <summary>
    /// Null when ConnectAsync failed before the transport was connected.
    /// </summary>
    private Task? _renewal;
    private ManagedOperatorHandshake? _handshake;

    /// <summary>Gets the active broker-provided lease.</summary>
    internal LeaseCredentials Lease { get; private set; } = null!;
    /// <summary>Gets the session identifier.</summary>
    internal string SessionId { get; private set; } = "";
    /// <summary>Gets the WAN registration.</summary>
    internal ManagedWanSession Transport { get; private set; } = null!;
    /// <summary>Gets the broker origin for this session.</summary>
    internal string BrokerUrl { get; }

    private AuxiliaryConnection(string broker, bool allowUntrusted, CancellationToken ct)
    {
        BrokerUrl = broker;
        _broker = new(broker, allowUntrusted);
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    /// <summary>Gets the host key the session was authenticated to.</summary>
    internal string HostKeyFingerprint { get; private set; } = "";

    /// <summary>
    /// Opens a session on the host: the unattended password goes to the key the broker's challenge
    /// names (pinned by credential.HostKeyFingerprint once one is saved), the host's decision is
    /// awaited for at most 120 seconds, and the session runs over the managed channel the handshake
    /// authenticates, renewed every 30 seconds until disposal.
    /// </summary>
    internal static async Task<AuxiliaryConnection> ConnectAsync(string broker, bool allowUntrusted, SavedViewerCredential credential,
        RemoteCapability capabilities, CancellationToken ct)
    {
        // Created before the try so the catch can dispose whatever partial state a failure leaves
        // behind.
        var connection = new AuxiliaryConnection(broker, allowUntrusted, ct);
        try
        {
            var challenge = await connection._broker.WaitForHostChallengeAsync(credential.HostLocator, credential.HostKeyFingerprint, ct);
            // The envelope and the request carry the capabilities derived from the challenge, not
            // the ones passed in.
            capabilities = UnattendedAccessCrypto.SelectAuthenticationCapabilities(challenge, capabilities);
            connection._handshake = new ManagedOperatorHandshake(challenge);
            connection.HostKeyFingerprint = challenge.HostKeyFingerprint;
            var envelope = connection._handshake.Encrypt(connection._broker, challenge, credential.HostLocator, capabilities,
                credential.Password, challenge.HostKeyFingerprint, false);
            // SHA-256 of the machine name and user name joined by a newline, giving 64 uppercase
            // hex characters.
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName)));
            var created = await connection._broker.CreateOperatorRequestAsync(credential.HostLocator, fingerprint, capabilities, null!, envelope, ct);
            connection.Lease = new LeaseCredentials(created.OperatorLeaseId, created.OperatorLeaseToken);
            // Monotonic millisecond start for the 120-second decision deadline, unaffected by
            // wall-clock changes.
            var requested = Environment.TickCount64;
            RequestDecision decision;
            while (true)
            {
                decision = await connection._broker.GetOperatorDecisionAsync(connection.Lease, created.RequestId, ct);
                // Rejected raises AuthenticationException rather than a ViewerConnectionException.
                if (decision.State == RemoteRequestState.Rejected) throw new AuthenticationException(UiLanguage.Text("extended.accessFailed"));
                // Denied maps to TemporarilyUnavailable, and Expired or 120 000 ms elapsed maps to
                // TimedOut. A Denied answer seen after the deadline still reports
                // TemporarilyUnavailable.
                if (decision.State is RemoteRequestState.Denied or RemoteRequestState.Expired || Environment.TickCount64 - requested >= 120_000)
                    throw new ViewerConnectionException(decision.State == RemoteRequestState.Denied ? ConnectionFailure.TemporarilyUnavailable : ConnectionFailure.TimedOut);
                // Approved without a session id or view grant counts as not ready and is polled
                // again.
                if (decision.State == RemoteRequestState.Approved && decision.SessionId is not null && decision.ViewGrant is not null) break;
                // Polls every 100 ms, and cancelling ct ends the wait.
                await Task.Delay(100, ct);
            }
            connection.SessionId = decision.SessionId;
            // A null transport is reported as an authentication failure.
            connection.Transport = await ManagedWanSessionFactory.ConnectOperatorAsync(connection._broker, connection.Lease, decision.SessionId,
                decision.ViewGrant, decision.Capabilities, ct, allowUntrustedLanCertificate: allowUntrusted,
                authentication: connection._handshake.Authentication) ?? throw new AuthenticationException(UiLanguage.Text("extended.accessFailed"));
            // Started only after every step succeeded, so a failed connect never leaves renewal
            // running.
            connection._renewal = connection.RenewAsync();
            return connection;
        }
        catch
        {
            // Releases partial state before rethrowing the original exception.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Accepts a host locator as given, or a direct IP endpoint resolved through discovery. Any
    /// other input throws InvalidDataException.
    /// </summary>
    internal static async Task<string> ResolveAsync(string target, CancellationToken ct)
    {
        if (HostLocator.TryNormalize(target, out var locator)) return locator!;
        if (!ViewerConnectionTarget.TryParseDirectIpEndpoint(target, out var endpoint))
            throw new InvalidDataException(UiLanguage.Text("extended.invalidTarget"));

        var discovered = await CompatibleIpDiscovery.ResolveAsync(endpoint!, ct);
        // Discovery must both report a SolvoVex host and carry a locator that normalizes, or the
        // target is rejected.
        if (!discovered.IsSolvoVex || !HostLocator.TryNormalize(discovered.Discovery!.HostLocator, out locator))
            throw new InvalidDataException(UiLanguage.Text("extended.requiresHost"));
        return locator!;
    }

    /// <summary>Gets the WAN data socket URI for this session.</summary>
    internal Uri DataUri => new UriBuilder(BrokerUrl)
    {
        Scheme = new Uri(BrokerUrl).Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Path = "ws/data/operator/" + SessionId
    }.Uri;

    private async Task RenewAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // The first renewal comes 30 seconds after connecting, and each renewal result is
                // discarded.
                await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
                _ = await _broker.RenewLeaseAsync(Lease, _lifetime.Token);
            }
        }
        catch
        {
            // Any failure, including the delay being cancelled on disposal, cancels the lifetime
            // and revokes the data channel.
            _lifetime.Cancel();
            Transport?.RevokeChannel(DirectChannelKind.Data);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the renewal loop before the session is stopped.
        _lifetime.Cancel();
        if (Transport is not null) await Transport.DisposeAsync();
        if (SessionId.Length > 0)
        {
            // Stopping gets its own 2-second budget because the lifetime is already cancelled. Its
            // failures are ignored so disposal continues.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _broker.StopSessionAsync(Lease, SessionId, budget.Token); } catch { }
        }
        // Awaited before _lifetime is disposed, because the renewal catch block calls Cancel on
        // it.
        if (_renewal is { } renewal) { try { await renewal; } catch { } }
        _handshake?.Dispose();
        _broker.Dispose();
        _lifetime.Dispose();
    }
}
