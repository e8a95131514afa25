/*
 * Captures one Windows screen by finding the DXGI adapter and output whose device name matches it,
 * creating a D3D11 device on that adapter, and duplicating the output on that device. TryCapture
 * acquires the next desktop frame and copies its dirty and move rectangles into pooled arrays. It
 * then passes the frame texture to D3D11Nv12FrameConverter and wraps the result and the rectangles
 * in a DxgiNativeVideoFrameLease. A lost duplication is recreated in place, while device loss or
 * an unavailable converter marks the source unavailable with a reason that Capabilities reports.
 * One lock guards all mutable state, so capture, capability queries, recovery and disposal never
 * interleave.
 */
using System;
using System.Buffers;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Device = Vortice.Direct3D11.ID3D11Device;

namespace SolvoVex.Desktop;

/// <summary>
/// Captures a selected DXGI output on a single coherent D3D11 device and converts its GPU texture to NV12 without CPU readback.
/// </summary>
internal sealed class DxgiNativeVideoCaptureSource : IDisposable
{
    /// <summary>
    /// Result codes compared with AcquireNextFrame results and exception HResults: WaitTimeout
    /// returns no frame, AccessLost triggers recreation of the duplication, and the three codes
    /// grouped by IsDeviceLoss mark the source unavailable.
    /// </summary>
    private const int WaitTimeout = unchecked((int)0x887A0027);
    private const int AccessLost = unchecked((int)0x887A0026);
    private const int DeviceRemoved = unchecked((int)0x887A0005);
    private const int DeviceHung = unchecked((int)0x887A0006);
    private const int DeviceReset = unchecked((int)0x887A0007);

    /// <summary>
    /// Guards _duplication, _runtimeAvailable and _unavailableReason; RecreateDuplication and
    /// MarkUnavailable are only called while it is held.
    /// </summary>
    private readonly object _sync = new();
    private readonly IDXGIAdapter1 _adapter;
    private readonly IDXGIOutput1 _output;
    private readonly Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly D3D11Nv12FrameConverter _converter;
    /// <summary>
    /// Null after a failed recreation or after disposal, and TryCapture returns false while it is
    /// null.
    /// </summary>
    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// 0 while live and 1 once Dispose has run; Interlocked.Exchange lets only the first Dispose
    /// tear down.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Set only by a successful RecreateDuplication, and cleared by MarkUnavailable and Dispose.
    /// </summary>
    private bool _runtimeAvailable;
    private string? _unavailableReason;

    /// <summary>
    /// One D3D11 device on the adapter of this screen's output serves duplication and NV12
    /// conversion alike.
    /// </summary>
    public DxgiNativeVideoCaptureSource(System.Windows.Forms.Screen screen)
    {
        // The factory is needed only for enumeration; the adapter and output it yields are kept
        // until Dispose.
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        (_adapter, _output) = FindOutput(factory, screen);
        try
        {
            // Passing an explicit adapter requires DriverType.Unknown, and the device lives on the
            // screen's own adapter because DuplicateOutput below is called with this device.
            D3D11.D3D11CreateDevice(_adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, null,
                out Device device, out ID3D11DeviceContext context).CheckError();
            _device = device!;
            _context = context!;
            _converter = new D3D11Nv12FrameConverter(_device);
        }
        catch
        {
            // Releases what was created before the failure, including the adapter and output from
            // FindOutput, because Dispose never runs for an object whose constructor threw.
            _context?.Dispose();
            _device?.Dispose();
            _output.Dispose();
            _adapter.Dispose();
            throw;
        }
        // A failed first duplication doesn't throw; it leaves the source unavailable with a reason
        // that Capabilities reports.
        lock (_sync) RecreateDuplication();
    }

    public Device Device => _device;

    public NativeVideoConversionCapabilities Capabilities
    {
        get
        {
            lock (_sync)
            {
                // Runtime failure is checked before converter state, so a lost duplication or
                // device reports its own reason.
                if (!_runtimeAvailable)
                    return new NativeVideoConversionCapabilities(false, false, false, "Unavailable", _unavailableReason);

                var conversionCapabilities = _converter.Capabilities;
                // A usable converter yields full availability with this source's description;
                // otherwise the converter's capabilities, reason included, pass through unchanged.
                return conversionCapabilities.IsAvailable
                    ? new NativeVideoConversionCapabilities(true, true, true, "DXGI GPU texture -> D3D11 VideoProcessor NV12", null)
                    : conversionCapabilities;
            }
        }
    }

