/*
 * Checks that a zip file has a single-disk central directory within fixed limits before any of it
 * is read. Validate finds the end-of-central-directory record by scanning backwards from the file
 * end. It switches to the Zip64 locator and record when the classic fields hold their overflow
 * sentinels. It then walks every central-directory header, checking each header's signature and
 * lengths, and requires the number of headers walked to equal the declared entry count. Any
 * violation throws InvalidDataException, with "InvalidArchive" for malformed structure and
 * "DirectoryLimit" for exceeded limits.
 */
using System.Buffers.Binary;

namespace SolvoVex.RdpFiles;

/// <summary>
/// Validates the central directory of a zip bundle against size and entry limits.
/// </summary>
internal static class BundleArchiveIndex
{
    public static void Validate(string path)
    {
        using var stream = File.OpenRead(path);
        // The end record is 22 bytes before its comment, so a shorter file cannot hold one.
        if (stream.Length < 22) throw new InvalidDataException("InvalidArchive");
        // The tail covers the largest possible comment (0xffff bytes) plus the record itself, so
        // any valid end record lies inside it.
        var tail = new byte[(int)Math.Min(0xffff + 22, stream.Length)];
        stream.Position = stream.Length - tail.Length;
        stream.ReadExactly(tail);
        int eocd = -1;
        // A candidate counts only if its comment length makes it end exactly at the file end; a
        // comment of 10 bytes puts the record at tail.Length - 32.
        for (int i = tail.Length - 22; i >= 0; i--)
            if (U32(tail, i) == 0x06054b50 && i + 22 + U16(tail, i + 20) == tail.Length) { eocd = i; break; }
        // Both disk-number fields must be zero, so multi-disk archives are rejected.
        if (eocd < 0 || U16(tail, eocd + 4) != 0 || U16(tail, eocd + 6) != 0) throw new InvalidDataException("InvalidArchive");

        long count = U16(tail, eocd + 10), size = U32(tail, eocd + 12), offset = U32(tail, eocd + 16);
        var eocdOffset = stream.Length - tail.Length + eocd;
        // Any all-ones field means the real values live in the Zip64 end record.
        if (count == 0xffff || size == 0xffffffff || offset == 0xffffffff)
        {
            // The 20-byte Zip64 locator must sit directly before the classic end record.
            if (eocdOffset < 20) throw new InvalidDataException("InvalidArchive");
            var locator = new byte[20];
            stream.Position = eocdOffset - 20;
            stream.ReadExactly(locator);
            // The locator must point into disk 0 and declare exactly one disk in total.
            if (U32(locator, 0) != 0x07064b50 || U32(locator, 4) != 0 || U32(locator, 16) != 1) throw new InvalidDataException("InvalidArchive");
            long zip64 = I64(locator, 8);
            // The 56-byte Zip64 record plus the 20-byte locator must fit before the end record,
            // hence the 76-byte margin.
            if (zip64 < 0 || zip64 > eocdOffset - 76) throw new InvalidDataException("InvalidArchive");
            var record = new byte[56];
            stream.Position = zip64;
            stream.ReadExactly(record);
            if (U32(record, 0) != 0x06064b50 || U32(record, 16) != 0 || U32(record, 20) != 0) throw new InvalidDataException("InvalidArchive");
            // From here the directory must end before the Zip64 record rather than the classic
            // one.
            count = I64(record, 32); size = I64(record, 40); offset = I64(record, 48); eocdOffset = zip64;
        }
        // Comparing size against eocdOffset - offset keeps the bound check from overflowing on
        // offset + size.
        if (count < 0 || count > 20000 || size < 0 || size > 32 * 1024 * 1024 || offset < 0 || offset > eocdOffset || size > eocdOffset - offset)
            throw new InvalidDataException("DirectoryLimit");

        long remaining = size; int found = 0;
        stream.Position = offset;
        var header = new byte[46];
        while (remaining > 0)
        {
            // The found counter bounds the loop even when the declared size is large, and the
            // 46-byte check ensures a full fixed header remains.
            if (++found > 20000 || remaining < 46) throw new InvalidDataException("DirectoryLimit");
            stream.ReadExactly(header);
            if (U32(header, 0) != 0x02014b50) throw new InvalidDataException("InvalidArchive");
            int name = U16(header, 28), extra = U16(header, 30), comment = U16(header, 32);
            // A header with a 10-byte name and no extra field or comment spans 56 bytes.
            long entryLength = 46L + name + extra + comment;
            // A non-zero value at offset 34 marks an entry starting on another disk.
            if (name > 4096 || extra > 8192 || comment > 4096 || entryLength > remaining || U16(header, 34) != 0) throw new InvalidDataException("InvalidArchive");
            // Seeks past the variable name, extra and comment fields to the next header.
            stream.Position += entryLength - 46;
            remaining -= entryLength;
        }
        if (found != count) throw new InvalidDataException("InvalidArchive");
    }

    private static ushort U16(byte[] b, int i) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));
    private static uint U32(byte[] b, int i) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i));
    private static long I64(byte[] b, int i) => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(i));
}
