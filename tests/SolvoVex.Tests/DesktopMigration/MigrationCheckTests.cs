using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JetUpdater;
using SolvoVex.Desktop;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

/// <summary>
/// The desktop's migration check (discover the signed notice at its broker, verify it against the
/// embedded trust anchor, confirm the target's readiness) against two https stand-in brokers.
/// </summary>
public sealed class DesktopMigrationCheckTests : IAsyncLifetime
{
    private X509Certificate2 _certificate = null!;
    private StandInBroker _from = null!, _to = null!;

    private static RSA DevelopmentKey([CallerFilePath] string source = "")
    {
        var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(Path.GetDirectoryName(source)!, "Data", "desktop-development-key.pem")));
        return key;
    }

    public async Task InitializeAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(Path.GetTempPath(), $"stand-in-{Guid.NewGuid():N}.pfx");
        File.WriteAllBytes(pfx, _certificate.Export(X509ContentType.Pkcs12, "test"));
        string[] https = ["--urls", "https://127.0.0.1:0", "--Kestrel:Certificates:Default:Path", pfx, "--Kestrel:Certificates:Default:Password", "test"];
        _from = await StandInBroker.StartAsync(https);
        _to = await StandInBroker.StartAsync(https);
    }

    public async Task DisposeAsync()
    {
        await _from.DisposeAsync();
        await _to.DisposeAsync();
        _certificate.Dispose();
    }

    /// <summary>The check's trust as the coordinator loads it: no installation record here, so the embedded anchor.</summary>
    private BrokerMigrationClient Client() => new(ClientMigrationCoordinator.LoadTrust()!, new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == _certificate.Thumbprint,
    });

    private byte[] Publish(string fromAuthority, DateTimeOffset published, bool targetReady = true)
    {
        using var key = DevelopmentKey();
        var envelope = BrokerMigrationSecurity.Sign(new BrokerMigrationV1(1, "solvovex", "stable", "win-x64", Guid.NewGuid(), 1,
            fromAuthority, _to.BaseAddress.ToString(), published, published.AddDays(30), 1), key);
        _from.Migration.Envelope = envelope;
        if (targetReady) _to.Migration.Envelope = envelope;
        return envelope;
    }

    [Fact]
    public async Task NoticeSignedWithTheDevelopmentKeyIsDiscoveredAndItsTargetIsReady()
    {
        var envelope = Publish(_from.BaseAddress.ToString(), DateTimeOffset.UtcNow.AddMinutes(-1));
        using var client = Client();

        var candidate = await client.DiscoverAsync(_from.BaseAddress.ToString(), 0, CancellationToken.None);

        Assert.NotNull(candidate);
        Assert.Equal(BrokerMigrationSecurity.EnvelopeHash(envelope), candidate.EnvelopeHash);
        Assert.Equal(_to.BaseAddress.ToString(), candidate.Migration.ToAuthority);
        await client.VerifyTargetAsync(candidate, CancellationToken.None);
    }

    [Fact]
    public async Task NoticeForAnotherAuthorityOrExpiredIsRefused()
    {
        using var client = Client();

        Publish("https://other-broker.example.test/", DateTimeOffset.UtcNow.AddMinutes(-1));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DiscoverAsync(_from.BaseAddress.ToString(), 0, CancellationToken.None));

        Publish(_from.BaseAddress.ToString(), DateTimeOffset.UtcNow.AddDays(-31));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DiscoverAsync(_from.BaseAddress.ToString(), 0, CancellationToken.None));
    }

    [Fact]
    public async Task UnreadyTargetIsRefused()
    {
        Publish(_from.BaseAddress.ToString(), DateTimeOffset.UtcNow.AddMinutes(-1), targetReady: false);
        using var client = Client();

        var candidate = await client.DiscoverAsync(_from.BaseAddress.ToString(), 0, CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyTargetAsync(candidate!, CancellationToken.None));
    }
}

/// <summary>"--migration-trust-probe HASH": 0 for the embedded anchor's SHA-256 (a valid anchor), 3 otherwise.</summary>
public sealed class DesktopMigrationTrustProbeTests
{
    [Fact]
    public void TrustProbeAcceptsOnlyTheEmbeddedAnchorsHash()
    {
        using var stream = typeof(ClientMigrationCoordinator).Assembly.GetManifestResourceStream(ClientMigrationCoordinator.TrustResource)!;
        var hash = Convert.ToHexString(SHA256.HashData(stream));

        Assert.True(ClientMigrationCoordinator.TryHandleStartup(["--migration-trust-probe", hash], out var exitCode));
        Assert.Equal(0, exitCode);
        Assert.True(ClientMigrationCoordinator.TryHandleStartup(["--migration-trust-probe", new string('0', 64)], out exitCode));
        Assert.Equal(3, exitCode);
    }
}
