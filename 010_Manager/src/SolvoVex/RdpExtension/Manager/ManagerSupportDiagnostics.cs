/*
 * Records manager events as compact JSON lines and builds a one-off JSON export that merges
 * manager and service logs. `Write` reduces each event to an operation name, a category taken from
 * the exception type or from a strictly matched code, and an optional phase and reason; any
 * exception it hits is swallowed. The export reads up to three generations of each log. It passes
 * every line through `Sanitize` against the fixed allow-lists below, and caps file size, line
 * length and record count per source. The result is written to a temporary file in the target
 * directory, which is then moved onto a name that must not exist yet. `SafePath` rejects reparse
 * points on the destination, the temporary file and each source.
 */
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvoVex.Common;
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;

namespace SolvoVex.RdpExtension.Manager;

/// <summary>
/// Member names become the logged `op` value and also seed the export's `Operations` allow-list.
/// Renaming a member changes both.
/// </summary>
internal enum ManagerDiagnosticEvent
{
    ManagerStartupFailed, ManagerLanguageTimeout, ManagerLanguageCancelled, ManagerLanguageFailed,
    ManagerLanguageUnavailable, ManagerLanguageQbUnavailable, ManagerQbDetected,
    ManagerRefreshCompleted, ManagerRefreshFailed, ManagerSaveFailed, ManagerPauseFailed,
    ManagerEnrollmentFailed, ManagerEnrollmentCancelled, ManagerEnrollmentTimedOut, ManagerEnrollmentFinished,
    ManagerProbeFailed, ManagerProbeSucceeded, ManagerUpdateOperation, ManagerRenameDeviceFailed,
    ManagerRenameDeviceApplied, ManagerRenameDeviceRejected, ManagerCredentialRemovalFailed,
    ManagerDiagnosticExportCompleted, ManagerDiagnosticExportFailed, ManagerDiagnosticExportCancelled
}

/// <summary>App-owned versioned bounded rolling Manager diagnostics.</summary>
internal sealed class ManagerDiagnostics
{
    private readonly RollingDiagnosticLog _log;

    /// <summary>
    /// Defaults are 1 MiB per file and two backups; the export reads the `.1` and `.2` suffixes.
    /// </summary>
    public ManagerDiagnostics(string path, long maxBytes = 1048576, int backups = 2)
        => _log = new RollingDiagnosticLog(path, maxBytes, backups);

    // Internal keeps one bounded sink without exposing a mutable public singleton.
    private static ManagerDiagnostics? _current;
    /// <summary>
    /// Until this runs, `Record` does nothing because `_current` is null. The path is repeated in
    /// `ExportAsync`, so the two must stay in sync.
    /// </summary>
    internal static void Initialize() => _current = new ManagerDiagnostics(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolvoVex.RdpExtension.Manager", "logs", "manager.log"));
    internal static void Record(ManagerDiagnosticEvent operation, Exception? exception = null, string? code = null)
        => _current?.Write(operation, exception, code);

    internal void Write(ManagerDiagnosticEvent operation, Exception? exception = null, string? code = null)
    {
        try
        {
            // An explicit code takes precedence. Otherwise the code is taken from an
            // `EnrollmentInterruptedException`, if that is what was passed.
            code ??= (exception as EnrollmentInterruptedException)?.Code;
            string? phase = null, reason = null;
            // Only a fully matching code is kept. For example,
            // `EnrollmentServiceConfigure:Timeout` gives phase `EnrollmentServiceConfigure` with
            // the whole string as reason. A non-matching code is dropped entirely rather than
            // logged.
            if (code is not null && Regex.IsMatch(code, "^Enrollment(SignIn|AccountProfile|ServiceConfigure|ServiceEnroll|Pause|Identity|Profile|Challenge|Directory|RdpProvision|Activate):(Timeout|Cancelled|Interrupted|0x[0-9A-F]{8}|HTTP[1-5][0-9]{2})$"))
            {
                reason = code;
                phase = code.Split(':')[0];
            }
            // The first matching arm wins, so the 401/403 case must stay above the general HTTP
            // arm. `OperationCanceledException` also covers its derived task-cancellation type.
            var category = exception switch
            {
                null => "none",
                OperationCanceledException => "cancelled_or_timeout",
                System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden } => "authorization_rejected",
                System.Net.Http.HttpRequestException => "http_failure",
                UnauthorizedAccessException => "access_denied",
                System.Security.Cryptography.CryptographicException => "cryptography_failure",
                InvalidDataException or System.Text.Json.JsonException or ArgumentException => "validation_rejected",
                IOException => "io_failure",
                _ => "unexpected_failure"
            };
            // Only the three textual suffixes override the exception category. `0x…` and `HTTP…`
            // reasons keep the category derived from the exception, so `EnrollmentPause:HTTP503`
            // with no exception stays `none`.
            if (reason is not null)
                category = reason.Split(':')[1] switch
                {
                    "Timeout" => "timeout",
                    "Cancelled" => "cancelled",
                    "Interrupted" => "interrupted",
                    _ => category
                };
            // No exception message or stack trace is serialized; only these five fields are
            // written.
            _log.Write(JsonSerializer.Serialize(new
            {
                src = "rdp_extension_manager",
                op = Enum.IsDefined(operation) ? operation.ToString() : "Unknown",
                cat = category, phase, reason
            }));
        }
        catch { }
    }
}

