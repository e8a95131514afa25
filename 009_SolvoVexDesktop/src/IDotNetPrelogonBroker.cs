/*
 * Defines a disposable broker for a pre-logon host. Register takes the prelogon state and an RSA
 * key and returns a lease response. Every other call takes LeaseCredentials, to list and decide
 * remote requests, renew, read a session's status, connect, stop or check a session, or release
 * the lease.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop
{
    internal interface IDotNetPrelogonBroker : System.IDisposable
    {
        Task<CreateHostLeaseResponse> Register(DotNetPrelogonState state, RSA key, CancellationToken ct);
        Task<IReadOnlyList<RemoteRequestInfo>> Requests(LeaseCredentials lease, CancellationToken ct);
        /// <summary>
        /// The approve flag chooses between approving and refusing the given request.
        /// </summary>
        Task<HostRequestDecision> Decide(LeaseCredentials lease, RemoteRequestInfo request, bool approve, CancellationToken ct);
        Task<LeaseRenewalResponse> Renew(LeaseCredentials lease, CancellationToken ct);
        Task<SessionInfo> Status(LeaseCredentials lease, string session, CancellationToken ct);
        Task<ManagedWanSession> Connect(LeaseCredentials lease, string session, RemoteCapability caps, ManagedTransportAuthenticationContext auth, CancellationToken ct);
        Task Release(LeaseCredentials lease, CancellationToken ct);
        Task Stop(LeaseCredentials lease, string session, CancellationToken ct);
        /// <summary>
        /// Connected answers with a bool for the named session, while Status returns the full
        /// SessionInfo.
        /// </summary>
        Task<bool> Connected(LeaseCredentials lease, string session, CancellationToken ct);
    }
}
