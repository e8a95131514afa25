using System.Text;

namespace SolvoVex.Desktop;

/// <summary>
/// A session media command (screenshot, recording start or stop) travels as clipboard text in the
/// product's marker form, "solvovex://session-media-v1/&lt;command&gt;", and is never applied to a
/// clipboard.
/// </summary>
internal static class SessionMediaCommandCodec
{
    private const string Prefix = "solvovex://session-media-v1/";

    internal static string Encode(SessionMediaCommand command) => Enum.IsDefined(command)
        ? Prefix + command
        : throw new ArgumentOutOfRangeException(nameof(command));

    internal static bool TryDecode(byte[] payload, out SessionMediaCommand command)
    {
        command = default;
        if (payload.Length > 64) return false;
        var text = Encoding.UTF8.GetString(payload);
        return text.StartsWith(Prefix, StringComparison.Ordinal)
            && Enum.TryParse(text[Prefix.Length..], ignoreCase: false, out command)
            && Enum.IsDefined(command)
            && text == Prefix + command;
    }
}
