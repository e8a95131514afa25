using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopPrelogon;

/// <summary>
/// The stand-in broker on HTTPS loopback with its certificate trusted for the tests (service
/// delegation requires a trusted HTTPS broker).
/// </summary>
public sealed class TrustedStandInBroker : IAsyncLifetime
{
    WebApplication _app = null!;
    X509Certificate2 _certificate = null!;
    internal string Authority { get; private set; } = "";

    public async Task InitializeAsync()
    {
        (_app, Authority) = await RdpExtensionTestKit.StartBrokerAsync();
        X509Certificate2? presented = null;
        using (var probe = new HttpClient(new SocketsHttpHandler { SslOptions = new SslClientAuthenticationOptions
               { RemoteCertificateValidationCallback = (_, certificate, _, _) => (presented = new X509Certificate2(certificate!)) is not null } }))
            await probe.GetAsync(Authority);
        _certificate = presented!;
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }
        // The platform rereads the user's root store only every few seconds.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            using var client = new BrokerApiClient(Authority);
            try { await client.GetManagedTransportConfigurationAsync(CancellationToken.None); break; }
            catch (HttpRequestException) { await Task.Delay(200); }
        }
    }

    /// <summary>
    /// Runs a self-contained test body again when the platform briefly refuses the certificate:
    /// the user's root store is shared with other test runs on the machine, and the platform
    /// rereads it when they change it.
    /// </summary>
    internal static async Task RunAsync(Func<Task> body)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { await body(); return; }
            catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException && attempt < 5)
            {
                await Task.Delay(1000);
            }
        }
    }

    public async Task DisposeAsync()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        await _app.DisposeAsync();
    }
}

/// <summary>
/// The pre-logon service's broker adapter against the stand-in broker.
/// </summary>
public sealed class PrelogonBrokerTests(TrustedStandInBroker standIn) : IClassFixture<TrustedStandInBroker>, IDisposable
{
    readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));
    readonly BrokerApiClient _client = new(standIn.Authority);

    public void Dispose()
    {
        _client.Dispose();
        _timeout.Dispose();
    }

    [Fact]
    public Task PrelogonBroker_RegistersListsDecidesAndRenewsWithItsDelegation() => TrustedStandInBroker.RunAsync(async () =>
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
    });

    [Fact]
    public Task PrelogonBroker_RegistrationIsRefusedForACertificateTheBrokerDidNotEnroll() => TrustedStandInBroker.RunAsync(async () =>
    {
        var ct = _timeout.Token;
        using var root = RSA.Create(3072);
        using var delegateKey = RSA.Create(3072);
        using var otherDelegate = RSA.Create(3072);
        var state = await EnrolledStateAsync(root, delegateKey, ct);
        var other = Issue(root, otherDelegate, state.Locator, state.Authority);
        using var broker = new DotNetPrelogonBroker(state.Authority);
        await Assert.ThrowsAsync<HttpRequestException>(() => broker.Register(state with { Certificate = other }, otherDelegate, ct));
    });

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