    public bool TryCapture(out DxgiNativeVideoFrameLease? frame, uint timeoutMilliseconds = 100, CancellationToken cancellationToken = default)
    {
        // Checked before taking the lock so a cancelled caller doesn't wait behind a capture in
        // progress.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            frame = null;
            if (!_runtimeAvailable || _duplication is null)
                return false;

            // Declared outside the try so the finally block can release whatever was obtained
            // before an early return or exception.
            IDXGIResource? resource = null;
            bool frameAcquired = false;
            Rectangle[]? dirtyRectangles = null;
            ScreenMoveRectangle[]? moveRectangles = null;
            try
            {
                var duplication = _duplication;
                // Timeout, access loss and device loss are tested on the returned code before
                // CheckError throws for any other failure.
                var result = duplication.AcquireNextFrame(timeoutMilliseconds, out var frameInfo, out resource);
                if (result.Code == WaitTimeout)
                    return false;
                if (result.Code == AccessLost)
                {
                    // The next call uses the fresh duplication; this call still reports no frame.
                    RecreateDuplication();
                    return false;
                }
                if (IsDeviceLoss(result.Code))
                {
                    MarkUnavailable($"D3D11 device lost (0x{result.Code:X8}); recreate capture source.");
                    return false;
                }
                result.CheckError();
                // From here the finally block must call ReleaseFrame, even when the cancellation
                // check below throws.
                frameAcquired = true;
                cancellationToken.ThrowIfCancellationRequested();

                dirtyRectangles = ReadDirtyRectangles(duplication, out var dirtyCount);
                moveRectangles = ReadMoveRectangles(duplication, out var moveCount);
                // The texture is converted here because ReleaseFrame in the finally block ends
                // this call's hold on the acquired frame.
                using var sourceTexture = resource!.QueryInterface<ID3D11Texture2D>();
                if (!_converter.TryConvertTexture(sourceTexture, out var nv12Frame, cancellationToken) || nv12Frame is null)
                {
                    var conversionCapabilities = _converter.Capabilities;
                    // A failed conversion with the converter still available only drops this
                    // frame; only an unavailable converter disables the source.
                    if (!conversionCapabilities.IsAvailable)
                        MarkUnavailable(conversionCapabilities.UnavailableReason ?? "D3D11 NV12 conversion failed.");
                    // Nulling after returning keeps the finally block from returning the same
                    // arrays to the pool a second time.
                    ReturnMetadata(dirtyRectangles, moveRectangles);
                    dirtyRectangles = null;
                    moveRectangles = null;
                    return false;
                }

                // The lease now owns the pooled arrays, so the locals are nulled to stop the
                // finally block returning arrays still in use.
                frame = new DxgiNativeVideoFrameLease(nv12Frame, dirtyRectangles, dirtyCount, moveRectangles, moveCount, frameInfo);
                dirtyRectangles = null;
                moveRectangles = null;
                return true;
            }
            catch (SharpGen.Runtime.SharpGenException exception) when (exception.HResult == AccessLost)
            {
                // Clearing frameAcquired stops the finally block from calling ReleaseFrame on the
                // duplication that RecreateDuplication just replaced.
                frameAcquired = false;
                RecreateDuplication();
                return false;
            }
            catch (SharpGen.Runtime.SharpGenException exception) when (IsDeviceLoss(exception.HResult))
            {
                // No ReleaseFrame is attempted after device loss either.
                frameAcquired = false;
                MarkUnavailable($"D3D11 device lost (0x{exception.HResult:X8}); recreate capture source.");
                return false;
            }
            finally
            {
                ReturnMetadata(dirtyRectangles, moveRectangles);
                resource?.Dispose();
                if (frameAcquired)
                    _duplication?.ReleaseFrame();
            }
        }
    }

    private static Rectangle[]? ReadDirtyRectangles(IDXGIOutputDuplication duplication, out int count)
    {
        count = 0;
        // The zero-size call only reports the byte size needed; its result is ignored, and zero
        // bytes means no dirty rectangles.
        duplication.GetFrameDirtyRects(0, Array.Empty<RawRect>(), out var bufferSize);
        if (bufferSize == 0)
            return null;
        // RawRect holds four ints (16 bytes), so a 48-byte size gives 3 rectangles. Rent may
        // return a longer array, which is why count, not the array length, tells callers how many
        // entries are valid.
        var rectangleCount = checked((int)(bufferSize / (uint)Unsafe.SizeOf<RawRect>()));
        var rawRectangles = ArrayPool<RawRect>.Shared.Rent(rectangleCount);
        try
        {
            duplication.GetFrameDirtyRects(bufferSize, rawRectangles, out var required).CheckError();
            // The count comes from the bytes actually written by the second call.
            count = checked((int)(required / (uint)Unsafe.SizeOf<RawRect>()));
            var result = ArrayPool<Rectangle>.Shared.Rent(count);
            for (var index = 0; index < count; index++)
            {
                RawRect rectangle = rawRectangles[index];
                result[index] = Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
            }
            return result;
        }
        finally
        {
            ArrayPool<RawRect>.Shared.Return(rawRectangles);
        }
    }

    private static ScreenMoveRectangle[]? ReadMoveRectangles(IDXGIOutputDuplication duplication, out int count)
    {
        count = 0;
        // Same two-call pattern as ReadDirtyRectangles, using the size of OutduplMoveRect entries.
        duplication.GetFrameMoveRects(0, [], out var bufferSize);
        if (bufferSize == 0)
            return null;
        var rectangleCount = checked((int)(bufferSize / (uint)Unsafe.SizeOf<OutduplMoveRect>()));
        var rawRectangles = ArrayPool<OutduplMoveRect>.Shared.Rent(rectangleCount);
        try
        {
            duplication.GetFrameMoveRects(bufferSize, rawRectangles, out var required).CheckError();
            count = checked((int)(required / (uint)Unsafe.SizeOf<OutduplMoveRect>()));
            var result = ArrayPool<ScreenMoveRectangle>.Shared.Rent(count);
            for (var index = 0; index < count; index++)
            {
                OutduplMoveRect move = rawRectangles[index];
                Rectangle destination = Rectangle.FromLTRB(
                    move.DestinationRect.Left,
                    move.DestinationRect.Top,
                    move.DestinationRect.Right,
                    move.DestinationRect.Bottom);
                // The source rectangle has the destination's size at SourcePoint. For example,
                // SourcePoint (10, 20) with destination LTRB (100, 50, 300, 150) gives source (10,
                // 20, 200, 100).
                result[index] = new ScreenMoveRectangle(
                    new Rectangle(move.SourcePoint.X, move.SourcePoint.Y, destination.Width, destination.Height),
                    destination);
            }
            return result;
        }
        finally
        {
            ArrayPool<OutduplMoveRect>.Shared.Return(rawRectangles);
        }
    }

    private void RecreateDuplication()
    {
        // The old duplication is released before a new one is made; if creation fails,
        // _duplication stays null and TryCapture returns false.
        _duplication?.Dispose();
        _duplication = null;
        try
        {
            _duplication = _output.DuplicateOutput(_device);
            _runtimeAvailable = true;
            _unavailableReason = null;
        }
        catch (Exception exception)
        {
            MarkUnavailable($"DXGI duplication recovery failed: {exception.GetType().Name} (0x{exception.HResult:X8}).");
        }
    }

    /// <summary>
    /// Only records state and releases nothing; resources stay held until Dispose.
    /// </summary>
    private void MarkUnavailable(string reason)
    {
        _runtimeAvailable = false;
        _unavailableReason = reason;
    }

    private static void ReturnMetadata(Rectangle[]? dirty, ScreenMoveRectangle[]? moves)
    {
        if (dirty is not null)
            ArrayPool<Rectangle>.Shared.Return(dirty);
        if (moves is not null)
            ArrayPool<ScreenMoveRectangle>.Shared.Return(moves);
    }

    private static bool IsDeviceLoss(int result) =>
        result is DeviceRemoved or DeviceHung or DeviceReset;

    /// <summary>
    /// Walks adapters and their outputs in enumeration order until EnumAdapters1 or EnumOutputs
    /// fails, and returns the first desktop-attached output whose device name matches the screen's,
    /// ignoring case. The matching adapter is returned undisposed along with an IDXGIOutput1 view
    /// of the output. Each non-matching output and adapter is disposed, and NotSupportedException
    /// is thrown when nothing matches.
    /// </summary>
    private static (IDXGIAdapter1 Adapter, IDXGIOutput1 Output) FindOutput(IDXGIFactory1 factory, System.Windows.Forms.Screen screen)
    {
        for (uint adapterIndex = 0; ; adapterIndex++)
        {
            if (factory.EnumAdapters1(adapterIndex, out var adapter).Failure)
                break;
            for (uint outputIndex = 0; ; outputIndex++)
            {
                if (adapter!.EnumOutputs(outputIndex, out var output).Failure)
                    break;
                var description = output!.Description;
                if (description.AttachedToDesktop && string.Equals(description.DeviceName, screen.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    var output1 = output.QueryInterface<IDXGIOutput1>();
                    output.Dispose();
                    return (adapter, output1);
                }
                output.Dispose();
            }
            adapter!.Dispose();
        }

        throw new NotSupportedException("The selected screen is not available through DXGI Desktop Duplication.");
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (Interlocked.Exchange(ref _disposeState, 1) != 0)
                return;
            _runtimeAvailable = false;
            // The converter and duplication are released before the context and device they were
            // created with, and the output and adapter last.
            _converter.Dispose();
            _duplication?.Dispose();
            _duplication = null;
            _context.Dispose();
            _device.Dispose();
            _output.Dispose();
            _adapter.Dispose();
        }
    }
}
