/*
 * Reports whether the current Windows identity is in the Administrators role, and builds start
 * info that relaunches a given executable through the shell "runas" verb, which requests
 * elevation. Every argument passes through PortableUiAccessBootstrap.ValidateAgentArguments before
 * it is added.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace SolvoVex.Desktop;

internal static class HostElevation
{
    public static bool IsElevated { get { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }

    public static ProcessStartInfo CreateRestartInfo(string processPath, bool enableRdpInspiredShadowTest = false)
        => CreateRestartInfo(processPath, enableRdpInspiredShadowTest ? ["--rdpi-shadow-test"] : []);

    public static ProcessStartInfo CreateRestartInfo(string processPath, IEnumerable<string> arguments)
    {
        if (string.IsNullOrWhiteSpace(processPath) || !Path.IsPathFullyQualified(processPath))
            throw new ArgumentException("A fully qualified executable path is required.", nameof(processPath));
        // UseShellExecute must be true for the Verb to apply. The working directory is the
        // executable's own folder.
        var startInfo = new ProcessStartInfo { FileName = processPath, WorkingDirectory = Path.GetDirectoryName(processPath), UseShellExecute = true, Verb = "runas" };
        foreach (var argument in PortableUiAccessBootstrap.ValidateAgentArguments(arguments)) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }
}
