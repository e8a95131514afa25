/*
 * These tests drive DistributionService against an in-process transport that records what each
 * target receives and can be told to fail. Two service instances built over the same profile
 * folder and record store share saved jobs and runs, which lets a test reload the state. The tests
 * cover a delivered file and folder, the retry schedule with its final interruption, and a
 * scheduler pass that is held back by the file lock and then marks a missed start.
 */
using System.Security.Cryptography;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopDistribution;

public sealed class DistributionServiceTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("distribution-service-").FullName;
    /// <summary>
    /// The one record store is shared by every service the test builds, so a second instance reads
    /// what the first one saved.
    /// </summary>
    readonly MemoryRecord _store = new();

    public void Dispose() => Directory.Delete(_folder, true);

    sealed class MemoryRecord : IProtectedRecordStore
    {
        byte[]? _data;
        public IDisposable Acquire() => new MemoryStream();
        public byte[] Read(int maximumBytes) => _data?.ToArray()!;
        public void Write(ReadOnlySpan<byte> plaintext) => _data = plaintext.ToArray();
    }

    /// <summary>Keeps what each target received; fails a target while Failures is above zero.</summary>
    sealed class Transport : IDistributionTransport
    {
        /// <summary>
        /// Failures-- is a post-decrement, so a value of 5 makes the first five sends throw before
        /// anything is received.
        /// </summary>
        public int Failures;
        public readonly List<(string Target, string Name, bool Archive, byte[] Bytes)> Received = [];
        public Task CheckAccessAsync(DistributionTarget target, CancellationToken ct) => Task.CompletedTask;
        public Task SaveCredentialAsync(DistributionTarget target, string password, CancellationToken ct) => Task.CompletedTask;
        public Task SendAsync(DistributionTarget target, DistributionJob job, IReadOnlyList<DistributionPart> parts, Action<DistributionPart> sent, CancellationToken ct)
        {
            if (Failures-- > 0) throw new IOException("host offline");
            foreach (var part in parts)
            {
                var bytes = File.ReadAllBytes(part.File);
                // Each part's file must match its SHA-256 hash, so the test checks the hashes the
                // service computed.
                Assert.Equal(part.Hash, Convert.ToHexString(SHA256.HashData(bytes)));
                Received.Add((target.Target, part.Name, part.Archive, bytes));
                sent(part);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every instance uses the same profile folder and store, which is what makes reloading work.
    /// </summary>
    DistributionService Service(Transport transport) => new(transport, Path.Combine(_folder, "profile"), _store);

    /// <summary>
    /// The job retries after a 10-minute wait, and MaxRetries is 1.
    /// </summary>
    DistributionJob Job(params string[] sources) => new()
    {
        Name = "Updates",
        Destination = Path.Combine(_folder, "out"),
        Targets = [new() { Name = "A", Target = HostLocator.Create(), Broker = "https://broker.invalid/" }],
        Sources = [.. sources],
        RetryMinutes = 10,
        MaxRetries = 1,
    };

    [Fact]
    public async Task An_activated_job_delivers_its_file_and_folder_and_the_finished_run_is_kept()
    {
        var file = Path.Combine(_folder, "setup.msi");
        File.WriteAllText(file, "installer");
        Directory.CreateDirectory(Path.Combine(_folder, "config"));
        File.WriteAllText(Path.Combine(_folder, "config", "a.ini"), "x=1");
        var transport = new Transport();
        await using (var service = Service(transport))
        {
            var job = service.Save(Job(file, Path.Combine(_folder, "config")));
            await service.ActivateAsync(job, CancellationToken.None);
            // After activation the job counts as pending work, even before any pass runs.
            Assert.True(service.HasPendingWork);
            await service.RunDueAsync(DateTimeOffset.UtcNow.AddSeconds(1), CancellationToken.None);
        }
        // The file arrives first and unchanged, and the folder arrives second as an archive.
        Assert.Equal("installer", System.Text.Encoding.UTF8.GetString(transport.Received[0].Bytes));
        Assert.True(transport.Received[1].Archive);

        await using var reloaded = Service(new Transport());
        var state = reloaded.Snapshot();
        var run = Assert.Single(state.Runs);
        // The reloaded state shows the run and the job in the state "Erfolgreich", with both
        // sources completed for the target.
        Assert.Equal(("Erfolgreich", "Erfolgreich", 2), (run.State, state.Jobs[0].State, run.Results[0].CompletedSources));
        Assert.False(reloaded.HasPendingWork);
        // The export line of the run contains the state followed by the count 1.
        Assert.Contains(";Erfolgreich;1;", DistributionService.Export(run));
    }

    [Fact]
    public async Task A_failed_target_is_retried_after_the_wait_and_interrupted_when_retries_run_out()
    {
        var file = Path.Combine(_folder, "setup.msi");
        File.WriteAllText(file, "installer");
        var transport = new Transport { Failures = 5 };
        await using var service = Service(transport);
        var job = service.Save(Job(file));
        await service.ActivateAsync(job, CancellationToken.None);
        // An active job is neither saved over nor activated twice.
        Assert.Throws<InvalidOperationException>(() => service.Save(job));
        // A second activation of the same job also throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateAsync(job, CancellationToken.None));

        var now = DateTimeOffset.UtcNow.AddSeconds(1);
        await service.RunDueAsync(now, CancellationToken.None);
        var result = service.Snapshot().Runs[0].Results[0];
        // The first attempt fails, leaving the state "Wartet", one attempt, and the transport's
        // message as the detail.
        Assert.Equal(("Wartet", 1, "host offline"), (result.State, result.Attempts, result.Detail));
        await service.RunDueAsync(now.AddMinutes(5), CancellationToken.None);
        // Five minutes is less than the 10-minute wait, so this pass makes no new attempt.
        Assert.Equal(1, service.Snapshot().Runs[0].Results[0].Attempts);
        await service.RunDueAsync(now.AddMinutes(10), CancellationToken.None);
        var run = service.Snapshot().Runs[0];
        // At 10 minutes the retry fails as well. Attempts reaches 2, the one retry is spent, and
        // both the run and the result become "Unterbrochen".
        Assert.Equal(("Unterbrochen", "Unterbrochen", 2), (run.State, run.Results[0].State, run.Results[0].Attempts));
        // With every send failing, the transport recorded nothing.
        Assert.Empty(transport.Received);
    }

    [Fact]
    public async Task No_pass_runs_while_the_scheduler_lock_is_held_and_a_deadline_passed_before_the_start_is_a_missed_start()
    {
        var file = Path.Combine(_folder, "setup.msi");
        File.WriteAllText(file, "installer");
        await using var service = Service(new Transport());
        var job = Job(file);
        // The job starts one minute from now and has a deadline one minute after its start.
        job.StartUtc = DateTimeOffset.UtcNow.AddMinutes(1);
        job.DeadlineUtc = job.StartUtc.AddMinutes(1);
        await service.ActivateAsync(service.Save(job), CancellationToken.None);
        // The broker migration holds this lock while it rewrites the state.
        using (InterprocessFileLock.Acquire(Path.Combine(_folder, "profile", "distribution", "scheduler")))
            await service.RunDueAsync(job.StartUtc.AddMinutes(2), CancellationToken.None);
        // While the lock was held, the pass two minutes past the start changed nothing, so the job
        // is still "Geplant".
        Assert.Equal("Geplant", service.Snapshot().Jobs[0].State);
        // The same pass without the lock finds the deadline already past before the start ran, and
        // it records "Start verpasst".
        await service.RunDueAsync(job.StartUtc.AddMinutes(2), CancellationToken.None);
        Assert.Equal("Start verpasst", service.Snapshot().Jobs[0].State);
    }
}
