using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace SolvoVex.Jrs5;

/// <summary>
/// Rebuilds the picture shown for a motion packet: every destination block is filled with its
/// field colour and full alpha. The encoder rebuilds its reference with the same routine, so later
/// Sharp deltas are taken against exactly what the decoder shows. Each call overwrites the whole
/// tightly packed BGRA destination and returns false when the sizes disagree.
/// </summary>
public static class Jrs5MotionReconstruction
{
    /// <summary>V1: one big-endian RGB565 value per 32x32 block, widened by bit replication.</summary>
    public static bool ApplyV1(byte[] destination, byte[] payload, int width, int height)
    {
        if (!TryGetPixels(destination, payload, width, height, Jrs5Packet.MotionBlockSize, Jrs5Packet.MotionBytesPerBlock, out var blocksWide, out var blocksHigh))
            return false;
        var pixels = MemoryMarshal.Cast<byte, uint>(destination.AsSpan(0, checked(width * height * 4)));
        for (var blockRow = 0; blockRow < blocksHigh; blockRow++)
        {
            var y = blockRow * Jrs5Packet.MotionBlockSize;
            var blockHeight = Math.Min(Jrs5Packet.MotionBlockSize, height - y);
            for (var blockColumn = 0; blockColumn < blocksWide; blockColumn++)
            {
                var value = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan((blockRow * blocksWide + blockColumn) * Jrs5Packet.MotionBytesPerBlock));
                int red = value >> 11, green = (value >> 5) & 0x3F, blue = value & 0x1F;
                var pixel = Pack((byte)((blue << 3) | (blue >> 2)), (byte)((green << 2) | (green >> 4)), (byte)((red << 3) | (red >> 2)));
                var x = blockColumn * Jrs5Packet.MotionBlockSize;
                var blockWidth = Math.Min(Jrs5Packet.MotionBlockSize, width - x);
                for (var row = 0; row < blockHeight; row++)
                    pixels.Slice((y + row) * width + x, blockWidth).Fill(pixel);
            }
        }
        return true;
    }

    /// <summary>
    /// V2: one blue, green, red sample per 16x16 block. samples holds one row of block colours and
    /// row one pixel row; both are kept by the caller for reuse.
    /// </summary>
    public static bool ApplyV2(byte[] destination, byte[] payload, int width, int height, ref uint[]? samples, ref uint[]? row)
    {
        if (!TryGetPixels(destination, payload, width, height, Jrs5Packet.MotionV2BlockSize, Jrs5Packet.MotionV2BytesPerSample, out var blocksWide, out var blocksHigh))
            return false;
        if (samples?.Length != blocksWide) samples = new uint[blocksWide];
        if (row?.Length != width) row = new uint[width];
        var pixels = MemoryMarshal.Cast<byte, uint>(destination.AsSpan(0, checked(width * height * 4)));
        var offset = 0;
        for (var blockRow = 0; blockRow < blocksHigh; blockRow++)
        {
            for (var blockColumn = 0; blockColumn < blocksWide; blockColumn++, offset += Jrs5Packet.MotionV2BytesPerSample)
                samples[blockColumn] = Pack(payload[offset], payload[offset + 1], payload[offset + 2]);
            for (var blockColumn = 0; blockColumn < blocksWide; blockColumn++)
            {
                var x = blockColumn * Jrs5Packet.MotionV2BlockSize;
                row.AsSpan(x, Math.Min(Jrs5Packet.MotionV2BlockSize, width - x)).Fill(samples[blockColumn]);
            }
            var y = blockRow * Jrs5Packet.MotionV2BlockSize;
            var blockHeight = Math.Min(Jrs5Packet.MotionV2BlockSize, height - y);
            for (var line = 0; line < blockHeight; line++)
                row.CopyTo(pixels.Slice((y + line) * width, width));
        }
        return true;
    }

    private static bool TryGetPixels(byte[] destination, byte[] payload, int width, int height, int blockSize, int bytesPerBlock, out int blocksWide, out int blocksHigh)
    {
        blocksWide = blocksHigh = 0;
        if (destination is null || payload is null || width is <= 0 or > Jrs5Packet.MaxDimension || height is <= 0 or > Jrs5Packet.MaxDimension ||
            (long)width * height > Jrs5Packet.MaxPixels || destination.LongLength != (long)width * height * Jrs5Packet.BytesPerPixel)
            return false;
        blocksWide = Jrs5Packet.DivideRoundUp(width, blockSize);
        blocksHigh = Jrs5Packet.DivideRoundUp(height, blockSize);
        return payload.LongLength == (long)blocksWide * blocksHigh * bytesPerBlock;
    }

    private static uint Pack(byte blue, byte green, byte red)
    {
        // Read back in memory order, so the value fills BGRA bytes on any byte order.
        ReadOnlySpan<byte> pixel = [blue, green, red, 0xFF];
        return MemoryMarshal.Read<uint>(pixel);
    }
}