/// <summary>Explicit, allow-listed Manager/service diagnostic summary.</summary>
internal sealed record ManagerDiagnosticSource(string Component, string Path);

internal static partial class ManagerDiagnosticExport
{
    /// <summary>
    /// A 2 MiB cap that serves both as the file-length limit and as the character budget in `Read`.
    /// </summary>
    internal const int MaximumFileBytes = 2097152;
    internal const int MaximumLineCharacters = 8192;
    internal const int MaximumRecordsPerFile = 500;
    internal static Task ExportAsync(string destination, CancellationToken token)
    {
        var managerLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolvoVex.RdpExtension.Manager", "logs", "manager.log");
        var serviceLog = Path.Combine(ServiceStorage.DirectoryPath, "logs", "extension.log");
        var sources = new List<ManagerDiagnosticSource>();
        // Builds six sources in the order `.2`, `.1`, then the current file, alternating manager
        // and service. Six is the most `ExportFromSourcesAsync` accepts.
        foreach (var suffix in new[] { ".2", ".1", "" })
        {
            sources.Add(new ManagerDiagnosticSource("Manager", managerLog + suffix));
            sources.Add(new ManagerDiagnosticSource("Service", serviceLog + suffix));
        }
        // The service state is read once, at export time.
        return ExportFromSourcesAsync(destination, sources, ManagerServiceControl.ReadState(), token);
    }

