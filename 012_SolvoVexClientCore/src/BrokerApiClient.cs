/*
 * Client for a broker's JSON HTTP API. It covers unattended-authentication challenges, service
 * delegation, host and operator leases, session control, managed direct and relay transport, the
 * device directory, and RDP registration and maintenance. Most public methods funnel through
 * SendAsync, which adds lease and view-grant headers, and then SendRequestAsync, which sends, maps
 * error statuses and bodies to typed exceptions, and decodes the JSON reply. The only shared state
 * is one HttpClient and two transport flags, all fixed in the constructor. Guards such as
 * EnsureDirectoryTransport and ServiceBrokerAuthority run before the request is built, so a
 * disallowed transport fails without touching the network.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public sealed partial class BrokerApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every request
    /// body and ordinary reply; the challenge reader builds its own stricter options instead.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Owned by this instance and released in Dispose. Its base address always ends in a slash, so
    /// relative paths such as "api/host-leases" are appended under the base path rather than
    /// replacing its last segment.
    /// </summary>
    readonly HttpClient _http;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a loopback URI enables directory calls over any
    /// scheme. A non-loopback URI needs https without the untrusted-LAN-certificate allowance.
    /// Example: http on loopback gives true, http to a LAN host gives false, and https with the
    /// allowance gives false unless loopback.
    /// </summary>
    readonly bool _directoryTransportAllowed;
    /// <summary>
    /// Stricter than the directory flag: loopback earns nothing here. It requires https with normal
    /// certificate validation and a URI with no user info, query or fragment.
    /// ServiceBrokerAuthority reads it and throws when it is false.
    /// </summary>
    readonly bool _serviceTransportAllowed;

    public BrokerApiClient(string baseUrl, bool allowUntrustedLanCertificate = false)
    {
        // A null baseUrl throws NullReferenceException here. Trimming every trailing slash and
        // adding one back leaves exactly one, so "…/root//" and "…/root" both become "…/root/"
        // before relative paths resolve against it.
        var uri = new Uri(baseUrl.TrimEnd('/') + "/");
        // The endpoint is checked against the LAN test certificate policy before any handler or
        // client exists, so the policy's decision is made once per instance.
        LanTestCertificatePolicy.EnsureEndpointAllowed(uri, allowUntrustedLanCertificate);
        // With redirects off, a 3xx reply comes back as is and fails IsSuccessStatusCode in
        // SendRequestAsync. It becomes an error rather than being followed, so lease and key
        // headers are never resent to another location.
        var handler = new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false };
        _directoryTransportAllowed = uri.IsLoopback || uri.Scheme == "https" && !allowUntrustedLanCertificate;
        _serviceTransportAllowed = uri.Scheme == "https" && !allowUntrustedLanCertificate &&
            uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
        // Certificate validation for every connection of this client comes from the same policy,
        // given the same URI and allowance flag that the transport flags above use.
        handler.SslOptions.RemoteCertificateValidationCallback =
            LanTestCertificatePolicy.Create(uri, allowUntrustedLanCertificate);
        // The handler is owned by the client and disposed with it. The client's Timeout (100
        // seconds unless changed) is reused by SendRequestAsync as the persistent-registration
        // deadline.
        _http = new HttpClient(handler) { BaseAddress = uri };
    }

    public string ServiceBrokerAuthority => _serviceTransportAllowed
        ? _http.BaseAddress!.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
        : throw new AuthenticationException("Service authentication requires a trusted HTTPS transport.");

    /// <summary>
    /// The delegated overload binds the envelope to expectedRootFingerprint and
    /// ServiceBrokerAuthority, so it throws on a non-service transport. The plain overload ignores
    /// expectedRootFingerprint entirely. Which one runs depends only on the challenge's
    /// HasServiceDelegation marker.
    /// </summary>
    public UnattendedAuthenticationEnvelope EncryptUnattendedAuthentication(
        UnattendedAuthenticationChallengeResponse challenge,
        string locator,
        RemoteCapability capabilities,
        string password,
        string expectedRootFingerprint,
        DateTimeOffset? now = null,
        string? operatorKeyCommitment = null,
        bool sessionContinuity = false) =>
        challenge.HasServiceDelegation
            ? UnattendedAccessCrypto.EncryptAuthentication(challenge, locator, capabilities,
                password, expectedRootFingerprint, ServiceBrokerAuthority, now, operatorKeyCommitment,
                sessionContinuity)
            : UnattendedAccessCrypto.EncryptAuthentication(challenge, locator, capabilities,
                password, now, operatorKeyCommitment, sessionContinuity);

    /// <summary>
    /// Passing serviceRole false forces user-role validation even when the broker's reply carries a
    /// service delegation.
    /// </summary>
    public async Task<UnattendedAuthenticationChallengeResponse> WaitForUserHostChallengeAsync(
        string locator, string expectedRootFingerprint, CancellationToken ct) =>
        await WaitForHostChallengeAsync(locator, expectedRootFingerprint, ct, serviceRole: false)
            .ConfigureAwait(false);

    /// <summary>
    /// Runs in two phases. One call to wait-challenges sets a deadline equal to the first valid
    /// challenge's remaining lifetime, then the challenges endpoint is polled with backoff until a
    /// challenge validates or that deadline passes. A null serviceRole takes the role from each
    /// reply's marker. True demands the marker; false validates as the user role.
    /// </summary>
    public async Task<UnattendedAuthenticationChallengeResponse> WaitForHostChallengeAsync(
        string locator, string expectedRootFingerprint, CancellationToken ct,
        bool? serviceRole = null)
    {
        // Assigned only at the end of the try below. Both catches always throw, so reaching the
        // loop means timeout holds a positive remaining lifetime.
        TimeSpan timeout;
        // One linked source carries both the caller's cancellation and, after CancelAfter, the
        // challenge expiry, so every poll and backoff observes whichever comes first.
        using var waitTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Only the caller's token limits this first call. The reply is read by
            // ReadUnattendedChallengeAsync, which enforces size, depth, duplicate-field and
            // required-field rules before validation here.
            var response = await SendAsync<UnattendedAuthenticationChallengeResponse>(
                HttpMethod.Post,
                "api/unattended-authentication/wait-challenges",
                new UnattendedAuthenticationChallengeRequest(locator),
                lease: null,
                waitTimeout.Token).ConfigureAwait(false);
            // With serviceRole null, a reply that claims delegation is validated as a service
            // challenge and one that does not is validated as a user challenge.
            var validationRole = serviceRole ?? response.HasServiceDelegation;
            // Only the service role binds the challenge to ServiceBrokerAuthority; the user role
            // never evaluates it, so it also works against a plain loopback or LAN-test broker.
            if (!UnattendedAccessCrypto.TryValidateChallenge(
                    response, locator, expectedRootFingerprint, validationRole ? ServiceBrokerAuthority : null,
                    out var validated, validationRole))
                throw new AuthenticationException("Invalid unattended authentication challenge.");
            // Even when validation passed, an explicit service role refuses a reply without the
            // delegation marker.
            if (serviceRole is true && !response.HasServiceDelegation)
                throw new AuthenticationException("Service authentication delegation is missing.");
            // Example: a challenge expiring 30 seconds from now sets the polling deadline to 30
            // seconds.
            var remaining = validated.ExpiresUtc - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
                throw new AuthenticationException("Expired unattended authentication challenge.");
            timeout = remaining;
        }
        catch (Exception exception) when (ct.IsCancellationRequested
            || IsNonRetryableBrokerResponse(exception))
        {
            // Caller cancellation and definitive 4xx answers leave unchanged. An invalid, expired
            // or malformed first challenge is not an HttpRequestException, so it falls to the
            // catch below instead.
            throw;
        }
        catch (Exception exception)
        {
            // Waits out the shared backoff on the caller's token, then reports the first phase as
            // transient. This covers validation failures, oversized or malformed challenge bodies,
            // 5xx, 408, 429 and network errors.
            await TransientAccessBackoff.DelayAsync(ct).ConfigureAwait(false);
            throw new AuthenticationException("Transient unattended authentication result.",
                exception);
        }
        // Keeps CancelAfter from getting a zero span, which would cancel immediately, or a
        // negative one, which it rejects.
        if (timeout <= TimeSpan.Zero)
            throw new AuthenticationException("Expired unattended authentication challenge.");
        // From here on, every poll request and backoff delay is bounded by the first challenge's
        // expiry.
        waitTimeout.CancelAfter(timeout);
        while (true)
        {
            // Checked before each poll so an expired deadline ends the loop without sending
            // another request.
            waitTimeout.Token.ThrowIfCancellationRequested();
            try
            {
                var response = await SendAsync<UnattendedAuthenticationChallengeResponse>(
                    HttpMethod.Post,
                    "api/unattended-authentication/challenges",
                    new UnattendedAuthenticationChallengeRequest(locator),
                    lease: null,
                    waitTimeout.Token).ConfigureAwait(false);
                var validationRole = serviceRole ?? response.HasServiceDelegation;
                // A challenge is returned only if it validates and, for an explicit service role,
                // also carries the delegation marker.
                if (UnattendedAccessCrypto.TryValidateChallenge(
                        response, locator, expectedRootFingerprint, validationRole ? ServiceBrokerAuthority : null,
                        out var challenge, validationRole) &&
                    (serviceRole is not true || response.HasServiceDelegation))
                    return challenge;
                // Thrown inside the try, so unless a token is cancelled it reaches the last catch:
                // an invalid poll result is backed off and retried, not surfaced.
                throw new AuthenticationException("Invalid unattended authentication challenge.");
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation is checked first, so when both tokens are cancelled
                // the caller's exception propagates unchanged.
                throw;
            }
            catch (Exception) when (waitTimeout.IsCancellationRequested)
            {
                // Expiry of the challenge deadline surfaces as cancellation tied to the internal
                // token. Callers can tell it apart from their own cancellation by that token.
                throw new OperationCanceledException(waitTimeout.Token);
            }
            catch (Exception exception) when (IsNonRetryableBrokerResponse(exception))
            {
                // A definitive 4xx answer, excluding 408 and 429, ends polling at once.
                throw new AuthenticationException("Unattended authentication rejected.", exception);
            }
            catch
            {
                // Any other failure is retried after a backoff that also stops when the challenge
                // deadline passes.
                await TransientAccessBackoff.DelayAsync(waitTimeout.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Sent without lease headers and returned without further checks.
    /// </summary>
    public async Task<PersistentDeviceRegistrationChallengeResponse> CreatePersistentDeviceRegistrationChallengeAsync(
        string locator,
        CancellationToken ct) =>
        await SendAsync<PersistentDeviceRegistrationChallengeResponse>(
            HttpMethod.Post,
            "api/persistent-devices/registration-challenges",
            new PersistentDeviceRegistrationChallengeRequest(locator),
            null,
            ct).ConfigureAwait(false);

    /// <summary>
    /// Not async, so the guard's AuthenticationException and the ArgumentException are thrown
    /// directly to the caller rather than stored in the returned task.
    /// </summary>
    public Task<PersistentDeviceRegistrationChallengeResponse> CreateServiceDelegationChallengeAsync(
        string locator, int purpose, long generation, CancellationToken ct)
    {
        // Reading the property only to trigger its throw when the service transport flag is false.
        _ = ServiceBrokerAuthority;
        // The locator must already be in canonical form, because normalizing it must give back the
        // same string. Purpose must lie between Registration and Revocation inclusive, and
        // generation must be at least 1.
        if (!HostLocator.TryNormalize(locator, out var canonical) || canonical != locator ||
            purpose is < (int)HostServiceDelegationPurpose.Registration or
                > (int)HostServiceDelegationPurpose.Revocation || generation <= 0)
            throw new ArgumentException("Invalid service challenge request.");
        return SendAsync<PersistentDeviceRegistrationChallengeResponse>(
            HttpMethod.Post, "api/devices/service-delegation/challenge",
            new HostServiceDelegationChallengeRequest(locator, purpose, generation), null, ct);
    }

    public async Task EnrollServiceDelegationAsync(
        HostServiceLeaseRegistration registration, CancellationToken ct)
    {
        // Both the certificate payload and the proof must name this broker's authority by ordinal
        // string equality. A null registration, certificate, payload or proof yields null here,
        // which never equals the authority, so it throws before the dereference below.
        RequireServiceSource(registration?.Certificate?.Payload?.BrokerAuthority);
        RequireServiceSource(registration?.Proof?.BrokerAuthority);
        // Only a Registration-purpose proof is accepted for enrollment.
        if (registration!.Proof.Purpose != HostServiceDelegationPurpose.Registration)
            throw new ArgumentException("Invalid service enrollment proof.");
        // The broker must answer true; a false reply is treated as an unconfirmed enrollment.
        if (!await SendAsync<bool>(HttpMethod.Post, "api/devices/service-delegation/enroll",
                registration, null, ct).ConfigureAwait(false))
            throw new InvalidDataException("Service enrollment was not confirmed.");
    }

    /// <summary>
    /// Same authority checks as enrollment but requires a Lease-purpose proof. Not async, so these
    /// checks throw synchronously.
    /// </summary>
    public Task<CreateHostLeaseResponse> CreateServiceHostLeaseAsync(
        string fingerprint, HostServiceLeaseRegistration registration, CancellationToken ct)
    {
        RequireServiceSource(registration?.Certificate?.Payload?.BrokerAuthority);
        RequireServiceSource(registration?.Proof?.BrokerAuthority);
        if (registration!.Proof.Purpose != HostServiceDelegationPurpose.Lease)
            throw new ArgumentException("Invalid service lease proof.");
        // The reply goes through the lease checks in SendRequestAsync, which reject blank
        // identifiers and an already-passed expiry.
        return SendAsync<CreateHostLeaseResponse>(
            HttpMethod.Post, "api/host-leases",
            new CreateHostLeaseRequest(fingerprint, "") { ServiceDelegation = registration },
            null, ct);
    }

    /// <summary>
    /// A null proof yields a null authority and throws before it is dereferenced; the broker must
    /// confirm with true.
    /// </summary>
    public async Task RevokeServiceDelegationAsync(HostServiceRevocationProof proof, CancellationToken ct)
    {
        RequireServiceSource(proof?.BrokerAuthority);
        if (!await SendAsync<bool>(HttpMethod.Post, "api/devices/service-delegation/revoke",
                new HostServiceDelegationRevocationRequest(proof!), null, ct).ConfigureAwait(false))
            throw new InvalidDataException("Service revocation was not confirmed.");
    }

    /// <summary>
    /// A broker answer that asking again cannot change: any 4xx status except 408 and 429.
    /// Transport failures, 5xx, throttling and invalid challenges stay retryable.
    /// </summary>
    private static bool IsNonRetryableBrokerResponse(Exception exception) =>
        exception is HttpRequestException { StatusCode: { } status } &&
        (int)status is >= 400 and < 500 &&
        status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    private void RequireServiceSource(string? authority)
    {
        if (authority != ServiceBrokerAuthority)
            throw new AuthenticationException("Service proof belongs to another authority.");
    }

    /// <summary>
    /// Because T is the challenge type, the reply is read by the strict challenge reader, but no
    /// TryValidateChallenge runs here; callers must validate it themselves.
    /// </summary>
    public async Task<UnattendedAuthenticationChallengeResponse> CreateUnattendedAuthenticationChallengeAsync(
        string locator, CancellationToken ct) =>
        await SendAsync<UnattendedAuthenticationChallengeResponse>(
            HttpMethod.Post, "api/unattended-authentication/challenges",
            new UnattendedAuthenticationChallengeRequest(locator), null, ct).ConfigureAwait(false);

    /// <summary>
    /// Supplying a persistent device turns on persistent registration handling. A 409 with a
    /// recognized body becomes HostRegistrationException, and the whole exchange, body read
    /// included, is bounded by the client's Timeout.
    /// </summary>
    public async Task<CreateHostLeaseResponse> CreateHostLeaseAsync(
        string fingerprint,
        DirectTransportAdvertisement directTransport,
        PersistentDeviceLeaseProof? persistentDevice,
        CancellationToken ct,
        string? temporaryHostPublicKeySpki = null)
    {
        return await SendAsync<CreateHostLeaseResponse>(
            HttpMethod.Post,
            "api/host-leases",
            new CreateHostLeaseRequest(fingerprint, "", directTransport, persistentDevice,
                temporaryHostPublicKeySpki),
            null,
            ct,
            persistentHostRegistration: persistentDevice is not null).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-persistent registration: no persistent device, so a 409 surfaces as a plain
    /// HttpRequestException.
    /// </summary>
    public Task<CreateHostLeaseResponse> CreateHostLeaseAsync(
        string fingerprint, DirectTransportAdvertisement directTransport, CancellationToken ct) =>
        CreateHostLeaseAsync(fingerprint, directTransport, null, ct);

    /// <summary>
    /// The boolean switches are passed positionally into CreateOperatorRequest, so their order here
    /// must match that constructor's parameter order.
    /// </summary>
    public async Task<CreateOperatorRequestResponse> CreateOperatorRequestAsync(string locator, string fingerprint,
        RemoteCapability requestedCapabilities, string directDiscoveryProof,
        UnattendedAuthenticationEnvelope? unattendedAuthentication,
        CancellationToken ct,
        bool displaySwitch = false,
        bool secureAttention = false,
        bool jrs5Video = false,
        bool secureDesktopBridge = false,
        bool textInput = false,
        bool screenSettings = false,
        bool jrs5Resize = false) =>
        await SendAsync<CreateOperatorRequestResponse>(
            HttpMethod.Post, "api/operator-requests",
            new CreateOperatorRequest(locator, fingerprint, "", requestedCapabilities, directDiscoveryProof,
                unattendedAuthentication, displaySwitch, secureAttention, jrs5Video, secureDesktopBridge,
                textInput, screenSettings, jrs5Resize),
            null, ct).ConfigureAwait(false);

    /// <summary>
    /// Convenience overload without an unattended-authentication envelope, leaving every optional
    /// switch false.
    /// </summary>
    public Task<CreateOperatorRequestResponse> CreateOperatorRequestAsync(string locator, string fingerprint, RemoteCapability requestedCapabilities, string directDiscoveryProof, CancellationToken ct) => CreateOperatorRequestAsync(locator, fingerprint, requestedCapabilities, directDiscoveryProof, unattendedAuthentication: null, ct);

    /// <summary>
    /// The grant becomes a view-grant header only when it is not blank. Escaping the session id
    /// keeps it one path segment, so "a/b" is sent as "a%2Fb".
    /// </summary>
    public Task<SessionInfo> GetSessionStatusAsync(LeaseCredentials lease, string sessionId,
        string? grant, CancellationToken ct) => SendAsync<SessionInfo>(HttpMethod.Get, $"api/sessions/{Uri.EscapeDataString(sessionId)}/status", null, lease, ct, viewGrant: grant);

    /// <summary>
    /// Lease headers authenticate the renewal; no other state changes here.
    /// </summary>
    public async Task<LeaseRenewalResponse> RenewLeaseAsync(LeaseCredentials lease, CancellationToken ct) => await SendAsync<LeaseRenewalResponse>(HttpMethod.Post, "api/leases/renew", null, lease, ct).ConfigureAwait(false);
    /// <summary>
    /// Only a true reply counts as released; false throws InvalidDataException, and HTTP errors
    /// throw HttpRequestException from SendRequestAsync.
    /// </summary>
    public async Task ReleaseHostLeaseAsync(LeaseCredentials lease, CancellationToken ct) { if (!await SendAsync<bool>(HttpMethod.Post, "api/host-leases/release", null, lease, ct).ConfigureAwait(false)) throw new InvalidDataException("LeaseReleaseNotConfirmed"); }
    public async Task ReleaseOperatorLeaseAsync(LeaseCredentials lease, CancellationToken ct) { if (!await SendAsync<bool>(HttpMethod.Post, "api/operator-leases/release", null, lease, ct).ConfigureAwait(false)) throw new InvalidDataException("OperatorLeaseReleaseNotConfirmed"); }
    /// <summary>
    /// The boolean reply is decoded but not inspected, so only an HTTP error or an undecodable
    /// reply fails this call.
    /// </summary>
    public async Task UpdateDeviceDirectoryAsync(LeaseCredentials lease,
        DeviceDirectoryUpdate update, CancellationToken ct)
    {
        EnsureDirectoryTransport();
        await SendAsync<bool>(HttpMethod.Post, "api/device-directory/update",
            update, lease, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sent without lease headers; the boolean reply is decoded but not inspected.
    /// </summary>
    public async Task UpdateDeviceDirectorySettingsAsync(SignedDeviceDirectoryUpdate update,
        CancellationToken ct)
    {
        EnsureDirectoryTransport();
        await SendAsync<bool>(HttpMethod.Post, "api/device-directory/settings",
            update, null, ct).ConfigureAwait(false);
    }

    public Task<DeviceDirectoryPage> QueryDeviceDirectoryAsync(string key,
        DeviceDirectoryQuery query, CancellationToken ct) =>
        QueryDirectoryAsync("api/device-directory/query", key, query, ct);

    public Task<DeviceDirectoryPage> QueryServerDirectoryAsync(string key,
        DeviceDirectoryQuery query, CancellationToken ct) =>
        QueryDirectoryAsync("api/device-directory/devices", key, query, ct);

    /// <summary>
    /// Shared by both directory query routes. An unnormalizable key throws InvalidDataException
    /// before anything is sent. The request is built here so the key travels in its own header, and
    /// it bypasses SendAsync, so no lease headers are added.
    /// </summary>
    async Task<DeviceDirectoryPage> QueryDirectoryAsync(string route, string key,
        DeviceDirectoryQuery query, CancellationToken ct)
    {
        EnsureDirectoryTransport();
        if (!DeviceDirectoryRules.TryNormalizeAccessKey(key, out var normalized))
            throw new InvalidDataException("Invalid directory access key.");
        using var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(query, options: Json) };
        request.Headers.Add("X-SolvoVex-Directory-Key", normalized);
        return await SendRequestAsync<DeviceDirectoryPage>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Guards every directory and RDP call. It throws InvalidOperationException with localized text
    /// when the base URI allowed neither loopback nor strict https.
    /// </summary>
    void EnsureDirectoryTransport()
    {
        if (!_directoryTransportAllowed)
            throw new InvalidOperationException(SolvoVex.Localization.LanguageCatalog.Text("directory.secureTransport"));
    }

    /// <summary>
    /// The RDP registration flag makes SendRequestAsync read 409 and 403 bodies into
    /// RdpHostRegistrationException. The successful reply still goes through the lease checks.
    /// </summary>
    public Task<CreateHostLeaseResponse> RegisterRdpHostAsync(
        RdpHostRegistrationRequest request, CancellationToken ct)
    {
        EnsureDirectoryTransport();
        return SendAsync<CreateHostLeaseResponse>(
            HttpMethod.Post, "api/rdp/host-leases", request, null, ct,
            rdpHostRegistration: true);
    }
    /// <summary>
    /// Directory transport is required; the ticket reply is decoded without extra checks.
    /// </summary>
    public Task<RdpTunnelTicket> OpenRdpWindowsAsync(RdpIdOpenRequest request, CancellationToken ct)
    { EnsureDirectoryTransport(); return SendAsync<RdpTunnelTicket>(HttpMethod.Post, "api/rdp/windows/open", request, null, ct); }
    /// <summary>
    /// Host sessions are read with lease headers and require the directory transport.
    /// </summary>
    public Task<RdpHostSession[]> GetRdpHostSessionsAsync(LeaseCredentials lease, CancellationToken ct)
    { EnsureDirectoryTransport(); return SendAsync<RdpHostSession[]>(HttpMethod.Get, "api/rdp/host-sessions", null, lease, ct); }
    /// <summary>
    /// The session id is escaped into a single path segment.
    /// </summary>
    public Task<RdpHostSession> GetRdpSessionAsync(LeaseCredentials lease, string sessionId, CancellationToken ct)
    { EnsureDirectoryTransport(); return SendAsync<RdpHostSession>(HttpMethod.Get, $"api/rdp/sessions/{Uri.EscapeDataString(sessionId)}", null, lease, ct); }
    /// <summary>
    /// Pending requests for the host holding the lease, decoded as a read-only list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteRequestInfo>> GetHostRequestsAsync(LeaseCredentials lease, CancellationToken ct) => await SendAsync<IReadOnlyList<RemoteRequestInfo>>(HttpMethod.Get, "api/host-requests", null, lease, ct).ConfigureAwait(false);
    /// <summary>
    /// The capability switches go positionally into HostDecisionRequest, so their order must match
    /// that constructor.
    /// </summary>
    public async Task<HostRequestDecision> DecideAsync(LeaseCredentials lease, string requestId, bool approve, RemoteCapability approvedCapabilities, CancellationToken ct, bool displaySwitch = false, bool secureAttention = false, bool jrs5Video = false, bool secureDesktopBridge = false, bool textInput = false, bool screenSettings = false, bool jrs5Resize = false) => await SendAsync<HostRequestDecision>(HttpMethod.Post, $"api/host-requests/{Uri.EscapeDataString(requestId)}/decision", new HostDecisionRequest(approve, approvedCapabilities, displaySwitch, secureAttention, jrs5Video, secureDesktopBridge, textInput, screenSettings, jrs5Resize), lease, ct).ConfigureAwait(false);
    public async Task<RequestDecision> GetOperatorDecisionAsync(LeaseCredentials lease, string requestId, CancellationToken ct) => await SendAsync<RequestDecision>(HttpMethod.Get, $"api/operator-requests/{Uri.EscapeDataString(requestId)}", null, lease, ct).ConfigureAwait(false);
    /// <summary>
    /// The SessionInfo reply is decoded and discarded; only HTTP or decoding failures reach the
    /// caller.
    /// </summary>
    public async Task CommitDirectAsync(LeaseCredentials lease, string sessionId, string viewGrant, string sessionToken, CancellationToken ct) => await SendAsync<SessionInfo>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(sessionId)}/direct/commit", new DirectTransportCommit(viewGrant, sessionToken), lease, ct).ConfigureAwait(false);
    public async Task StopSessionAsync(LeaseCredentials lease, string sessionId, CancellationToken ct) => await SendAsync<bool>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(sessionId)}/stop", null, lease, ct).ConfigureAwait(false);
    /// <summary>
    /// Like the data revocation below, success is any decodable SessionInfo reply, which is then
    /// dropped.
    /// </summary>
    public async Task RevokeControlAsync(LeaseCredentials lease, string sessionId, CancellationToken ct) => await SendAsync<SessionInfo>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(sessionId)}/control/revoke", null, lease, ct).ConfigureAwait(false);
    public async Task RevokeDataAsync(LeaseCredentials lease, string sessionId, CancellationToken ct) => await SendAsync<SessionInfo>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(sessionId)}/data/revoke", null, lease, ct).ConfigureAwait(false);
    /// <summary>
    /// Sent with no lease and no guard, so it works over any transport this client accepts.
    /// </summary>
    public async Task<ManagedTransportConfiguration> GetManagedTransportConfigurationAsync(CancellationToken ct) => await SendAsync<ManagedTransportConfiguration>(HttpMethod.Get, "api/managed-transport/configuration", null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// The Open kind makes failures emit a diagnostic, and a 409 whose body names DirectUnavailable
    /// raises ManagedDirectUnavailableException instead of HttpRequestException.
    /// </summary>
    public async Task<ManagedDirectPeerInfo> OpenManagedDirectAsync(LeaseCredentials lease, string sessionId,
        string viewGrant, ManagedDirectOpenRequest requestBody, CancellationToken ct) =>
        await SendAsync<ManagedDirectPeerInfo>(HttpMethod.Post,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-direct/open", requestBody, lease, ct,
            viewGrant, ManagedDirectRequestKind.Open).ConfigureAwait(false);

    /// <summary>
    /// The Peer kind gives the same failure mapping as Open but a different diagnostic event name.
    /// </summary>
    public async Task<ManagedDirectPeerInfo> GetManagedDirectPeerAsync(LeaseCredentials lease, string sessionId,
        string viewGrant, CancellationToken ct) =>
        await SendAsync<ManagedDirectPeerInfo>(HttpMethod.Get,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-direct/peer", null, lease, ct,
            viewGrant, ManagedDirectRequestKind.Peer).ConfigureAwait(false);

    /// <summary>
    /// No request kind is passed, so a 409 here is a plain HttpRequestException even if its body
    /// names DirectUnavailable.
    /// </summary>
    public async Task CommitManagedDirectAsync(LeaseCredentials lease, string sessionId,
        string viewGrant, CancellationToken ct) =>
        await SendAsync<SessionInfo>(HttpMethod.Post,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-direct/commit", null, lease, ct, viewGrant).ConfigureAwait(false);

    /// <summary>
    /// Returns the broker's boolean as is; false is a normal result here, not an error.
    /// </summary>
    public async Task<bool> GetManagedDirectCommitStatusAsync(LeaseCredentials lease, string sessionId,
        CancellationToken ct) =>
        await SendAsync<bool>(HttpMethod.Get,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-direct/commit-status",
            null, lease, ct).ConfigureAwait(false);

    public async Task AbortManagedDirectAsync(LeaseCredentials lease, string sessionId,
        CancellationToken ct) => await SendAsync<bool>(HttpMethod.Post,
        $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-direct/abort", null, lease, ct).ConfigureAwait(false);

    /// <summary>
    /// The returned credentials carry the allocation id and relay key that GetManagedRelayPeerAsync
    /// needs.
    /// </summary>
    public async Task<ManagedRelayCredentials> OpenManagedRelayAsync(LeaseCredentials lease, string sessionId,
        string viewGrant, ManagedRelayOpenRequest requestBody, CancellationToken ct) =>
        await SendAsync<ManagedRelayCredentials>(HttpMethod.Post,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-relay/open", requestBody, lease, ct, viewGrant).ConfigureAwait(false);

    /// <summary>
    /// Authenticates with the relay key from the open call instead of lease headers. Both the
    /// session id and the allocation id are escaped as separate path segments.
    /// </summary>
    public async Task<ManagedRelayPeerInfo> GetManagedRelayPeerAsync(string sessionId,
        ManagedRelayCredentials credentials, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-relay/peer/" + Uri.EscapeDataString(credentials.AllocationId));
        request.Headers.Add("X-SolvoVex-Relay-Key", credentials.AuthenticationKey);
        return await SendRequestAsync<ManagedRelayPeerInfo>(request, ct).ConfigureAwait(false);
    }

    public async Task CommitManagedRelayAsync(LeaseCredentials lease, string sessionId,
        string viewGrant, CancellationToken ct) =>
        await SendAsync<SessionInfo>(HttpMethod.Post,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-relay/commit", null, lease, ct, viewGrant).ConfigureAwait(false);

    public async Task<bool> GetManagedRelayCommitStatusAsync(LeaseCredentials lease, string sessionId,
        CancellationToken ct) =>
        await SendAsync<bool>(HttpMethod.Get,
            $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-relay/commit-status",
            null, lease, ct).ConfigureAwait(false);

    public async Task AbortManagedRelayAsync(LeaseCredentials lease, string sessionId, CancellationToken ct) => await SendAsync<bool>(HttpMethod.Post, $"api/sessions/{Uri.EscapeDataString(sessionId)}/managed-relay/abort", null, lease, ct).ConfigureAwait(false);

    /// <summary>
    /// Builds every ordinary request. The body is serialized with the shared options only when
    /// content is non-null. Lease id and token always travel together, and the view grant is added
    /// only when non-blank.
    /// </summary>
    async Task<T> SendAsync<T>(HttpMethod method, string path, object? content, LeaseCredentials? lease, CancellationToken ct,
        string? viewGrant = null,
        ManagedDirectRequestKind managedDirectRequest = ManagedDirectRequestKind.None,
        bool rdpHostRegistration = false,
        bool persistentHostRegistration = false)
    {
        // The request is disposed after SendRequestAsync has fully handled the response.
        using var request = new HttpRequestMessage(method, path);
        if (content is not null)
            request.Content = JsonContent.Create(content, options: Json);
        if (lease is not null)
        {
            request.Headers.Add("X-SolvoVex-Lease-Id", lease.LeaseId);
            request.Headers.Add("X-SolvoVex-Lease", lease.LeaseToken);
        }
        if (!string.IsNullOrWhiteSpace(viewGrant)) request.Headers.Add("X-SolvoVex-View-Grant", viewGrant);
        return await SendRequestAsync<T>(request, ct, managedDirectRequest,
            rdpHostRegistration, persistentHostRegistration).ConfigureAwait(false);
    }

    async Task<T> SendRequestAsync<T>(HttpRequestMessage request, CancellationToken ct,
        ManagedDirectRequestKind managedDirectRequest = ManagedDirectRequestKind.None,
        bool rdpHostRegistration = false,
        bool persistentHostRegistration = false)
    {
        // HttpClient.Timeout stops counting once headers arrive, and registrations read headers
        // first. This linked deadline keeps the error-body parsing and JSON decoding bounded by
        // the same span; with the default 100 seconds, the whole registration exchange gets 100
        // seconds.
        using var registrationDeadline = persistentHostRegistration
            ? CancellationTokenSource.CreateLinkedTokenSource(ct) : null;
        registrationDeadline?.CancelAfter(_http.Timeout);
        // Every later read in this method, including the error readers, uses the deadline token
        // when one exists.
        ct = registrationDeadline?.Token ?? ct;
        // Registrations and challenges read headers first so the size-limited readers stop after a
        // fixed number of bytes. Other replies are buffered in full before decoding.
        using var response = await _http.SendAsync(request,
            rdpHostRegistration || persistentHostRegistration ||
            typeof(T) == typeof(UnattendedAuthenticationChallengeResponse)
                ? HttpCompletionOption.ResponseHeadersRead
                : HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // Error handling runs in a fixed order: persistent 409, RDP 409, RDP 403,
        // direct-unavailable detection, then the generic exception. Each reader returns null on an
        // unrecognized body, which falls through to the generic path. The shown callers set at
        // most one flag, so at most one reader consumes the body.
        if (!response.IsSuccessStatusCode)
        {
            if (persistentHostRegistration && response.StatusCode == HttpStatusCode.Conflict
                && await ReadHostRegistrationErrorAsync(response.Content, ct).ConfigureAwait(false) is { } hostError)
                throw new HostRegistrationException(hostError);
            if (rdpHostRegistration && response.StatusCode == HttpStatusCode.Conflict &&
                await ReadRdpHostRegistrationErrorAsync(response.Content, ct).ConfigureAwait(false) is { } registrationError)
                throw new RdpHostRegistrationException(registrationError);
            if (rdpHostRegistration && response.StatusCode == HttpStatusCode.Forbidden &&
                await ReadRdpHostRegistrationDeniedAsync(response.Content, ct).ConfigureAwait(false) is { } denied)
                throw new RdpHostRegistrationException(denied);
            var directUnavailable = managedDirectRequest != ManagedDirectRequestKind.None &&
                response.StatusCode == HttpStatusCode.Conflict &&
                await IsDirectUnavailableResponseAsync(response.Content, ct).ConfigureAwait(false);
            if (managedDirectRequest != ManagedDirectRequestKind.None)
            {
                try
                {
                    // The empty catch keeps a diagnostics failure from replacing the HTTP error
                    // thrown below.
                    CoreDiagnostics.Warning("managed_transport",
                        managedDirectRequest == ManagedDirectRequestKind.Open
                            ? "managed_direct_open_failed" : "managed_direct_peer_failed",
                        ("http_status", (int)response.StatusCode),
                        ("reason", directUnavailable ? "DirectUnavailable" : "HttpError"));
                }
                catch { }
            }
            if (directUnavailable) throw new ManagedDirectUnavailableException();
            // The status code is attached so IsNonRetryableBrokerResponse can classify it. A 404
            // is definitive, while 503 or 429 stay retryable.
            throw new HttpRequestException($"Broker request failed with HTTP {(int)response.StatusCode}.", null, response.StatusCode);
        }
        if (typeof(T) == typeof(UnattendedAuthenticationChallengeResponse))
            return (T)(object)await ReadUnattendedChallengeAsync(response.Content, ct).ConfigureAwait(false);
        try
        {
            // A JSON null literal for a reference type throws BrokerResponseException; value types
            // such as bool can never be null here.
            var value = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false) ??
                throw new BrokerResponseException();
            // Applies to every call that returns CreateHostLeaseResponse, including host, service
            // and RDP leases. A blank lease id, token or locator, or an expiry at or before now,
            // is treated as a bad reply.
            if (value is CreateHostLeaseResponse lease &&
                (string.IsNullOrWhiteSpace(lease.LeaseId) || string.IsNullOrWhiteSpace(lease.LeaseToken) ||
                string.IsNullOrWhiteSpace(lease.HostLocator) || lease.ExpiresUtc <= DateTimeOffset.UtcNow))
                throw new BrokerResponseException();
            return value;
        }
        catch (JsonException exception) { throw new BrokerResponseException(exception); }
    }

    static async Task<UnattendedAuthenticationChallengeResponse> ReadUnattendedChallengeAsync(
        HttpContent content, CancellationToken ct)
    {
        // A declared length over 16384 bytes is rejected before any byte is read.
        if (content.Headers.ContentLength > 16384) throw new InvalidDataException(
            "Authentication challenge too large.");
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One byte larger than the limit, so a body without a declared length that runs past 16384
        // bytes fills the buffer and is caught below. A 20000-byte stream stops at 16385 and is
        // rejected.
        var bytes = new byte[16385];
        int length = 0;
        while (length < bytes.Length)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        if (length > 16384)
            throw new InvalidDataException("Authentication challenge too large.");
        // Depth is capped at 8 for both this parse and the recursive duplicate scan that walks it.
        using var document = JsonDocument.Parse(bytes.AsMemory(0, length),
            new JsonDocumentOptions { MaxDepth = 8 });
        // JsonDocument keeps repeated property names. The scan rejects any object, at any depth,
        // that names a field twice, before the required-field check and typed deserialization.
        ValidateChallengePayload(document.RootElement);
        // The duplicate scan accepts any root kind, so an array or scalar root is rejected here.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Invalid authentication challenge.");
        // Ordinal, case-sensitive presence checks for the five names. A present name with a null
        // value still passes this step.
        foreach (var property in new[] { "challengeId", "challengeNonce",
            "hostPublicKeySpki", "hostKeyFingerprint", "expiresUtc" })
            if (!document.RootElement.TryGetProperty(property, out _))
                throw new InvalidDataException("Incomplete authentication challenge.");
        // Exact-case names and a ban on unknown members make any extra or miscased field throw
        // JsonException. In WaitForHostChallengeAsync that counts as a transient or invalid
        // result, not a rejection.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 8
        };
        var challenge = System.Text.Json.JsonSerializer.Deserialize<UnattendedAuthenticationChallengeResponse>(
            document.RootElement, options) ?? throw new InvalidDataException("Empty authentication challenge.");
        // A reply that claims delegation without carrying one is refused, so later code can rely
        // on the marker meaning the delegation is present.
        if (challenge.HasServiceDelegation && challenge.ServiceDelegation is null)
            throw new InvalidDataException("Invalid service authentication marker.");
        return challenge;
    }

    /// <summary>
    /// Recursion depth stays within the parse's MaxDepth of 8. Scalars end the recursion, and only
    /// objects can contain duplicates.
    /// </summary>
    static void ValidateChallengePayload(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Duplicate authentication challenge field.");
                ValidateChallengePayload(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray())
                ValidateChallengePayload(item);
    }

    /// <summary>
    /// Recognizes two body shapes of at most 1024 bytes. application/problem+json needs a string
    /// title, a numeric status of exactly 409 and no error field. application/json needs exactly
    /// one property, named error or title. {"error":"device_already_online"} maps to
    /// DeviceAlreadyOnline; adding any second field returns null.
    /// </summary>
    static async Task<HostRegistrationError?> ReadHostRegistrationErrorAsync(HttpContent content, CancellationToken ct)
    {
        var mediaType = content.Headers.ContentType?.MediaType;
        bool problemJson = string.Equals(mediaType, "application/problem+json", StringComparison.OrdinalIgnoreCase);
        // The if guards the whole try. A wrong media type or a declared length over 1024 skips
        // parsing and reaches the final return null.
        if ((problemJson || string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase)) &&
            !(content.Headers.ContentLength > 1024)) try
        {
            await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // One spare byte detects an undeclared body over 1024 bytes, which then returns null
            // rather than parsing a truncated document.
            var bytes = new byte[1025];
            int length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length > 1024) return null;
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            // A repeated property name makes the body ambiguous, so it returns null instead of
            // choosing one value.
            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
                if (!values.TryAdd(property.Name, property.Value)) return null;
            JsonElement title;
            if (problemJson)
            {
                if (!values.TryGetValue("title", out title) || !values.TryGetValue("status", out var status) ||
                    status.ValueKind != JsonValueKind.Number || !status.TryGetInt32(out var protocolStatus) ||
                    protocolStatus != 409 || values.ContainsKey("error")) return null;
            }
            else if (values.Count != 1 || !values.TryGetValue("error", out title) && !values.TryGetValue("title", out title))
                return null;
            if (title.ValueKind != JsonValueKind.String) return null;
            return title.GetString() switch
            {
                "device_already_online" => HostRegistrationError.DeviceAlreadyOnline,
                "device_identity_conflict" => HostRegistrationError.DeviceIdentityConflict,
                _ => null
            };
        }
        catch (Exception exception) when (exception is JsonException or IOException or HttpRequestException) { }
        return null;
    }

    /// <summary>
    /// Conflict bodies must be application/json of at most 256 bytes whose root object has exactly
    /// one property, "error", holding a string. NameEquals compares the raw UTF-8 name ordinally.
    /// </summary>
    static async Task<RdpHostRegistrationError?> ReadRdpHostRegistrationErrorAsync(HttpContent content, CancellationToken ct)
    {
        if (!string.Equals(content.Headers.ContentType?.MediaType, "application/json",
                StringComparison.OrdinalIgnoreCase) || content.Headers.ContentLength > 256)
            return null;
        try
        {
            await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var bytes = new byte[257];
            int length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length > 256) return null;
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Walking the enumerator by hand checks both that "error" comes first and that nothing
            // follows it; an empty object returns null.
            var properties = document.RootElement.EnumerateObject().GetEnumerator();
            if (!properties.MoveNext()) return null;
            var property = properties.Current;
            if (!property.NameEquals("error") || property.Value.ValueKind != JsonValueKind.String ||
                properties.MoveNext())
                return null;
            return property.Value.GetString() switch
            {
                "device_already_online" => RdpHostRegistrationError.DeviceAlreadyOnline,
                "device_identity_conflict" => RdpHostRegistrationError.DeviceIdentityConflict,
                _ => null
            };
        }
        catch (Exception exception) when (exception is JsonException or IOException
            or HttpRequestException) { }
        return null;
    }

    /// <summary>
    /// Same shape rules as the conflict reader with three different codes. Its own 1-second
    /// deadline means a slow body returns null, while cancellation by the caller still propagates.
    /// </summary>
    static async Task<RdpHostRegistrationError?> ReadRdpHostRegistrationDeniedAsync(HttpContent content, CancellationToken ct)
    {
        if (!string.Equals(content.Headers.ContentType?.MediaType, "application/json",
                StringComparison.OrdinalIgnoreCase) || content.Headers.ContentLength > 256)
            return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            await using var stream = await content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            var bytes = new byte[257];
            int length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), deadline.Token).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length > 256) return null;
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length),
                new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var properties = document.RootElement.EnumerateObject().GetEnumerator();
            if (!properties.MoveNext()) return null;
            var property = properties.Current;
            if (!property.NameEquals("error") || property.Value.ValueKind != JsonValueKind.String ||
                properties.MoveNext())
                return null;
            return property.Value.GetString() switch
            {
                "rdp_device_unavailable" => RdpHostRegistrationError.DeviceUnavailable,
                "rdp_binding_mismatch" => RdpHostRegistrationError.BindingMismatch,
                "rdp_recovery_quarantined" => RdpHostRegistrationError.RecoveryQuarantined,
                _ => null
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (Exception exception) when (exception is JsonException or IOException
            or HttpRequestException or TimeoutException) { }
        return null;
    }

    /// <summary>
    /// The media type is compared with == and so is case-sensitive. The root must be an object
    /// whose "error" is the string "DirectUnavailable", and other properties are allowed. Only JSON
    /// and I/O errors are mapped to false.
    /// </summary>
    static async Task<bool> IsDirectUnavailableResponseAsync(HttpContent content, CancellationToken ct)
    {
        if (content.Headers.ContentType?.MediaType != "application/json" ||
            content.Headers.ContentLength > 256) return false;
        try
        {
            await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var bytes = new byte[257];
            int length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), ct).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length > 256) return false;
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String && error.GetString() == "DirectUnavailable";
        }
        catch (Exception exception) when (exception is JsonException or IOException) { return false; }
    }

    /// <summary>
    /// Disposing the client also disposes the handler passed to it in the constructor, since it was
    /// not created with disposeHandler false.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A 10-second deadline covers sending and reading headers; the field reader adds its own
    /// 1-second limit. 404 and 405 mean the route is absent. Success must carry an outcome of
    /// Restored, Created or AlreadyActive. Failure codes map to fixed keys, and any unknown or
    /// unreadable error maps to MaintenanceRejected.
    /// </summary>
    public async Task<RdpMaintenanceResult> ReconcileRdpHostAsync(
        RdpMaintenanceRequest request, CancellationToken ct)
    {
        EnsureDirectoryTransport();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var message = new HttpRequestMessage(HttpMethod.Post,
            "api/rdp/install-update/reconcile") { Content = JsonContent.Create(request, options: Json) };
        using var response = await SendMaintenanceRequestAsync(message, timeout.Token, ct)
            .ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            throw new RdpMaintenanceException("MaintenanceBrokerUpgradeRequired", response.StatusCode);
        // The field name depends on success: success bodies are read for "outcome" and error
        // bodies for "error".
        var result = await ReadMaintenanceField(response.Content,
            response.IsSuccessStatusCode ? "outcome" : "error", ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            if (result is "Restored" or "Created" or "AlreadyActive")
                return new RdpMaintenanceResult(result);
            throw new RdpMaintenanceException("MaintenanceInvalidReply", response.StatusCode);
        }
        throw new RdpMaintenanceException(result switch
        {
            "maintenance_grant_required" => "MaintenanceCompanySignInRequired",
            "maintenance_company_unavailable" => "MaintenanceCompanyUnavailable",
            "maintenance_binding_mismatch" or "maintenance_identity_conflict"
                or "device_identity_conflict" => "MaintenanceIdentityConflict",
            "maintenance_released" => "MaintenanceReleased",
            "device_capacity" => "MaintenanceCompanyCapacity",
            "rdp_recovery_quarantined" or "recovery_not_running" or "recovery_run_required" =>
                "MaintenanceRecoveryBlocked",
            "maintenance_proof_rejected" or "maintenance_proof_invalid" =>
                "MaintenanceProofRejected",
            _ => "MaintenanceRejected"
        }, response.StatusCode);
    }

    /// <summary>
    /// The deadline and the caller's token are kept apart so only a deadline expiry becomes
    /// MaintenanceTimeout, while caller cancellation propagates. Error statuses do not throw here;
    /// they are returned for ReconcileRdpHostAsync to map.
    /// </summary>
    async Task<HttpResponseMessage> SendMaintenanceRequestAsync(
        HttpRequestMessage request, CancellationToken deadline, CancellationToken caller)
    {
        try { return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline)
                .ConfigureAwait(false); }
        catch (OperationCanceledException) when (!caller.IsCancellationRequested)
        { throw new RdpMaintenanceException("MaintenanceTimeout"); }
        catch (HttpRequestException exception)
        {
            // A TLS handshake failure gets its own key; every other request failure counts as the
            // network being unavailable.
            throw new RdpMaintenanceException(
                exception.HttpRequestError == HttpRequestError.SecureConnectionError
                    ? "MaintenanceTlsRejected" : "MaintenanceNetworkUnavailable", exception.StatusCode);
        }
    }

    /// <summary>
    /// Returns the string value only when the body is application/json of at most 256 bytes and its
    /// root object has exactly one property, with the requested name and a string value; otherwise
    /// it returns null. A slow body returns null after 1 second.
    /// </summary>
    static async Task<string?> ReadMaintenanceField(HttpContent content, string name,
        CancellationToken ct)
    {
        if (!string.Equals(content.Headers.ContentType?.MediaType, "application/json",
                StringComparison.OrdinalIgnoreCase) || content.Headers.ContentLength > 256)
            return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            await using var stream = await content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            var bytes = new byte[257];
            int length = 0;
            while (length < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(length), deadline.Token).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length > 256) return null;
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length), new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var properties = document.RootElement.EnumerateObject().GetEnumerator();
            if (!properties.MoveNext()) return null;
            var property = properties.Current;
            return property.NameEquals(name) && property.Value.ValueKind == JsonValueKind.String &&
                !properties.MoveNext() ? property.Value.GetString() : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is JsonException or IOException or HttpRequestException) { return null; }
    }

    /// <summary>
    /// None turns off both the failure diagnostic and DirectUnavailable mapping; Open and Peer
    /// choose the diagnostic event name.
    /// </summary>
    enum ManagedDirectRequestKind { None, Open, Peer }
}
