/*
 * RemoteFramebuffer runs the client core's ScreenFrameDecoder with JrsFrameDecoder as its GDI+
 * backend and exposes the decoder's surface as a Bitmap. The backend decodes each region's image
 * payload into a standalone Bitmap of the region's exact size and creates 32-bit ARGB surfaces. It
 * copies a surface into a tightly packed byte snapshot rented from the shared pool, and writes
 * rectangles of such a snapshot back into a target. Drawing wraps a Graphics over a target so
 * decoded images can be placed onto it.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;

/// <summary>The viewer's JRS4 screen: the client core's frame decoder drawing into a Bitmap.</summary>
internal sealed class RemoteFramebuffer() : ScreenFrameDecoder<Bitmap, Image>(new JrsFrameDecoder())
{
    public Bitmap? Bitmap => Surface;
}

/// <summary>
/// The GDI+ backend of the JRS4 frame decoder: PNG and JPEG regions into 32-bit ARGB bitmaps.
/// </summary>
internal sealed class JrsFrameDecoder : IScreenFrameBackend<Bitmap, Image>
{
    /// <summary>The pool frame payloads and snapshots are rented from.</summary>
    internal static ArrayPool<byte> PayloadPool => ArrayPool<byte>.Shared;

    public Image Decode(ScreenRegion region)
    {
        using var stream = new MemoryStream(region.Payload, writable: false);
        using var decoded = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
        // A payload whose decoded size differs from its rectangle is rejected here rather than
        // drawn stretched or cropped.
        if (decoded.Width != region.Width || decoded.Height != region.Height)
            throw new InvalidDataException("Region image size differs from its rectangle.");
        // A copy, so the image outlives the stream it was read from.
        return new Bitmap(decoded);
    }

    public Bitmap Create(int width, int height) => new(width, height, PixelFormat.Format32bppArgb);

    public Size Size(Bitmap surface) => surface.Size;

    public byte[] RentSnapshot(Bitmap surface)
    {
        // Rows are packed without stride padding: a 1920×1080 surface gives 7,680 bytes per row
        // and 8,294,400 in all. The rented array may be longer, and checked throws on overflow.
        var rowBytes = surface.Width * 4;
        var snapshot = PayloadPool.Rent(checked(rowBytes * surface.Height));
        var data = surface.LockBits(new Rectangle(Point.Empty, surface.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var row = 0; row < surface.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, snapshot, row * rowBytes, rowBytes);
        }
        finally { surface.UnlockBits(data); }
        return snapshot;
    }

    public void CopySnapshotRegion(byte[] snapshot, int desktopWidth, Bitmap target, Rectangle destination, int sourceX, int sourceY)
    {
        var data = target.LockBits(destination, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The source offset assumes RentSnapshot's packed layout: with desktopWidth 1920,
            // sourceX 10 and sourceY 2, row 0 starts at (2×1920+10)×4 = 15,400.
            for (var row = 0; row < destination.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(snapshot, ((sourceY + row) * desktopWidth + sourceX) * 4,
                    data.Scan0 + row * data.Stride, destination.Width * 4);
        }
        finally { target.UnlockBits(data); }
    }

    public IScreenFrameDrawing<Image> BeginCopy(Bitmap target) => new Drawing(Graphics.FromImage(target));

    private sealed class Drawing : IScreenFrameDrawing<Image>
    {
        private readonly Graphics _graphics;

        public Drawing(Graphics graphics)
        {
            _graphics = graphics;
            // Regions replace the pixels under them, alpha included.
            _graphics.CompositingMode = CompositingMode.SourceCopy;
            // When a destination differs in size from its image, pixels are repeated rather than
            // blended.
            _graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        }

        public void Draw(Image image, Rectangle destination)
            => _graphics.DrawImage(image, destination, new Rectangle(Point.Empty, image.Size), GraphicsUnit.Pixel);

        public void Dispose() => _graphics.Dispose();
    }
}
