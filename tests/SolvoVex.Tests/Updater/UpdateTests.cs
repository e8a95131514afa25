/*
 * Exercises the updater end to end against an in-process HTTPS server, then the directory
 * transaction on its own. The main test publishes release 1 through PublicationClient and installs
 * it with the update command. It then publishes release 2 through the publish command and updates
 * again, checking which files are replaced, removed and kept. Prepared builds a transaction ready
 * to activate. The rollback test drives it with a failing health check, and the recovery theory
 * finishes it after faking a crash between the two directory moves.
 */
using System.Text.Json;
using JetUpdater;
using JetUpdater.Cli;

namespace SolvoVex.Tests;

public sealed class UpdaterUpdateTests
{
    [Fact]
    public async Task UpdaterInstallsPublishedReleasesAndKeepsUserFiles()
    {
        await using var server = await UpdaterServerHost.StartAsync();
        // Files under payload/client show up at the install root after updating, so app.txt is
        // read from install directly; old.txt exists only in this first release, so the second
        // update must delete it.
        var (first, release) = UpdaterTestKit.ReleaseFolder(1, new Dictionary<string, string>
        {
            ["payload/client/app.txt"] = "one",
            ["payload/client/old.txt"] = "old",
        });
        // The signed envelope bytes are kept so the test can check that the install stores them
        // unchanged.
        var envelope = ReleaseSecurity.Sign(release, UpdaterTestKit.Key);
        using (var publisher = new PublicationClient(server.Trust, UpdaterTestKit.Key, server.Handler()))
            await publisher.PublishAsync(envelope, first, CancellationToken.None);
        var install = Path.Combine(UpdaterTestKit.TempDirectory(), "App");
        Directory.CreateDirectory(install);
        // user.cfg belongs to no release, so both updates must leave it untouched.
        File.WriteAllText(Path.Combine(install, "user.cfg"), "mine");
        // Updater settings sit in a sibling folder named after the install plus .update;
        // installRoot must match the --install argument, and trust is the same record the server's
        // trust.json holds.
        Directory.CreateDirectory(install + ".update");
        File.WriteAllBytes(Path.Combine(install + ".update", "installation.json"), JsonSerializer.SerializeToUtf8Bytes(
            new { installRoot = install, trust = server.Trust, userSid = "S-1-5-21-1-2-3-1001", language = "en" }, ReleaseSecurity.Json));

        // Exit code 0 means success; afterwards the install holds the payload, the exact envelope
        // bytes and a checksum file that opens with a versioned header line.
        Assert.Equal(0, await UpdaterProgram.RunAsync(["update", "--install", install], server.Handler()));
        Assert.Equal("one", File.ReadAllText(Path.Combine(install, "app.txt")));
        Assert.Equal(envelope, File.ReadAllBytes(Path.Combine(install, ".jet-update-release.json")));
        Assert.StartsWith("JET_INSTALL_V1\n", File.ReadAllText(Path.Combine(install, ".jet-install.sha256")));

        var second = UpdaterTestKit.TempDirectory();
        Directory.CreateDirectory(Path.Combine(second, "payload/client"));
        File.WriteAllText(Path.Combine(second, "payload/client/app.txt"), "two");
        // The key and trust files are written next to second, not inside it, so the folder given
        // to --files holds only the payload.
        var key = Path.Combine(second + ".key.pem");
        File.WriteAllText(key, UpdaterTestKit.Key.ExportPkcs8PrivateKeyPem());
        var trust = second + ".trust.json";
        File.WriteAllBytes(trust, JsonSerializer.SerializeToUtf8Bytes(server.Trust, ReleaseSecurity.Json));
        // Sequence 2 is above the installed 1, and version 1.0.2 follows the 1.0.{sequence}
        // pattern that ReleaseFolder uses.
        Assert.Equal(0, await UpdaterProgram.RunAsync(
            ["publish", "--trust", trust, "--key", key, "--files", second, "--sequence", "2", "--version", "1.0.2"], server.Handler()));

        Assert.Equal(0, await UpdaterProgram.RunAsync(["update", "--install", install], server.Handler()));
        Assert.Equal("two", File.ReadAllText(Path.Combine(install, "app.txt")));
        Assert.False(File.Exists(Path.Combine(install, "old.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "user.cfg")));
        // After a run, run.lock is still on disk while activation.lock is gone.
        Assert.True(File.Exists(Path.Combine(install + ".update", "run.lock")));
        Assert.False(File.Exists(Path.Combine(install + ".update", "activation.lock")));
        // With nothing newer on the server, the call returns a status text naming the installed
        // sequence.
        Assert.Equal("up to date at sequence 2", await UpdaterProgram.UpdateAsync(install, server.Handler(), CancellationToken.None));
    }

    /// <summary>
    /// Builds a transaction whose candidate holds release 2 with app.txt "new" while the install
    /// still holds "old"; the work root sits under App.update beside the install, and the last
    /// Prepare argument names the one file already present.
    /// </summary>
    private static (DirectoryTransaction Transaction, string Install) Prepared()
    {
        var (downloaded, release) = UpdaterTestKit.ReleaseFolder(2, new Dictionary<string, string> { ["payload/client/app.txt"] = "new" });
        var root = UpdaterTestKit.TempDirectory();
        var install = Path.Combine(root, "App");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "app.txt"), "old");
        var transaction = new DirectoryTransaction(install, Path.Combine(root, "App.update", "transaction"));
        transaction.Prepare(release, downloaded, ReleaseSecurity.Sign(release, UpdaterTestKit.Key), ["app.txt"]);
        return (transaction, install);
    }

    [Fact]
    public async Task FailedHealthCheckRollsBack()
    {
        var (transaction, install) = Prepared();
        var rollbackSawNewVersion = false;

        // The health check reports false, so activation must fail with IOException; the rollback
        // callback records whether app.txt still read "new" when it ran, which shows it runs
        // before the old directory is restored.
        await Assert.ThrowsAsync<IOException>(() => transaction.ActivateAsync(
            () => Task.FromResult(false),
            () => { rollbackSawNewVersion = File.ReadAllText(Path.Combine(install, "app.txt")) == "new"; return Task.CompletedTask; }));

        Assert.True(rollbackSawNewVersion);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.txt")));
        // After rollback nothing is pending, and neither Previous nor Candidate is left on disk.
        Assert.False(transaction.HasPending || Directory.Exists(transaction.Previous) || Directory.Exists(transaction.Candidate));
    }

    [Theory]
    [InlineData("prepared", "old")]
    [InlineData("committed", "new")]
    public void RecoverFinishesOrUndoesInterruptedActivation(string phase, string expected)
    {
        var (transaction, install) = Prepared();
        // The state a crash leaves after both directory moves.
        File.WriteAllText(Path.Combine(transaction.WorkRoot, "transaction.json"), $$"""{"hadPrevious":true,"phase":"{{phase}}"}""");
        // The install moves to Previous and Candidate takes its place, as an activation does.
        Directory.Move(install, transaction.Previous);
        Directory.Move(transaction.Candidate, install);

        // Phase prepared must undo the swap and bring back "old", while committed must keep "new";
        // in both cases Previous is removed and nothing stays pending.
        transaction.Recover();

        Assert.Equal(expected, File.ReadAllText(Path.Combine(install, "app.txt")));
        Assert.False(transaction.HasPending || Directory.Exists(transaction.Previous));
    }
}
