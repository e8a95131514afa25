using System.Security.Cryptography;

namespace SolvoVex.Desktop;

/// <summary>
/// This process's own image, held open against replacement for as long as the object lives, after
/// its SHA-256 digest has been authorised (DotNetDesktopBridgeTrust.Authorize: the signed release's
/// desktop executable). Agents are started from this Path only.
/// </summary>
internal sealed class DotNetDesktopBridgeImage : IDisposable
{
    private readonly FileStream _file;

    internal string Path { get; }

    internal DotNetDesktopBridgeImage(Func<string, byte[], bool> authorize)
    {
        Path = DotNetDesktopBridgeWindows.Image;
        _file = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try { DotNetDesktopBridgeWindows.Require(authorize(Path, SHA256.HashData(_file))); }
        catch { _file.Dispose(); throw; }
    }

    public void Dispose() => _file.Dispose();
}
