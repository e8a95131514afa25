/*
 * Runs three flows: an account signs in, enrols a host with a signed device proof and finds it in
 * its company directory; a leased host publishes its entry, which only the matching access key can
 * read; and saved viewer connections persist and stay one per target. The token store and
 * protected record below keep their state in plain fields, so each test can check what was saved
 * or cleared. The first two tests use the broker, client and timeout from the base class.
 */
using System.Net;
using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests.DesktopAccount;

/// <summary>Company sign-in, the company and key-protected device directories, against the stand-in broker.</summary>
public sealed class DesktopAccountDirectoryTests() : StandInBrokerTest(30)
{

    /// <summary>The token store the Windows one stands for here (DPAPI does not run on this machine).</summary>
    sealed class MemoryTokens : IAccountTokenStore
    {
        /// <summary>
        /// Public so the sign-in test can assert that sign-out cleared it.
        /// </summary>
        public AccountTokens? Tokens;
        /// <summary>
        /// Hands back a disposable that guards nothing, so acquiring never waits or fails and the
        /// timeout goes unused.
        /// </summary>
        public Task<IDisposable> AcquireAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult<IDisposable>(new MemoryStream());
        public AccountTokens? Load() => Tokens;
        /// <summary>
        /// Save(null) is how sign-out empties the store; Load then returns null.
        /// </summary>
        public void Save(AccountTokens? tokens) => Tokens = tokens;
    }

    [Fact]
    public async Task Account_signs_in_reads_its_company_lists_an_enrolled_host_and_signs_out()
    {
        var ct = _timeout.Token;
        var tokens = new MemoryTokens();
        using var account = new AccountSessionClient(_broker.BaseAddress.ToString(), tokens);
        // A wrong password is tried first, and the refusal surfaces the broker's error code on the
        // exception.
        var refused = await Assert.ThrowsAsync<AccountLoginException>(() => account.Login(AccountStandIn.StandInEmail, "wrong", null, ct));
        Assert.Equal("invalid_grant", refused.Error);

        await account.Login(AccountStandIn.StandInEmail, AccountStandIn.StandInPassword, null, ct);
        // The account must belong to exactly one organization, and its Id scopes both the
        // enrolment and the directory query below.
        var company = Assert.Single((await account.Profile(ct)).Organizations);

        // Enrolment as the desktop's SendCompanyHostUpdateAsync makes it: a signed device proof.
        using var key = RSA.Create(2048);
        var locator = HostLocator.Create();
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var challenge = await _client.CreatePersistentDeviceRegistrationChallengeAsync(locator, ct);
        var proof = new PersistentDeviceLeaseProof(locator, spki, challenge.ChallengeId, challenge.ChallengeNonce,
            UnattendedAccessCrypto.SignDeviceRegistration(key, locator, spki, challenge.ChallengeId, challenge.ChallengeNonce));
        // Signature starts empty and is filled on the next line, because ManagementProof.Payload
        // is computed over the request and the signature cannot cover itself.
        var request = new ManagedHostRequest(company.Id, "enroll", proof, new DeviceDirectoryUpdate("Front desk", "PC-1", "1.0", [], null!), "");
        request = request with { Signature = Convert.ToBase64String(key.SignData(ManagementProof.Payload(request), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
        Assert.True(await account.Send<bool>(HttpMethod.Post, "api/management/hosts", request, true, ct));

        // The lowercase query "front" still finds the note "Front desk".
        var page = await account.SolvoVexDirectory(company.Id, new DeviceDirectoryQuery("front", 0, 100), ct);
        var entry = Assert.Single(page.Devices);
        Assert.Equal(("Front desk", "PC-1"), (entry.DeviceNote, entry.ComputerName));
        // The directory holds the normalized locator, so the expected value comes from
        // TryNormalize rather than from Create.
        HostLocator.TryNormalize(locator, out var raw);
        Assert.Equal(raw, entry.HostLocator);

        await account.Logout(ct);
        // Logout clears the saved tokens, and the next Profile call throws because no session is
        // left.
        Assert.Null(tokens.Tokens);
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.Profile(ct));
    }

    [Fact]
    public async Task Host_publishes_its_directory_entry_and_only_its_access_key_finds_it()
    {
        var ct = _timeout.Token;
        var lease = await _client.CreateHostLeaseAsync("host-fingerprint", new DirectTransportAdvertisement([]), ct);
        var accessKey = SecretValue.CreateToken();
        // The profile carries only a hash of the access key; queries must present the key itself.
        var profile = new UnattendedAccessProfile(true, lease.HostLocator, UnattendedAccessCrypto.CreatePasswordVerifier("Host-Password-1"),
            DeviceNote: "Lab", DirectoryReadKeyHash: AccountStandIn.ReadKeyHash(accessKey));
        await _client.UpdateDeviceDirectoryAsync(new LeaseCredentials(lease.LeaseId, lease.LeaseToken), DeviceDirectoryPublisher.Capture(profile), ct);

        var page = await _client.QueryServerDirectoryAsync(accessKey, new DeviceDirectoryQuery("", 0, 100), ct);
        var entry = Assert.Single(page.Devices);
        // ComputerName comes back as this machine's name, so Capture fills it in rather than the
        // profile.
        Assert.Equal(("Lab", Environment.MachineName, true), (entry.DeviceNote, entry.ComputerName, entry.Online));
        // A different valid key gets an empty page rather than an error.
        Assert.Empty((await _client.QueryServerDirectoryAsync(SecretValue.CreateToken(), new DeviceDirectoryQuery("", 0, 100), ct)).Devices);
        // A malformed key never leaves the client.
        await Assert.ThrowsAsync<InvalidDataException>(() => _client.QueryServerDirectoryAsync("short", new DeviceDirectoryQuery("", 0, 100), ct));
    }

    /// <summary>The protected record the DPAPI one stands for here.</summary>
    sealed class MemoryRecord : IProtectedRecordStore
    {
        byte[]? _data;
        public IDisposable Acquire() => new MemoryStream();
        /// <summary>
        /// Returns a copy, so a caller changing the array cannot change the stored record; before
        /// any write it returns null.
        /// </summary>
        public byte[] Read(int maximumBytes) => _data?.ToArray()!;
        public void Write(ReadOnlySpan<byte> plaintext) => _data = plaintext.ToArray();
    }

    [Fact]
    public void Saved_connections_round_trip_and_a_second_profile_cannot_take_a_saved_target()
    {
        var store = new MemoryRecord();
        var profiles = new ViewerProfiles(store);
        var office = profiles.Upsert(null, " Office ", "10.1.2.3");
        var home = profiles.Upsert(null, "Home", "10.1.2.4");
        // Saving a known target without an id updates that profile.
        Assert.Equal(office.ProfileId, profiles.Upsert(null, "Office 2", "10.1.2.3").ProfileId);
        // A second ViewerProfiles over the same store reads the saved list back, proving
        // persistence; Home comes before Office 2, not in insertion order.
        Assert.Equal(["Home", "Office 2"], new ViewerProfiles(store).List().Select(x => x.Name));
        // Pointing Home at Office's target is refused, so each target belongs to one profile.
        Assert.Throws<InvalidDataException>(() => profiles.Upsert(home.ProfileId, "Home", "10.1.2.3"));
        profiles.Remove(home.ProfileId);
        Assert.Single(profiles.List());
    }
}
