/*
 * Copies damaged areas of a BGRA frame into a 32bpp bitmap, and maps a source damage rectangle to
 * the area to repaint in a scaled view. Apply locks the whole bitmap once, copies each rectangle
 * row by row, and returns the number of bytes copied. DestinationDamage scales a rectangle through
 * ViewerCoordinateMapper's image rectangle, widens it and clips it to the target.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ZenvaNix.Realtime.Video;

namespace SolvoVex.Desktop;
internal static unsafe class RfvBitmapUpload
{
    internal static long Apply(Bitmap bitmap, ReadOnlySpan<byte> source, int sourceStride, SurfaceDamage damage)
    {
        if (damage.Width != bitmap.Width || damage.Height != bitmap.Height)
            throw new ArgumentException("Damage dimensions differ from bitmap.");
        var rowBytes = checked(bitmap.Width * 4);
        // The last row needs no stride padding. Example: a 100×50 bitmap has rowBytes 400, and
        // with stride 416 the source needs 49×416+400 = 20,784 bytes.
        if (sourceStride< rowBytes ||
            source.Length < checked((bitmap.Height - 1) * sourceStride + rowBytes))
            throw new ArgumentException("Invalid BGRA source stride or length.");
        // Returns 0 for empty partial damage without locking the bitmap.
        if (!damage.IsFullFrame && damage.Rectangles.Count == 0) return 0;
        var regions = damage.IsFullFrame
            ? (IReadOnlyList<DamageRectangle>)[new(0, 0, bitmap.Width, bitmap.Height)]
            : damage.Rectangles;
        long total = 0;
        var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            foreach (var r in regions)
            {
                // Rectangles are checked inside the lock, so any rectangles before a bad one are
                // already copied when it throws; finally still unlocks the bitmap.
                if (r.X<0 || r.Y<0 || r.Width<=0 ||r.Height<=0|| (long)r.X + r.Width> bitmap.Width ||
                    (long)r.Y + r.Height > bitmap.Height) throw new ArgumentException("Damage outside bitmap.");
                var count = checked(r.Width * 4);
                for (var row = r.Y; row < r.Y + r.Height; row++)
                    source.Slice(row * sourceStride + r.X * 4, count)
                        .CopyTo(new Span<byte>((byte*)data.Scan0 + row * data.Stride + r.X * 4, count));
                // Example: a 10×5 rectangle adds 40×5 = 200 bytes.
                total += (long)count * r.Height;
            }
        }
        finally { bitmap.UnlockBits(data); }
        return total;
    }
    internal static Rectangle DestinationDamage(Rectangle sourceDamage, Size sourceSize,
        Size targetSize, PictureBoxSizeMode mode)
    {
        var image = ViewerCoordinateMapper.ImageRectangle(targetSize, sourceSize, mode);
        if (image.IsEmpty || sourceDamage.IsEmpty) return Rectangle.Empty;
        // Edges are rounded outward, floor for left/top and ceil for right/bottom, and then
        // widened by 2 pixels. Example: with a source width of 200, an image width of 100 at X 0
        // and a damage Left of 51, left becomes floor(25.5) − 2 = 23.
        var left = image.X + (int)Math.Floor(sourceDamage.Left * (double)image.Width / sourceSize.Width) - 2;
        var top = image.Y + (int)Math.Floor(sourceDamage.Top * (double)image.Height / sourceSize.Height) - 2;
        var right = image.X + (int)Math.Ceiling(sourceDamage.Right * (double)image.Width / sourceSize.Width) + 2;
        var bottom = image.Y + (int)Math.Ceiling(sourceDamage.Bottom * (double)image.Height / sourceSize.Height) + 2;
        return Rectangle.Intersect(Rectangle.FromLTRB(left, top, right, bottom), new(Point.Empty, targetSize));
    }

}
