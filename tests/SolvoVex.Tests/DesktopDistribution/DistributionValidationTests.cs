using SolvoVex.Contracts;
using SolvoVex.Desktop;

namespace SolvoVex.Tests.DesktopDistribution;

public sealed class DistributionValidationTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("distribution-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    DistributionJob Job(params string[] targets) => new()
    {
        Name = "Updates",
        Destination = Path.Combine(_folder, "out"),
        Targets = targets.Select(x => new DistributionTarget { Name = x, Target = x, Broker = "https://broker.invalid/" }).ToList(),
    };

    [Fact]
    public void Job_targets_are_normalized_and_one_host_written_twice_is_kept_once()
    {
        var locator = HostLocator.Create();
        HostLocator.TryNormalize(locator, out var raw);
        // The inputs are the locator, its lowercased normal form, and a bare address with no port.
        var job = Job(locator, raw.ToLowerInvariant(), "10.0.0.5");
        DistributionValidation.Validate(job, activate: false);
        // The lowercase duplicate collapses into one target. The bare address gains the port
        // 52755.
        Assert.Equal([raw, "10.0.0.5:52755"], job.Targets.Select(x => x.Target));
        // Activation needs sources as well.
        Assert.Throws<InvalidDataException>(() => DistributionValidation.Validate(job, activate: true));
    }

    [Fact]
    public void Job_is_refused_for_a_bad_broker_policy_deadline_folder_or_clashing_sources()
    {
        var locator = HostLocator.Create();
        // A plain http broker is refused.
        Fail(job => job.Targets[0].Broker = "http://broker.invalid/");
        Fail(job => job.Conflict = FileConflictPolicy.Cancel);
        // A deadline equal to the start is refused.
        Fail(job => job.DeadlineUtc = job.StartUtc);
        // "nul" is a reserved device name on Windows, so it cannot serve as a destination folder.
        Fail(job => job.Destination = Path.Combine(_folder, "nul.txt"));
        Directory.CreateDirectory(Path.Combine(_folder, "a", "data"));
        Directory.CreateDirectory(Path.Combine(_folder, "b", "DATA"));
        // Two folders whose names differ only in case clash as sources. This is checked with
        // activation.
        Fail(job => job.Sources = [Path.Combine(_folder, "a", "data"), Path.Combine(_folder, "b", "DATA")], activate: true);

        void Fail(Action<DistributionJob> change, bool activate = false)
        {
            var job = Job(locator);
            change(job);
            Assert.Throws<InvalidDataException>(() => DistributionValidation.Validate(job, activate));
        }
    }
}
