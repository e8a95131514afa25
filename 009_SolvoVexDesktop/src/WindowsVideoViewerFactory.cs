using SolvoVex.Client.Core;
using SolvoVex.Video.Contracts;

namespace SolvoVex.Desktop;

/// <summary>
/// Builds the viewer's video session the product's video policy selects: the client core's JRS5
/// session with the bundled decoder, or none when the gate leaves JRS5 off (JRS4 only).
/// </summary>
internal static class WindowsVideoViewerFactory
{
    /// <summary>
    /// JRS5 carries no codec parameter sets, so <paramref name="parameterSets"/> is not read by the
    /// built-in decoder. <paramref name="send"/> carries the viewer's video control packets.
    /// </summary>
    internal static async ValueTask<RoyaltyFreeVideoViewerSession?> TryCreateProductAsync(
        NativeVideoRuntimeGate gate,
        IReadOnlyList<ReadOnlyMemory<byte>>? parameterSets,
        VideoDimensions maximumDimensions,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> send,
        CancellationToken cancellationToken)
    {
        if (!gate.UsesBuiltInJrs5) return null;
        return await RoyaltyFreeVideoViewerSession.CreateBuiltInAsync(maximumDimensions, send, cancellationToken)
            .ConfigureAwait(false);
    }
}
