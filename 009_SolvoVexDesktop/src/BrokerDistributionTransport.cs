using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Desktop;

/// <summary>
/// The distribution's way to its targets through each target's broker: the unattended password
/// the viewer remembers for the host (ViewerCredentialStore) opens an AuxiliaryConnection, and
/// the run's staged parts go over its data channel as the desktop sends files.
/// </summary>
internal sealed class BrokerDistributionTransport(ViewerCredentialStore credentials, bool allowUntrustedLanCertificate) : IDistributionTransport
{
    /// <summary>The target is reachable when its broker hands out the host's challenge (for the saved key, once one is saved).</summary>
    public async Task CheckAccessAsync(DistributionTarget target, CancellationToken ct)
    {
        var locator = await AuxiliaryConnection.ResolveAsync(target.Target, ct).ConfigureAwait(false);
        using var broker = new BrokerApiClient(target.Broker, allowUntrustedLanCertificate);
        _ = await broker.WaitForHostChallengeAsync(locator, credentials.Get(locator)?.HostKeyFingerprint ?? "", ct).ConfigureAwait(false);
    }

    /// <summary>The password is stored, pinned to the host's key, only after the host admitted a session with it.</summary>
    public async Task SaveCredentialAsync(DistributionTarget target, string password, CancellationToken ct)
    {
        var locator = await AuxiliaryConnection.ResolveAsync(target.Target, ct).ConfigureAwait(false);
        await using var connection = await AuxiliaryConnection.ConnectAsync(target.Broker, allowUntrustedLanCertificate,
            new SavedViewerCredential(locator, credentials.Get(locator)?.HostKeyFingerprint ?? "", password), RemoteCapability.File, ct).ConfigureAwait(false);
        credentials.Put(locator, connection.HostKeyFingerprint, password);
    }

    public async Task SendAsync(DistributionTarget target, DistributionJob job, IReadOnlyList<DistributionPart> parts, Action<DistributionPart> sent, CancellationToken ct)
    {
        var locator = await AuxiliaryConnection.ResolveAsync(target.Target, ct).ConfigureAwait(false);
        var credential = credentials.Get(locator) ?? throw new AuthenticationException(UiLanguage.Text("extended.accessFailed"));
        await using var connection = await AuxiliaryConnection.ConnectAsync(target.Broker, allowUntrustedLanCertificate, credential, RemoteCapability.File, ct).ConfigureAwait(false);
        await using var client = new DataSocketClient(connection.Transport.DataTransport);
        await client.ConnectAsync(connection.DataUri, connection.Lease, ct).ConfigureAwait(false);
        await SendPartsAsync(client, job, parts, sent, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each source goes as its parts in order under one transfer id, into the job's destination
    /// with its conflict rule; the host stores every part and answers the last one of a source
    /// with its result, which confirms the source's parts (within two minutes, as an upload waits).
    /// </summary>
    internal static async Task SendPartsAsync(DataSocketClient client, DistributionJob job, IReadOnlyList<DistributionPart> parts, Action<DistributionPart> sent, CancellationToken ct)
    {
        ConcurrentDictionary<Guid, TaskCompletionSource<FileSystemOperationResult>> pending = [];
        using var receiving = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var receive = client.ReceiveAsync(packet =>
        {
            if (packet.Kind == DataMessageKind.FileSystemOperationResult && pending.TryGetValue(packet.TransferId, out var completion))
                completion.TrySetResult(JsonSerializer.Deserialize<FileSystemOperationResult>(packet.Payload) ?? throw new InvalidDataException("Invalid data packet."));
            return Task.CompletedTask;
        }, receiving.Token);
        try
        {
            foreach (var source in parts.GroupBy(p => p.SourceIndex))
            {
                var transferId = Guid.NewGuid();
                var completion = pending[transferId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
                foreach (var part in source)
                {
                    await using var stream = new FileStream(part.File, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
                    await client.SendStreamAsync(stream, new FileTransferMetadata(part.Name, part.Length, job.Destination, part.Archive, part.Root,
                            part.OriginalLength, part.BatchId, part.Index, part.Count, job.Conflict), transferId, null, ct).ConfigureAwait(false);
                }
                // A data channel that ends first leaves no result to wait for.
                if (await Task.WhenAny(completion.Task, receive).WaitAsync(TimeSpan.FromMinutes(2), ct).ConfigureAwait(false) != completion.Task)
                {
                    await receive.ConfigureAwait(false);
                    throw new IOException(UiLanguage.Text("extended.hostUnavailable"));
                }
                var result = await completion.Task.ConfigureAwait(false);
                if (!result.Success) throw new IOException(result.Error);
                foreach (var part in source) sent(part);
            }
        }
        finally
        {
            receiving.Cancel();
            try { await receive.ConfigureAwait(false); } catch (Exception exception) when (exception is OperationCanceledException or IOException or System.Net.WebSockets.WebSocketException or InvalidDataException) { }
        }
    }
}
