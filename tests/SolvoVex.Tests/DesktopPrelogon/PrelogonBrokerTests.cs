using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopPrelogon;

/// <summary>
/// The pre-logon service's broker adapter against the stand-in broker on HTTPS loopback (service
/// delegation requires a trusted HTTPS broker: the stand-in's certificate is trusted for the test).
/// </summary>
public sealed class PrelogonBrokerTests : IAsyncLifetime
{
    readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));
    WebApplication _app = null!;
    X509Certificate2 _certificate = null!;
    BrokerApiClient _client = null!;
    string _authority = "";

    public async Task InitializeAsync()
    {
        (_app, _authority) = await RdpExtensionTestKit.StartBrokerAsync();
        X509Certificate2? presented = null;
        using (var probe = new HttpClient(new SocketsHttpHandler { SslOptions = new SslClientAuthenticationOptions
               { RemoteCertificateValidationCallback = (_, certificate, _, _) => (presented = new X509Certificate2(certificate!)) is not null } }))
            await probe.GetAsync(_authority, _timeout.Token);
        _certificate = presented!;
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_certificate);
        _client = new BrokerApiClient(_authority);
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        await _app.DisposeAsync();
        _timeout.Dispose();
    }

    [Fact]
    public async Task PrelogonBroker_RegistersListsDecidesAndRenewsWithItsDelegation()
    {
        var ct = _timeout.Token;
        using var root = RSA.Create(3072);
        using var delegateKey = RSA.Create(3072);
        var state = await EnrolledStateAsync(root, delegateKey, ct);
        using var broker = new DotNetPrelogonBroker(state.Authority);

        var created = await broker.Register(state, delegateKey, ct);
        Assert.True(HostLocator.TryNormalize(created.HostLocator, out var locator));
        Assert.Equal(state.Locator, locator);
        var lease = new LeaseCredentials(created.LeaseId, created.LeaseToken);

        var asked = await _client.CreateOperatorRequestAsync(state.Locator, "operator", RemoteCapability.View | RemoteCapability.Control,
            "", null, ct, secureAttention: true, textInput: true);
        var request = Assert.Single(await broker.Requests(lease, ct));
        Assert.Equal(asked.RequestId, request.RequestId);
        var decision = await broker.Decide(lease, request, true, ct);
        Assert.Equal(RemoteRequestState.Approved, decision.State);
        var operatorView = await _client.GetOperatorDecisionAsync(new LeaseCredentials(asked.OperatorLeaseId, asked.OperatorLeaseToken),
            asked.RequestId, ct);
        Assert.Equal(RemoteRequestState.Approved, operatorView.State);
        Assert.True(operatorView.SecureAttention && operatorView.TextInput);

        var renewed = await broker.Renew(lease, ct);
        Assert.True(renewed.ExpiresUtc > DateTimeOffset.UtcNow);
        Assert.Empty(await broker.Requests(lease, ct));
    }

    [Fact]
    public async Task PrelogonBroker_RegistrationIsRefusedForACertificateTheBrokerDidNotEnroll()
    {
        var ct = _timeout.Token;
        using var root = RSA.Create(3072);
        using var delegateKey = RSA.Create(3072);
        using var otherDelegate = RSA.Create(3072);
        var state = await EnrolledStateAsync(root, delegateKey, ct);
        var other = Issue(root, otherDelegate, state.Locator, state.Authority);
        using var broker = new DotNetPrelogonBroker(state.Authority);
        await Assert.ThrowsAsync<HttpRequestException>(() => broker.Register(state with { Certificate = other }, otherDelegate, ct));
    }

    /// <summary>Enrols a new service delegation as DotNetPrelogonProvisioning does and returns its stored binding.</summary>
    async Task<DotNetPrelogonState> EnrolledStateAsync(RSA root, RSA delegateKey, CancellationToken ct)
    {
        HostLocator.TryNormalize(HostLocator.Create(), out var locator);
        var authority = _client.ServiceBrokerAuthority;
        var certificate = Issue(root, delegateKey, locator, authority);
        var challenge = await _client.CreateServiceDelegationChallengeAsync(locator, 1, 1, ct);
        var proof = HostServiceDelegationCrypto.SignChallenge(delegateKey, certificate, challenge.ChallengeId, challenge.ChallengeNonce,
            HostServiceDelegationPurpose.Registration);
        await _client.EnrollServiceDelegationAsync(new HostServiceLeaseRegistration(certificate, proof), ct);
        return new DotNetPrelogonState(1, "S-1-5-21-1-2-3-1001", locator, Convert.ToBase64String(root.ExportSubjectPublicKeyInfo()),
            authority, DotNetPrelogonState.KeyPrefix + Guid.NewGuid().ToString("N"), 1, 1, true,
            new UnattendedPasswordVerifier("", "", 100_000), certificate);
    }

    static HostServiceDelegationCertificate Issue(RSA root, RSA delegateKey, string locator, string authority)
    {
        var delegateSpki = Convert.ToBase64String(delegateKey.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return HostServiceDelegationCrypto.Issue(root, new(1, locator,
            HostServiceDelegationCrypto.PublicKeyFingerprint(Convert.ToBase64String(root.ExportSubjectPublicKeyInfo())),
            delegateSpki, HostServiceDelegationCrypto.PublicKeyFingerprint(delegateSpki), authority, 1, now, now, 0,
            HostServiceDelegationCrypto.AllowedCapabilities));
    }
}
