/*
 * Lets a caller set, but not read back, an integer screen quality.
 */
namespace SolvoVex.Video.Jrs5Provider;

public interface IJrs5ScreenQuality
{
    int ScreenQuality { set; }
}
