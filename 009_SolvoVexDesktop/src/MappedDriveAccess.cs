using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SolvoVex.Desktop;

/// <summary>
/// The one gate every local file-system action of a data session passes through, named by the
/// path (and an optional second path) it touches. A drive letter the user mapped (HKCU\Network)
/// that this process cannot see, as in an elevated host whose logon session holds none of the
/// user's mappings, is connected again before the action. The action runs on the calling thread
/// and its result and exceptions pass through unchanged.
/// </summary>
internal static class MappedDriveAccess
{
    private const int ResourceTypeDisk = 1, ConnectTemporary = 4;

    internal static void Run(string path, Action action, string? second = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Connect(path);
        Connect(second);
        action();
    }

    internal static T Run<T>(string path, Func<T> action, string? second = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Connect(path);
        Connect(second);
        return action();
    }

    /// <summary>
    /// A path without a drive letter, a drive already present, or a letter the user never mapped
    /// is left alone; a connection that fails leaves the action to meet the missing drive itself.
    /// </summary>
    private static void Connect(string? path)
    {
        if (!OperatingSystem.IsWindows() || path is null || path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0])) return;
        var letter = char.ToUpperInvariant(path[0]);
        if (Directory.Exists($"{letter}:\\")) return;
        using var mapping = Registry.CurrentUser.OpenSubKey($@"Network\{letter}");
        if (mapping?.GetValue("RemotePath") is not string remote || remote.Length == 0) return;
        var resource = new NetResource { Type = ResourceTypeDisk, LocalName = $"{letter}:", RemoteName = remote };
        var error = WNetAddConnection2(ref resource, null, null, ConnectTemporary);
        if (error != 0) ClientDiagnostics.Warning("mapped_drive", "connect_failed", ("drive", letter), ("error", error));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope, Type, DisplayType, Usage;
        public string? LocalName, RemoteName, Comment, Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
    private static extern int WNetAddConnection2(ref NetResource resource, string? password, string? userName, int flags);
}
