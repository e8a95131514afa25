/*
 * Builds the Direct3D 11 objects that turn a BGRA frame into NV12: a video processor sized for the
 * frame, one BGRA input texture with its input view, an NV12 texture and output view for each
 * pooled surface, and a CPU upload buffer. EnsureResources returns early while the size is
 * unchanged, so resources are built only on the first call or after a size change. It shares
 * _deviceLost, _lastFailure, the lease count and the surface pool with the rest of the converter,
 * and a false result leaves its reason in _lastFailure.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SolvoVex.Desktop;

internal sealed partial class D3D11Nv12FrameConverter
{
    /// <summary>
    /// Creates the device (CPU mode only; GPU mode shares the caller's), the video processor for
    /// this size, the BGRA input texture and view, the NV12 pool with its output views and the
    /// upload buffer. A size change rebuilds the frame resources, which waits until no lease is out.
    /// </summary>
    private bool EnsureResources(int width, int height)
    {
        // While _deviceLost is set, no rebuild is attempted.
        if (_deviceLost) return false;
        // The processor marks that frame resources exist; together with a matching size it means
        // nothing needs rebuilding.
        if (_processor is not null && _width == width && _height == height) return true;
        // A rebuild disposes the NV12 textures, so it must not happen while a consumer still holds
        // a leased surface.
        if (_activeLeases != 0)
        {
            _lastFailure = "The NV12 surfaces cannot be resized while leases are outstanding.";
            return false;
        }
        try
        {
            if (_device is null)
            {
                // Made only when no device exists yet; the flags ask for BGRA format support and
                // the video API the processor needs.
                D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, null,
                    out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
                _device = device;
                _context = context;
            }
            // Frame resources from a previous size are released before new ones are made; the
            // device and the video interfaces are kept.
            DisposeFrameResources();
            _videoDevice ??= _device.QueryInterface<ID3D11VideoDevice>();
            _videoContext ??= _context!.QueryInterface<ID3D11VideoContext>();
            // ID3D11VideoContext1 is optional and stays null where the driver lacks it.
            _videoContext1 ??= _context!.QueryInterfaceOrNull<ID3D11VideoContext1>();
            // NV12 needs even dimensions; the output covers the input and the lease reports the
            // input size.
            var outputWidth = (uint)((width + 1) & ~1);
            var outputHeight = (uint)((height + 1) & ~1);
            var content = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputWidth = (uint)width,
                InputHeight = (uint)height,
                OutputWidth = outputWidth,
                OutputHeight = outputHeight,
                InputFrameRate = new Rational(60, 1),
                OutputFrameRate = new Rational(60, 1),
                Usage = VideoUsage.OptimalSpeed,
            };
            _videoDevice.CreateVideoProcessorEnumerator(ref content, out var enumerator).CheckError();
            _enumerator = enumerator;
            // Index 0 picks the first rate conversion capability the enumerator reports.
            _videoDevice.CreateVideoProcessor(_enumerator, 0, out var processor).CheckError();
            _processor = processor;
            _inputTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
            });
            _videoDevice.CreateVideoProcessorInputView(_inputTexture, _enumerator, new VideoProcessorInputViewDescription
            {
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
            }, out var inputView).CheckError();
            _inputView = inputView;
            // Each pooled surface gets an NV12 texture of the rounded output size and an output
            // view the processor can write into.
            foreach (var surface in _surfaces)
            {
                surface.Texture = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = outputWidth,
                    Height = outputHeight,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.NV12,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget,
                });
                _videoDevice.CreateVideoProcessorOutputView(surface.Texture, _enumerator, new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
                }, out var outputView).CheckError();
                surface.View = outputView;
            }
            // GPU input mode keeps no upload buffer; otherwise it holds 4 bytes per BGRA pixel,
            // e.g. 1920×1080 gives 8,294,400 bytes, and checked turns an overflowing size into an
            // OverflowException.
            _upload = _gpuInputMode ? [] : new byte[checked(width * height * 4)];
            // The size is recorded only after every resource was made.
            _width = width;
            _height = height;
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException error)
        {
            // Only an HRESULT that IsDeviceLoss recognizes marks the device lost; other failures
            // leave a retry open on the next call.
            _deviceLost = IsDeviceLoss(error.HResult);
            _lastFailure = $"D3D11 VideoProcessor setup failed (0x{error.HResult:X8}).";
            // Partly built frame resources are released so none outlive the failed setup.
            DisposeFrameResources();
            return false;
        }
    }
}
