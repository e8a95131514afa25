namespace SolvoVex.Desktop;

/// <summary>
/// One payload ready to send. OwnsPath marks a temporary archive that disposal deletes; a file
/// sent as it is never belongs to the transfer.
/// </summary>
internal sealed record PreparedTransfer(string PayloadPath, string DisplayName, bool Archive, string? RootName, long OriginalLength, bool OwnsPath) : IDisposable
{
    public void Dispose()
    {
        if (OwnsPath) { try { File.Delete(PayloadPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}

/// <summary>
/// The parts of one transfer; BatchId is set only when a directory is split into several parts.
/// </summary>
internal sealed record PreparedTransferBatch(Guid? BatchId, IReadOnlyList<PreparedTransfer> Parts) : IDisposable
{
    public void Dispose()
    {
        foreach (var part in Parts) part.Dispose();
    }
}
