/*
 * Defines an async-disposable channel that captures frames, optionally for a given display index,
 * retains frames and reports them as presented by number, sends input packets tied to a frame, and
 * revokes or releases input.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoVex.Desktop
{
    internal interface IDotNetDesktopBridgeChannel : IAsyncDisposable
    {
        Task RetainFrameAsync(ulong frame, CancellationToken ct);
        Task<DotNetDesktopBridgeFrame> CaptureAsync(CancellationToken ct, int displayIndex = 0);
        Task PresentedAsync(ulong frame, CancellationToken ct);
        Task InputAsync(byte[] packet, ulong frame, CancellationToken ct);
        Task RevokeAsync(CancellationToken ct);
        Task ReleaseInputAsync(CancellationToken ct);
    }
}
