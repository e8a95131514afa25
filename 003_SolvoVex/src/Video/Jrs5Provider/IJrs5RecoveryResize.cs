/*
 * Lets a caller set, but not read back, whether recovery resize is allowed.
 */
namespace SolvoVex.Video.Jrs5Provider;

public interface IJrs5RecoveryResize
{
    bool AllowRecoveryResize { set; }
}
