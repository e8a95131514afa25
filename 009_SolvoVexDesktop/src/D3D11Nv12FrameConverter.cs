/*
 * Converts frames to NV12 on a Direct3D 11 video processor. The parameterless constructor takes
 * CPU bitmaps, which are uploaded into a BGRA input texture; the shared-device constructor takes
 * GPU textures, which are copied into that texture. Each conversion claims a free surface from a
 * fixed pool of output textures, runs one video-processor blit into it, and returns it as a lease
 * whose callback puts the surface back in the pool. One lock guards the lease count, the
 * device-loss flag and the last failure message that Capabilities reports. Disposal waits while
 * leases are outstanding, and the last release frees the device objects.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SolvoVex.Desktop;

internal sealed partial class D3D11Nv12FrameConverter : IDisposable
{
    /// <summary>
    /// Caps how many converted frames can be held at once; a conversion attempted while all are
    /// leased fails rather than waiting.
    /// </summary>
    private const int PoolSize = 3;
    /// <summary>
    /// IsDeviceLoss compares failure HRESULTs against these three codes. On a match the converter
    /// is marked lost instead of rethrowing.
    /// </summary>
    private const int DeviceRemoved = unchecked((int)0x887A0005);
    private const int DeviceHung = unchecked((int)0x887A0006);
    private const int DeviceReset = unchecked((int)0x887A0007);
    /// <summary>
    /// Pool entries are created empty here. Their texture and view are filled in elsewhere and are
    /// dropped in DisposeFrameResources.
    /// </summary>
    private readonly OutputSurface[] _surfaces = Enumerable.Range(0, PoolSize).Select(_ => new OutputSurface()).ToArray();
    private readonly object _sync = new();
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoContext1? _videoContext1;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private readonly VideoProcessorStream[] _streams = new VideoProcessorStream[1];
    /// <summary>
    /// Fixed at construction. True means only TryConvertTexture is accepted; false means only
    /// TryConvert is accepted.
    /// </summary>
    private readonly bool _gpuInputMode;
    private ID3D11Texture2D? _inputTexture;
    private ID3D11VideoProcessorInputView? _inputView;
    private int _width;
    private int _height;
    /// <summary>
    /// Holds a tightly packed copy of the bitmap, Width*4 bytes per row, which is uploaded in one
    /// call.
    /// </summary>
    private byte[] _upload = [];
    /// <summary>
    /// Counts surfaces marked leased. Release and Dispose use it to decide when DisposeResources
    /// can run.
    /// </summary>
    private int _activeLeases;
    /// <summary>
    /// Set to 1 once by Dispose. It stays set, so every public entry point throws after that.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Once set, nothing here clears it, and Capabilities keeps reporting the converter as
    /// unavailable.
    /// </summary>
    private bool _deviceLost;
    private string? _lastFailure;

    internal D3D11Nv12FrameConverter()
    {
    }

    internal D3D11Nv12FrameConverter(ID3D11Device sharedDevice)
    {
        ArgumentNullException.ThrowIfNull(sharedDevice);
        _gpuInputMode = true;
        // QueryInterface takes this converter's own COM reference, so disposing _device later
        // releases that reference, not the caller's.
        _device = sharedDevice.QueryInterface<ID3D11Device>();
        _context = _device.ImmediateContext.QueryInterface<ID3D11DeviceContext>();
    }

    public NativeVideoConversionCapabilities Capabilities
    {
        get
        {
            lock (_sync)
            {
                // The converter counts as usable only when a device exists and no device-loss
                // error has been seen.
                return _device is not null && !_deviceLost
                    ? new(true, true, _gpuInputMode, _gpuInputMode ? "DXGI GPU texture -> D3D11 VideoProcessor NV12" : "D3D11 VideoProcessor BGRA upload -> NV12", null)
                    : new(false, false, false, "Unavailable", _lastFailure ?? "Not initialized");
            }
        }
    }

    public ID3D11Device Device
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposeState != 0, this);
                // Throws while _device is still null, so callers cannot get a device before one
                // exists.
                return _device ?? throw new InvalidOperationException("The converter has not produced a frame yet.");
            }
        }
    }

    /// <summary>
    /// Returns false with _lastFailure set for expected failures: wrong mode, resources
    /// unavailable, pool exhausted or device lost. Other exceptions are rethrown after the claimed
    /// surface is freed.
    /// </summary>
    public bool TryConvert(Bitmap bitmap, out Nv12FrameLease? lease, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            lease = null;
            if (_gpuInputMode)
            {
                _lastFailure = "This converter instance accepts GPU textures only.";
                return false;
            }
            // Sizes the converter's resources to the bitmap before a surface is chosen, so the
            // upload and the blit both use the current width and height.
            if (!EnsureResources(bitmap.Width, bitmap.Height)) return false;
            // Takes the first free surface. With all three leased, a fourth request fails here.
            var surface = _surfaces.FirstOrDefault(item => !item.IsLeased);
            if (surface is null)
            {
                _lastFailure = $"All {PoolSize} bounded NV12 surfaces are leased.";
                return false;
            }
            // The surface is marked leased before any GPU work, so the catch blocks can always
            // undo the claim through Release.
            surface.IsLeased = true;
            _activeLeases++;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                UploadBitmap(bitmap);
                lease = ConvertPreparedInput(surface);
                _lastFailure = null;
                return true;
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (IsDeviceLoss(ex.HResult))
            {
                // Device loss is reported as a false result rather than an exception, and the
                // converter then stops advertising itself as usable.
                _deviceLost = true;
                _lastFailure = $"D3D11 device lost (0x{ex.HResult:X8}).";
                // Release locks _sync again while this thread already holds it. That works because
                // C# locks are reentrant.
                Release(surface);
                return false;
            }
            catch
            {
                Release(surface);
                throw;
            }
        }
    }

    public bool TryConvertTexture(ID3D11Texture2D source, out Nv12FrameLease? lease, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            lease = null;
            if (!_gpuInputMode) { _lastFailure = "This converter instance accepts CPU Bitmaps only."; return false; }
            var description = source.Description;
            // Only BGRA sources are accepted. The width and height are range-checked into int
            // before the resources are sized to them.
            if (description.Format != Format.B8G8R8A8_UNorm || !EnsureResources(checked((int)description.Width), checked((int)description.Height)))
            {
                _lastFailure ??= $"Unsupported DXGI source format {description.Format}.";
                return false;
            }
            var surface = _surfaces.FirstOrDefault(item => !item.IsLeased);
            if (surface is null) { _lastFailure = $"All {PoolSize} bounded NV12 surfaces are leased."; return false; }
            surface.IsLeased = true;
            _activeLeases++;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // CopyResource copies into the converter's own input texture, so the caller's
                // texture is only read and not kept.
                _context!.CopyResource(_inputTexture!, source);
                lease = ConvertPreparedInput(surface);
                _lastFailure = null;
                return true;
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (IsDeviceLoss(ex.HResult))
            {
                _deviceLost = true;
                _lastFailure = $"D3D11 device lost (0x{ex.HResult:X8}).";
                Release(surface);
                return false;
            }
            catch
            {
                Release(surface);
                throw;
            }
        }
    }

    private Nv12FrameLease ConvertPreparedInput(OutputSurface surface)
    {
        _streams[0] = new()
        {
            Enable = true,
            OutputIndex = 0,
            InputFrameOrField = 0,
            PastFrames = 0,
            FutureFrames = 0,
            InputSurface = _inputView!,
        };
        // A single enabled stream with no past or future frames is blitted into output frame 0 of
        // the leased surface's view.
        _videoContext!.VideoProcessorBlt(_processor!, surface.View!, 0, 1, _streams).CheckError();
        // The lease carries the pooled texture and the release callback, so disposing the lease
        // returns this exact surface.
        return new(surface.Texture!, _width, _height, () => Release(surface), _gpuInputMode);
    }

    private unsafe void UploadBitmap(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // The lock requests 32bpp ARGB, so the bytes match the BGRA input texture whatever format
        // the bitmap is stored in.
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride; var rowBytes = checked(bitmap.Width * 4); var source = (byte*)data.Scan0;
            for (var y = 0; y < bitmap.Height; y++)
            {
                // Row y starts at Scan0 + y * stride for either sign of the stride (a negative one
                // means a bottom-up bitmap). Rows are packed at Width*4 bytes each, dropping any
                // stride padding; for example, width 100 gives 400-byte rows.
                new ReadOnlySpan<byte>(source + (long)y * stride, rowBytes).CopyTo(_upload.AsSpan(y * rowBytes, rowBytes));
            }
        }
        finally { bitmap.UnlockBits(data); }
        // The row pitch passed is Width*4, which matches the packed rows the loop wrote; for
        // example, width 1920 gives 7680.
        _context!.UpdateSubresource(_upload, _inputTexture!, 0, (uint)(_width * 4));
    }

    private void Release(OutputSurface surface)
    {
        lock (_sync)
        {
            // Repeated releases of the same lease do nothing, so the count cannot go below zero.
            if (!surface.IsLeased) return;
            surface.IsLeased = false;
            _activeLeases--;
            // If Dispose ran while this lease was outstanding, the last release performs the
            // teardown that Dispose deferred.
            if (_disposeState != 0 && _activeLeases == 0) DisposeResources();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Only the first call proceeds, so a second Dispose cannot free the resources twice.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            if (_activeLeases == 0) DisposeResources();
        }
    }

    private void DisposeResources()
    {
        // Per-frame objects are freed first, then the video interfaces, then the context and the
        // device.
        DisposeFrameResources();
        _videoContext1?.Dispose(); _videoContext1 = null;
        _videoContext?.Dispose(); _videoContext = null;
        _videoDevice?.Dispose(); _videoDevice = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
    }

    private void DisposeFrameResources()
    {
        foreach (var surface in _surfaces)
        {
            // Leased surfaces are skipped because a caller may still be reading their textures.
            if (surface.IsLeased) continue;
            surface.View?.Dispose(); surface.View = null;
            surface.Texture?.Dispose(); surface.Texture = null;
        }
        _inputView?.Dispose(); _inputView = null;
        _inputTexture?.Dispose(); _inputTexture = null;
        _processor?.Dispose(); _processor = null;
        _enumerator?.Dispose(); _enumerator = null;
        // Clearing the width and height leaves no cached size.
        _upload = []; _width = 0; _height = 0;
    }

    private sealed class OutputSurface
    {
        public ID3D11Texture2D? Texture;
        public ID3D11VideoProcessorOutputView? View;
        public bool IsLeased;
    }

    /// <summary>
    /// Only these three codes count as device loss. Any other HRESULT takes the rethrow path.
    /// </summary>
    private static bool IsDeviceLoss(int hresult) => hresult is DeviceRemoved or DeviceHung or DeviceReset;
}
