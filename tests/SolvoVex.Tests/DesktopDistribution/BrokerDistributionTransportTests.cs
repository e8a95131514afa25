/*
 * The operator's BrokerDistributionTransport runs against a host loop built from the desktop
 * classes. The test registers a lease under the host key's fingerprint, and the loop polls that
 * lease for requests. The loop approves a request only when its unattended envelope opens with the
 * RSA identity and its password matches the profile. For each approved session it serves a
 * DataSessionController over the managed channel. On the operator side, access is saved first, and
 * only then does a DistributionService run deliver a file.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests.DesktopDistribution;

/// <summary>
/// The operator side of a distribution through the stand-in broker, to a host made of the
/// desktop's classes as Form1 serves an auxiliary request: the lease with its key, the password
/// check of the unattended envelope, the managed channel and a DataSessionController on it.
/// </summary>
public sealed class BrokerDistributionTransportTests() : StandInBrokerTest(60)
{
    /// <summary>
    /// The host profile's password verifier is built from this value, and the wrong password tried
    /// later differs from it.
    /// </summary>
    const string Password = "Distribution-Access-2026";
    readonly string _folder = Directory.CreateTempSubdirectory("distribution-transport-").FullName;
    /// <summary>
    /// The host's key: its SPKI fingerprint registers the lease, and the same key opens the
    /// envelopes and authenticates the managed channel.
    /// </summary>
    readonly RSA _identity = RSA.Create(2048);

    /// <summary>
    /// An in-memory record store. Read ignores the byte limit and returns a copy of the last write,
    /// or null before any write.
    /// </summary>
    sealed class MemoryRecord : IProtectedRecordStore
    {
        byte[]? _data;
        public IDisposable Acquire() => new MemoryStream();
        public byte[] Read(int maximumBytes) => _data?.ToArray()!;
        public void Write(ReadOnlySpan<byte> plaintext) => _data = plaintext.ToArray();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _identity.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>Answers every request: approved only when the envelope opens with the profile's password.</summary>
    async Task HostAsync(LeaseCredentials lease, UnattendedAccessProfile profile, CancellationToken ct)
    {
        // Polls every 50 ms until cancelled. Task.Delay then throws, so the returned task ends
        // cancelled, and the test awaits it through ContinueWith.
        while (!ct.IsCancellationRequested)
        {
            foreach (var request in await _client.GetHostRequestsAsync(lease, ct))
            {
                // A request is accepted only if it carries an envelope that decrypts for this
                // locator, these capabilities and the current time, and whose password the profile
                // verifies.
                var accepted = request.UnattendedAuthentication is { } envelope
                    && UnattendedAccessCrypto.TryDecryptAuthentication(_identity, envelope, profile.FixedHostLocator!, request.RequestedCapabilities, DateTimeOffset.UtcNow, out var payload)
                    && UnattendedAccessProfileStore.VerifyPassword(profile, payload!.Password);
                // A decision is sent for a refused request as well, before the loop moves on.
                var decision = await _client.DecideAsync(lease, request.RequestId, accepted, request.RequestedCapabilities, ct);
                if (!accepted) continue;
                // The envelope is opened a second time to read the operator key commitment, which
                // the managed channel's host authentication needs.
                UnattendedAccessCrypto.TryDecryptAuthentication(_identity, request.UnattendedAuthentication!, profile.FixedHostLocator!, request.RequestedCapabilities, DateTimeOffset.UtcNow, out var opened);
                // Serving is not awaited, so polling goes on while a session is open.
                _ = ServeAsync(lease, decision.SessionId!, request.RequestedCapabilities, opened!.OperatorKeyCommitment!, ct);
            }
            await Task.Delay(50, ct);
        }
    }

    async Task ServeAsync(LeaseCredentials lease, string sessionId, RemoteCapability capabilities, string commitment, CancellationToken ct)
    {
        // The controller's data socket wraps the managed session's data transport, and both are
        // disposed when serving ends.
        await using var session = await ManagedWanSessionFactory.ConnectHostAsync(_client, lease, sessionId, capabilities, ct,
            authentication: ManagedTransportAuthenticationContext.ForHost(_identity, commitment));
        await using var controller = new DataSessionController(new BackgroundDataPanel(), new DataSocketClient(session!.DataTransport));
        try
        {
            await controller.ConnectAsync(new Uri(_broker.BaseAddress, $"ws/data/host/{sessionId}"), lease, capabilities, ct);
            await controller.WaitAsync(ct);
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    [Fact]
    public async Task Access_is_saved_only_with_the_hosts_password_and_a_run_delivers_its_file_to_the_host()
    {
        var ct = _timeout.Token;
        var spki = Convert.ToBase64String(_identity.ExportSubjectPublicKeyInfo());
        // The lease is registered with the key's fingerprint and its SPKI, so the broker can hand
        // operators the host key.
        var created = await _client.CreateHostLeaseAsync(UnattendedAccessCrypto.PublicKeyFingerprint(spki), new DirectTransportAdvertisement([]), null, ct, spki);
        var lease = new LeaseCredentials(created.LeaseId, created.LeaseToken);
        // The profile binds the host's locator to a verifier of Password, and HostAsync checks
        // envelopes against it.
        var profile = new UnattendedAccessProfile(true, created.HostLocator, UnattendedAccessCrypto.CreatePasswordVerifier(Password));
        using var hostLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var host = HostAsync(lease, profile, hostLifetime.Token);

        var credentials = new ViewerCredentialStore(new MemoryRecord());
        var transport = new BrokerDistributionTransport(credentials, false);
        var target = new DistributionTarget { Name = "A", Target = created.HostLocator, Broker = _broker.BaseAddress.ToString() };
        await transport.CheckAccessAsync(target, ct);
        // Without saved access nothing is sent; a wrong password is refused and not kept.
        await Assert.ThrowsAsync<AuthenticationException>(() => transport.SendAsync(target, new DistributionJob(), [], _ => { }, ct));
        // The wrong password is refused by the host and surfaces as an IOException or a subtype.
        await Assert.ThrowsAnyAsync<IOException>(() => transport.SaveCredentialAsync(target, "Wrong-Password-2026", ct));
        // The refused password left no saved locator behind.
        Assert.Empty(credentials.ListLocators());
        await transport.SaveCredentialAsync(target, Password, ct);
        // The saved credential records the host key's fingerprint under the normalised locator.
        Assert.Equal(UnattendedAccessCrypto.PublicKeyFingerprint(spki), credentials.Get(HostLocator.TryNormalize(created.HostLocator, out var locator) ? locator : "")!.HostKeyFingerprint);

        var file = Path.Combine(_folder, "setup.msi");
        File.WriteAllText(file, "installer");
        await using (var service = new DistributionService(transport, Path.Combine(_folder, "profile"), new MemoryRecord()))
        {
            var job = service.Save(new DistributionJob { Name = "Updates", Destination = Path.Combine(_folder, "out"), Targets = [target], Sources = [file] });
            await service.ActivateAsync(job, ct);
            // The run is due one second from now, so RunDueAsync starts it at once.
            await service.RunDueAsync(DateTimeOffset.UtcNow.AddSeconds(1), ct);
            var run = Assert.Single(service.Snapshot().Runs);
            // The single target result has the state "Erfolgreich" and an empty detail.
            Assert.Equal(("Erfolgreich", ""), (run.Results[0].State, run.Results[0].Detail));
        }
        // After the service is disposed, the installer is found in the job's destination folder.
        Assert.Equal("installer", File.ReadAllText(Path.Combine(_folder, "out", "setup.msi")));
        // Stops the host loop, and ContinueWith absorbs its cancellation.
        hostLifetime.Cancel();
        await host.ContinueWith(_ => { });
    }
}
