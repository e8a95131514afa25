using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using SolvoVex.Client.Core;

namespace SolvoVex.Tests;

static class DesktopPlatformSetup
{
    /// <summary>
    /// The desktop's module initializer sets the client core's platform to Windows' once the desktop
    /// assembly is first used, and that platform does not run here. It is run before any test, and
    /// the loopback network the core's tests rely on takes its place, whatever test runs first.
    /// The desktop's data session names FileManagerPanel, a WinForms UserControl, and the tests
    /// carry no WinForms, so the WinForms stand-in is loaded in its place.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        AssemblyLoadContext.Default.Resolving += static (context, name) => name.Name == "System.Windows.Forms"
            ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "winforms-stand-in", "System.Windows.Forms.dll"))
            : null;
        RuntimeHelpers.RunModuleConstructor(typeof(SolvoVex.Desktop.UnattendedAccessProfileStore).Module.ModuleHandle);
        typeof(ClientPlatform).GetField("_network", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, new ManagedTransportLoopbackNetwork());
    }
}
