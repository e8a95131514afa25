/*
 * Defines the persisted records for distribution runs, and static helpers that validate and
 * normalize a job before it is stored or started. Validate changes the job in place: it checks
 * limits, the conflict policy and the deadline, and normalizes the destination and every target's
 * host. It also removes duplicate targets. When activating, it further requires targets and
 * sources, a deadline still in the future, and sources that exist, are not links and have distinct
 * leaf names. States are German string literals compared exactly, as Active and Summary do.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

internal sealed record DistributionResult
{
    public DistributionTarget Target { get; set; } = new();
    public string State { get; set; } = "Wartet";
    public int Attempts { get; set; }
    public int CompletedSources { get; set; }
    public DateTimeOffset NextUtc { get; set; }
    public string Detail { get; set; } = "";
}
internal sealed record DistributionLog(DateTimeOffset Time, string Recipient, int Attempt, string Result);
internal sealed record DistributionRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DistributionJob Definition { get; set; } = new();
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string State { get; set; } = "Geplant";
    public List<DistributionPart> Parts { get; set; } = [];
    public List<DistributionResult> Results { get; set; } = [];
    public List<DistributionLog> Log { get; set; } = [];
    [JsonIgnore] public string Name => Definition.Name;
    /// <summary>
    /// Only results whose State is exactly "Erfolgreich" count as successes; every result counts
    /// toward the total.
    /// </summary>
    [JsonIgnore] public string Summary => UiLanguage.Text("extended.runSummary", CreatedUtc.LocalDateTime, UiLanguage.TranslateKnown(State), Results.Count(x => x.State == "Erfolgreich"), Results.Count);
}
internal sealed record DistributionState
{
    public int Version { get; set; } = 1;
    public List<DistributionJob> Jobs { get; set; } = [];
    public List<RecipientList> Lists { get; set; } = [];
    public List<DistributionRun> Runs { get; set; } = [];
    public List<TunnelPreference> Tunnels { get; set; } = [];
}
internal static class DistributionValidation
{
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Deep copy by a JSON round trip with the shared options, so only state visible to JSON
    /// carries over and enums travel as names.
    /// </summary>
    internal static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json), Json)!;
    internal static bool Active(string state) => state is "Geplant" or "Läuft";
    internal static string NormalizeTarget(string target)
    {
        // Host form is tried first, then a direct IP endpoint reduced to its Authority; anything
        // else throws.
        if (HostLocator.TryNormalize(target, out var host)) return host;
        if (ViewerConnectionTarget.TryParseDirectIpEndpoint(target, out var address)) return address.Authority;
        throw new InvalidDataException(UiLanguage.Text("extended.invalidTarget"));
    }
    internal static void Validate(DistributionJob job, bool activate)
    {
        if (string.IsNullOrWhiteSpace(job.Name) || job.Name.Length > 100 || job.Category.Length > 100) throw new InvalidDataException(UiLanguage.Text("extended.nameRequired"));
        // 10080 minutes is 7 × 24 × 60, so the retry interval runs from one minute to seven days.
        if (job.MaxRetries is < 0 or > 100 || job.RetryMinutes is < 1 or > 10080) throw new InvalidDataException(UiLanguage.Text("extended.retryRange"));
        // IsDefined rejects numeric values cast to the enum that have no named member; Cancel is
        // refused even though it is defined.
        if (!Enum.IsDefined(job.Conflict) || job.Conflict == FileConflictPolicy.Cancel) throw new InvalidDataException(UiLanguage.Text("extended.invalidConflict"));
        if (job.DeadlineUtc is { } deadline && deadline <= job.StartUtc) throw new InvalidDataException(UiLanguage.Text("extended.deadlineBeforeStart"));
        // The job keeps the validated path, not the raw input.
        job.Destination = ValidateDestination(job.Destination);
        if (job.Targets.Count > 10_000 || job.Sources.Count > 500) throw new InvalidDataException(UiLanguage.Text("extended.tooManyTargets"));
        foreach (var target in job.Targets)
        {
            // Targets are rewritten in place, so the caller's job objects end up holding
            // normalized addresses.
            target.Target = NormalizeTarget(target.Target);
            if (target.Name.Length > 160) throw new InvalidDataException(UiLanguage.Text("extended.targetNameTooLong"));
            if (!Uri.TryCreate(target.Broker, UriKind.Absolute, out var broker)
                || (broker.Scheme != Uri.UriSchemeHttps && (broker.Scheme != Uri.UriSchemeHttp || !broker.IsLoopback))
                || broker.UserInfo.Length > 0 || broker.Query.Length > 0 || broker.Fragment.Length > 0)
                throw new InvalidDataException(UiLanguage.Text("extended.invalidBroker"));
        }
        // Runs after every target was checked, so an invalid duplicate still throws; for each Key,
        // only the first target is kept.
        job.Targets = job.Targets.DistinctBy(x => x.Key).ToList();
        if (activate && (job.Targets.Count == 0 || job.Sources.Count == 0)) throw new InvalidDataException(UiLanguage.Text("extended.missingTargetsSources"));
        if (activate && job.DeadlineUtc is { } currentDeadline && currentDeadline <= DateTimeOffset.UtcNow)
            throw new InvalidDataException(UiLanguage.Text("extended.jobExpired"));
        if (activate)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in job.Sources)
            {
                if (!File.Exists(source) && !Directory.Exists(source)) throw new InvalidDataException(UiLanguage.Text("extended.missingSource"));
                // Checked after the existence test, so GetAttributes only sees real paths.
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(UiLanguage.Text("extended.sourceLink"));
                // Trimming the trailing separator makes "C:\a\docs\" yield "docs"; two sources
                // named "Docs" and "docs" in different folders collide.
                if (!names.Add(Path.GetFileName(Path.TrimEndingDirectorySeparator(source)))) throw new InvalidDataException(UiLanguage.Text("extended.duplicateSource"));
            }
        }
    }
    internal static string ValidateDestination(string value)
    {
        var path = FileSystemSessionService.ValidateLocalPath(value.Trim());
        var root = Path.GetPathRoot(path)!;
        var names = new[] { "CON", "PRN", "AUX", "NUL" }; var ports = new[] { "COM", "LPT" };
        // The root is cut off first, so a drive such as "C:\" is not checked as a folder name.
        foreach (var part in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            // The name before the first dot is compared, so "con.txt" becomes "CON" and is
            // rejected.
            var uppercase = part.Split('.')[0].ToUpperInvariant();
            // Matches COM1–COM9 and LPT1–LPT9 only: "COM0" fails the digit range and "COM10" the
            // length check, so both pass.
            var reserved = part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.EndsWith(' ') || part.EndsWith('.')
                || names.Contains(uppercase) || (uppercase.Length == 4 && ports.Any(prefix => uppercase.StartsWith(prefix)) && uppercase[3] is >= '1' and <= '9');
            if (reserved) throw new InvalidDataException(UiLanguage.Text("extended.invalidFolder"));
        }
        return path;
    }
}
