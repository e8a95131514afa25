/*
 * Imitates the broker's host and operator flow in memory. A host lease registers a locator, an
 * operator request against that locator creates an operator lease and a pending request, and the
 * host polls its pending requests and decides on them. Approval creates a session with a view
 * grant, capabilities narrowed to what both sides allow, and a direct path for each party when the
 * host lease listed endpoints. The operator polls for that decision, and relay channels then open
 * per session. Every call proves its lease with the lease id and token headers, compared in fixed
 * time. Expiry is judged whenever a record is read, and records are removed only on release or
 * stop. Relay closes are awaited after the lock is released.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

/// <summary>
/// In-memory leases, requests and sessions behind one lock. Leases live five minutes from their
/// last renewal, requests wait 120 s for the host's decision, sessions last an hour unless stopped.
/// </summary>
sealed class BrokerState(WebSocketRelay relay)
{
    static readonly TimeSpan LeaseLifetime = TimeSpan.FromMinutes(5);
    static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(120);
    static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);
    const RemoteCapability DataCapabilities = RemoteCapability.Clipboard | RemoteCapability.File | RemoteCapability.Tunnel;

    readonly object _gate = new();
    readonly Dictionary<string, HostLease> _hostLeases = new(StringComparer.Ordinal);
    readonly Dictionary<string, HostLease> _hostsByLocator = new(StringComparer.Ordinal);
    readonly Dictionary<string, OperatorLease> _operatorLeases = new(StringComparer.Ordinal);
    readonly Dictionary<string, PendingRequest> _requests = new(StringComparer.Ordinal);
    readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// A fixed locator (a service host's, from its delegation certificate) takes over the locator
    /// from an earlier lease; otherwise the lease gets a new random locator.
    /// </summary>
    public IResult CreateHostLease(CreateHostLeaseRequest body, string? fixedLocator = null)
    {
        if (string.IsNullOrWhiteSpace(body.PublicKeyFingerprint)) return Results.BadRequest();
        lock (_gate)
        {
            string locator, raw;
            do
            {
                locator = fixedLocator ?? HostLocator.Create();
                HostLocator.TryNormalize(locator, out raw);
            } while (fixedLocator is null && _hostsByLocator.ContainsKey(raw));
            var lease = new HostLease(NewId(), NewToken(), DateTimeOffset.UtcNow + LeaseLifetime, locator)
            {
                PublicKeySpki = body.PersistentDevice?.PublicKeySpki ?? body.TemporaryHostPublicKeySpki,
                CertificateFingerprint = body.PublicKeyFingerprint,
                DirectEndpoints = body.DirectTransport?.Endpoints is { Count: > 0 } endpoints ? [.. endpoints] : null
            };
            _hostLeases[lease.Id] = lease;
            _hostsByLocator[raw] = lease;
            return Results.Ok(new CreateHostLeaseResponse(lease.Id, locator, lease.Token, lease.ExpiresUtc));
        }
    }

    /// <summary>
    /// An unattended challenge for the host's key, valid one minute; 404 for a host that gave no key.
    /// The stand-in does not remember the nonce: the host checks the envelope's binding itself.
    /// </summary>
    public IResult CreateUnattendedChallenge(UnattendedAuthenticationChallengeRequest body)
    {
        if (!HostLocator.TryNormalize(body.HostLocator, out var raw)) return Results.BadRequest();
        lock (_gate)
        {
            if (!_hostsByLocator.TryGetValue(raw, out var host) || host.ExpiresUtc <= DateTimeOffset.UtcNow || host.PublicKeySpki is not { } spki)
                return Results.NotFound();
            return Results.Ok(new UnattendedAuthenticationChallengeResponse(NewId(), NewToken(), spki,
                UnattendedAccessCrypto.PublicKeyFingerprint(spki), DateTimeOffset.UtcNow.AddMinutes(1)));
        }
    }

    public IResult RenewLease(HttpRequest request)
    {
        lock (_gate)
        {
            Lease? lease = Authenticate(request, _hostLeases) ?? (Lease?)Authenticate(request, _operatorLeases);
            if (lease is null) return Results.Unauthorized();
            lease.ExpiresUtc = DateTimeOffset.UtcNow + LeaseLifetime;
            return Results.Ok(new LeaseRenewalResponse(lease.ExpiresUtc));
        }
    }

    public IResult ReleaseHostLease(HttpRequest request)
    {
        lock (_gate)
        {
            if (Authenticate(request, _hostLeases) is not { } lease) return Results.Unauthorized();
            _hostLeases.Remove(lease.Id);
            HostLocator.TryNormalize(lease.Locator, out var raw);
            _hostsByLocator.Remove(raw);
            foreach (var pending in _requests.Values.Where(x => x.HostLeaseId == lease.Id && x.State == RemoteRequestState.Pending))
                pending.State = RemoteRequestState.Expired;
            EndSessions(session => session.HostLeaseId == lease.Id);
            return Results.Ok(true);
        }
    }

    public IResult ReleaseOperatorLease(HttpRequest request)
    {
        lock (_gate)
        {
            if (Authenticate(request, _operatorLeases) is not { } lease) return Results.Unauthorized();
            _operatorLeases.Remove(lease.Id);
            _requests.Remove(lease.RequestId);
            EndSessions(session => session.OperatorLeaseId == lease.Id);
            return Results.Ok(true);
        }
    }

    public IResult CreateOperatorRequest(CreateOperatorRequest body)
    {
        if (string.IsNullOrWhiteSpace(body.OperatorFingerprint) ||
            !HostLocator.TryNormalize(body.HostLocator, out var raw))
            return Results.BadRequest();
        lock (_gate)
        {
            if (!_hostsByLocator.TryGetValue(raw, out var host) || host.ExpiresUtc <= DateTimeOffset.UtcNow)
                return Results.NotFound();
            var now = DateTimeOffset.UtcNow;
            var info = new RemoteRequestInfo(NewId(), now + RequestLifetime, body.OperatorFingerprint,
                body.RequestedCapabilities, body.DirectDiscoveryProof, body.UnattendedAuthentication,
                body.DisplaySwitch, body.SecureAttention, body.Jrs5Video, body.SecureDesktopBridge,
                body.TextInput, body.ScreenSettings, body.Jrs5Resize);
            var lease = new OperatorLease(NewId(), NewToken(), now + LeaseLifetime, info.RequestId);
            _operatorLeases[lease.Id] = lease;
            _requests[info.RequestId] = new PendingRequest(info, host.Id, lease.Id);
            return Results.Ok(new CreateOperatorRequestResponse(info.RequestId, lease.Id, lease.Token,
                info.ExpiresUtc, lease.ExpiresUtc));
        }
    }

    public IResult GetOperatorDecision(HttpRequest request, string requestId)
    {
        lock (_gate)
        {
            if (Authenticate(request, _operatorLeases) is not { } lease) return Results.Unauthorized();
            if (lease.RequestId != requestId || !_requests.TryGetValue(requestId, out var pending))
                return Results.NotFound();
            var state = CurrentState(pending);
            if (state == RemoteRequestState.Approved && !_sessions.ContainsKey(pending.Session!.Id))
                state = RemoteRequestState.Revoked;
            if (state != RemoteRequestState.Approved || pending.Session is not { } session)
                return Results.Ok(new RequestDecision(state, null!, null!, pending.Info.ExpiresUtc));
            return Results.Ok(new RequestDecision(RemoteRequestState.Approved, session.Id, session.ViewGrant,
                session.ExpiresUtc, session.Capabilities, session.OperatorDirect, session.Decision.DisplaySwitch,
                session.Decision.SecureAttention, session.Decision.Jrs5Video,
                session.Decision.SecureDesktopBridge, session.Decision.TextInput,
                session.Decision.ScreenSettings, session.Decision.Jrs5Resize));
        }
    }

    public IResult GetHostRequests(HttpRequest request)
    {
        lock (_gate)
        {
            if (Authenticate(request, _hostLeases) is not { } lease) return Results.Unauthorized();
            return Results.Ok(_requests.Values
                .Where(x => x.HostLeaseId == lease.Id && CurrentState(x) == RemoteRequestState.Pending)
                .Select(x => x.Info).ToArray());
        }
    }

    public IResult Decide(HttpRequest request, string requestId, HostDecisionRequest body)
    {
        lock (_gate)
        {
            if (Authenticate(request, _hostLeases) is not { } lease) return Results.Unauthorized();
            if (!_requests.TryGetValue(requestId, out var pending) || pending.HostLeaseId != lease.Id)
                return Results.NotFound();
            if (CurrentState(pending) != RemoteRequestState.Pending) return Results.Conflict();
            var info = pending.Info;
            if (!body.Approve)
            {
                pending.State = RemoteRequestState.Denied;
                return Results.Ok(new HostRequestDecision(RemoteRequestState.Denied, null!, info.ExpiresUtc));
            }
            // The host can only narrow what the operator asked for.
            var decision = new HostDecisionRequest(true, body.ApprovedCapabilities & info.RequestedCapabilities,
                body.DisplaySwitch && info.DisplaySwitch, body.SecureAttention && info.SecureAttention,
                body.Jrs5Video && info.Jrs5Video, body.SecureDesktopBridge && info.SecureDesktopBridge,
                body.TextInput && info.TextInput, body.ScreenSettings && info.ScreenSettings,
                body.Jrs5Resize && info.Jrs5Resize);
            // A lease that advertised a direct listener gives both parties its direct path, with one
            // session token the host's listener admits and the operator presents.
            var directToken = NewToken();
            var session = new Session(NewId(), NewToken(), lease.Id, pending.OperatorLeaseId,
                DateTimeOffset.UtcNow + SessionLifetime, decision)
            {
                HostDirect = DirectSession(lease, directToken, DirectChannelRole.Acceptor),
                OperatorDirect = DirectSession(lease, directToken, DirectChannelRole.Connector)
            };
            _sessions[session.Id] = session;
            pending.State = RemoteRequestState.Approved;
            pending.Session = session;
            return Results.Ok(new HostRequestDecision(RemoteRequestState.Approved, session.Id, session.ExpiresUtc,
                session.Capabilities, session.HostDirect, decision.DisplaySwitch, decision.SecureAttention, decision.Jrs5Video,
                decision.SecureDesktopBridge, decision.TextInput, decision.ScreenSettings, decision.Jrs5Resize));
        }
    }

    public IResult GetSessionStatus(HttpRequest request, string sessionId)
    {
        lock (_gate)
        {
            var session = FindSession(request, sessionId, out var failure);
            return session is null ? failure! : Results.Ok(Info(session));
        }
    }

    public async Task<IResult> StopSessionAsync(HttpRequest request, string sessionId)
    {
        lock (_gate)
        {
            var session = FindSession(request, sessionId, out var failure);
            if (session is null) return failure!;
            _sessions.Remove(session.Id);
        }
        await relay.CloseAsync(sessionId, null, "session stopped").ConfigureAwait(false);
        return Results.Ok(true);
    }

    /// <summary>
    /// The operator commits the session to its direct path with the session's view grant and
    /// direct session token; any other pair, or a session without a direct path, is refused.
    /// </summary>
    public IResult CommitDirect(HttpRequest request, string sessionId, DirectTransportCommit body)
    {
        lock (_gate)
        {
            if (Authenticate(request, _operatorLeases) is not { } lease) return Results.Unauthorized();
            if (!_sessions.TryGetValue(sessionId, out var session) || session.ExpiresUtc <= DateTimeOffset.UtcNow ||
                session.OperatorLeaseId != lease.Id)
                return Results.NotFound();
            if (session.OperatorDirect is not { } direct || !Same(body.ViewGrant ?? "", session.ViewGrant) ||
                !Same(body.SessionToken ?? "", direct.SessionToken))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Ok(Info(session));
        }
    }

    public async Task<IResult> RevokeAsync(HttpRequest request, string sessionId, string channel)
    {
        SessionInfo info;
        lock (_gate)
        {
            var session = FindSession(request, sessionId, out var failure);
            if (session is null) return failure!;
            session.Capabilities &= channel == "control" ? ~RemoteCapability.Control : ~DataCapabilities;
            info = Info(session);
        }
        await relay.CloseAsync(sessionId, channel, channel + " revoked").ConfigureAwait(false);
        return Results.Ok(info);
    }

    /// <summary>
    /// Opens one end of ws/{view|control|data}/{host|operator}/{sessionId}. The host end
    /// authenticates with the host lease, the operator end with the operator lease, and the
    /// operator's view end also with the view grant. The channel needs its capability.
    /// </summary>
    public async Task RelayAsync(HttpContext context, string channel, string role, string sessionId)
    {
        if (channel is not ("view" or "control" or "data") || role is not ("host" or "operator") ||
            !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        bool host = role == "host";
        lock (_gate)
        {
            var status = StatusCodes.Status200OK;
            if (!_sessions.TryGetValue(sessionId, out var session) || session.ExpiresUtc <= DateTimeOffset.UtcNow)
                status = StatusCodes.Status404NotFound;
            else if (!(host ? Authenticate(context.Request, _hostLeases)?.Id == session.HostLeaseId
                         : Authenticate(context.Request, _operatorLeases)?.Id == session.OperatorLeaseId))
                status = StatusCodes.Status401Unauthorized;
            else if (!host && channel == "view" && !GrantMatches(context.Request, session))
                status = StatusCodes.Status403Forbidden;
            else if ((session.Capabilities & channel switch
                     {
                         "view" => RemoteCapability.View,
                         "control" => RemoteCapability.Control,
                         _ => DataCapabilities
                     }) == RemoteCapability.None)
                status = StatusCodes.Status403Forbidden;
            if (status != StatusCodes.Status200OK)
            {
                context.Response.StatusCode = status;
                return;
            }
        }
        await relay.RunAsync(context, sessionId, channel, host).ConfigureAwait(false);
    }

    /// <summary>
    /// Either party's lease finds the session. The operator must also present the view grant; the
    /// host may leave it out, but a grant that is sent must match.
    /// </summary>
    Session? FindSession(HttpRequest request, string sessionId, out IResult? failure)
    {
        failure = null;
        var hostLease = Authenticate(request, _hostLeases);
        var operatorLease = hostLease is null ? Authenticate(request, _operatorLeases) : null;
        if (hostLease is null && operatorLease is null)
        {
            failure = Results.Unauthorized();
            return null;
        }
        if (!_sessions.TryGetValue(sessionId, out var session) || session.ExpiresUtc <= DateTimeOffset.UtcNow ||
            hostLease is not null && session.HostLeaseId != hostLease.Id ||
            operatorLease is not null && session.OperatorLeaseId != operatorLease.Id)
        {
            failure = Results.NotFound();
            return null;
        }
        var grantSent = !string.IsNullOrWhiteSpace(request.Headers["X-SolvoVex-View-Grant"]);
        if ((operatorLease is not null || grantSent) && !GrantMatches(request, session))
        {
            failure = Results.StatusCode(StatusCodes.Status403Forbidden);
            return null;
        }
        return session;
    }

    void EndSessions(Func<Session, bool> match)
    {
        foreach (var session in _sessions.Values.Where(match).ToArray())
        {
            _sessions.Remove(session.Id);
            _ = relay.CloseAsync(session.Id, null, "lease released");
        }
    }

    /// <summary>The host lease's locator (normalized) when the request carries a live host lease.</summary>
    public string? HostLocatorOf(HttpRequest request)
    {
        lock (_gate)
            return Authenticate(request, _hostLeases) is { } lease && HostLocator.TryNormalize(lease.Locator, out var raw) ? raw : null;
    }

    /// <summary>A host is online while its lease for the locator lives.</summary>
    public bool IsOnline(string rawLocator)
    {
        lock (_gate)
            return _hostsByLocator.TryGetValue(rawLocator, out var lease) && _hostLeases.ContainsKey(lease.Id) && lease.ExpiresUtc > DateTimeOffset.UtcNow;
    }

    static RemoteRequestState CurrentState(PendingRequest request) =>
        request.State == RemoteRequestState.Pending && request.Info.ExpiresUtc <= DateTimeOffset.UtcNow
            ? RemoteRequestState.Expired
            : request.State;

    static SessionInfo Info(Session session) => new(session.Id, session.ExpiresUtc, session.Capabilities);

    static bool GrantMatches(HttpRequest request, Session session) =>
        Same(request.Headers["X-SolvoVex-View-Grant"].ToString(), session.ViewGrant);

    static T? Authenticate<T>(HttpRequest request, Dictionary<string, T> leases) where T : Lease =>
        leases.TryGetValue(request.Headers["X-SolvoVex-Lease-Id"].ToString(), out var lease) &&
        Same(request.Headers["X-SolvoVex-Lease"].ToString(), lease.Token) &&
        lease.ExpiresUtc > DateTimeOffset.UtcNow
            ? lease
            : null;

    static bool Same(string presented, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));

    static string NewId() => Guid.NewGuid().ToString("N");

    static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The lease's endpoints and certificate fingerprint with the session token; the challenge and
    /// the key pair (P-384, PKCS#8, SHA-384 of its SubjectPublicKeyInfo) are fresh for each party.
    /// </summary>
    static DirectTransportSession? DirectSession(HostLease lease, string token, DirectChannelRole role)
    {
        if (lease.DirectEndpoints is not { } endpoints) return null;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        return new DirectTransportSession(endpoints, lease.CertificateFingerprint, token,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            Convert.ToHexString(SHA384.HashData(key.ExportSubjectPublicKeyInfo())),
            Convert.ToBase64String(key.ExportPkcs8PrivateKey()), role);
    }

    abstract class Lease(string id, string token, DateTimeOffset expiresUtc)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public DateTimeOffset ExpiresUtc { get; set; } = expiresUtc;
    }

    sealed class HostLease(string id, string token, DateTimeOffset expiresUtc, string locator)
        : Lease(id, token, expiresUtc)
    {
        public string Locator { get; } = locator;
        public string? PublicKeySpki { get; init; }
        public string CertificateFingerprint { get; init; } = "";
        public string[]? DirectEndpoints { get; init; }
    }

    sealed class OperatorLease(string id, string token, DateTimeOffset expiresUtc, string requestId)
        : Lease(id, token, expiresUtc)
    {
        public string RequestId { get; } = requestId;
    }

    sealed class PendingRequest(RemoteRequestInfo info, string hostLeaseId, string operatorLeaseId)
    {
        public RemoteRequestInfo Info { get; } = info;
        public string HostLeaseId { get; } = hostLeaseId;
        public string OperatorLeaseId { get; } = operatorLeaseId;
        public RemoteRequestState State { get; set; }
        public Session? Session { get; set; }
    }

    sealed class Session(string id, string viewGrant, string hostLeaseId, string operatorLeaseId,
        DateTimeOffset expiresUtc, HostDecisionRequest decision)
    {
        public string Id { get; } = id;
        public string ViewGrant { get; } = viewGrant;
        public string HostLeaseId { get; } = hostLeaseId;
        public string OperatorLeaseId { get; } = operatorLeaseId;
        public DateTimeOffset ExpiresUtc { get; } = expiresUtc;
        public HostDecisionRequest Decision { get; } = decision;
        public RemoteCapability Capabilities { get; set; } = decision.ApprovedCapabilities;
        public DirectTransportSession? HostDirect { get; init; }
        public DirectTransportSession? OperatorDirect { get; init; }
    }
}
