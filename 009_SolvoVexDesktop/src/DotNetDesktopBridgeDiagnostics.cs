using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using SolvoVex.Client.Core;

namespace SolvoVex.Desktop;

/// <summary>
/// Carries a stage and error code that can be sent across the bridge and rebuilt on the other side.
/// </summary>
internal sealed class DotNetDesktopBridgeFailure(int stage, int error)
    : IOException("Desktop bridge failed a required check.")
{
    internal int Stage { get; } = stage;
    internal int Error { get; } = error;
}

internal static class DotNetDesktopBridgeDiagnostics
{
    /// <summary>
    /// Each stage is logged only once per process, and later failures at the same stage are
    /// dropped.
    /// </summary>
    private static readonly ConcurrentDictionary<int, byte> Seen = new();

    internal static void Failure(int stage, Exception error)
    {
        // A typed failure's own stage overrides the stage given by the caller.
        if (error is DotNetDesktopBridgeFailure typed) stage = typed.Stage;
        if (!Seen.TryAdd(stage, 0)) return;
        ClientDiagnostics.Event("desktop_bridge", "failure", ("stage_code", stage),
            ("error_code", Code(error)), ("native_error", error is Win32Exception native
                ? native.NativeErrorCode : 0));
    }
    internal static int Code(Exception error) => error is DotNetDesktopBridgeFailure typed
        ? typed.Error : error is Win32Exception native ? native.NativeErrorCode : error.HResult;

    /// <summary>
    /// The reply keeps the binding packet's epoch, grant and sequence, with frame 0 and an 8-byte
    /// payload holding the stage then the code. This is exactly what ThrowFailure checks.
    /// </summary>
    internal static DotNetDesktopBridgePacket Response(DotNetDesktopBridgePacket binding,
        int stage, Exception error)
    {
        if (error is DotNetDesktopBridgeFailure typed) stage = typed.Stage;
        var payload = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, stage);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), Code(error));
        return binding with { Kind = DotNetDesktopBridgeCommand.Failure, Frame = 0, Payload = payload };
    }

    internal static void ThrowFailure(DotNetDesktopBridgePacket packet, ulong epoch,
        ulong grant, ulong sequence)
    {
        // Packets that are not failures pass through untouched.
        if (packet.Kind != DotNetDesktopBridgeCommand.Failure) return;
        if (packet.Epoch != epoch || packet.Grant != grant || packet.Sequence != sequence
            || packet.Frame != 0 || packet.Payload.Length != 8) throw new InvalidDataException("Unbound bridge failure.");
        var stage = BinaryPrimitives.ReadInt32LittleEndian(packet.Payload);
        // Only stages 1..99 are accepted from the peer.
        if (stage is < 1 or > 99) throw new InvalidDataException("Invalid bridge failure stage.");
        throw new DotNetDesktopBridgeFailure(stage,
            BinaryPrimitives.ReadInt32LittleEndian(packet.Payload.AsSpan(4)));
    }
}
