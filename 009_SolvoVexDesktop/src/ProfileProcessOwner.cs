using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace SolvoVex.Desktop;

/// <summary>The reading half of ProfileProcessOwner (Program.cs): who holds a role's lease.</summary>
internal sealed partial class ProfileProcessOwner
{
    private const uint QueryLimitedInformation = 0x1000, TokenQuery = 0x0008;
    private const int TokenElevation = 20;

    /// <summary>
    /// Not busy when the lease file is free. A held lease whose owner record or process cannot be
    /// read, or whose process started at another time (a reused PID), is busy with nothing known
    /// about it, so it never counts as this same image.
    /// </summary>
    internal static Owner Inspect(string root, bool host) => InspectPath(LockPath(root, host));

    /// <summary>Who holds the session's host lock (HostInstanceLease), read as a role's lease is.</summary>
    internal static Owner InspectHostSession(string root) => InspectPath(HostSessionPath(root));

    /// <summary>The session's host lock, written with the same owner record as a role's lease.</summary>
    internal static ProfileProcessOwner? TryAcquireHostSession(string root)
    {
        if (!InterprocessFileLock.TryAcquire(HostSessionPath(root), out var lease)) return null;
        try { return new ProfileProcessOwner(lease!); }
        catch { lease!.Dispose(); throw; }
    }

    private static string HostSessionPath(string root)
    {
        using var process = Process.GetCurrentProcess();
        return Path.Combine(root, $"host-session-{process.SessionId}");
    }

    private static Owner InspectPath(string path)
    {
        if (!FileBusy(path + ".lock")) return new(false);
        try
        {
            var record = JsonSerializer.Deserialize<Record>(File.ReadAllText(path + ".owner"));
            if (record is null) return new(true);
            using var process = Process.GetProcessById(record.Pid);
            if (process.StartTime.ToUniversalTime().Ticks != record.Started) return new(true);
            var image = process.MainModule?.FileName;
            if (image is null || Elevated(record.Pid) is not { } elevated) return new(true, record.Pid, record.Started, record.Window);
            return new(true, record.Pid, record.Started, record.Window, image, FileVersionInfo.GetVersionInfo(image).FileVersion ?? string.Empty, elevated);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or
                                          ArgumentException or InvalidOperationException or Win32Exception)
        {
            return new(true);
        }
    }

    private static bool? Elevated(int pid)
    {
        using var process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token)) return null;
        using (token) return GetTokenInformation(token, TokenElevation, out var value, sizeof(int), out _) ? value != 0 : null;
    }
}

/// <summary>Whether this user's host process or split viewer is running in this session.</summary>
internal static class HostProcessOwner
{
    internal static bool IsRunning(bool viewer) => ProfileProcessOwner.Inspect(ProfileProcessOwner.Root, host: !viewer).Busy;
}