    internal static async Task ExportFromSourcesAsync(string destination,
        IReadOnlyList<ManagerDiagnosticSource> sources, ManagerServiceState state,
        CancellationToken token)
    {
        // Caps the source list at six entries and allows only the two known component labels.
        if (sources.Count > 6 || sources.Any(s => s.Component is not ("Manager" or "Service")))
            throw new ArgumentException("Invalid diagnostic sources.");
        // A relative destination resolves against the current directory.
        var target = Path.GetFullPath(destination);
        if (!Path.GetExtension(target).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a new JSON file.");
        SafePath(target);
        // Refuses both an existing file and an existing directory, so nothing at the target is
        // replaced.
        if (File.Exists(target) || Directory.Exists(target))
            throw new IOException("Choose a new export filename; existing files are preserved.");
        var parent = Path.GetDirectoryName(target)!;
        // The parent directory is never created here; it must already exist.
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException();
        // Reading runs off the calling thread. `Read` turns missing or inaccessible files into
        // status values, but cancellation still propagates as an exception.
        var evidence = await Task.Run(() => sources
            .Select(s => Read(s, token)).ToArray(), token);
        token.ThrowIfCancellationRequested();
        var document = new
        {
            application = "MelteVo RDP Extension", schema = 1, created_at = DateTimeOffset.UtcNow,
            extension_version = typeof(ManagerDiagnosticExport).Assembly.GetName().Version?.ToString(),
            service_state = Enum.IsDefined(state) ? state.ToString() : ManagerServiceState.Unavailable.ToString(),
            data_policy = "Fixed-category recent records only; settings, credentials, account/device identities, raw messages and event logs are excluded.",
            evidence
        };
        // The temporary file sits in the target's directory, so the final move is a rename within
        // one volume. Its name carries 32 hex digits.
        var temporary = Path.Combine(parent, ".rdp-diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // `SafePath` is checked again immediately before each file operation, because the path
            // may have changed since the earlier check.
            SafePath(target);
            SafePath(temporary);
            // `CreateNew` fails if the temporary name already exists, and `FileShare.None` blocks
            // other access while writing.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await JsonSerializer.SerializeAsync(stream, document, new JsonSerializerOptions { WriteIndented = true }, token);
            // Cancelling after serialization but before the move leaves no target file; the
            // `finally` block removes the temporary file.
            token.ThrowIfCancellationRequested();
            SafePath(target);
            // Does not overwrite an existing destination.
            File.Move(temporary, target);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. Cleanup errors are
            // swallowed so they cannot hide the original exception.
            try { SafePath(temporary); if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // Every source segment from the local root through the file must be free of reparse
    // points. This rejects symlinks/junctions instead of trusting the file name alone.
    internal static void SafePath(string path)
    {
        // Walks from the full path up to the root, where `GetDirectoryName` returns null; for
        // example, `C:\a\x.json`, `C:\a`, then `C:\`. Segments that do not exist yet are skipped,
        // so a new target passes as long as its existing ancestors are not reparse points.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Reparse paths are not diagnostic storage.");
        }
    }

    /// <summary>
    /// Every `ManagerDiagnosticEvent` name plus fixed service operation names. Ordinal comparison
    /// makes matching case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Operations = new(Enum.GetNames<ManagerDiagnosticEvent>().Concat("ServiceStarting ServiceReady ServiceStopping ServiceStopped ServiceFailed ConfigurationApplied NotEnrolled EnrollmentFailed BackendPaused LeaseConnecting LeaseRegistered LeaseFailed LeaseReleaseFailed LeaseReleaseStarted LeaseReleased LeaseRenewing OffersPolling SessionValidating SessionStarting TransportConnecting TransportConnected TunnelRunning SessionCompleted SessionFailed SessionStopped SessionStopFailed PipeFailed TunnelTerminated StreamEnded TransportEvent TransportFailed DirectOpenFailed DirectPeerFailed SetupPhase SetupMilestone DirectCandidateSummary DirectTransportDisabled DirectFallback DirectNoCandidates".Split(' ')), StringComparer.Ordinal);
    /// <summary>
    /// Mixes lowercase and PascalCase entries. Because comparison is ordinal, for example,
    /// `timeout` and `Timeout` are listed separately.
    /// </summary>
    private static readonly HashSet<string> Reasons = new("none cancelled timeout cancelled_or_timeout authorization_rejected session_unavailable http_failure access_denied cryptography_failure validation_rejected socket_failure websocket_failure io_failure unexpected_failure interrupted device_already_online device_identity_conflict rdp_device_unavailable rdp_binding_mismatch rdp_recovery_quarantined unknown no_candidates no_direct_path authenticated_unavailable connectivity DirectUnavailable HttpError None LocalCancellation RemoteTransportClosed StreamCompleted RemoteStreamClosed HeartbeatTimeout Timeout TransportError ProtocolError AuthorizationDenied UnknownError".Split(' '), StringComparer.Ordinal);

    // Only reviewed Manager/service stages may appear inside a local export.
    private static readonly HashSet<string> Stages = new("None Challenge HostRegistration Renew Offers Session Pause Identity Profile Directory RdpProvision Activate EnrollmentSignIn EnrollmentAccountProfile EnrollmentServiceConfigure EnrollmentServiceEnroll EnrollmentPause EnrollmentIdentity EnrollmentProfile EnrollmentChallenge EnrollmentDirectory EnrollmentRdpProvision EnrollmentActivate".Split(' '), StringComparer.Ordinal);

    // Read at most 2 MiB of characters and retain only the newest 500 accepted records.
    // Rejected, oversized and dropped lines are counted in `truncated`.
    private static object Read(ManagerDiagnosticSource source, CancellationToken token)
    {
        // Acts as a sliding window holding the newest accepted records.
        var records = new Queue<Dictionary<string, object?>>();
        var discarded = 0;
        // Captures the live queue and counter, so an early `TooLarge` or `Truncated` result still
        // reports whatever was gathered so far.
        object Result(string status) => new
        {
            component = source.Component, status,
            truncated = discarded, records = records.ToArray()
        };
        try
        {
            // A reparse point anywhere on the path raises `UnauthorizedAccessException`, which is
            // reported as `AccessDenied`.
            SafePath(source.Path);
            // Shared read, write and delete access keeps an active writer or a log rotation from
            // being blocked.
            using var file = new FileStream(source.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The file is rejected by byte length before any line is read, so `records` is empty
            // in this result.
            if (file.Length > MaximumFileBytes) return Result("TooLarge");
            using var reader = new StreamReader(file, Encoding.UTF8, true, bufferSize: 4096);
            var line = new StringBuilder();
            var oversized = false;
            // Counts characters, including newlines, one per `Read` call.
            var budget = MaximumFileBytes;
            void Consume()
            {
                // An oversized line counts once, however long it grew.
                if (oversized) { discarded++; }
                else if (Sanitize(line.ToString()) is { } accepted)
                {
                    records.Enqueue(accepted);
                    // The newest 500 records are kept. For example, 600 accepted lines keep the
                    // last 500 and add 100 to `truncated`.
                    if (records.Count > MaximumRecordsPerFile) { records.Dequeue(); discarded++; }
                }
                else if (line.Length > 0) discarded++;
                line.Clear();
                oversized = false;
            }
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var next = reader.Read();
                if (next < 0)
                {
                    // A final line without a trailing newline is still processed.
                    if (line.Length == 0 && !oversized) break;
                    Consume();
                    break;
                }
                // Exceeding the budget stops reading. The partial line in the buffer is dropped
                // without being counted.
                if (--budget < 0) return Result("Truncated");
                if (next == '\n') Consume();
                else if (line.Length < MaximumLineCharacters && !oversized) line.Append((char)next);
                else { oversized = true; line.Clear(); }
            }
            return Result("Ok");
        }
        catch (FileNotFoundException) { return Result("Missing"); }
        catch (DirectoryNotFoundException) { return Result("Missing"); }
        catch (UnauthorizedAccessException) { return Result("AccessDenied"); }
        catch (IOException) { return Result("Unavailable"); }
    }
}
