/*
 * Writes the RDP extension's diagnostics as JSON records to a size-bounded rolling log. Exceptions
 * and loosely typed core events are reduced to fixed string vocabularies and bounded numbers, so
 * free text is not copied into the log. Callers use Write, WriteStartup, CoreEvent and
 * CoreException. Each builds optional failure or setup metadata and passes it to Record, which
 * serializes one object per call under a lock. Session ids appear only as a short hash prefix,
 * given per call or set for an async flow through SessionScope. Storage faults are swallowed, with
 * at most one console notice per minute.
 */
using System.Security.Cryptography;
using SolvoVex.Common;
using SolvoVex.Client.Core;
using System.Text;
using System.Text.Json;

namespace SolvoVex.RdpExtension.Windows;

/// <summary>
/// Owns the extension's separate, bounded diagnostic stream.
/// </summary>
internal sealed class ExtensionDiagnostics
{
    // Dedicated service-private operator stream.
    internal static ExtensionDiagnostics Current { get; } = new(Path.Combine(ServiceStorage.DirectoryPath, "logs", "extension.log"), 1024 * 1024, 2, validateStorage: true);

    /// <summary>
    /// Serializes Record, so the storage checks and log writes of concurrent callers do not
    /// interleave; it also guards _lastUnavailable.
    /// </summary>
    private readonly object _gate = new();
    private readonly RollingDiagnosticLog _log;
    /// <summary>
    /// When true, every Record checks the service directory, the log directory and the log files
    /// before writing; only Current turns it on.
    /// </summary>
    private readonly bool _validateStorage;
    private readonly string _path;
    /// <summary>
    /// Environment.TickCount64 value of the last console notice; long.MinValue means no notice has
    /// been printed yet.
    /// </summary>
    private long _lastUnavailable = long.MinValue;
    /// <summary>
    /// An AsyncLocal value flows into async continuations started inside a scope, and changes made
    /// in child flows do not leak back to the parent.
    /// </summary>
    private readonly AsyncLocal<string?> _sessionCorrelation = new();

    /// <summary>
    /// The defaults match Current: 1 MiB per file and two backups.
    /// </summary>
    internal ExtensionDiagnostics(string path, long maxBytes = 1024 * 1024, int backups = 2, bool validateStorage = false)
    {
        _path = path;
        _validateStorage = validateStorage;
        _log = new RollingDiagnosticLog(path, maxBytes, backups);
    }

