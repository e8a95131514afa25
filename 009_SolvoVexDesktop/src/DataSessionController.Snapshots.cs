using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

internal sealed partial class DataSessionController
{
    /// <summary>
    /// Serves a snapshot of a local file for a verified, resumable download. Hashing may read up
    /// to 2 GiB, so it runs on the thread pool.
    /// </summary>
    private async Task HandleSnapshotRequestAsync(DataPacket packet)
    {
        var request = packet.Deserialize<FileSnapshotRequest>();
        var response = await Task.Run(() => _fileSnapshots.CreateAsync(request.SourcePath, _lifetime.Token), _lifetime.Token).ConfigureAwait(false);
        await _client.SendJsonAsync(DataMessageKind.FileSnapshotResponse, packet.TransferId, response, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// A reply whose id is no longer pending is dropped.
    /// </summary>
    private void HandleSnapshotResponse(DataPacket packet)
    {
        var response = packet.Deserialize<FileSnapshotResponse>();
        if (_pendingSnapshots.TryGetValue(packet.TransferId, out var pending)) { pending.TrySetResult(response); }
    }

    private async Task HandleRangeRequestAsync(DataPacket packet)
    {
        var request = packet.Deserialize<FileRangeRequest>();
        var response = await _fileSnapshots.ReadAsync(request, _lifetime.Token).ConfigureAwait(false);
        await _client.SendJsonAsync(DataMessageKind.FileRangeResponse, packet.TransferId, response, _lifetime.Token).ConfigureAwait(false);
    }

    private void HandleRangeResponse(DataPacket packet)
    {
        var response = packet.Deserialize<FileRangeResponse>();
        if (_pendingRanges.TryGetValue(packet.TransferId, out var pending)) { pending.TrySetResult(response); }
    }

    /// <summary>
    /// Called once when the session's authority withdraws file transfer or clipboard: the data
    /// session ends, cancelling its transfers and clipboard offers. Disposing again later is
    /// harmless.
    /// </summary>
    internal async Task RevokeAuthorityAsync() => await DisposeAsync().ConfigureAwait(false);
}
