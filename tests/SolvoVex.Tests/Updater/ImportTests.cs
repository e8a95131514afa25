/*
 * Tests RepositoryImport and ReleasePublication against repositories on disk. SourceRepository
 * signs one release and lays it out under the branch folder: its files, its envelope as
 * release.json, the same envelope as current.json, and trust.json at the root. Import must copy
 * all of this. It must fail without leaving branch data or a non-empty .import folder when a file,
 * the signer or the destination's trust disagree. It must also accept an already expired current
 * release, after which a second release can still be published.
 */
using System.Security.Cryptography;
using System.Text.Json;
using JetUpdater;

namespace SolvoVex.Tests;

public sealed class UpdaterImportTests
{
    private const string Branch = "solvovex/stable/win-x64";

    /// <summary>
    /// trust.json holds a JSON array, here of one entry, written with the release JSON options.
    /// </summary>
    private static void WriteTrust(string repository, UpdateTrust trust) =>
        File.WriteAllBytes(Path.Combine(repository, "trust.json"), JsonSerializer.SerializeToUtf8Bytes(new[] { trust }, ReleaseSecurity.Json));

    /// <summary>A repository holding one release, laid out as ReleasePublication commits it.</summary>
    private static (string Repository, byte[] Envelope) SourceRepository(DateTimeOffset? expires = null)
    {
        var (folder, release) = UpdaterTestKit.ReleaseFolder(1, new Dictionary<string, string> { ["payload/client/app.txt"] = "one" });
        // With an expiry given, the release is published two days before it.
        if (expires is { } end) release = release with { Published = end.AddDays(-2), Expires = end };
        var envelope = ReleaseSecurity.Sign(release, UpdaterTestKit.Key);
        var repository = UpdaterTestKit.TempDirectory();
        // For sequence 1 this is <repository>/solvovex/stable/win-x64/1.
        var final = Path.Combine(repository, Branch, "1");
        Directory.CreateDirectory(final);
        // The release's files move under the sequence folder as files, so payload/client/app.txt
        // resolves below it.
        Directory.Move(folder, Path.Combine(final, "files"));
        File.WriteAllBytes(Path.Combine(final, "release.json"), envelope);
        File.WriteAllBytes(Path.Combine(repository, Branch, "current.json"), envelope);
        WriteTrust(repository, UpdaterTestKit.Trust());
        return (repository, envelope);
    }

    [Fact]
    public async Task ImportMirrorsTheRepository()
    {
        var (source, envelope) = SourceRepository();
        var destination = UpdaterTestKit.TempDirectory();

        Assert.Equal(1, await RepositoryImport.ImportAsync(source, destination, CancellationToken.None));

        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(destination, Branch, "current.json")));
        // Trusts reads the destination's trust.json, which must hold exactly the source's single
        // entry.
        Assert.Equal([UpdaterTestKit.Trust()], new UpdateRepository(destination).Trusts());
        Assert.Equal("one", File.ReadAllText(Path.Combine(destination, Branch, "1", "files", "payload", "client", "app.txt")));
    }

    [Theory]
    [InlineData("tampered-file")]
    [InlineData("unknown-signer")]
    [InlineData("other-destination-trust")]
    public async Task ImportRefusesBeforeCopyingAnything(string fault)
    {
        var (source, _) = SourceRepository();
        var destination = UpdaterTestKit.TempDirectory();
        using var other = RSA.Create(3072);
        switch (fault)
        {
            // Changing the payload after signing makes it disagree with the size and hash in the
            // envelope.
            case "tampered-file": File.WriteAllText(Path.Combine(source, Branch, "1", "files", "payload", "client", "app.txt"), "two"); break;
            // The source now trusts another key, so the release's signer is unknown to it.
            case "unknown-signer": WriteTrust(source, UpdaterTestKit.Trust(key: other)); break;
            // The destination already trusts a key other than the one the source release was
            // signed with.
            default: WriteTrust(destination, UpdaterTestKit.Trust(key: other)); break;
        }

        await Assert.ThrowsAnyAsync<Exception>(() => RepositoryImport.ImportAsync(source, destination, CancellationToken.None));

        Assert.False(Directory.Exists(Path.Combine(destination, "solvovex")));
        // A .import folder may remain after a failure, but only empty.
        Assert.False(Directory.Exists(Path.Combine(destination, ".import")) && Directory.EnumerateFileSystemEntries(Path.Combine(destination, ".import")).Any());
    }

    [Fact]
    public async Task ExpiredCurrentReleaseBlocksNeitherImportNorTheNextPublish()
    {
        // The current release expired an hour ago.
        var (source, expired) = SourceRepository(expires: DateTimeOffset.UtcNow.AddHours(-1));
        var destination = UpdaterTestKit.TempDirectory();
        Assert.Equal(1, await RepositoryImport.ImportAsync(source, destination, CancellationToken.None));
        Assert.Equal(expired, File.ReadAllBytes(Path.Combine(destination, Branch, "current.json")));

        var (folder, next) = UpdaterTestKit.ReleaseFolder(2, new Dictionary<string, string> { ["payload/client/app.txt"] = "two" });
        var envelope = ReleaseSecurity.Sign(next, UpdaterTestKit.Key);
        var publication = new ReleasePublication(destination);
        // Begin lists the paths the destination lacks; sequence 2 changes app.txt, so it is the
        // one file to upload.
        Assert.Equal(["payload/client/app.txt"], publication.Begin(envelope, UpdaterTestKit.Trust()).Missing);
        await using (var content = File.OpenRead(Path.Combine(folder, "payload", "client", "app.txt")))
            await publication.UploadAsync(envelope, UpdaterTestKit.Trust(), "payload/client/app.txt", content, CancellationToken.None);
        publication.Commit(envelope, UpdaterTestKit.Trust());

        // Commit moves current.json to the new envelope even though the previous current release
        // had expired.
        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(destination, Branch, "current.json")));
    }
}
