// Stand-in managed-transport routes of the broker, loopback only: the configuration, the direct
// rendezvous (managed-direct open, peer, commit, commit-status, abort) and the relay rendezvous
// (managed-relay open, peer, commit, commit-status, abort), over the sessions of BrokerState.
// Parties are told apart by their lease: the host's lease finds its session without the view
// grant, the operator's only with it. Direct paths are chosen from the carriers both ends proved
// with equal proofs, in the host's order. Only one kind of path commits per session: the first
// commit claims it, and the other kind is refused with 409 until that attempt is aborted.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

static class ManagedTransportRoutes
{
    const string Direct = "direct";
    const string Relay = "relay";
    static readonly TimeSpan OfferLifetime = TimeSpan.FromMinutes(5);

    sealed class Rendezvous
    {
        public Dictionary<string, (string Token, ManagedRelayParticipantRole Role)> Parties { get; } = new(StringComparer.Ordinal);
        public Dictionary<ManagedRelayParticipantRole, ManagedDirectOpenRequest> Offers { get; } = [];
        public ManagedDirectPathProof? Selected { get; set; }
        public string? Committed { get; set; }
        public HashSet<ManagedRelayParticipantRole> CommittedBy { get; } = [];
    }

    public static WebApplication MapManagedTransportRoutes(this WebApplication app, BrokerState state)
    {
        var relay = new ManagedRelayService();
        app.Lifetime.ApplicationStopping.Register(relay.Dispose);
        var gate = new object();
        var sessions = new Dictionary<string, Rendezvous>(StringComparer.Ordinal);

        // The host's lease passes the status check without a grant; the operator's needs the grant
        // it sent. Later calls without a grant are recognised by the lease remembered here.
        ManagedRelayParticipantRole? Authenticate(HttpRequest request, string sessionId, out Rendezvous rendezvous)
        {
            string leaseId = request.Headers["X-SolvoVex-Lease-Id"].ToString(), token = request.Headers["X-SolvoVex-Lease"].ToString();
            var probe = new DefaultHttpContext().Request;
            probe.Headers["X-SolvoVex-Lease-Id"] = leaseId;
            probe.Headers["X-SolvoVex-Lease"] = token;
            ManagedRelayParticipantRole? role =
                state.GetSessionStatus(probe, sessionId) is Ok<SessionInfo> ? ManagedRelayParticipantRole.Host
                : state.GetSessionStatus(request, sessionId) is Ok<SessionInfo> ? ManagedRelayParticipantRole.Operator
                : null;
            lock (gate)
            {
                if (!sessions.TryGetValue(sessionId, out rendezvous!)) sessions[sessionId] = rendezvous = new Rendezvous();
                if (role is { } known) rendezvous.Parties[leaseId] = (token, known);
                else if (rendezvous.Parties.TryGetValue(leaseId, out var party) && Same(token, party.Token)) role = party.Role;
            }
            return role;
        }

        ManagedDirectPeerInfo DirectPeer(Rendezvous rendezvous, ManagedRelayParticipantRole role)
        {
            rendezvous.Offers.TryGetValue(Other(role), out var peer);
            return new ManagedDirectPeerInfo(peer is not null, peer?.Candidates ?? [], peer?.KeyExchangePublicKey!, role,
                DateTimeOffset.UtcNow + OfferLifetime, rendezvous.Selected?.Carrier!, rendezvous.Selected?.Proof!,
                peer?.ProtocolVersion ?? 1, peer?.AuthVersion ?? 1, peer?.Handshake!);
        }

        IResult Commit(HttpRequest request, string sessionId, string kind)
        {
            if (Authenticate(request, sessionId, out var rendezvous) is not { } role) return Results.Unauthorized();
            lock (gate)
            {
                if (rendezvous.Committed is not null && rendezvous.Committed != kind) return Results.Conflict();
                rendezvous.Committed = kind;
                rendezvous.CommittedBy.Add(role);
            }
            // The commit answers with the session as its caller may see it.
            return state.GetSessionStatus(request, sessionId);
        }

        IResult CommitStatus(HttpRequest request, string sessionId, string kind)
        {
            if (Authenticate(request, sessionId, out var rendezvous) is null) return Results.Unauthorized();
            lock (gate) return Results.Ok(rendezvous.Committed == kind && rendezvous.CommittedBy.Count == 2);
        }

        IResult Abort(HttpRequest request, string sessionId, string kind)
        {
            if (Authenticate(request, sessionId, out var rendezvous) is not { } role) return Results.Unauthorized();
            lock (gate)
            {
                if (kind == Direct)
                {
                    rendezvous.Offers.Remove(role);
                    rendezvous.Selected = null;
                }
                // A commit both ends made stays; an unfinished one frees the session for the other kind.
                if (rendezvous.Committed == kind && rendezvous.CommittedBy.Count < 2)
                {
                    rendezvous.Committed = null;
                    rendezvous.CommittedBy.Clear();
                }
            }
            if (kind == Relay) relay.Remove(sessionId, role);
            return Results.Ok(true);
        }

        app.MapGet("api/managed-transport/configuration", (HttpRequest request) => Results.Ok(
            new ManagedTransportConfiguration(true, relay.DatagramEndpoint, [relay.DatagramEndpoint], [relay.DatagramEndpoint],
                [$"ws://{request.Host}/ws/managed-relay"])));

        app.MapPost("api/sessions/{id}/managed-direct/open", (HttpRequest request, string id, ManagedDirectOpenRequest body) =>
        {
            if (Authenticate(request, id, out var rendezvous) is not { } role) return Results.Unauthorized();
            lock (gate)
            {
                if (rendezvous.Offers.TryGetValue(role, out var previous) && previous.KeyExchangePublicKey != body.KeyExchangePublicKey)
                    rendezvous.Selected = null;
                rendezvous.Offers[role] = body with { Handshake = body.Handshake ?? previous?.Handshake! };
                if (rendezvous.Selected is null &&
                    rendezvous.Offers.TryGetValue(ManagedRelayParticipantRole.Host, out var host) &&
                    rendezvous.Offers.TryGetValue(ManagedRelayParticipantRole.Operator, out var @operator))
                    rendezvous.Selected = (host.ValidPaths ?? []).FirstOrDefault(path =>
                        (@operator.ValidPaths ?? []).Any(other => other.Carrier == path.Carrier && other.Proof == path.Proof));
                return Results.Ok(DirectPeer(rendezvous, role));
            }
        });
        app.MapGet("api/sessions/{id}/managed-direct/peer", (HttpRequest request, string id) =>
        {
            if (Authenticate(request, id, out var rendezvous) is not { } role) return Results.Unauthorized();
            lock (gate) return Results.Ok(DirectPeer(rendezvous, role));
        });
        app.MapPost("api/sessions/{id}/managed-direct/commit", (HttpRequest request, string id) => Commit(request, id, Direct));
        app.MapGet("api/sessions/{id}/managed-direct/commit-status", (HttpRequest request, string id) => CommitStatus(request, id, Direct));
        app.MapPost("api/sessions/{id}/managed-direct/abort", (HttpRequest request, string id) => Abort(request, id, Direct));

        app.MapPost("api/sessions/{id}/managed-relay/open", (HttpRequest request, string id, ManagedRelayOpenRequest body) =>
        {
            if (!Enum.IsDefined(body.Channel) || string.IsNullOrWhiteSpace(body.KeyExchangePublicKey)) return Results.BadRequest();
            if (Authenticate(request, id, out _) is not { } role) return Results.Unauthorized();
            var (own, peer) = relay.Open(id, body, role);
            var webSocket = $"ws://{request.Host}/ws/managed-relay/{own.IdText}";
            return Results.Ok(new ManagedRelayCredentials(relay.DatagramEndpoint, webSocket, own.IdText, own.KeyText, role,
                own.Channel, DateTimeOffset.UtcNow + OfferLifetime, peer?.PublicKey!, [relay.DatagramEndpoint], [webSocket],
                peer?.AuthVersion ?? 1, peer?.Handshake!));
        });
        app.MapGet("api/sessions/{id}/managed-relay/peer/{allocationId}", (HttpRequest request, string id, string allocationId) =>
            !relay.TryGetPeer(id, allocationId, request.Headers["X-SolvoVex-Relay-Key"], out var peer)
                ? Results.Unauthorized()
                : Results.Ok(new ManagedRelayPeerInfo(peer is not null, peer?.PublicKey!, DateTimeOffset.UtcNow + OfferLifetime,
                    peer?.AuthVersion ?? 1, peer?.Handshake!)));
        app.MapPost("api/sessions/{id}/managed-relay/commit", (HttpRequest request, string id) => Commit(request, id, Relay));
        app.MapGet("api/sessions/{id}/managed-relay/commit-status", (HttpRequest request, string id) => CommitStatus(request, id, Relay));
        app.MapPost("api/sessions/{id}/managed-relay/abort", (HttpRequest request, string id) => Abort(request, id, Relay));
        app.Map("ws/managed-relay/{allocationId}", (HttpContext context, string allocationId) =>
            relay.RunWebSocketAsync(context, allocationId));
        return app;
    }

    static ManagedRelayParticipantRole Other(ManagedRelayParticipantRole role) =>
        role == ManagedRelayParticipantRole.Host ? ManagedRelayParticipantRole.Operator : ManagedRelayParticipantRole.Host;

    static bool Same(string presented, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));
}
