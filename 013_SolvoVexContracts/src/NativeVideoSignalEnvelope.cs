/*
 * Converts a signaling envelope to and from one flat JSON object with nine fields, applying the
 * same IsValid rules in both directions. Encode refuses invalid records, writes every field under
 * a fixed name with enums as integers, and rejects output over the envelope limit. TryDecode reads
 * the bytes forward-only and tracks the fields it has seen in a bit mask. It fails on an unknown,
 * repeated, mistyped or missing field, on trailing content, or on a JSON reader exception, and
 * runs IsValid again on the built record.
 */
using System.Buffers;
using System.Text.Json;

namespace SolvoVex.Contracts;

/// <summary>
/// Signaling payload for the NativeVideoV2 media plane.
/// </summary>
public sealed record NativeVideoSignalEnvelope(
    int Revision,
    string SessionId,
    string SenderParticipantId,
    long SenderSequence,
    DateTimeOffset CreatedUtc,
    NativeVideoSignalKind Kind,
    string Payload,
    NativeVideoMode Mode,
    long Generation)
{
    /// <summary>
    /// IsValid compares against this value, so envelopes of any other revision neither encode nor
    /// decode.
    /// </summary>
    public const int CurrentRevision = 2;
    public const int MaxPayloadBytes = 64 * 1024;
    /// <summary>
    /// Allows 1024 bytes beyond the payload limit for the other eight fields and the JSON syntax.
    /// </summary>
    public const int MaxEnvelopeBytes = 64 * 1024 + 1024;

    public byte[] Encode()
    {
        if (!IsValid()) throw new InvalidDataException("Invalid NativeVideoV2 signaling envelope.");
        // The capacity is only a hint: payload UTF-8 bytes plus 512, capped at the envelope limit,
        // and the buffer grows if it is short. A 100-byte payload starts at 612 bytes.
        var buffer = new ArrayBufferWriter<byte>(Math.Min(MaxEnvelopeBytes, System.Text.Encoding.UTF8.GetByteCount(Payload) + 512));
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("revision", Revision);
            writer.WriteString("sessionId", SessionId);
            writer.WriteString("senderParticipantId", SenderParticipantId);
            writer.WriteNumber("senderSequence", SenderSequence);
            writer.WriteString("createdUtc", CreatedUtc);
            writer.WriteNumber("kind", (int)Kind);
            writer.WriteString("payload", Payload);
            writer.WriteNumber("mode", (int)Mode);
            writer.WriteNumber("generation", Generation);
            writer.WriteEndObject();
            // Flush must run before WrittenCount is read, or output still held in the writer would
            // be missed.
            writer.Flush();
            // Checked after writing because JSON escaping can make the encoded payload longer than
            // its raw UTF-8 byte count.
            if (buffer.WrittenCount > MaxEnvelopeBytes) throw new InvalidDataException("NativeVideoV2 signaling envelope exceeds its transport limit.");
            return buffer.WrittenSpan.ToArray();
        }
    }

    public static bool TryDecode(ReadOnlySpan<byte> utf8, out NativeVideoSignalEnvelope? envelope)
    {
        envelope = null;
        // Oversized or empty input is refused before any parsing.
        if (utf8.IsEmpty || utf8.Length > MaxEnvelopeBytes) return false;
        try
        {
            // The object is flat and no field accepts a nested value, so a small depth limit is
            // enough.
            var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4 });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return false;
            var revision = 0;
            string? sessionId = null;
            string? sender = null;
            long senderSequence = 0;
            DateTimeOffset createdUtc = default;
            var kind = (NativeVideoSignalKind)0;
            string? payload = null;
            var mode = (NativeVideoMode)0;
            long generation = 0;
            // This is the sum of the nine field bits 1 through 256, so seen equals it only when
            // every field has appeared.
            const int allFields = 511;
            var seen = 0;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName) return false;
                var field = reader switch
                {
                    _ when reader.ValueTextEquals("revision"u8) => 1,
                    _ when reader.ValueTextEquals("sessionId"u8) => 2,
                    _ when reader.ValueTextEquals("senderParticipantId"u8) => 4,
                    _ when reader.ValueTextEquals("senderSequence"u8) => 8,
                    _ when reader.ValueTextEquals("createdUtc"u8) => 16,
                    _ when reader.ValueTextEquals("kind"u8) => 32,
                    _ when reader.ValueTextEquals("payload"u8) => 64,
                    _ when reader.ValueTextEquals("mode"u8) => 128,
                    _ when reader.ValueTextEquals("generation"u8) => 256,
                    _ => 0
                };
                // Unknown names map to 0, a bit already set in seen means a duplicate, and the
                // Read moves to the value token.
                if (field == 0 || (seen & field) != 0 || !reader.Read()) return false;
                seen |= field;
                // A value with the wrong token type or range matches none of these checks and
                // reaches the return false below, so "2" written as a string fails.
                if (field == 1 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out revision)) continue;
                if (field == 2 && reader.TokenType == JsonTokenType.String) { sessionId = reader.GetString(); continue; }
                if (field == 4 && reader.TokenType == JsonTokenType.String) { sender = reader.GetString(); continue; }
                if (field == 8 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out senderSequence)) continue;
                if (field == 16 && reader.TokenType == JsonTokenType.String && reader.TryGetDateTimeOffset(out createdUtc)) continue;
                if (field == 32 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var parsedKind)) { kind = (NativeVideoSignalKind)parsedKind; continue; }
                if (field == 64 && reader.TokenType == JsonTokenType.String) { payload = reader.GetString(); continue; }
                if (field == 128 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var parsedMode)) { mode = (NativeVideoMode)parsedMode; continue; }
                if (field == 256 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out generation)) continue;
                return false;
            }
            // The object must be closed and complete, and nothing may follow the closing brace.
            if (reader.TokenType != JsonTokenType.EndObject || seen != allFields || reader.Read()) return false;
            // The enum casts accept any integer, so IsValid here is what rejects undefined kinds
            // and modes.
            var decoded = new NativeVideoSignalEnvelope(revision, sessionId ?? string.Empty, sender ?? string.Empty, senderSequence, createdUtc, kind, payload ?? string.Empty, mode, generation);
            if (!decoded.IsValid()) return false;
            envelope = decoded;
            return true;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// CreatedUtc must be set and use a zero offset. The payload limit counts UTF-8 bytes, not
    /// chars. End must carry an empty payload, and every other kind needs a non-empty one.
    /// </summary>
    public bool IsValid() => Revision == CurrentRevision
        && IsRuntimeIdentifier(SessionId) && IsRuntimeIdentifier(SenderParticipantId)
        && SenderSequence > 0 && CreatedUtc != default && CreatedUtc.Offset == TimeSpan.Zero
        && Enum.IsDefined(Kind) && Enum.IsDefined(Mode) && Generation > 0 && Payload != null
        && System.Text.Encoding.UTF8.GetByteCount(Payload) <= MaxPayloadBytes
        && (Kind == NativeVideoSignalKind.End ? Payload.Length == 0 : Payload.Length > 0);

    /// <summary>
    /// Only exactly 32 lowercase hex digits pass, so uppercase letters, null and other lengths
    /// fail.
    /// </summary>
    public static bool IsRuntimeIdentifier(string? value)
    {
        if (value is null || value.Length != 32) return false;
        foreach (var c in value)
            if (!(c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }
}
