/*
 * Enrolls this device with a company through bearer-authorised management calls and challenge
 * proofs signed with the device key. While settings are enabled, it runs one host loop that
 * registers a signed RDP host lease, renews it and polls for session offers, starting a tunnel
 * task per offer. ConfigureAsync, PauseAsync and PrepareForUpdateAsync each stop the running loop
 * through StopHostAsync before changing state, and _gate keeps the loop's task and its
 * cancellation source paired. The status record is replaced whole through volatile writes, while
 * the live connection count is kept apart with Interlocked and merged in on every read.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.RdpExtension.Core;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// Enrolls the device with a company and, while enabled, keeps an RDP host lease at the broker,
/// polls it for sessions and runs each session's tunnel to the local RDP port.
/// </summary>
internal sealed partial class ManagedExtensionBackend :
    IExtensionBackend, IExtensionIdentityStateBackend, IExtensionMaintenanceBackend, IExtensionUpdateBackend, IExtensionRenameBackend
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match them case-insensitively; used
    /// for management request bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions BrokerJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pause between offer polls in ServeLeaseAsync; the renewal time is only checked at this
    /// cadence, so a renewal can start up to one interval after it falls due.
    /// </summary>
    private static readonly TimeSpan OfferInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Offers arriving while four sessions are tracked are skipped, not queued; a later poll can
    /// still start them once a finished session has been removed.
    /// </summary>
    private const int MaximumSessions = 4;

    /// <summary>
    /// Service-wide token; every host loop's source is linked to it, and diagnostics report whether
    /// it was set when something failed.
    /// </summary>
    private readonly CancellationToken _stopping;
    private readonly Func<bool> _hasIdentity;
    /// <summary>
    /// EnrollAsync is the only caller that passes false; all other callers pass true.
    /// </summary>
    private readonly Func<bool, ServiceIdentityMetadata> _loadIdentity;
    /// <summary>
    /// Each caller disposes the returned key right after signing, so a key is opened once per
    /// signature.
    /// </summary>
    private readonly Func<ServiceIdentityMetadata, RSA> _openKey;
    private readonly bool _allowUntrustedLanCertificate;
    /// <summary>
    /// Guards _hostStop and _host together, so a stop always cancels the source that belongs to the
    /// task it waits for.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null while no host loop runs; StopHostAsync uses this to return early.
    /// </summary>
    private CancellationTokenSource? _hostStop;
    private Task _host = Task.CompletedTask;
    private ExtensionStatus _status = new("DisabledOrUnconfigured");
    /// <summary>
    /// Number of RunSessionAsync calls in progress; changed only through Interlocked and merged
    /// into Status on read.
    /// </summary>
    private int _activeConnections;

    internal ManagedExtensionBackend(CancellationToken stopping) : this(stopping, new ServiceDeviceIdentity()) { }

    private ManagedExtensionBackend(CancellationToken stopping, ServiceDeviceIdentity identity)
        : this(stopping, () => identity.HasRecordedIdentity, identity.LoadOrCreateForEnrollment, identity.Open) { }

    /// <summary>
    /// The device key comes from the given delegates; the service passes ServiceDeviceIdentity.
    /// </summary>
    internal ManagedExtensionBackend(CancellationToken stopping, Func<bool> hasIdentity,
        Func<bool, ServiceIdentityMetadata> loadIdentity, Func<ServiceIdentityMetadata, RSA> openKey,
        bool allowUntrustedLanCertificate = false)
    {
        _stopping = stopping;
        _hasIdentity = hasIdentity;
        _loadIdentity = loadIdentity;
        _openKey = openKey;
        _allowUntrustedLanCertificate = allowUntrustedLanCertificate;
    }

    /// <summary>
    /// The stored record's ActiveConnections is overwritten on every read, so writers copying
    /// Status do not need to keep it current.
    /// </summary>
    public ExtensionStatus Status => Volatile.Read(ref _status) with { ActiveConnections = Volatile.Read(ref _activeConnections) };

    public bool HasRecordedIdentity => _hasIdentity();

    private void SetStatus(ExtensionStatus status) => Volatile.Write(ref _status, status);

    public async Task ConfigureAsync(ExtensionSettings settings, CancellationToken ct)
    {
        // Any running loop is stopped first, so a reconfiguration always restarts the host with
        // the new settings or leaves it stopped.
        await StopHostAsync();
        if (!settings.Enabled || !settings.IsConfigured)
        {
            SetStatus(new ExtensionStatus("DisabledOrUnconfigured"));
            return;
        }
        if (!HasRecordedIdentity)
        {
            SetStatus(new ExtensionStatus("NotEnrolled"));
            return;
        }
        // Loaded only after both checks pass, so a disabled or unenrolled device never touches its
        // identity here.
        var identity = _loadIdentity(true);
        SetStatus(new ExtensionStatus("Connecting", DeviceFingerprint: identity.Fingerprint, HostLocator: identity.Locator));
        lock (_gate)
        {
            // Linked to the service token, so either a service stop or StopHostAsync ends the
            // loop; the loop is started without being awaited.
            _hostStop = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            _host = RunHostAsync(settings, identity, _hostStop.Token);
        }
    }

    public async Task PauseAsync(CancellationToken ct)
    {
        await StopHostAsync();
        // Keeps the fingerprint and locator from the current status while clearing the transport
        // fields.
        SetStatus(Status with { State = "Paused", TransportReady = false, Path = "None" });
    }

    public async Task PrepareForUpdateAsync(CancellationToken ct)
    {
        await StopHostAsync();
        SetStatus(Status with { State = "Updating", TransportReady = false, Path = "None" });
    }

    /// <summary>
    /// Stops the host loop and waits for it, so its lease is released before this returns.
    /// </summary>
    private async Task StopHostAsync()
    {
        CancellationTokenSource? stop;
        Task host;
        lock (_gate)
        {
            // The pair is taken and reset under the lock, so only one caller cancels and awaits a
            // given loop.
            stop = _hostStop;
            host = _host;
            _hostStop = null;
            _host = Task.CompletedTask;
        }
        if (stop is null) return;
        await stop.CancelAsync();
        // The loop's exceptions, including its cancellation, are swallowed; the source is disposed
        // only after the loop ends, so the loop never sees a disposed token.
        try { await host; } catch { }
        stop.Dispose();
    }

    public async Task<bool> ProbeRdpAsync(ExtensionSettings settings, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(3));
        using var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(System.Net.IPAddress.Loopback, settings.RdpPort, limit.Token);
            return true;
        }
        catch (Exception exception) when (exception is SocketException || exception is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task EnrollAsync(ExtensionSettings settings, string oneTimeCode, CancellationToken ct)
    {
        // A malformed CompanyId throws here, before the pause and outside any stage, so it is not
        // reported as an enrollment stage failure.
        var company = Guid.Parse(settings.CompanyId);
        await Stage(ExtensionDiagnosticStage.Pause, () => PauseAsync(ct));
        var identity = await Stage(ExtensionDiagnosticStage.Identity, () => Task.FromResult(_loadIdentity(false)));
        var profile = await Stage(ExtensionDiagnosticStage.Profile, async () =>
        {
            // The one-time code is sent as the bearer token for the profile and both directory
            // calls.
            var value = await ManagementAsync<ManagementProfile>(settings, oneTimeCode, HttpMethod.Get, "api/management/profile", null, ct);
            // The signed-in user must own or administer the configured company.
            if (!value.Organizations.Any(x => x.Id == company && x.Role is "Owner" or "Admin"))
                throw new UnauthorizedAccessException("CompanyAdminRequired");
            return value;
        });
        using var broker = Broker(settings);
        // A single challenge proof serves the directory request; RegisterAsync requests its own
        // proof during activation.
        var proof = await Stage(ExtensionDiagnosticStage.Challenge, () => LeaseProofAsync(broker, identity, ct));
        await Stage(ExtensionDiagnosticStage.Directory, () =>
            ManagementAsync<bool>(settings, oneTimeCode, HttpMethod.Post, "api/management/hosts", HostRequest(settings, identity, proof, "enroll"), ct));
        await Stage(ExtensionDiagnosticStage.RdpProvision, () =>
            ManagementAsync<bool>(settings, oneTimeCode, HttpMethod.Post, $"api/management/companies/{company}/rdp-hosts",
                new RdpProvisionRequest(Raw(identity), identity.Fingerprint, settings.RdpPort, settings.ServerIdentity, [profile.UserId], true), ct));
        // Activation proves the broker now accepts this host; the lease is released at once and
        // the host loop registers its own.
        await Stage(ExtensionDiagnosticStage.Activate, async () =>
        {
            var lease = await RegisterAsync(broker, settings, identity, ct);
            await broker.ReleaseHostLeaseAsync(new LeaseCredentials(lease.LeaseId, lease.LeaseToken), ct);
            return true;
        });
        // Enrollment leaves the host loop stopped after its initial pause; serving starts only
        // when ConfigureAsync is called again.
        SetStatus(new ExtensionStatus("DisabledOrUnconfigured", DeviceFingerprint: identity.Fingerprint, HostLocator: identity.Locator));
    }

    /// <summary>
    /// Every failure, cancellation included, is logged and rethrown as ExtensionEnrollmentException
    /// carrying the stage and whether the service was stopping.
    /// </summary>
    private async Task<T> Stage<T>(ExtensionDiagnosticStage stage, Func<Task<T>> work)
    {
        try { return await work(); }
        catch (Exception exception)
        {
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.EnrollmentFailed, exception: exception,
                stopping: _stopping.IsCancellationRequested, stage: stage);
            throw new ExtensionEnrollmentException(stage, exception, _stopping.IsCancellationRequested);
        }
    }

    private Task Stage(ExtensionDiagnosticStage stage, Func<Task> work) =>
        Stage(stage, async () => { await work(); return true; });

    public async Task RenameDeviceAsync(ExtensionSettings settings, string? accessToken, CancellationToken ct)
    {
        var identity = _loadIdentity(true);
        using var broker = Broker(settings);
        // A fresh challenge is answered for each rename, so the signed request carries a new
        // nonce.
        var proof = await LeaseProofAsync(broker, identity, ct);
        // The rename is a signed directory update; with a token it also counts as the admin's
        // confirmation.
        await ManagementAsync<bool>(settings, accessToken, HttpMethod.Post, "api/management/hosts", HostRequest(settings, identity, proof, "update"), ct);
    }

    public async Task<string> ReconcileAfterUpdateAsync(ExtensionSettings settings, CancellationToken ct)
    {
        var identity = _loadIdentity(true);
        using var broker = Broker(settings);
        try
        {
            var proof = await LeaseProofAsync(broker, identity, ct);
            // The signature field starts empty and is filled below with a PSS signature over the
            // payload built from this request.
            var request = new RdpMaintenanceRequest(Guid.Parse(settings.CompanyId), settings.RdpPort, settings.ServerIdentity, proof, Metadata(settings), "");
            using var key = _openKey(identity);
            request = request with { Signature = Sign(key, RdpMaintenanceProof.Payload(request)) };
            return (await broker.ReconcileRdpHostAsync(request, ct)).Outcome;
        }
        catch (RdpMaintenanceException exception)
        {
            // The broker's maintenance code is returned as the outcome string; any other exception
            // propagates to the caller.
            return exception.Code;
        }
    }

    private async Task RunHostAsync(ExtensionSettings settings, ServiceIdentityMetadata identity, CancellationToken ct)
    {
        // Retry delay: after repeated registration failures the waits are 5, 10, 20, 40, 60, 60
        // seconds, and each successful registration resets them to 5.
        var delay = TimeSpan.FromSeconds(5);
        using var broker = Broker(settings);
        while (!ct.IsCancellationRequested)
        {
            LeaseCredentials? lease = null;
            try
            {
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseConnecting, stage: ExtensionDiagnosticStage.HostRegistration);
                var registered = await RegisterAsync(broker, settings, identity, ct);
                // Set only after registration succeeds, so the finally block releases only a lease
                // that exists.
                lease = new LeaseCredentials(registered.LeaseId, registered.LeaseToken);
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseRegistered, stage: ExtensionDiagnosticStage.HostRegistration);
                if (!settings.AllowDirectTransport)
                    ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.DirectTransportDisabled);
                // Ready is reported once a lease is held, before any session offer is received.
                SetStatus(Status with { State = "Ready", TransportReady = true });
                delay = TimeSpan.FromSeconds(5);
                await ServeLeaseAsync(broker, lease, registered.ExpiresUtc, settings, identity, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception exception)
            {
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseFailed, exception: exception,
                    stopping: _stopping.IsCancellationRequested, stage: ExtensionDiagnosticStage.HostRegistration);
                SetStatus(Status with
                {
                    State = exception is RdpHostRegistrationException { Code: RdpHostRegistrationError.DeviceAlreadyOnline }
                        ? "BrokerDeviceAlreadyOnline" : "BrokerUnavailable",
                    TransportReady = false,
                    Path = "None"
                });
            }
            finally
            {
                // The lease is released even when serving failed, and only after ServeLeaseAsync
                // has waited for its sessions.
                if (lease is not null) await ReleaseAsync(broker, lease);
            }
            if (ct.IsCancellationRequested) break;
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            // Example: a 40-second delay doubles to 80 seconds and is capped at 60.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, TimeSpan.FromMinutes(1).Ticks));
            // Reported after each wait, just before the next registration attempt.
            SetStatus(Status with { State = "Connecting" });
        }
    }

    /// <summary>
    /// Renews the lease in the second half of its life and starts one tunnel per new session.
    /// </summary>
    private async Task ServeLeaseAsync(BrokerApiClient broker, LeaseCredentials lease, DateTimeOffset expires,
        ExtensionSettings settings, ServiceIdentityMetadata identity, CancellationToken ct)
    {
        // Keyed by session id with ordinal comparison, so an offer already running is not started
        // twice.
        var sessions = new Dictionary<string, Task>(StringComparer.Ordinal);
        var renewAt = RenewalTime(expires);
        try
        {
            // Leaves only by exception: cancellation, or a failed renewal or poll, which
            // RunHostAsync logs before registering again.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= renewAt)
                {
                    ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseRenewing, stage: ExtensionDiagnosticStage.Renew);
                    renewAt = RenewalTime((await broker.RenewLeaseAsync(lease, ct)).ExpiresUtc);
                }
                // Finished sessions are dropped before polling to free slots; ToArray avoids
                // changing the dictionary while enumerating it.
                foreach (var finished in sessions.Where(x => x.Value.IsCompleted).Select(x => x.Key).ToArray())
                    sessions.Remove(finished);
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.OffersPolling, stage: ExtensionDiagnosticStage.Offers);
                foreach (var offer in await broker.GetRdpHostSessionsAsync(lease, ct))
                {
                    if (sessions.Count >= MaximumSessions || sessions.ContainsKey(offer.SessionId)) continue;
                    // The session tasks share this token, so cancelling the lease loop also ends
                    // their tunnels.
                    sessions[offer.SessionId] = RunSessionAsync(broker, lease, offer.SessionId, settings, identity, ct);
                }
                await Task.Delay(OfferInterval, ct);
            }
        }
        finally
        {
            // Waits for every session before returning, so no tunnel still uses the lease when
            // RunHostAsync releases it.
            try { await Task.WhenAll(sessions.Values); } catch { }
        }
    }

    private static DateTimeOffset RenewalTime(DateTimeOffset expires)
    {
        var now = DateTimeOffset.UtcNow;
        // Half the remaining life from now: a lease expiring in 60 seconds is renewed after 30; an
        // already expired one is renewed on the next iteration.
        return expires <= now ? now : now + (expires - now) / 2;
    }

    private async Task RunSessionAsync(BrokerApiClient broker, LeaseCredentials lease, string sessionId,
        ExtensionSettings settings, ServiceIdentityMetadata identity, CancellationToken ct)
    {
        // Yields first so the poll loop gets its task back at once instead of running validation
        // inline.
        await Task.Yield();
        using var scope = ExtensionDiagnostics.Current.SessionScope(sessionId);
        Interlocked.Increment(ref _activeConnections);
        // Stays null until the transport connects, so failure diagnostics show whether a path was
        // established.
        bool? relay = null;
        try
        {
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.SessionValidating, stage: ExtensionDiagnosticStage.Session);
            var session = await broker.GetRdpSessionAsync(lease, sessionId, ct);
            // The broker's own record must describe exactly this host, company and RDP target.
            if (session.SessionId != sessionId || session.OrganizationId != Guid.Parse(settings.CompanyId) ||
                !HostLocator.TryNormalize(session.HostLocator, out var locator) || locator != Raw(identity) ||
                session.Port != settings.RdpPort ||
                !string.Equals(session.ServerIdentity, settings.ServerIdentity, StringComparison.OrdinalIgnoreCase) ||
                session.ExpiresUtc <= DateTimeOffset.UtcNow)
                throw new InvalidDataException("RdpSessionMismatch");
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.SessionStarting, stage: ExtensionDiagnosticStage.Session);
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.TransportConnecting);
            // The callback runs once the transport is connected; with several sessions, the last
            // one to connect sets the shown path.
            await RunTunnelAsync(broker, lease, session, settings, isRelay =>
            {
                relay = isRelay;
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.TransportConnected, relay: relay);
                SetStatus(Status with { Path = isRelay ? "Relay" : "Direct" });
                ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.TunnelRunning, relay: relay);
            }, ct);
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.SessionCompleted, relay: relay);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.SessionStopped, relay: relay, stopping: true);
        }
        catch (Exception exception)
        {
            // Failures are logged, not rethrown, so one broken session never ends the lease loop.
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.SessionFailed, exception: exception, relay: relay, stage: ExtensionDiagnosticStage.Session);
        }
        finally
        {
            // The path is cleared only when the last session ends while the host is Ready; in the
            // loop's other states the loop sets the path itself.
            if (Interlocked.Decrement(ref _activeConnections) == 0 && Status.State == "Ready")
                SetStatus(Status with { Path = "None" });
        }
    }

    private static async Task ReleaseAsync(BrokerApiClient broker, LeaseCredentials lease)
    {
        // The release gets its own short budget because the host token is usually cancelled here.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseReleaseStarted);
        try
        {
            await broker.ReleaseHostLeaseAsync(lease, limit.Token);
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseReleased);
        }
        catch (Exception exception)
        {
            // Release failures are only logged, so the host loop can still retry or stop.
            ExtensionDiagnostics.Current.Write(ExtensionDiagnosticEvent.LeaseReleaseFailed, exception: exception);
        }
    }

    private async Task<CreateHostLeaseResponse> RegisterAsync(BrokerApiClient broker, ExtensionSettings settings,
        ServiceIdentityMetadata identity, CancellationToken ct)
    {
        var proof = await LeaseProofAsync(broker, identity, ct);
        // Built with an empty signature, which is filled after signing the payload derived from
        // the request; AllowWindowsLogon travels inside the signed request.
        var request = new RdpHostRegistrationRequest(Guid.Parse(settings.CompanyId), settings.RdpPort, proof, "", settings.AllowWindowsLogon);
        // The key is disposed before the network call, so it is not held open during registration.
        using (var key = _openKey(identity))
            request = request with { Signature = Sign(key, RdpHostProof.Payload(request)) };
        return await broker.RegisterRdpHostAsync(request, ct);
    }

    /// <summary>
    /// Answers a fresh broker challenge with the device key, binding the locator and public key.
    /// </summary>
    private async Task<PersistentDeviceLeaseProof> LeaseProofAsync(BrokerApiClient broker, ServiceIdentityMetadata identity, CancellationToken ct)
    {
        var locator = Raw(identity);
        // A new challenge is requested for every proof, so each proof signs its own nonce.
        var challenge = await broker.CreatePersistentDeviceRegistrationChallengeAsync(locator, ct);
        using var key = _openKey(identity);
        return new PersistentDeviceLeaseProof(locator, identity.PublicKeySpki, challenge.ChallengeId, challenge.ChallengeNonce,
            UnattendedAccessCrypto.SignDeviceRegistration(key, locator, identity.PublicKeySpki, challenge.ChallengeId, challenge.ChallengeNonce));
    }

    private ManagedHostRequest HostRequest(ExtensionSettings settings, ServiceIdentityMetadata identity, PersistentDeviceLeaseProof proof, string operation)
    {
        // The operation is "enroll" during enrollment and "update" for renames.
        var request = new ManagedHostRequest(Guid.Parse(settings.CompanyId), operation, proof, Metadata(settings), "");
        using var key = _openKey(identity);
        return request with { Signature = Sign(key, ManagementProof.Payload(request)) };
    }

    private static DeviceDirectoryUpdate Metadata(ExtensionSettings settings) => new(
        settings.DeviceName, Environment.MachineName,
        typeof(ManagedExtensionBackend).Assembly.GetName().Version?.ToString() ?? "", [], "");

    private static string Sign(RSA key, byte[] payload) =>
        Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    /// <summary>
    /// The broker works with the 12 raw locator characters; the identity file keeps the dashed form.
    /// </summary>
    private static string Raw(ServiceIdentityMetadata identity) =>
        HostLocator.TryNormalize(identity.Locator, out var raw) ? raw : throw new CryptographicException("InvalidIdentity");

    /// <summary>
    /// A new client is created per call; each caller disposes it.
    /// </summary>
    private BrokerApiClient Broker(ExtensionSettings settings) => new(settings.BrokerUrl, _allowUntrustedLanCertificate);

    /// <summary>
    /// Management calls carry the signed-in administrator's bearer token from the Manager.
    /// </summary>
    private async Task<T> ManagementAsync<T>(ExtensionSettings settings, string? accessToken, HttpMethod method, string path, object? payload, CancellationToken ct)
    {
        var uri = new Uri(settings.BrokerUrl.TrimEnd('/') + "/");
        LanTestCertificatePolicy.EnsureEndpointAllowed(uri, _allowUntrustedLanCertificate);
        // With redirects off, a 3xx reply comes back as is and then fails the success check below.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        handler.SslOptions.RemoteCertificateValidationCallback = LanTestCertificatePolicy.Create(uri, _allowUntrustedLanCertificate);
        using var http = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(method, path);
        // A null payload sends no body, as for the profile GET.
        if (payload is not null) request.Content = JsonContent.Create(payload, payload.GetType(), options: BrokerJson);
        // With a null or empty token the request goes out without an Authorization header.
        if (!string.IsNullOrEmpty(accessToken)) request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Broker request failed with HTTP {(int)response.StatusCode}.", null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(BrokerJson, ct) ?? throw new InvalidDataException("Invalid management response.");
    }

    /// <summary>
    /// Disposing waits for the loop to end, so its lease has been released or the release attempt
    /// has finished.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopHostAsync();
}
