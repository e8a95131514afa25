/*
 * Exercises the operator-side control and data socket clients end to end over a loopback
 * WebSocket, with the host side built on the accepted peer transport. TransmitAsync queues input
 * before connecting, so the tests see what the transmitter does with a backlog: merging pointer
 * moves, numbering events and dropping input across a service fence. The data test sends random
 * bytes as a file. The receiver rebuilds a SHA-256 from the chunks and compares it with the hash
 * carried in the end packet.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Tests;

public sealed class ClientCoreSocketTests
{
    static readonly LeaseCredentials Lease = new("lease", "token");

    /// <summary>
    /// Each helper sets Sequence to 0. The transmitter assigns the real numbers, and the tests
    /// check those separately.
    /// </summary>
    static ControlEvent Move(int x, int y) => new(0, ControlEventKind.PointerMove, ControlEventFlags.None, x, y, 0);
    static ControlEvent Button(bool down) => new(0, ControlEventKind.PointerButton, down ? ControlEventFlags.Down : ControlEventFlags.None, 5, 5, (int)ControlMouseButton.Left);
    static ControlEvent Key(int key) => new(0, ControlEventKind.Key, ControlEventFlags.Down, key, 0, 0);

    /// <summary>The operator's transmitter sends over a loopback control socket; the host side reads with ControlSocketClient.</summary>
    static async Task<List<ControlEvent>> TransmitAsync(Action<OperatorControlTransmitter> queue, int expected)
    {
        using var loopback = new ClientCoreLoopbackWebSocket();
        await using var transmitter = new OperatorControlTransmitter(false);
        // Input is queued before ConnectAsync, so all of it is already waiting when the socket
        // opens.
        queue(transmitter);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await transmitter.ConnectAsync(loopback.Endpoint("ws/control/operator/s1"), Lease, timeout.Token);
        await using var host = new ControlSocketClient(await loopback.PeerAsync());
        var received = new List<ControlEvent>();
        var done = new TaskCompletionSource();
        // The receive loop runs in the background. done completes once the expected number of
        // events has arrived.
        _ = host.ReceiveAsync(input =>
        {
            received.Add(input);
            if (received.Count == expected) done.TrySetResult();
            return Task.CompletedTask;
        }, timeout.Token);
        await done.Task.WaitAsync(timeout.Token);
        // Anything queued beyond the expected events would arrive right behind them.
        await Task.Delay(200);
        return received;
    }

    [Fact]
    public async Task OperatorControlTransmitter_KeepsOrderAndMergesConsecutivePointerMoves()
    {
        var received = await TransmitAsync(transmitter =>
        {
            // Seven events are queued and five are expected. Move(1,1) is absorbed by Move(2,2),
            // and Move(3,3) by Move(4,4), while the button events between them break the run of
            // moves.
            foreach (var input in new[] { Move(1, 1), Move(2, 2), Button(true), Button(false), Move(3, 3), Move(4, 4), Key(0x41) })
                Assert.True(transmitter.TryQueue(input));
        }, 5);

        Assert.Equal([Move(2, 2), Button(true), Button(false), Move(4, 4), Key(0x41)],
            received.Select(input => input with { Sequence = 0 }));
        // Numbers start at 1 and count only the events sent, so a merged move takes no sequence
        // number.
        Assert.Equal([1L, 2, 3, 4, 5], received.Select(input => input.Sequence));
    }

    [Fact]
    public async Task OperatorControlTransmitter_DropsInputOfAnOldServiceGeneration()
    {
        var received = await TransmitAsync(transmitter =>
        {
            Assert.True(transmitter.TryQueue(Key(0x41)));
            // After the fence, TryQueue refuses new input until ResumeAfterDisplaySwitch is
            // called.
            transmitter.PauseForServiceFence();
            Assert.False(transmitter.TryQueue(Key(0x42)));
            transmitter.ResumeAfterDisplaySwitch();
            Assert.True(transmitter.TryQueue(Key(0x43)));
        }, 1);

        // Only 0x43 arrives. 0x41 was queued before the fence and is discarded along with the old
        // generation.
        Assert.Equal(0x43, Assert.Single(received).Value1);
    }

    [Fact]
    public async Task DataSocketClient_SendsAFileWhoseHashThePeerVerifies()
    {
        using var loopback = new ClientCoreLoopbackWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var operatorSide = new DataSocketClient(false);
        await operatorSide.ConnectAsync(loopback.Endpoint("ws/data/operator/s1"), Lease, timeout.Token);
        await using var hostSide = new DataSocketClient(await loopback.PeerAsync());

        // Random content means any lost, duplicated or reordered chunk changes the hash.
        var content = RandomNumberGenerator.GetBytes(150_000);
        var transferId = Guid.NewGuid();
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        FileTransferMetadata? offered = null;
        long received = 0;
        var verified = new TaskCompletionSource<bool>();
        // Every packet must carry the transfer id. FileStart holds JSON metadata, FileChunk bytes
        // feed the running hash, and FileEnd holds the sender's hash.
        var receiving = hostSide.ReceiveAsync(packet =>
        {
            Assert.Equal(transferId, packet.TransferId);
            if (packet.Kind == DataMessageKind.FileStart) offered = JsonSerializer.Deserialize<FileTransferMetadata>(packet.Payload);
            else if (packet.Kind == DataMessageKind.FileChunk) { digest.AppendData(packet.Payload); received += packet.Payload.Length; }
            else if (packet.Kind == DataMessageKind.FileEnd) verified.TrySetResult(packet.Payload.AsSpan().SequenceEqual(digest.GetHashAndReset()));
            return Task.CompletedTask;
        }, timeout.Token);

        var metadata = new FileTransferMetadata("report.bin", content.Length);
        await operatorSide.SendStreamAsync(new MemoryStream(content), metadata, transferId, null, timeout.Token);

        // True only if the hash in FileEnd equals the hash of the chunks, taken in the order they
        // arrived.
        Assert.True(await verified.Task.WaitAsync(timeout.Token));
        Assert.Equal(content.Length, received);
        Assert.Equal("report.bin", offered?.FileName);
    }
}
