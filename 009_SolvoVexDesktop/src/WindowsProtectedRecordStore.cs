using System.Security.Cryptography;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// One record in a file, protected with DPAPI for the current user and replaced atomically.
/// Acquire holds the record's interprocess lock for a read-change-write.
/// </summary>
internal sealed class WindowsProtectedRecordStore(string path) : IProtectedRecordStore
{
    private readonly string _path = Path.GetFullPath(path);

    public IDisposable Acquire() => InterprocessFileLock.Acquire(_path);

    /// <summary>
    /// Null when there is no record; a record that grows past maximumBytes is rejected before it is
    /// decrypted.
    /// </summary>
    public byte[]? Read(int maximumBytes)
    {
        if (!File.Exists(_path)) return null;
        byte[] protectedBytes = File.ReadAllBytes(_path);
        if (protectedBytes.Length == 0 || protectedBytes.Length > maximumBytes + 4096)
            throw new InvalidDataException("Invalid protected record.");
        var plaintext = WindowsDataProtection.Unprotect(protectedBytes);
        if (plaintext.Length > maximumBytes)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw new InvalidDataException("Invalid protected record.");
        }
        return plaintext;
    }

    public void Write(ReadOnlySpan<byte> plaintext)
    {
        var copy = plaintext.ToArray();
        try { UnattendedAccessProfileStore.WriteAtomically(_path, WindowsDataProtection.Protect(copy)); }
        finally { CryptographicOperations.ZeroMemory(copy); }
    }
}
