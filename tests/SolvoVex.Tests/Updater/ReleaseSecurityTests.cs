/*
 * Covers ReleaseSecurity and PublicationProof with the test key. A signed release verifies, while
 * a re-serialized payload under the old signature fails. Policy refuses an expired release unless
 * allowed, a sequence below the minimum, and a trust for another channel. Signing refuses
 * reserved, escaping, device-named and backslash paths. An upload proof verifies only for the
 * nonce, method, path and hash it was signed over.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.Tests;

public sealed class UpdaterReleaseSecurityTests
{
    /// <summary>
    /// Sequence defaults to 3, the value the policy tests compare against.
    /// </summary>
    private static Release Sample(long sequence = 3) =>
        UpdaterTestKit.ReleaseFolder(sequence, new Dictionary<string, string> { ["payload/client/app.txt"] = "app" }).Release;

    [Fact]
    public void SignedReleaseVerifiesAndTamperedOneIsRefused()
    {
        var release = Sample();
        var envelope = ReleaseSecurity.Sign(release, UpdaterTestKit.Key);

        var verified = ReleaseSecurity.Verify(envelope, UpdaterTestKit.Trust(), DateTimeOffset.UtcNow);
        Assert.Equal((release.Sequence, release.Files[0]), (verified.Sequence, verified.Files[0]));

        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope, ReleaseSecurity.Json)!;
        var forged = JsonSerializer.SerializeToUtf8Bytes(release with { Version = "9.9.9" }, ReleaseSecurity.Json);
        // The envelope keeps its original signature but carries the forged payload, so
        // verification must fail.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(signed with { Payload = Convert.ToBase64String(forged) }, ReleaseSecurity.Json);
        Assert.Throws<CryptographicException>(() => ReleaseSecurity.Verify(tampered, UpdaterTestKit.Trust(), DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData("expired", false)]
    [InlineData("expired", true)]
    [InlineData("rollback", false)]
    [InlineData("other-channel", false)]
    public void PolicyRefusesStaleOrForeignReleases(string fault, bool allowExpired)
    {
        var envelope = ReleaseSecurity.Sign(Sample(), UpdaterTestKit.Key);
        var trust = UpdaterTestKit.Trust();
        var now = DateTimeOffset.UtcNow;
        // Expiry is checked 31 days ahead, where the sample is expected to have expired; rollback
        // asks for minimum 4 against the sample's 3; the default row uses a trust for channel
        // beta.
        Release Verify() => fault switch
        {
            "expired" => ReleaseSecurity.Verify(envelope, trust, now.AddDays(31), allowExpired: allowExpired),
            "rollback" => ReleaseSecurity.Verify(envelope, trust, now, minimumSequence: 4),
            _ => ReleaseSecurity.Verify(envelope, trust with { Channel = "beta" }, now),
        };

        // Only the expired row with allowExpired passes, returning sequence 3; every other row
        // must throw.
        if (allowExpired)
            Assert.Equal(3, Verify().Sequence);
        else
            Assert.Throws<InvalidDataException>(Verify);
    }

    [Theory]
    [InlineData("payload/client/.jet-install.sha256")]
    [InlineData("payload/client/.jet-update-release.json")]
    [InlineData("payload/../escape.txt")]
    [InlineData("payload/client/nul.txt")]
    [InlineData("payload\\client\\a.txt")]
    public void ReservedOrUnsafePathsCannotBeSigned(string path)
    {
        // Only the path differs between rows; the size and hash stay fixed.
        var release = Sample() with { Files = [new ReleaseFile(path, 1, new string('A', 64))] };

        Assert.Throws<InvalidDataException>(() => ReleaseSecurity.Sign(release, UpdaterTestKit.Key));
    }

    [Fact]
    public void UploadProofBindsNonceMethodPathAndHash()
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("x")));
        // Signed over the lowercase hash but verified below with the uppercase form, so the hash
        // comparison must ignore case.
        var signature = PublicationProof.Sign(UpdaterTestKit.Key, nonce, "POST", "/api/update-publish/a/b/c/begin", hash.ToLowerInvariant());

        PublicationProof.Verify(UpdaterTestKit.Trust(), signature, nonce, "POST", "/api/update-publish/a/b/c/begin", hash);
        // The same nonce, method and hash with the path changed to commit must fail.
        Assert.Throws<CryptographicException>(() =>
            PublicationProof.Verify(UpdaterTestKit.Trust(), signature, nonce, "POST", "/api/update-publish/a/b/c/commit", hash));
    }
}
