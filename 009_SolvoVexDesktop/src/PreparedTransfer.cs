namespace SolvoVex.Desktop;

/// <summary>
/// The owned upload package and display naming for one local file/folder.
/// </summary>
internal sealed record PreparedTransfer(
    string PayloadPath,
    string DisplayName,
    bool IsArchive,
    string RootName,
    long OriginalLength,
    bool DeletePayloadAfterSend) : IDisposable
{
    /// <summary>
    /// Only a payload this package owns is deleted, and a missing file is not an error. Delete
    /// failures are swallowed so that Dispose never throws.
    /// </summary>
    public void Dispose()
    {
        if (DeletePayloadAfterSend)
        {
            try { File.Delete(PayloadPath); } catch { }
        }
    }
}
internal sealed record PreparedTransferBatch(Guid? BatchId, IReadOnlyList<PreparedTransfer> Parts) : IDisposable
{
    public void Dispose()
    {
        // Part disposal never throws, so every part gets its cleanup attempt even if an earlier
        // delete fails.
        foreach (var part in Parts) part.Dispose();
    }
}
