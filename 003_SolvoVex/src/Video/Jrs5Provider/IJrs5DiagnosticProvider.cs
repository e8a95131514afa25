using SolvoVex.Video.Contracts;

namespace SolvoVex.Video.Jrs5Provider;

/// <summary>
/// RecoveryRequested is set when the decoder refused a packet and waits for a recovery frame;
/// applying one clears it.
/// </summary>
public readonly record struct Jrs5DecoderDiagnosticState(
    bool RecoveryRequested,
    VideoRecoveryReason RecoveryReason);

public interface IJrs5DiagnosticProvider
{
    Jrs5DecoderDiagnosticState State { get; }
}
