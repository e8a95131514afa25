/*
 * Names the Windows desktop kinds: default, secure and screen saver.
 */
namespace SolvoVex.Desktop
{
    internal enum WindowsDesktopKind { Default, Secure, ScreenSaver }
}
