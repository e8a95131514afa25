// Stand-in for the Windows.Win32 namespace the CsWin32 source generator makes (no registry here
// serves it). It declares only what the desktop uses: the WM_PAINT message number.
namespace Windows.Win32;

internal static partial class PInvoke
{
    internal const uint WM_PAINT = 0x000F;
}
