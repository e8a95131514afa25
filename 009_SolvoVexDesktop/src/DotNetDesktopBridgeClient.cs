using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SolvoVex.Desktop;

/// <summary>
/// The signed-in host's end of the desktop bridge: it says the hello an agent answers
/// (DotNetDesktopBridgeServer: version 1, the control flag, 1) and then sends one command at a
/// time, each answered with the same epoch, grant and sequence, a Capture with a Frame and every
/// other command with an empty Acknowledge of the same frame; a Failure ends the call.
/// </summary>
internal sealed partial class DotNetDesktopBridgeClient : IDotNetDesktopBridgeChannel
{
    private readonly Stream _stream;
    private readonly DotNetDesktopBridgePacket _hello;
    private readonly SemaphoreSlim _gate = new(1);
    private ulong _sequence = 1;

    private DotNetDesktopBridgeClient(Stream stream, DotNetDesktopBridgePacket hello) { _stream = stream; _hello = hello; }

    /// <summary>
    /// Says the hello on the stream (a random 63-bit grant) and takes the agent's Acknowledge.
    /// </summary>
    internal static async Task<DotNetDesktopBridgeClient> OpenAsync(Stream stream, ulong epoch, bool control, CancellationToken ct)
    {
        var grant = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) & 0x7FFFFFFFFFFFFFFF;
        DotNetDesktopBridgeWindows.Require(grant != 0);
        var hello = new DotNetDesktopBridgePacket(DotNetDesktopBridgeCommand.Hello, epoch, grant, 1, 0, [1, control ? (byte)1 : (byte)0, 1]);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await hello.WriteAsync(stream, timeout.Token).ConfigureAwait(false);
        var reply = await DotNetDesktopBridgePacket.ReadAsync(stream, timeout.Token).ConfigureAwait(false);
        DotNetDesktopBridgeDiagnostics.ThrowFailure(reply, hello.Epoch, hello.Grant, hello.Sequence);
        DotNetDesktopBridgeWindows.Require(reply.Kind == DotNetDesktopBridgeCommand.Acknowledge && reply.Epoch == hello.Epoch
            && reply.Grant == hello.Grant && reply.Sequence == hello.Sequence && reply.Payload.Length == 0);
        return new(stream, hello);
    }

    private async Task<DotNetDesktopBridgePacket> Exchange(DotNetDesktopBridgeCommand kind, byte[] bytes, ulong frame, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var request = _hello with { Kind = kind, Sequence = checked(++_sequence), Frame = frame, Payload = bytes };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await request.WriteAsync(_stream, timeout.Token).ConfigureAwait(false);
            var response = await DotNetDesktopBridgePacket.ReadAsync(_stream, timeout.Token).ConfigureAwait(false);
            DotNetDesktopBridgeDiagnostics.ThrowFailure(response, request.Epoch, request.Grant, request.Sequence);
            DotNetDesktopBridgeWindows.Require(response.Epoch == request.Epoch && response.Grant == request.Grant
                && response.Sequence == request.Sequence
                && response.Kind == (kind == DotNetDesktopBridgeCommand.Capture ? DotNetDesktopBridgeCommand.Frame : DotNetDesktopBridgeCommand.Acknowledge));
            if (kind != DotNetDesktopBridgeCommand.Capture)
                DotNetDesktopBridgeWindows.Require(response.Frame == frame && response.Payload.Length == 0);
            return response;
        }
        finally { _gate.Release(); }
    }

    public async Task<DotNetDesktopBridgeFrame> CaptureAsync(CancellationToken ct, int displayIndex = 0)
    {
        var index = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(index, displayIndex);
        return DotNetDesktopBridgeFrame.Decode(await Exchange(DotNetDesktopBridgeCommand.Capture, index, 0, ct).ConfigureAwait(false));
    }

    public async Task RetainFrameAsync(ulong frame, CancellationToken ct)
        => await Exchange(DotNetDesktopBridgeCommand.RetainFrame, [], frame, ct).ConfigureAwait(false);

    public async Task PresentedAsync(ulong frame, CancellationToken ct)
        => await Exchange(DotNetDesktopBridgeCommand.Presented, [], frame, ct).ConfigureAwait(false);

    public async Task InputAsync(byte[] packet, ulong frame, CancellationToken ct)
        => await Exchange(DotNetDesktopBridgeCommand.Input, packet, frame, ct).ConfigureAwait(false);

    public async Task RevokeAsync(CancellationToken ct) => await Exchange(DotNetDesktopBridgeCommand.Revoke, [], 0, ct).ConfigureAwait(false);

    public async Task ReleaseInputAsync(CancellationToken ct)
        => await Exchange(DotNetDesktopBridgeCommand.ReleaseInput, [], 0, ct).ConfigureAwait(false);

    /// <summary>
    /// Waits for an exchange in progress (its timeout bounds it), so the stream is never closed
    /// under a read or write.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _stream.DisposeAsync().ConfigureAwait(false); } finally { _gate.Release(); }
    }
}
