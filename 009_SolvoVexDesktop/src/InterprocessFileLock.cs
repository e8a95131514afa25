namespace SolvoVex.Desktop;

/// <summary>
/// A lock shared by every process of the user: the file "{path}.lock" held open without sharing.
/// The holder can publish a line about itself in "{path}.owner", which others read while the lock
/// is held. Disposing releases the lock.
/// </summary>
internal sealed class InterprocessFileLock : IDisposable
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    private readonly FileStream _stream;
    private readonly string _path;

    private InterprocessFileLock(string path, FileStream stream)
    {
        _path = path;
        _stream = stream;
    }

    /// <summary>Waits up to the timeout (10 s by default) and throws an IOException when still held.</summary>
    internal static InterprocessFileLock Acquire(string path, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? DefaultTimeout);
        while (true)
        {
            if (TryAcquire(path, out var held)) return held!;
            if (DateTime.UtcNow >= deadline) throw new IOException("The lock " + path + " is held by another process.");
            Thread.Sleep(25);
        }
    }

    /// <summary>Returns false at once when another holder has the lock.</summary>
    internal static bool TryAcquire(string path, out InterprocessFileLock? held)
    {
        held = null;
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        try
        {
            var stream = new FileStream(full + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            held = new InterprocessFileLock(full, stream);
            return true;
        }
        catch (IOException) when (File.Exists(full + ".lock")) { return false; }
    }

    internal void WriteOwnerInfo(string owner) =>
        UnattendedAccessProfileStore.WriteAtomically(_path + ".owner", System.Text.Encoding.UTF8.GetBytes(owner));

    public void Dispose() => _stream.Dispose();
}
