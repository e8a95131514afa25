using System.Reflection;
using System.Runtime.CompilerServices;
using SolvoVex.Client.Core;

namespace SolvoVex.Tests;

static class DesktopPlatformSetup
{
    /// <summary>
    /// The desktop's module initializer sets the client core's platform to Windows' once the desktop
    /// assembly is first used, and that platform does not run here. It is run before any test, and
    /// the loopback network the core's tests rely on takes its place, whatever test runs first.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        RuntimeHelpers.RunModuleConstructor(typeof(SolvoVex.Desktop.UnattendedAccessProfileStore).Module.ModuleHandle);
        typeof(ClientPlatform).GetField("_network", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, new ManagedTransportLoopbackNetwork());
    }
}
