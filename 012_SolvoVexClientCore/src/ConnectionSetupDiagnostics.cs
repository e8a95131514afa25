/*
 * Times one connection setup attempt as a series of named phases and writes a diagnostic event as
 * each phase ends. Phase closes the current phase as complete and opens the next one. Dispose
 * closes the last phase with the stored outcome, which stays "failed" unless Success, Canceled or
 * Unsupported is called first. Milestone logs a point event with the total elapsed time and leaves
 * the phase unchanged.
 */
namespace SolvoVex.Client.Core;

/// <summary>Records bounded setup phase and total timings without retaining
/// either server address, endpoint URI, bearer credential, or QUIC peer
/// authentication credential.</summary>
public sealed class ConnectionSetupDiagnostics : IDisposable
{
    /// <summary>
    /// Shared by all instances; Interlocked.Increment gives each instance its own attempt number,
    /// starting at 1.
    /// </summary>
    static long _nextAttempt;
    readonly string _role; readonly string _path; readonly long _attempt = Interlocked.Increment(ref _nextAttempt);
    readonly long _race; readonly long _started = Environment.TickCount64; long _phaseStarted = Environment.TickCount64;
    string _phase = "configuration"; string _outcome = "failed";

    internal ConnectionSetupDiagnostics(bool host, ManagedWanTransportMode mode, long race = 0,
        string firstPhase = "configuration")
    {
        _role = host ? "host" : "operator"; _path = ManagedWanTransportModeParser.ToLogValue(mode);
        _phase = firstPhase; _race = race;
    }
    internal void Phase(string next)
    { WritePhase("complete"); _phase = next; _phaseStarted = Environment.TickCount64; }
    internal void Success() => _outcome = "ready";
    internal void Canceled() => _outcome = "canceled";
    internal void Unsupported() => _outcome = "unsupported";
    internal void Milestone(string name) => CoreDiagnostics.Event("managed_setup", "milestone",
        ("attempt_no", _attempt), ("race_no", _race), ("role", _role), ("path", _path),
        ("milestone", name), ("total_ms", Math.Max(0, Environment.TickCount64 - _started)));
    /// <summary>
    /// Elapsed times are clamped at zero. race_no stays 0 unless the constructor is given a race
    /// number.
    /// </summary>
    void WritePhase(string outcome) => CoreDiagnostics.Event("managed_setup", "phase", ("attempt_no", _attempt),
        ("race_no", _race), ("role", _role), ("path", _path), ("phase", _phase), ("outcome", outcome),
        ("phase_ms", Math.Max(0, Environment.TickCount64 - _phaseStarted)),
        ("total_ms", Math.Max(0, Environment.TickCount64 - _started)));

    public void Dispose() => WritePhase(_outcome);
}
