using System.Text;

namespace SolvoVex.Contracts;

public static class ClipboardTextContract
{
    private static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>
    /// Clipboard text is 1 byte to 1 MiB of well-formed UTF-8; anything else is invalid data.
    /// </summary>
    public static string Validate(byte[] payload)
    {
        if (payload is null || payload.Length is 0 or > DataPacket.MaxClipboardBytes)
            throw new InvalidDataException("Invalid clipboard text.");
        try { return Strict.GetString(payload); }
        catch (DecoderFallbackException) { throw new InvalidDataException("Invalid clipboard text."); }
    }
}
