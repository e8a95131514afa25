/*
 * Wraps one broker API client for the pre-logon host. Registration signs a broker challenge with
 * the delegated key for the lease purpose, then trades the service certificate and that proof for
 * a host lease. Every other call passes the lease credentials straight through, and Dispose
 * releases the client.
 */
using SolvoVex.Client.Core;
using System.Security.Cryptography;

namespace SolvoVex.Desktop;

internal sealed class DotNetPrelogonBroker:IDotNetPrelogonBroker,IDisposable
{
    private readonly BrokerApiClient _broker;
    public DotNetPrelogonBroker(string authority)=>_broker=new(authority,false);
    public async Task<SolvoVex.Contracts.CreateHostLeaseResponse> Register(DotNetPrelogonState state,RSA key,CancellationToken ct)
    {
        // The challenge is bound to the stored state's locator and generation and to the lease
        // purpose, which the signature below also names.
        SolvoVex.Contracts.PersistentDeviceRegistrationChallengeResponse challenge=await _broker.CreateServiceDelegationChallengeAsync(
            state.Locator,(byte)SolvoVex.Contracts.HostServiceDelegationPurpose.Lease,state.Generation,ct).ConfigureAwait(false);
        SolvoVex.Contracts.HostServiceChallengeProof proof=SolvoVex.Contracts.HostServiceDelegationCrypto.SignChallenge(key,
            state.Certificate,challenge.ChallengeId,challenge.ChallengeNonce,SolvoVex.Contracts.HostServiceDelegationPurpose.Lease);
        // The lease is requested under the certificate's delegate key fingerprint, with the
        // certificate and signed proof as the registration.
        return await _broker.CreateServiceHostLeaseAsync(state.Certificate.Payload.DelegateKeyFingerprint,
            new SolvoVex.Contracts.HostServiceLeaseRegistration(state.Certificate,proof),ct).ConfigureAwait(false);
    }
    public Task<IReadOnlyList<SolvoVex.Contracts.RemoteRequestInfo>> Requests(LeaseCredentials lease,CancellationToken ct)
        => _broker.GetHostRequestsAsync(lease,ct);
    /// <summary>
    /// Secure attention and text input are granted only when approving and the request asked for
    /// them; requested capabilities pass unchanged either way.
    /// </summary>
    public Task<SolvoVex.Contracts.HostRequestDecision> Decide(LeaseCredentials lease,SolvoVex.Contracts.RemoteRequestInfo request,
        bool approve,CancellationToken ct)=>_broker.DecideAsync(lease,request.RequestId,approve,request.RequestedCapabilities,ct,false,
        approve&&request.SecureAttention,false,false,approve&&request.TextInput,false,false);
    public Task<SolvoVex.Contracts.LeaseRenewalResponse> Renew(LeaseCredentials lease,CancellationToken ct)=>_broker.RenewLeaseAsync(lease,ct);
    public Task<SolvoVex.Contracts.SessionInfo> Status(LeaseCredentials lease,string session,CancellationToken ct)
        =>_broker.GetSessionStatusAsync(lease,session,null,ct);
    /// <summary>
    /// A null result from the factory becomes an IOException, so callers never receive a null
    /// session.
    /// </summary>
    public async Task<ManagedWanSession> Connect(LeaseCredentials lease,string session,SolvoVex.Contracts.RemoteCapability caps,
        ManagedTransportAuthenticationContext auth,CancellationToken ct)
        => await ManagedWanSessionFactory.ConnectHostAsync(_broker,lease,session,caps,ct,
            ManagedWanTransportMode.PrelogonDirectTls,false,auth).ConfigureAwait(false)
            ?? throw new IOException("Prelogon authenticated transport unavailable.");
    public Task Release(LeaseCredentials lease,CancellationToken ct)=>_broker.ReleaseHostLeaseAsync(lease,ct);
    public Task Stop(LeaseCredentials lease,string session,CancellationToken ct)=>_broker.StopSessionAsync(lease,session,ct);
    public Task<bool> Connected(LeaseCredentials lease,string session,CancellationToken ct)
        =>_broker.GetManagedRelayCommitStatusAsync(lease,session,ct);
    public void Dispose()=>_broker.Dispose();
}
