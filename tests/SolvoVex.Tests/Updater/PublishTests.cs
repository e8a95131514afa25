/*
 * Runs publishing against UpdaterServerHost. A release published through PublicationClient must be
 * served on the feed route byte for byte as its envelope, and its files under names that need URL
 * escaping. Requests signed with another key, replaying a begin's nonce, signing a hash other than
 * the body's, or uploading bytes that differ from the release's file hash must be refused. The
 * feed must still answer 404 afterwards.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using JetUpdater;

namespace SolvoVex.Tests;

public sealed class UpdaterPublishTests
{
    private const string Route = "api/update-publish/solvovex/stable/win-x64";
    private const string Feed = "api/updates/solvovex/stable/win-x64";

    [Fact]
    public async Task PublishedReleaseIsServedWithExactlyItsEnvelope()
    {
        await using var server = await UpdaterServerHost.StartAsync();
        // A file name with a space, '#' and '%' checks that paths survive URL escaping.
        var (folder, release) = UpdaterTestKit.ReleaseFolder(1, new Dictionary<string, string>
        {
            ["payload/client/app.txt"] = "one",
            ["payload/client/lib/a b#c%41.dll"] = "library",
        });
        var envelope = ReleaseSecurity.Sign(release, UpdaterTestKit.Key);

        using (var publisher = new PublicationClient(server.Trust, UpdaterTestKit.Key, server.Handler()))
            await publisher.PublishAsync(envelope, folder, CancellationToken.None);

        using var http = server.Client();
        Assert.Equal(envelope, await http.GetByteArrayAsync(Feed));
        // %20, %23 and %25 decode to the space, '#' and '%', so %2541 names the literal a
        // b#c%41.dll, not a doubly decoded 'A'.
        Assert.Equal("library", await http.GetStringAsync(Feed + "/1/files/payload/client/lib/a%20b%23c%2541.dll"));
    }

    [Theory]
    [InlineData("bad-signature", HttpStatusCode.Forbidden)]
    [InlineData("stale-nonce", HttpStatusCode.Forbidden)]
    [InlineData("body-not-signed-hash", HttpStatusCode.Forbidden)]
    [InlineData("file-hash-differs", HttpStatusCode.Conflict)]
    public async Task UnprovenPublishRequestIsRefused(string fault, HttpStatusCode expected)
    {
        await using var server = await UpdaterServerHost.StartAsync();
        var release = UpdaterTestKit.ReleaseFolder(1, new Dictionary<string, string> { ["payload/client/app.txt"] = "one" }).Release;
        var envelope = ReleaseSecurity.Sign(release, UpdaterTestKit.Key);
        var hash = Convert.ToHexString(SHA256.HashData(envelope));
        // Only the bad-signature case needs a second key; otherwise it stays null.
        using var other = fault == "bad-signature" ? RSA.Create(3072) : null;

        // body-not-signed-hash signs with the right key but over 64 zeros instead of the
        // envelope's hash.
        var status = fault switch
        {
            "bad-signature" => await server.SendSignedAsync(HttpMethod.Post, Route + "/begin", envelope, hash, other!),
            "body-not-signed-hash" => await server.SendSignedAsync(HttpMethod.Post, Route + "/begin", envelope, new string('0', 64), UpdaterTestKit.Key),
            _ => await SecondRequestAsync(server, fault, envelope, hash, release),
        };

        Assert.Equal(expected, status);
        using var http = server.Client();
        // No fault may leave a release on the feed.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(Feed)).StatusCode);
    }

    /// <summary>A good begin first, then a replay of its nonce or an upload of other bytes.</summary>
    private static async Task<HttpStatusCode> SecondRequestAsync(UpdaterServerHost server, string fault, byte[] envelope, string hash, Release release)
    {
        // A fresh nonce is fetched and used for the accepted begin.
        var nonce = await server.NonceAsync();
        Assert.Equal(HttpStatusCode.OK, await server.SendSignedAsync(HttpMethod.Post, Route + "/begin", envelope, hash, UpdaterTestKit.Key, nonce));
        // stale-nonce reuses that nonce for commit; otherwise the upload sends "two" under the
        // hash the release lists for "one", expected as Conflict.
        return fault == "stale-nonce"
            ? await server.SendSignedAsync(HttpMethod.Post, Route + "/commit", envelope, hash, UpdaterTestKit.Key, nonce)
            : await server.SendSignedAsync(HttpMethod.Put, Route + "/1/files/payload/client/app.txt", Encoding.UTF8.GetBytes("two"), release.Files[0].Sha256, UpdaterTestKit.Key);
    }
}
