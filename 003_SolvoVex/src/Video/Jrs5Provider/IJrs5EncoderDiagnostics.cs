/*
 * Exposes the encoder's current diagnostic snapshot through a single read-only property.
 */
namespace SolvoVex.Video.Jrs5Provider;

public interface IJrs5EncoderDiagnostics
{
    Jrs5EncoderDiagnosticSnapshot DiagnosticSnapshot { get; }
}
