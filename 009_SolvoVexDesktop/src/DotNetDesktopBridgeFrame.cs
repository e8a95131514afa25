/*
 * Serializes a captured 32-bit ARGB bitmap into one byte payload together with its capture time,
 * cursor, security-screen flag and desktop generation, and rebuilds a frame from a bridge packet
 * that carries such a payload. Both directions use a 40-byte little-endian header followed by
 * tightly packed pixel rows, and both run the same dimension and cursor checks. A decoded frame
 * owns its bitmap until it is disposed.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;

namespace SolvoVex.Desktop;
/// <summary>
/// Disposing the record disposes Bitmap, so whoever receives a decoded frame must dispose it.
/// </summary>
internal sealed record DotNetDesktopBridgeFrame(ulong Epoch, ulong Frame, long CapturedAt, Bitmap Bitmap, RemoteCursorState Cursor,
    ulong DesktopGeneration, bool SecurityScreen) : IDisposable
{
    public void Dispose() => Bitmap.Dispose();
    internal static byte[] Encode(Bitmap bitmap, long capturedAt, RemoteCursorState? cursor = null, ulong desktopGeneration = 1, bool securityScreen = true)
    {
        var width = bitmap.Width; var height = bitmap.Height; var pixels = PixelBytes(width, height);
        if (capturedAt <= 0) throw new InvalidDataException("Missing capture evidence.");
        if (desktopGeneration == 0) throw new InvalidDataException("Missing desktop generation.");
        // Header offsets are width at 0, height at 4, capture time at 8, cursor X at 16, cursor Y
        // at 20, the visible flag at 24 and the security flag at 25. Bytes 26 to 31 are left zero,
        // which Decode requires, the generation is at 32 and pixels start at 40.
        var payload = new byte[40 + pixels];
        BinaryPrimitives.WriteInt32LittleEndian(payload, width);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), height);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(8), capturedAt);
        // A missing cursor becomes an invisible one at (-1, -1), which passes the bounds check
        // because that check applies only to visible cursors.
        var c = cursor ?? new RemoteCursorState(-1, -1, false);
        if (c.Visible && (c.X < 0 || c.Y < 0 || c.X >= width || c.Y >= height))
            throw new InvalidDataException("Bridge cursor outside captured frame.");
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(16), c.X);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(20), c.Y);
        payload[24] = (byte)(c.Visible ? 1 : 0);
        payload[25] = (byte)(securityScreen ? 1 : 0);
        BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(32), desktopGeneration);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Rows are copied one at a time because the bitmap stride can exceed width * 4, while the
        // payload has no row padding. A 1920x1080 frame gives 8,294,400 pixel bytes, or 8,294,440
        // bytes in all.
        try { for (var y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, payload, 40 + y * width * 4, width * 4); }
        finally { bitmap.UnlockBits(data); }
        return payload;
    }

    internal static DotNetDesktopBridgeFrame Decode(DotNetDesktopBridgePacket packet)
    {
        if (packet.Kind != DotNetDesktopBridgeCommand.Frame || packet.Frame == 0 || packet.Payload.Length < 40)
            throw new InvalidDataException("Missing bridge frame.");
        var width = BinaryPrimitives.ReadInt32LittleEndian(packet.Payload);
        var height = BinaryPrimitives.ReadInt32LittleEndian(packet.Payload.AsSpan(4));
        var capturedAt = BinaryPrimitives.ReadInt64LittleEndian(packet.Payload.AsSpan(8));
        var desktopGeneration = BinaryPrimitives.ReadUInt64LittleEndian(packet.Payload.AsSpan(32));
        // Width and height are read from the payload itself, so PixelBytes rejects bad values
        // before the length comparison. Both flag bytes must be 0 or 1, and bytes 26 to 31 must be
        // zero.
        if (packet.Payload.Length != 40 + PixelBytes(width, height) || capturedAt <= 0 || packet.Payload[24] > 1 || packet.Payload[25] > 1
            || desktopGeneration == 0 || packet.Payload.AsSpan(26, 6).IndexOfAnyExcept((byte)0) >= 0)
            throw new InvalidDataException("Invalid bridge pixels.");
        var cursor = new RemoteCursorState(BinaryPrimitives.ReadInt32LittleEndian(packet.Payload.AsSpan(16)),
            BinaryPrimitives.ReadInt32LittleEndian(packet.Payload.AsSpan(20)), packet.Payload[24] != 0);
        if (cursor.Visible && (cursor.X < 0 || cursor.Y < 0 || cursor.X >= width || cursor.Y >= height))
            throw new InvalidDataException("Invalid bridge cursor.");
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        try
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < height; y++) Marshal.Copy(packet.Payload, 40 + y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            }
            finally { bitmap.UnlockBits(data); }
            return new DotNetDesktopBridgeFrame(packet.Epoch, packet.Frame, capturedAt, bitmap, cursor, desktopGeneration, packet.Payload[25] != 0);
        }
        catch { bitmap.Dispose(); throw; }
    }

    private static int PixelBytes(int width, int height)
    {
        // The product is computed as a long so that large dimensions cannot overflow before they
        // are compared with the byte limit.
        if (width <= 0 || height <= 0 || width > 16_384 || height > 16_384 || (long)width * height * 4 > 33_554_392)
            throw new InvalidDataException("Bridge dimensions exceed limit.");
        checked { return width * height * 4; }
    }

}