    /// <summary>
    /// The caller must dispose the returned scope to restore the earlier correlation; nested scopes
    /// should be disposed innermost first.
    /// </summary>
    internal IDisposable SessionScope(string sessionId)
    {
        var previous = _sessionCorrelation.Value;
        _sessionCorrelation.Value = Correlation(sessionId);
        return new RestoreScope(_sessionCorrelation, previous);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256, takes the first 12 hex characters (6 bytes) and
    /// lowercases them, so every session maps to a fixed 12-character token. Null or empty input
    /// gives null, and the record's session_correlation is then null.
    /// </summary>
    internal static string? Correlation(string? sessionId) => string.IsNullOrEmpty(sessionId)
        ? null
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sessionId))).Substring(0, 12).ToLowerInvariant();

    /// <summary>
    /// Arms are tested in order, so the 401/403 and 404/410 HttpRequestException cases must stay
    /// above the general one. A cancellation counts as "cancelled" only while stopping; otherwise
    /// it is reported as a timeout.
    /// </summary>
    internal static string Failure(Exception? exception, bool stopping)
    {
        return exception switch
        {
            null => "none",
            OperationCanceledException => stopping ? "cancelled" : "timeout",
            TimeoutException => "timeout",
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden } => "authorization_rejected",
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone } => "session_unavailable",
            HttpRequestException => "http_failure",
            UnauthorizedAccessException => "access_denied",
            System.Security.Cryptography.CryptographicException => "cryptography_failure",
            InvalidDataException => "validation_rejected",
            System.Net.Sockets.SocketException => "socket_failure",
            System.Net.WebSockets.WebSocketException => "websocket_failure",
            IOException => "io_failure",
            _ => "unexpected_failure",
        };
    }

    /// <summary>
    /// Only the five listed codes are named. Other codes and non-registration exceptions give null,
    /// so broker_error is null. Only the given exception is checked; Describe applies this to each
    /// link of the chain.
    /// </summary>
    internal static string? RegistrationError(Exception error) => error is RdpHostRegistrationException registration ? registration.Code switch
    {
        RdpHostRegistrationError.DeviceAlreadyOnline => "device_already_online",
        RdpHostRegistrationError.DeviceIdentityConflict => "device_identity_conflict",
        RdpHostRegistrationError.DeviceUnavailable => "rdp_device_unavailable",
        RdpHostRegistrationError.BindingMismatch => "rdp_binding_mismatch",
        RdpHostRegistrationError.RecoveryQuarantined => "rdp_recovery_quarantined",
        _ => null,
    } : null;

    /// <summary>
    /// Walks the exception and its InnerException chain for at most four links and produces one
    /// ErrorDetail per link. The first valid HTTP status and the first mapped registration code
    /// win. A null exception gives no details, a null status and no truncation.
    /// </summary>
    private static FailureDetails Describe(Exception? exception)
    {
        int? status = null;
        string? registrationError = null;
        var details = new List<ErrorDetail>(4);
        var current = exception;
        for (; current is not null && details.Count < 4; current = current.InnerException)
        {
            registrationError ??= RegistrationError(current);
            // InvalidCredentialException derives from AuthenticationException, so it must be
            // tested first or it would be reported as tls_authentication.
            var kind = current switch
            {
                HttpRequestException => "http",
                System.Net.Sockets.SocketException => "socket",
                System.Security.Authentication.InvalidCredentialException => "tls_credentials",
                System.Security.Authentication.AuthenticationException => "tls_authentication",
                System.Security.Cryptography.CryptographicException => "cryptography",
                OperationCanceledException => "cancellation",
                TimeoutException => "timeout",
                UnauthorizedAccessException => "access_denied",
                InvalidDataException => "invalid_data",
                IOException => "io",
                _ => "other",
            };
            string? requestError = null;
            string? socketError = null;
            int? socketCode = null;
            if (current is HttpRequestException http)
            {
                // Codes outside 100–599 are dropped, and once a status is set, deeper links cannot
                // replace it.
                if (status is null && http.StatusCode is { } code && (int)code is >= 100 and <= 599)
                {
                    status = (int)code;
                }
                // Only the enum name is kept, never the message text; undefined numeric values
                // become "Unknown".
                requestError = Enum.IsDefined(http.HttpRequestError) ? http.HttpRequestError.ToString() : "Unknown";
            }
            if (current is System.Net.Sockets.SocketException socket)
            {
                // Undefined codes are logged as "Unknown" with no numeric code.
                if (Enum.IsDefined(socket.SocketErrorCode))
                {
                    socketError = socket.SocketErrorCode.ToString();
                    socketCode = (int)socket.SocketErrorCode;
                }
                else
                    socketError = "Unknown";
            }
            details.Add(new ErrorDetail(kind, requestError, socketError, socketCode));
        }
        // If current is still non-null after the loop, the chain had a fifth link. A chain of
        // exactly four links ends on null and is not marked as truncated.
        return new FailureDetails(status, details.ToArray(), current is not null, registrationError);
    }

    /// <summary>
    /// An explicit sessionId is hashed here and overrides the ambient scope; otherwise the scope's
    /// correlation is used. A null relay is written as "unspecified". The catch also covers
    /// exceptions from Describe and Failure, not only from Record.
    /// </summary>
    internal void Write(ExtensionDiagnosticEvent operation, string? sessionId = null, Exception? exception = null, bool stopping = false, bool? relay = null, ExtensionDiagnosticStage stage = ExtensionDiagnosticStage.None)
    {
        try
        {
            var details = Describe(exception);
            Record(operation, sessionId is null ? _sessionCorrelation.Value : Correlation(sessionId), Failure(exception, stopping),
                relay is null ? "unspecified" : relay.Value ? "relay" : "direct", details.HttpStatus, details, stage);
        }
        catch
        {
            // Base diagnostics never consult or alter exception propagation.
        }
    }

    /// <summary>
    /// Non-positive process ids are written as null. Unlike Write, this call has no outer catch; it
    /// relies on the catch inside Record.
    /// </summary>
    internal void WriteStartup(Version? serviceBuild, int processId) => Record(ExtensionDiagnosticEvent.ServiceStarting,
        null, "none", "unspecified", null, null, ExtensionDiagnosticStage.None,
        serviceBuild, processId > 0 ? processId : null);

    /// <summary>
    /// A missing key yields the default tuple, whose Value is null. With duplicate keys, the first
    /// one wins.
    /// </summary>
    private static object? Field((string Name, object? Value)[] fields, string key) =>
        fields.FirstOrDefault(x => x.Name == key).Value;

    /// <summary>
    /// Only exact, case-sensitive matches against the allowed list pass; anything else, including
    /// non-strings, becomes null.
    /// </summary>
    private static string? Choice(object? value, params string[] allowed) =>
        value is string text && allowed.Contains(text, StringComparer.Ordinal) ? text : null;

    /// <summary>
    /// Only a boxed long passes, so a boxed int gives null. Values below zero or above the maximum
    /// also give null. The 86_400_000 cap used below equals 24 × 60 × 60 × 1000 ms, one day.
    /// </summary>
    private static long? Number(object? value, long maximum) =>
        value is long number and >= 0 && number <= maximum ? number : null;

    /// <summary>
    /// Accepts only a boxed int from 0 to 64.
    /// </summary>
    private static int? Count(object? value) =>
        value is int count and >= 0 and <= 64 ? count : null;

    /// <summary>
    /// Dispatches on component and name. Combinations not matched by any branch write nothing, and
    /// every field value passes an allowlist or a range check first.
    /// </summary>
    internal void CoreEvent(string level, string component, string name, (string Name, object? Value)[] fields)
    {
        if (component == "managed_setup" && (name == "phase" || name == "milestone"))
        {
            // Phase, outcome and phase_ms are read only for "phase" events, and milestone only for
            // "milestone" events, so the two record shapes never mix.
            var setup = new SetupMetadata(
                Number(Field(fields, "attempt_no"), long.MaxValue),
                Number(Field(fields, "race_no"), long.MaxValue),
                Choice(Field(fields, "role"), "host", "operator"),
                Choice(Field(fields, "path"), "off", "auto", "direct_first", "direct_only", "direct_udp_only", "direct_tcp_only", "relay_only", "relay_wss_only"),
                name == "phase" ? Choice(Field(fields, "phase"), "configuration", "gather_tcp", "gather_udp", "rendezvous", "punch_and_path_confirmation", "direct_commit", "transport_start", "relay_connect_total", "relay_open", "relay_rendezvous", "relay_udp_probe_bind", "relay_wss_connect", "direct_preference", "relay_commit") : null,
                name == "phase" ? Choice(Field(fields, "outcome"), "complete", "failed", "canceled", "unsupported", "ready") : null,
                name == "milestone" ? Choice(Field(fields, "milestone"), "udp_proof_ready", "tcp_proof_ready", "udp_path_confirmed", "tcp_path_confirmed") : null,
                name == "phase" ? Number(Field(fields, "phase_ms"), 86_400_000) : null,
                Number(Field(fields, "total_ms"), 86_400_000),
                null, null, null);
            // No session id is passed in here, so the ambient SessionScope correlation is used.
            Record(name == "phase" ? ExtensionDiagnosticEvent.SetupPhase : ExtensionDiagnosticEvent.SetupMilestone, _sessionCorrelation.Value, "none", "unspecified", setup: setup);
            return;
        }
        if (component == "managed_transport" && (name == "direct_first_fallback" || name == "direct_no_candidates"))
        {
            // The no-candidates event always gets the fixed reason "no_candidates". A fallback
            // reason outside the list becomes "unknown".
            var reason = name == "direct_no_candidates" ? "no_candidates" : Choice(Field(fields, "reason"), "no_direct_path", "authenticated_unavailable", "timeout", "connectivity") ?? "unknown";
            Record(name == "direct_no_candidates" ? ExtensionDiagnosticEvent.DirectNoCandidates : ExtensionDiagnosticEvent.DirectFallback, _sessionCorrelation.Value, reason, "direct");
            return;
        }
        if (component == "managed_transport" && name == "direct_candidate_summary")
        {
            // mapping_variance is kept only when the field is a boxed bool; any other type gives
            // null.
            var setup = new SetupMetadata(null, null, null, null, null, null, null, null, null, Count(Field(fields, "udp_sockets")), Count(Field(fields, "reflexive_candidates")), Field(fields, "mapping_variance") as bool?);
            Record(ExtensionDiagnosticEvent.DirectCandidateSummary, _sessionCorrelation.Value, "none", "direct", setup: setup);
            return;
        }
        if (component == "rdp_tunnel" && (name == "terminated" || name == "stream_ended"))
        {
            // The correlation comes from the event instead of the ambient scope. It is kept only
            // if it has the exact shape Correlation produces: 12 characters, all 0–9 or a–f.
            var correlation = fields.FirstOrDefault(x => x.Name == "correlation").Value as string;
            if (correlation is not { Length: 12 } || correlation.Any(static c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                correlation = null;
            // Enum.TryParse also accepts numeric strings such as "99", so IsDefined is needed to
            // reject values without a named member. A missing or non-string reason becomes
            // "unknown".
            var reason = Enum.TryParse<RdpTunnelTerminationReason>(fields.FirstOrDefault(x => x.Name == "reason").Value as string, out var parsed)
                && Enum.IsDefined(parsed)
                ? parsed.ToString()
                : "unknown";
            Record(name == "terminated" ? ExtensionDiagnosticEvent.TunnelTerminated : ExtensionDiagnosticEvent.StreamEnded,
                correlation, reason, "unspecified");
            return;
        }
        if (component == "managed_transport" && (name == "managed_direct_open_failed" || name == "managed_direct_peer_failed"))
        {
            // Only a boxed int from 100 to 599 is kept as the HTTP status.
            var status = fields.FirstOrDefault(x => x.Name == "http_status").Value is int value and >= 100 and <= 599 ? value : (int?)null;
            // Only the two named reasons are copied; any other value, or a missing one, becomes
            // "unknown".
            var reason = fields.FirstOrDefault(x => x.Name == "reason").Value as string is "DirectUnavailable" or "HttpError" ? fields.FirstOrDefault(x => x.Name == "reason").Value as string : "unknown";
            Record(name == "managed_direct_open_failed" ? ExtensionDiagnosticEvent.DirectOpenFailed : ExtensionDiagnosticEvent.DirectPeerFailed,
                _sessionCorrelation.Value, reason!, "direct", status);
            return;
        }
        if (component == "managed_transport" && (name == "direct_path_ready" || name == "relay_path_ready" ||
            name == "direct_attempt_failed" || name == "relay_attempt_failed" ||
            name == "direct_attempt_canceled" || name == "relay_attempt_canceled"))
        {
            // Here an unparsable or missing reason becomes "none", not "unknown", because ready
            // and canceled events carry no failure.
            var reason = Enum.TryParse<RdpTunnelTerminationReason>(Field(fields, "reason") as string, out var parsed)
                && Enum.IsDefined(parsed)
                ? parsed.ToString()
                : "none";
            // Names ending in "failed" are recorded as TransportFailed, and ready or canceled
            // names as TransportEvent. The "direct_" prefix selects direct; everything else is
            // relay.
            var operation = name.EndsWith("failed", StringComparison.Ordinal)
                ? ExtensionDiagnosticEvent.TransportFailed
                : ExtensionDiagnosticEvent.TransportEvent;
            Record(operation, _sessionCorrelation.Value, reason, name.StartsWith("direct_", StringComparison.Ordinal) ? "direct" : "relay");
        }
    }

    /// <summary>
    /// Only managed_transport exceptions are recorded. The name and fields are ignored, and the
    /// correlation comes from the ambient scope.
    /// </summary>
    internal void CoreException(string component, string name, Exception exception, (string Name, object? Value)[] fields)
    {
        if (component == "managed_transport")
            Write(ExtensionDiagnosticEvent.TransportFailed, exception: exception);
    }

    private void Record(ExtensionDiagnosticEvent operation, string? correlation,
        string? reason,
        string transport,
        int? httpStatus = null, FailureDetails? details = null,
        ExtensionDiagnosticStage stage = ExtensionDiagnosticStage.None, Version? build = null,
        int? processId = null, SetupMetadata? setup = null)
    {
        lock (_gate)
        {
            try
            {
                // These checks run on every write, so a reparse point created after startup is
                // still caught.
                if (_validateStorage)
                {
                    ServiceStorage.ValidateDirectory(ServiceStorage.DirectoryPath);
                    var directory = Path.GetDirectoryName(_path)!;
                    // If the log directory, or the current file or either of the two backup names,
                    // is a reparse point, the exception jumps to the catch below and the record is
                    // skipped.
                    if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        throw new UnauthorizedAccessException();
                    foreach (var filePath in new[] { _path, _path + ".1", _path + ".2" })
                    {
                        if (File.Exists(filePath) && (File.GetAttributes(filePath) & FileAttributes.ReparsePoint) != 0)
                            throw new UnauthorizedAccessException();
                    }
                }
                // The anonymous property names become the JSON keys as written. Null members are
                // still written as null under default serializer options, so every record has the
                // same keys.
                _log.Write(JsonSerializer.Serialize(new
                {
                    component = "rdp_extension",
                    operation = Enum.IsDefined(operation) ? operation.ToString() : "Unknown",
                    session_correlation = correlation,
                    failure_reason = reason,
                    relay = transport,
                    http_status = httpStatus,
                    stage = Enum.IsDefined(stage) ? stage.ToString() : nameof(ExtensionDiagnosticStage.None),
                    broker_error = details?.BrokerError,
                    errors = details?.Errors ?? [],
                    errors_truncated = details?.Truncated ?? false,
                    service_build = build?.ToString(),
                    process_id = processId,
                    setup_attempt = setup?.Attempt,
                    setup_race = setup?.Race,
                    setup_role = setup?.Role,
                    setup_path = setup?.Path,
                    setup_phase = setup?.Phase,
                    setup_outcome = setup?.Outcome,
                    setup_milestone = setup?.Milestone,
                    phase_ms = setup?.PhaseMs,
                    total_ms = setup?.TotalMs,
                    udp_sockets = setup?.UdpSockets,
                    reflexive_candidates = setup?.ReflexiveCandidates,
                    mapping_variance = setup?.MappingVariance,
                }));
            }
            catch
            {
                // Avoid unbounded terminal output during a sustained storage fault.
                var now = Environment.TickCount64;
                // Example: a fault at 0 s prints a notice, a fault at 30 s stays silent, and a
                // fault at 61 s prints again and resets the clock.
                if (_lastUnavailable == long.MinValue || now - _lastUnavailable >= 60_000)
                {
                    _lastUnavailable = now;
                    // A failing console write is swallowed as well, so the record path never
                    // throws.
                    try { Console.Error.WriteLine("SOLVOVEX_EXTENSION_DIAGNOSTIC_LOG_UNAVAILABLE"); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Dispose is idempotent; a second call leaves the slot unchanged.
    /// </summary>
    private sealed class RestoreScope(AsyncLocal<string?> slot, string? previous) : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Restores the value captured when the scope was created, even if the slot was changed
        /// again after that.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; slot.Value = previous; }
    }

    /// <summary>
    /// Every member is nullable; events fill only the fields they carry, and the rest are written
    /// as null.
    /// </summary>
    private sealed record SetupMetadata(
        long? Attempt = null,
        long? Race = null,
        string? Role = null,
        string? Path = null,
        string? Phase = null,
        string? Outcome = null,
        string? Milestone = null,
        long? PhaseMs = null,
        long? TotalMs = null,
        int? UdpSockets = null,
        int? ReflexiveCandidates = null,
        bool? MappingVariance = null);

    /// <summary>
    /// Truncated is true when the exception chain has more than four links.
    /// </summary>
    private sealed record FailureDetails(int? HttpStatus, ErrorDetail[] Errors, bool Truncated, string? BrokerError);

    /// <summary>
    /// Lower-case snake_case member names, so each entry in the errors array serializes with keys
    /// such as kind and socket_error_code.
    /// </summary>
    private sealed record ErrorDetail(string kind, string? http_request_error, string? socket_error, int? socket_error_code);
}
