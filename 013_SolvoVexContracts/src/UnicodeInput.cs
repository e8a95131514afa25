/*
 * Validates and converts input text one Unicode scalar at a time. IsScalar rejects C0 and C1
 * control codes, DEL and surrogate code points. Scalars turns a string into at most 128 such
 * values, and Utf16 turns one back into code units.
 */
using System.Text.Json;
namespace SolvoVex.Contracts;
public static class UnicodeInput
{
    public const int MaxEditScalars = 128;
    public static bool IsScalar(int value)
        => value is >= 0x20 and <= 0x10FFFF and (< 0x7F or > 0x9F) and (< 0xD800 or > 0xDFFF);
    public static ushort[] Utf16(int scalar)
    {
        if (!IsScalar(scalar)) throw new InvalidDataException("Invalid input scalar.");
        if (scalar <= 0xFFFF) return [(ushort)scalar];
        // For example, 0x1F600 gives offset 0xF600, so the high unit is 0xD83D and the low unit is
        // 0xDE00.
        var offset = scalar - 0x10000;
        return [(ushort)(0xD800 + (offset >> 10)),
            (ushort)(0xDC00 + (offset & 0x3FF))];
    }
    public static int[] Scalars(string text)
    {
        // Up to 256 UTF-16 units are read but at most 128 scalars kept; an unpaired surrogate
        // throws.
        if (text.Length > 256) throw new InvalidDataException("Input edit too large.");
        var result = new List<int>();
        for (var index = 0; index < text.Length; index++)
        {
            int scalar = text[index];
            if (char.IsHighSurrogate(text[index]))
            {
                if (++index == text.Length || !char.IsLowSurrogate(text[index]))
                    throw new InvalidDataException("Invalid input text.");
                scalar = char.ConvertToUtf32(text[index - 1], text[index]);
            }
            else if (char.IsLowSurrogate(text[index])) throw new InvalidDataException("Invalid input text.");
            if (!IsScalar(scalar) || result.Count == MaxEditScalars)
                throw new InvalidDataException("Invalid input edit.");
            result.Add(scalar);
        }
        return [.. result];
    }
}
