/*
 * Captures one monitor through DXGI desktop duplication and hands out frames backed by a small
 * pool of CPU-side bitmaps. Capture lets one caller at a time wait for the next duplicated frame,
 * reads its dirty and move rectangles, copies the GPU texture through a staging texture into a
 * free pool surface with alpha forced opaque, publishes that surface as the latest, and wraps it
 * in a CapturedScreenFrame. If only the pointer changed, or the wait times out, the last published
 * surface is leased again instead of copied. The Writing, IsLast and FrameReferences flags on each
 * surface and the active-capture count are guarded by one monitor lock, whose pulses wake writers
 * waiting for a free surface and Dispose waiting for every frame to come back through its
 * ReleaseAction.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SolvoVex.Client.Core;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace SolvoVex.Desktop;

internal sealed class DxgiScreenCaptureSource : IScreenCaptureSource, IDisposable
{
    /// <summary>
    /// Result code that CaptureCore treats as "no new frame during the wait": it falls through to
    /// the reuse and first-frame timeout logic instead of throwing.
    /// </summary>
    private const int WaitTimeout = unchecked((int)0x887A0027);
    private readonly string _deviceName;
    private readonly IDXGIAdapter1 _adapter;
    private readonly IDXGIOutput1 _output;
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication _duplication;
    /// <summary>
    /// Admits one capture at a time to the duplication; the pool has its own lock, _surfaceSync,
    /// because frame releases and Dispose touch it from other threads.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    private readonly object _surfaceSync = new();
    private readonly CpuSurface[] _surfaces;
    /// <summary>
    /// Taken once per instance and passed into every frame together with the surface's
    /// ContentRevision.
    /// </summary>
    private readonly long _captureGeneration = CaptureEpoch.Next();
    /// <summary>
    /// Set when the first Dispose finishes, so concurrent Dispose calls block until teardown is
    /// done.
    /// </summary>
    private readonly ManualResetEventSlim _disposeCompleted = new();
    /// <summary>
    /// One staging texture, recreated by EnsureStaging whenever the duplicated texture's width,
    /// height or format changes.
    /// </summary>
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// Most recently published surface; idle frames lease it again, and AcquireWritableSurface
    /// never picks it while IsLast is set.
    /// </summary>
    private CpuSurface? _lastSurface;
    private int _nextSurface;
    private int _activeCaptures;
    /// <summary>
    /// 0 while live, 1 during Dispose, 2 afterwards; any nonzero value makes new captures throw
    /// ObjectDisposedException.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Incremented with overflow checking for each freshly copied frame, so a reused idle frame
    /// reports the revision of the content it actually shows.
    /// </summary>
    private long _contentRevision;
    /// <summary>
    /// Changed only when a frame reports a mouse update; together with _masked it is passed to
    /// _cursorPolicy for every frame.
    /// </summary>
    private DuplicationPointer _pointer;
    private bool _masked;
    /// <summary>
    /// Rate limit for the capture_pointer diagnostic: at most one record per 1000 ms and 30 records
    /// in total per instance.
    /// </summary>
    private long _nextMetadata;
    private int _metadataWindows;
    private readonly CaptureCursorPolicy _cursorPolicy = new();
    private readonly CaptureDecisionDiagnostics _decisions = new();
    /// <summary>
    /// Duplicates the output that shows this screen on a device of its own adapter, with four CPU
    /// surfaces: one published, one queued, one being encoded and one being written.
    /// </summary>
    public DxgiScreenCaptureSource(Screen screen)
    {
        _deviceName = screen.DeviceName;
        // The factory serves only the search and is disposed when the constructor returns;
        // FindOutput returns adapter and output references that this instance owns.
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        (_adapter, _output) = FindOutput(factory, screen);
        try
        {
            // A device created on the adapter that owns the output is the one passed to
            // DuplicateOutput below; DriverType.Unknown is the driver type used when an explicit
            // adapter is given.
            D3D11.D3D11CreateDevice(_adapter, Vortice.Direct3D.DriverType.Unknown, DeviceCreationFlags.BgraSupport, null,
                out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
            _device = device!;
            _context = context!;
            _duplication = _output.DuplicateOutput(_device);
        }
        catch
        {
            // Construction fails here, so Dispose will never run; the objects obtained so far are
            // released before rethrowing.
            _context?.Dispose();
            _device?.Dispose();
            _output.Dispose();
            _adapter.Dispose();
            throw;
        }
        // Surfaces start without a buffer; EnsureSize allocates one the first time each is
        // written.
        _surfaces = Enumerable.Range(0, 4).Select(_ => new CpuSurface(this)).ToArray();
    }

    /// <summary>
    /// Any present time, accumulated frame or rectangle counts as new desktop content. Example:
    /// present time 0, 0 frames and no rectangles gives false, a pointer-only update, so
    /// CaptureCore reuses the previous surface.
    /// </summary>
    internal static bool HasDesktopUpdate(long lastPresentTime, uint accumulatedFrames, bool hasRectangles) =>
        lastPresentTime != 0 || accumulatedFrames != 0 || hasRectangles;

    public string Name => "DXGI Desktop Duplication";

    public CapturedScreenFrame Capture(CancellationToken cancellationToken = default)
    {
        // Counted before waiting on the gate, so Dispose, which waits for _activeCaptures to reach
        // zero, cannot free surfaces while this call is queued or running.
        EnterCapture();
        var acquired = false;
        try
        {
            _captureGate.Wait(cancellationToken);
            acquired = true;
            // Checked again after the gate, because Dispose may have begun while this call was
            // waiting.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            return CaptureCore(cancellationToken);
        }
        finally
        {
            // A cancelled Wait never took the gate, so only a successful one is released.
            if (acquired)
                _captureGate.Release();
            ExitCapture();
        }
    }

    private CapturedScreenFrame CaptureCore(CancellationToken cancellationToken)
    {
        // Start of the 2000 ms allowance for obtaining the first frame.
        var started = Environment.TickCount64;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            IDXGIResource? resource = null;
            var acquired = false;
            try
            {
                // Waits at most 100 ms, so each loop pass rechecks cancellation and disposal even
                // when the desktop is still.
                var result = _duplication.AcquireNextFrame(100, out var info, out resource);
                if (result.Success)
                {
                    acquired = true;
                    // Ein Mauszeitstempel von null lässt den Zeigerzustand unverändert; reale QPC-Werte
                    // aktualisieren die gemeldete Sichtbarkeit.
                    if (info.LastMouseUpdateTime != 0)
                        _pointer = info.PointerPosition.Visible
                            ? DuplicationPointer.Native
                            : DuplicationPointer.Hidden;
                    _masked = info.ProtectedContentMaskedOut;
                    // The metadata check runs only for successfully acquired frames.
                    if (_metadataWindows < 30 && Environment.TickCount64 >= _nextMetadata)
                    {
                        _nextMetadata = Environment.TickCount64 + 1000;
                        _metadataWindows++;
                        InteractionDiagnostics.Write("capture_pointer", ("window", _metadataWindows),
                            ("mouse_qpc", info.LastMouseUpdateTime), ("present_qpc", info.LastPresentTime),
                            ("pointer_visible", info.PointerPosition.Visible), ("pointer_kind", (int)_pointer),
                            ("masked", _masked), ("accumulated", info.AccumulatedFrames));
                    }
                    // Rectangles are read while the frame is still acquired; the finally block
                    // releases it before the next pass.
                    var dirty = ReadDirtyRectangles();
                    var moves = ReadMoveRectangles();
                    var hasRectangles = dirty.Count > 0 || moves.Count > 0;
                    // Reuse needs an earlier published surface; before the first one, even a
                    // pointer-only frame takes the full copy path.
                    if (!HasDesktopUpdate(info.LastPresentTime, info.AccumulatedFrames, hasRectangles) &&
                        TryLeaseLastSurface(out var previous))
                    {
                        _decisions.Record(CaptureDecision.PointerReuse);
                        return CreateFrame(previous, Array.Empty<Rectangle>(), Array.Empty<ScreenMoveRectangle>(),
                            false, true);
                    }
                    using var texture = resource!.QueryInterface<ID3D11Texture2D>();
                    EnsureStaging(texture.Description);
                    var surface = AcquireWritableSurface(cancellationToken);
                    var published = false;
                    try
                    {
                        // Checked casts turn a width or height above int.MaxValue into an
                        // OverflowException instead of a negative size.
                        checked
                        {
                            surface.EnsureSize((int)texture.Description.Width, (int)texture.Description.Height);
                        }
                        // The GPU copy lands in the CPU-readable staging texture, whose size
                        // EnsureStaging matched to this texture; CopyStagingToSurface then maps it
                        // and copies rows into the surface.
                        _context.CopyResource(_staging!, texture);
                        CopyStagingToSurface(texture.Description, surface);
                        // Stamped before publishing, so any later lease of this surface reports
                        // this revision.
                        surface.ContentRevision = checked(++_contentRevision);
                        PublishSurface(surface);
                        published = true;
                        _decisions.Record(hasRectangles ? CaptureDecision.NativeDamage : CaptureDecision.FullRefresh);
                        return CreateFrame(surface, dirty, moves, hasRectangles, false);
                    }
                    finally
                    {
                        // If copying or publishing throws, clearing Writing returns the surface to
                        // the pool; after publishing, the reference belongs to the returned frame.
                        if (!published)
                            ReleaseWriter(surface);
                    }
                }
                // Any other failure code throws here; the wait timeout code falls through.
                if (result.Code != WaitTimeout)
                    result.CheckError();
                // Before any surface is published there is nothing to reuse, so timeouts keep
                // looping until 2000 ms have passed since this call started.
                if (_lastSurface is null && Environment.TickCount64 - started >= 2000)
                    throw new TimeoutException("Initial desktop duplication frame unavailable.");
                // After the first frame, a timeout yields the last surface as an idle frame with
                // no damage.
                if (TryLeaseLastSurface(out var idle))
                {
                    _decisions.Record(CaptureDecision.TimeoutReuse);
                    return CreateFrame(idle, Array.Empty<Rectangle>(), Array.Empty<ScreenMoveRectangle>(), false, true);
                }
            }
            finally
            {
                // Runs on every path, including returns, so each successful AcquireNextFrame is
                // paired with one ReleaseFrame before the next pass.
                resource?.Dispose();
                if (acquired)
                    _duplication.ReleaseFrame();
            }
        }
    }

    /// <summary>
    /// Takes over the reference that PublishSurface or TryLeaseLastSurface added; on success it
    /// travels with the frame through surface.ReleaseAction, on failure it is dropped here.
    /// </summary>
    private CapturedScreenFrame CreateFrame(
        CpuSurface surface,
        IReadOnlyList<Rectangle> dirty,
        IReadOnlyList<ScreenMoveRectangle> moves,
        bool hasNativeDamage,
        bool isIdle)
    {
        Bitmap? lease = null;
        try
        {
            using var physical = new PhysicalPixelScope();
            var bounds = ResolveBounds();
            // If the display's current size no longer matches the copied pixels, the frame is
            // rejected rather than paired with the wrong geometry.
            if (bounds.Size != surface.Bitmap!.Size)
                throw new InvalidOperationException("Die Bildschirmgeometrie hat sich während der Aufnahme geändert.");
            var cursor = WindowsCaptureCursor.Read(bounds);
            // The lease Bitmap wraps the surface's unmanaged buffer without copying; that buffer
            // is not rewritten while the frame holds its reference.
            lease = CreateLeaseBitmap(surface.Bitmap.Width, surface.Bitmap.Height, surface.Stride, surface.Bits);
            return new CapturedScreenFrame(lease, dirty, moves, hasNativeDamage, cursor, true, surface.ReleaseAction, isIdle,
                false, _captureGeneration, surface.ContentRevision)
            {
                CursorFallbackRequested = _cursorPolicy.ShouldProbe(_pointer, _masked, cursor.Visible,
                    new Point(cursor.X, cursor.Y), Environment.TickCount64)
            };
        }
        catch
        {
            // The nested try makes sure the reference is returned even if disposing the lease
            // throws.
            try
            {
                lease?.Dispose();
            }
            finally
            {
                ReleaseFrame(surface);
            }
            throw;
        }
    }

    /// <summary>
    /// Wraps existing memory; the caller must keep the buffer alive as long as the bitmap is used.
    /// </summary>
    internal static Bitmap CreateLeaseBitmap(int width, int height, int stride, nint bits) =>
        new(width, height, stride, PixelFormat.Format32bppArgb, bits);

    private Rectangle ResolveBounds() => PhysicalDisplayGeometry.Resolve(_deviceName).Bounds;

    /// <summary>
    /// Walks adapters and outputs in enumeration order and returns the first desktop-attached
    /// output whose device name matches, ignoring case. Outputs and adapters that do not match are
    /// disposed; if none matches, NotSupportedException is thrown.
    /// </summary>
    private static (IDXGIAdapter1 Adapter, IDXGIOutput1 Output) FindOutput(IDXGIFactory1 factory,
        Screen screen)
    {
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
            {
                if (!output.Description.AttachedToDesktop ||
                    !string.Equals(output.Description.DeviceName, screen.DeviceName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    output.Dispose();
                    continue;
                }
                // Duplication is started through the IDXGIOutput1 interface, so the plain output
                // is swapped for it.
                var typed = output.QueryInterface<IDXGIOutput1>();
                output.Dispose();
                return (adapter, typed);
            }
            adapter.Dispose();
        }
        throw new NotSupportedException("Der ausgewählte Bildschirm ist über DXGI Desktop Duplication nicht verfügbar.");
    }

    private void EnsureStaging(Texture2DDescription source)
    {
        // Keeps the existing staging texture while geometry and format stay the same, so steady
        // capture allocates no GPU memory.
        if (_staging is not null &&
            _staging.Description.Width == source.Width &&
            _staging.Description.Height == source.Height &&
            _staging.Description.Format == source.Format) return;
        _staging?.Dispose();
        // Staging usage with CPU read access is what makes the later Map with MapMode.Read
        // possible.
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = source.Width,
            Height = source.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = source.Format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
        });
    }

    private void CopyStagingToSurface(Texture2DDescription source, CpuSurface target)
    {
        _context.Map(_staging!, 0, MapMode.Read, MapFlags.None, out var mapped).CheckError();
        try
        {
            checked
            {
                // RowPitch can exceed width * 4, so the source stride is passed separately from
                // the surface's tightly packed Stride.
                CopyOpaquePixels(mapped.DataPointer, (int)mapped.RowPitch, target.Bits, target.Stride,
                    (int)source.Width, (int)source.Height);
            }
        }
        finally
        {
            // Unmap runs even if the copy throws, so the staging texture is never left mapped.
            _context.Unmap(_staging!, 0);
        }
    }

    /// <summary>
    /// Copies height rows of width 32-bit pixels, honoring each side's stride, and sets the top
    /// byte of every pixel. Example: width 10 with Vector&lt;uint&gt;.Count 8 gives vectorCount 8,
    /// so columns 0 to 7 go through one vector and columns 8 and 9 through the scalar loop.
    /// </summary>
    internal static unsafe void CopyOpaquePixels(nint source, int sourceStride, nint target, int targetStride, int width,
        int height)
    {
        var rowBytes = checked(width * 4);
        // Null pointers, empty sizes and strides shorter than one row are rejected before any
        // memory is touched.
        if (source == 0 || target == 0 || width <= 0 || height <= 0 || sourceStride < rowBytes || targetStride < rowBytes)
            throw new ArgumentOutOfRangeException(nameof(width));
        var alpha = new Vector<uint>(0xFF00_0000u);
        for (var row = 0; row < height; row++)
        {
            // Row offsets are computed in long, so row * stride cannot overflow int on tall
            // surfaces.
            var from = new ReadOnlySpan<uint>((void*)(source + (nint)((long)row * sourceStride)), width);
            var to = new Span<uint>((void*)(target + (nint)((long)row * targetStride)), width);
            var vectorCount = width - width % Vector<uint>.Count;
            var column = 0;
            for (; column < vectorCount; column += Vector<uint>.Count)
            {
                // Die OR-Operation setzt das Alpha-Byte jedes BGRA-Pixels auf 255, sodass die Oberfläche
                // als opakes PixelFormat.Format32bppArgb gelesen wird.
                (new Vector<uint>(from.Slice(column, Vector<uint>.Count)) | alpha)
                    .CopyTo(to.Slice(column, Vector<uint>.Count));
            }
            for (; column < width; column++)
                to[column] = from[column] | 0xFF00_0000u;
        }
    }

    private IReadOnlyList<Rectangle> ReadDirtyRectangles()
    {
        // The first call, with an empty buffer, only reports the byte size needed; the array
        // length is that size divided by RawRect's size, for example 48 bytes / 16 = 3 rectangles.
        _duplication.GetFrameDirtyRects(0, Array.Empty<RawRect>(), out var required);
        if (required == 0) return Array.Empty<Rectangle>();
        var raw = new RawRect[(int)(required / (uint)Unsafe.SizeOf<RawRect>())];
        _duplication.GetFrameDirtyRects(required, raw, out _).CheckError();
        return raw.Select(x => Rectangle.FromLTRB(x.Left, x.Top, x.Right, x.Bottom)).ToArray();
    }

    private IReadOnlyList<ScreenMoveRectangle> ReadMoveRectangles()
    {
        _duplication.GetFrameMoveRects(0, Array.Empty<OutduplMoveRect>(), out var required);
        if (required == 0) return Array.Empty<ScreenMoveRectangle>();
        var raw = new OutduplMoveRect[(int)(required / (uint)Unsafe.SizeOf<OutduplMoveRect>())];
        _duplication.GetFrameMoveRects(required, raw, out _).CheckError();
        return raw.Select(x =>
        {
            var destination = Rectangle.FromLTRB(x.DestinationRect.Left, x.DestinationRect.Top,
                x.DestinationRect.Right, x.DestinationRect.Bottom);
            return new ScreenMoveRectangle(
                new Rectangle(x.SourcePoint.X, x.SourcePoint.Y, destination.Width, destination.Height),
                destination);
        }).ToArray();
    }

    private void EnterCapture()
    {
        // The check and the increment happen under the lock Dispose waits on, so Dispose either
        // sees this capture counted or this call throws.
        lock (_surfaceSync)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
            _activeCaptures++;
        }
    }

    private void ExitCapture()
    {
        lock (_surfaceSync)
        {
            _activeCaptures--;
            // Wakes Dispose, which waits for the count to reach zero.
            Monitor.PulseAll(_surfaceSync);
        }
    }

    /// <summary>
    /// Scans round-robin from _nextSurface for a surface that is not being written, not the latest
    /// and holds no frame references. Example: with 4 surfaces and _nextSurface 2, it checks 2, 3,
    /// 0, 1. If all are busy it waits in 50 ms steps, checking cancellation, until a release or
    /// disposal.
    /// </summary>
    private CpuSurface AcquireWritableSurface(CancellationToken cancellationToken)
    {
        lock (_surfaceSync)
        {
            while (Volatile.Read(ref _disposeState) == 0)
            {
                for (var offset = 0; offset < _surfaces.Length; offset++)
                {
                    var index = (_nextSurface + offset) % _surfaces.Length;
                    var candidate = _surfaces[index];
                    if (candidate.Writing || candidate.IsLast || candidate.FrameReferences != 0) continue;
                    candidate.Writing = true;
                    _nextSurface = (index + 1) % _surfaces.Length;
                    return candidate;
                }
                cancellationToken.ThrowIfCancellationRequested();
                Monitor.Wait(_surfaceSync, 50);
            }
        }
        throw new ObjectDisposedException(nameof(DxgiScreenCaptureSource));
    }

    // Jeder ausgegebene Frame hält eine Referenz auf die Oberfläche. Erst wenn die letzte Referenz
    // freigegeben ist, darf der Pool diese CPU-Oberfläche wiederverwenden.
    private bool TryLeaseLastSurface(out CpuSurface surface)
    {
        lock (_surfaceSync)
        {
            // Null only before the first publish or after Dispose cleared it, and then no
            // reference is taken.
            surface = _lastSurface!;
            if (surface is null) return false;
            surface.FrameReferences++;
            return true;
        }
    }

    private void PublishSurface(CpuSurface surface)
    {
        lock (_surfaceSync)
        {
            // The previous latest surface becomes writable again once its frame references drop to
            // zero.
            if (_lastSurface is not null)
                _lastSurface.IsLast = false;
            surface.Writing = false;
            surface.IsLast = true;
            // Die erste Referenz gehört dem Frame, den dieser Capture-Aufruf zurückgibt.
            surface.FrameReferences++;
            _lastSurface = surface;
            Monitor.PulseAll(_surfaceSync);
        }
    }

    private void ReleaseWriter(CpuSurface surface)
    {
        lock (_surfaceSync)
        {
            surface.Writing = false;
            Monitor.PulseAll(_surfaceSync);
        }
    }

    private void ReleaseFrame(CpuSurface surface)
    {
        lock (_surfaceSync)
        {
            // Each release removes one reference; a count already at zero throws instead of going
            // negative.
            if (surface.FrameReferences <= 0)
                throw new InvalidOperationException("Eine DXGI-Capture-Oberfläche wurde zu oft freigegeben.");
            surface.FrameReferences--;
            Monitor.PulseAll(_surfaceSync);
        }
    }

    public void Dispose()
    {
        // Nur der erste Aufruf gibt DXGI/D3D-Referenzen frei; weitere Aufrufe warten auf die
        // abgeschlossene Freigabe.
        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
        {
            _disposeCompleted.Wait();
            return;
        }
        // Teardown waits for captures and frames, frees the CPU surfaces, then releases the D3D
        // and DXGI objects from duplication down to adapter.
        try
        {
            lock (_surfaceSync)
            {
                // Wakes AcquireWritableSurface waiters so they see the disposing state and throw.
                Monitor.PulseAll(_surfaceSync);
                // Laufende Aufnahmen und noch gehaltene Frames werden abgewartet, bevor die
                // CPU-Oberflächen freigegeben werden.
                while (_activeCaptures != 0 || _surfaces.Any(x => x.Writing || x.FrameReferences != 0))
                    Monitor.Wait(_surfaceSync);
                if (_lastSurface is not null) _lastSurface.IsLast = false;
                _lastSurface = null;
                foreach (var surface in _surfaces) surface.Dispose();
            }
            _staging?.Dispose();
            _decisions.Dispose();
            _duplication.Dispose();
            _context.Dispose();
            _device.Dispose();
            _output.Dispose();
            _adapter.Dispose();
            _captureGate.Dispose();
        }
        finally
        {
            // Done in finally, so other Dispose callers and pool waiters wake even if teardown
            // throws.
            Volatile.Write(ref _disposeState, 2);
            _disposeCompleted.Set();
            lock (_surfaceSync)
                Monitor.PulseAll(_surfaceSync);
        }
    }

    /// <summary>
    /// Unmanaged 32-bit pixel buffer with a Bitmap view over it; its pool flags are only changed
    /// under the owner's _surfaceSync lock.
    /// </summary>
    private sealed class CpuSurface : IDisposable
    {
        private readonly DxgiScreenCaptureSource _owner;
        private nint _bits;

        internal CpuSurface(DxgiScreenCaptureSource owner)
        {
            _owner = owner;
            // Built once, so every frame taken from this surface returns its reference through the
            // same delegate to the owner's ReleaseFrame.
            ReleaseAction = Release;
        }

        internal Bitmap? Bitmap { get; private set; }
        internal nint Bits => _bits;
        internal int Stride { get; private set; }
        internal long ContentRevision { get; set; }
        internal bool Writing { get; set; }
        internal bool IsLast { get; set; }
        // Number of frames currently holding this surface.
        internal int FrameReferences { get; set; }
        internal Action ReleaseAction { get; }

        /// <summary>
        /// Reallocates only when the size changes, with a tightly packed stride. Example: 1920 x
        /// 1080 gives Stride 7680 and 8,294,400 bytes; if creating the Bitmap fails, the new buffer
        /// is freed and the fields are reset.
        /// </summary>
        internal void EnsureSize(int width, int height)
        {
            if (Bitmap is not null && Bitmap.Width == width && Bitmap.Height == height) return;
            DisposeBuffer();
            Stride = checked(width * 4);
            _bits = Marshal.AllocHGlobal(checked(Stride * height));
            try
            {
                Bitmap = new Bitmap(width, height, Stride, PixelFormat.Format32bppArgb, _bits);
            }
            catch
            {
                Marshal.FreeHGlobal(_bits);
                _bits = 0;
                Stride = 0;
                throw;
            }
        }

        public void Dispose() => DisposeBuffer();

        /// <summary>
        /// Disposes the Bitmap before freeing the memory it points into, and is safe to call again
        /// since each part is cleared.
        /// </summary>
        private void DisposeBuffer()
        {
            if (Bitmap is not null)
            {
                Bitmap.Dispose();
                Bitmap = null;
            }
            if (_bits != 0)
            {
                Marshal.FreeHGlobal(_bits);
                _bits = 0;
            }
            Stride = 0;
        }

        private void Release() => _owner.ReleaseFrame(this);
    }
}
