using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Sends a local file or folder over the data channel. TransferArchivePreparer decides whether it
/// goes as it is, as one archive or as an archive series; every part of a series travels under the
/// same transfer id and repeats the batch id, so the receiver can check the order.
/// </summary>
internal static class WindowsFileTransfer
{
    /// <summary>
    /// Without a destination the peer keeps the verified file for saving.
    /// </summary>
    internal static Task SendFileAsync(DataSocketClient client, string path, Action<long, long>? progress, CancellationToken ct)
        => SendFileAsync(client, path, null, Guid.NewGuid(), FileConflictPolicy.Fail, progress, ct);

    internal static Task SendFileAsync(DataSocketClient client, string path, string? destinationDirectory, FileConflictPolicy conflictPolicy, Action<long, long>? progress, CancellationToken ct)
        => SendFileAsync(client, path, destinationDirectory, Guid.NewGuid(), conflictPolicy, progress, ct);

    internal static async Task SendFileAsync(DataSocketClient client, string path, string? destinationDirectory, Guid transferId, FileConflictPolicy conflictPolicy, Action<long, long>? progress, CancellationToken ct)
    {
        using var batch = await TransferArchivePreparer.PrepareBatchAsync(path, ct).ConfigureAwait(false);
        for (var index = 0; index < batch.Parts.Count; index++)
        {
            var part = batch.Parts[index];
            await using var stream = MappedDriveAccess.Run(part.PayloadPath, () => new FileStream(part.PayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true));
            var metadata = new FileTransferMetadata(part.DisplayName, stream.Length, destinationDirectory, part.IsArchive, part.RootName,
                part.OriginalLength, batch.BatchId, index, batch.Parts.Count, conflictPolicy);
            await client.SendStreamAsync(stream, metadata, transferId, progress, ct).ConfigureAwait(false);
        }
    }
}
