/*
 * Each Event, Warning or Exception call builds one JSON line in memory and then, under a lock,
 * rotates the log if needed and appends the line. CompactExport reads the same file under the same
 * lock, so a read never sees a rotation half done. Only IO and access errors are swallowed, in
 * both writing and exporting.
 */
using System.Text;
using System.Text.Json;

namespace SolvoVex.Desktop;

/// <summary>
/// The desktop's diagnostic log: one JSON object a line in the profile's logs folder, bounded at
/// 1 MiB with two backups, like the client core's and the extension's streams. A log that cannot be
/// written never stops the caller.
/// </summary>
internal static class ClientDiagnostics
{
    private const long MaxBytes = 1024 * 1024;
    private const int Backups = 2;
    /// <summary>
    /// Serializes appends, rotation and export within this process.
    /// </summary>
    private static readonly object Gate = new();

    internal static string FolderPath =>
        Path.Combine(UnattendedAccessProfileStore.SolvoVexLocalDirectory(), "logs");

    private static string LogPath => Path.Combine(FolderPath, "client.log");

    public static void Event(string component, string name, params (string Key, object? Value)[] fields) =>
        Write("info", component, name, null, fields);

    public static void Warning(string component, string name, params (string Key, object? Value)[] fields) =>
        Write("warning", component, name, null, fields);

    public static void Exception(string component, string name, Exception exception, params (string Key, object? Value)[] fields) =>
        Write("error", component, name, exception, fields);

    /// <summary>
    /// The newest lines of the current log, at most 64 KiB, for a diagnostics export over IPC.
    /// </summary>
    internal static string CompactExport()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(LogPath))
                    return string.Empty;
                var text = File.ReadAllText(LogPath, Encoding.UTF8);
                const int limit = 64 * 1024;
                if (text.Length <= limit)
                    return text;
                // The limit counts characters, not bytes. A text of 70,000 characters keeps its
                // last 65,536, and the partial line at the start of that tail is dropped. If the
                // tail holds no newline, it is returned whole.
                var tail = text[^limit..];
                var firstLine = tail.IndexOf('\n');
                return firstLine < 0 ? tail : tail[(firstLine + 1)..];
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
        }
    }

    private static void Write(string level, string component, string name, Exception? exception, (string Key, object? Value)[] fields)
    {
        try
        {
            // The line is serialized before taking the lock, so JSON writing never holds up other
            // writers.
            var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                json.WriteString("time", DateTimeOffset.UtcNow);
                json.WriteString("level", level);
                json.WriteString("component", component);
                json.WriteString("event", name);
                if (exception is not null)
                {
                    json.WriteString("exception", exception.GetType().FullName);
                    json.WriteNumber("hresult", exception.HResult);
                }
                foreach (var (key, value) in fields)
                {
                    switch (value)
                    {
                        case null: json.WriteNull(key); break;
                        case bool flag: json.WriteBoolean(key, flag); break;
                        // Numbers are written raw in the invariant culture, so 1.5 stays a JSON
                        // number with a dot in any locale.
                        case int or long or short or byte or uint or ulong or ushort or double or float or decimal:
                            json.WritePropertyName(key);
                            json.WriteRawValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                            break;
                        // Any other value, such as an enum or a Guid, is written as its
                        // invariant-culture string.
                        default: json.WriteString(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); break;
                    }
                }
                json.WriteEndObject();
            }
            buffer.WriteByte((byte)'\n');
            lock (Gate)
            {
                Directory.CreateDirectory(FolderPath);
                var info = new FileInfo(LogPath);
                // Rotation happens only when an existing file would grow past 1 MiB. For example,
                // 1,048,000 bytes plus a 700-byte line exceeds 1,048,576, so the log is rotated
                // and the line starts a new file.
                if (info.Exists && info.Length + buffer.Length > MaxBytes)
                    Rotate();
                // The sharing flags let other handles read, write or delete the file while this
                // one has it open.
                using var file = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                buffer.Position = 0;
                buffer.CopyTo(file);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Rotate()
    {
        // Rotation runs from the oldest backup down: client.log.1 replaces client.log.2, then
        // client.log becomes client.log.1. Afterwards client.log is gone, and the append that
        // follows creates it again.
        for (var index = Backups; index >= 1; index--)
        {
            var source = index == 1 ? LogPath : $"{LogPath}.{index - 1}";
            if (File.Exists(source))
                File.Move(source, $"{LogPath}.{index}", overwrite: true);
        }
    }
}
