using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

public interface IAccountTokenStore
{
    /// <summary>
    /// Dispose the returned handle to release the acquisition. Load may return null, and Save(null)
    /// clears the stored tokens.
    /// </summary>
    Task<IDisposable> AcquireAsync(TimeSpan timeout, CancellationToken cancellationToken);
    AccountTokens? Load();
    void Save(AccountTokens? tokens);
}
public interface IProtectedRecordStore
{
    IDisposable Acquire();
    byte[]? Read(int maximumBytes);
    void Write(ReadOnlySpan<byte> plaintext);
}
