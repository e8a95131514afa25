/*
 * Runs one RFB viewer session over a stream the caller has already connected. ConnectAsync builds
 * the client and HandshakeAsync agrees the protocol version and security type, moving _stream and
 * _wire onto TLS inside VeNCryptAsync when a certificate subtype is chosen. It then authenticates
 * with the prompt's answers, reads ServerInit and sends the pixel format and encodings. RunAsync
 * reads server messages in a loop, decoding each framebuffer update into _framebuffer and passing
 * a snapshot to the caller. Update requests and key and pointer input all leave through
 * WriteAsync, whose semaphore keeps writers from interleaving on the shared stream.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using SolvoVex.Contracts;
using SolvoVex.Localization;

namespace SolvoVex.Client.Core;

/// <summary>
/// Asks the user before the session goes on: with confirmOnly, whether to continue without
/// encryption (null cancels); otherwise for the credentials, a user name as well when userName.
/// </summary>
public delegate Task<CompatibleCredentials?> CompatiblePrompt(bool userName, bool confirmOnly, CancellationToken ct);

/// <summary>
/// One compatible-mode (RFB) session over a connected stream: version and security handshake,
/// framebuffer updates into a CompatibleFramebuffer, and key and pointer input.
/// </summary>
public sealed class CompatibleRemoteClient : IDisposable
{
    /// <summary>
    /// Security type numbers from the RFB security handshake; SecurityVnc and SecurityNone also
    /// stand for VeNCrypt subtypes 2 and 1 in VeNCryptAsync's preference list.
    /// </summary>
    private const int SecurityNone = 1, SecurityVnc = 2, SecurityVeNCrypt = 19;
    /// <summary>
    /// VeNCrypt subtype numbers, read and written as 32-bit big-endian values.
    /// </summary>
    private const int Plain = 256, X509None = 260, X509Vnc = 261, X509Plain = 262;
    /// <summary>
    /// Sent in SetEncodings in this order; UpdateAsync decodes exactly these four: 5 hextile, 1
    /// copy from another screen area, 0 raw pixels, -223 a new desktop size.
    /// </summary>
    private static readonly int[] Encodings = [5, 1, 0, -223];

    /// <summary>
    /// A single permit, so only one WriteAsync writes and flushes at a time.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly CompatibleFramebuffer _framebuffer = new();
    private readonly CompatiblePerformance? _performance;
    /// <summary>
    /// Replaced by the TLS stream in VeNCryptAsync; every later read and write must use these
    /// fields rather than the stream given to the constructor.
    /// </summary>
    private Stream _stream;
    private CompatibleWire _wire;
    /// <summary>
    /// The handle from performance.Start, set once the handshake has succeeded and released in
    /// Dispose.
    /// </summary>
    private IDisposable? _metrics;

    private CompatibleRemoteClient(Stream stream, bool unencryptedLan, CompatiblePerformance? performance)
    {
        _stream = stream;
        _wire = new CompatibleWire(stream);
        UnencryptedLan = unencryptedLan;
        _performance = performance;
    }

    /// <summary>True once the session runs inside TLS.</summary>
    public bool Encrypted { get; private set; }

    /// <summary>True when the unencrypted session runs directly in the local network, not in a tunnel.</summary>
    public bool UnencryptedLan { get; }

    /// <summary>
    /// Encryption takes precedence: a TLS session is reported as connected whether or not it runs
    /// in the local network.
    /// </summary>
    public string StatusTextKey => Encrypted ? "compatible.connected"
        : UnencryptedLan ? "compatible.lanConnected" : "compatible.tunnelConnected";

    /// <summary>Standard servers offer no file transfer, so file access stays off.</summary>
    public bool FileAccess => false;

#pragma warning disable CS0067 // raised by no standard server: file access never changes
    public event Action? CapabilitiesChanged;
#pragma warning restore CS0067

    /// <summary>The negotiated minor protocol version: 3, 7 or 8.</summary>
    public int Version { get; private set; }

    public string DesktopName { get; private set; } = "";

    public int Width => _framebuffer.Width;

    public int Height => _framebuffer.Height;

    /// <summary>
    /// Reads the 12-byte banner "RFB 003.008\n" and returns the minor version the client speaks:
    /// 8 for 3.8 and above, 7 for 3.7, else 3.
    /// </summary>
    public static int ParseVersion(ReadOnlySpan<byte> banner)
    {
        // For "RFB 003.008\n" the checks see "RFB " at 0-3, "003" at 4-6, '.' at 7, "008" at 8-10
        // and the newline at 11; any major below 3 is rejected.
        if (banner.Length != 12 || !banner[..4].SequenceEqual("RFB "u8) || banner[7] != (byte)'.' || banner[11] != (byte)'\n'
            || !int.TryParse(banner[4..7], out var major) || !int.TryParse(banner[8..11], out var minor) || major < 3)
        {
            throw CompatibleFramebuffer.Invalid();
        }
        // Examples: "RFB 004.000" gives 8 because the major is above 3, "RFB 003.889" gives 8,
        // "RFB 003.007" gives 7 and "RFB 003.005" gives 3.
        return major > 3 || minor >= 8 ? 8 : minor == 7 ? 7 : 3;
    }

    /// <summary>
    /// Runs the handshake on a connected stream. Without TLS the prompt first confirms the
    /// unencrypted session; a certificate is checked by validation, or by the system when null.
    /// </summary>
    public static async Task<CompatibleRemoteClient> ConnectAsync(
        Stream stream,
        string host,
        bool unencryptedLan,
        CompatiblePrompt prompt,
        CompatiblePerformance? performance,
        CancellationToken ct,
        RemoteCertificateValidationCallback? validation = null)
    {
        var client = new CompatibleRemoteClient(stream, unencryptedLan, performance);
        try
        {
            // Performance is attached only after the handshake because VeNCryptAsync may replace
            // _wire; set earlier, it would stay on the discarded plain wire.
            await client.HandshakeAsync(host, prompt, validation, ct).ConfigureAwait(false);
            client._wire.Performance = performance;
            client._metrics = performance?.Start(client.Encrypted, unencryptedLan);
            return client;
        }
        catch
        {
            // Any handshake failure, cancellation included, closes the stream; the caller gets the
            // exception and no client.
            client.Dispose();
            throw;
        }
    }

    private async Task HandshakeAsync(string host, CompatiblePrompt prompt, RemoteCertificateValidationCallback? validation, CancellationToken ct)
    {
        var banner = new byte[12];
        await _wire.ReadAsync(banner, ct).ConfigureAwait(false);
        Version = ParseVersion(banner);
        // Version is always 3, 7 or 8, so the single-digit format yields a 12-byte reply such as
        // "RFB 003.007\n".
        await WriteAsync(Encoding.ASCII.GetBytes($"RFB 003.00{Version}\n"), ct).ConfigureAwait(false);

        int type;
        if (Version == 3)
        {
            // A 3.3 server picks the type itself as a U32; 0 means refusal, followed by a reason
            // string.
            type = (int)await _wire.U32Async(ct).ConfigureAwait(false);
            if (type == 0) throw await FailureAsync().ConfigureAwait(false);
        }
        else
        {
            // From 3.7 on the server lists the types it offers; a count of zero means refusal with
            // a reason string.
            var count = await _wire.ByteAsync(ct).ConfigureAwait(false);
            if (count == 0) throw await FailureAsync().ConfigureAwait(false);
            var offered = new byte[count];
            await _wire.ReadAsync(offered, ct).ConfigureAwait(false);
            // TLS first, then password, then none.
            type = offered.Contains((byte)SecurityVeNCrypt) ? SecurityVeNCrypt
                : offered.Contains((byte)SecurityVnc) ? SecurityVnc
                : offered.Contains((byte)SecurityNone) ? SecurityNone : 0;
            if (type == 0) throw new CompatibleAuthenticationException("compatible.authFailed");
            await WriteAsync([(byte)type], ct).ConfigureAwait(false);
        }

        // The chosen VeNCrypt subtype replaces type, so the switch below handles plain and X509
        // variants alike.
        if (type == SecurityVeNCrypt)
        {
            type = await VeNCryptAsync(host, validation, ct).ConfigureAwait(false);
        }
        // The confirmation comes before any credential prompt, so the user agrees to an
        // unencrypted session before typing a password.
        if (!Encrypted && await prompt(false, true, ct).ConfigureAwait(false) is null)
        {
            throw new OperationCanceledException(ct);
        }
        switch (type)
        {
            case SecurityNone or X509None:
                break;
            case SecurityVnc or X509Vnc:
                // The password is asked first, then the 16-byte challenge is read and answered
                // with a 16-byte response.
                var password = await AskAsync(prompt, false, ct).ConfigureAwait(false);
                var challenge = new byte[16];
                await _wire.ReadAsync(challenge, ct).ConfigureAwait(false);
                await WriteAsync(VncResponse(password.Password, challenge), ct).ConfigureAwait(false);
                break;
            case Plain or X509Plain:
                var credentials = await AskAsync(prompt, true, ct).ConfigureAwait(false);
                var user = Encoding.UTF8.GetBytes(credentials.UserName);
                var secret = Encoding.UTF8.GetBytes(credentials.Password);
                // Two big-endian lengths then the bytes: user "ab" and password "xyz" give 8 + 2 +
                // 3 = 13 bytes.
                var message = new byte[8 + user.Length + secret.Length];
                BinaryPrimitives.WriteUInt32BigEndian(message, (uint)user.Length);
                BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)secret.Length);
                user.CopyTo(message, 8);
                secret.CopyTo(message, 8 + user.Length);
                await WriteAsync(message, ct).ConfigureAwait(false);
                break;
            default:
                throw new CompatibleAuthenticationException("compatible.authFailed");
        }
        // 3.3 and 3.7 send no result after None.
        if (Version == 8 || type is not (SecurityNone or X509None))
        {
            // SecurityResult 0 means success; a 3.8 server follows a failure with a reason that
            // FailureAsync reads before the generic error is thrown.
            if (await _wire.U32Async(ct).ConfigureAwait(false) != 0)
            {
                if (Version == 8) await FailureAsync().ConfigureAwait(false);
                throw new CompatibleAuthenticationException("compatible.authFailed");
            }
        }

        // Shared session, then ServerInit: size, pixel format, name.
        await WriteAsync([1], ct).ConfigureAwait(false);
        var width = await _wire.U16Async(ct).ConfigureAwait(false);
        var height = await _wire.U16Async(ct).ConfigureAwait(false);
        // The server's 16-byte pixel format is skipped because the client sets its own format
        // below.
        await _wire.DiscardAsync(16, ct).ConfigureAwait(false);
        var nameLength = await _wire.U32Async(ct).ConfigureAwait(false);
        // Caps the name at 4096 bytes before allocating its buffer.
        if (nameLength > 4096) throw CompatibleFramebuffer.Invalid();
        var name = new byte[nameLength];
        await _wire.ReadAsync(name, ct).ConfigureAwait(false);
        DesktopName = Encoding.UTF8.GetString(name);
        // Sized before the first update request, since RequestAsync asks for the framebuffer's
        // width and height.
        _framebuffer.Resize(width, height);

        // 32 bits per pixel, depth 24, little-endian true colour with red at 16, green 8, blue 0:
        // the layout CompatibleFramebuffer reads.
        byte[] format = [0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0];
        // SetEncodings: type 2, a padding byte, a U16 count, then one I32 per encoding; four
        // encodings give 4 + 16 = 20 bytes.
        var encodings = new byte[4 + (4 * Encodings.Length)];
        encodings[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(encodings.AsSpan(2), (ushort)Encodings.Length);
        for (var i = 0; i < Encodings.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(encodings.AsSpan(4 + (4 * i)), Encodings[i]);
        // SetPixelFormat (type 0, three padding bytes, the 16-byte format) and SetEncodings go out
        // together in one write.
        await WriteAsync([.. format, .. encodings], ct).ConfigureAwait(false);
    }

    private async Task<int> VeNCryptAsync(string host, RemoteCertificateValidationCallback? validation, CancellationToken ct)
    {
        var major = await _wire.ByteAsync(ct).ConfigureAwait(false);
        var minor = await _wire.ByteAsync(ct).ConfigureAwait(false);
        // The server must offer VeNCrypt 0.2 or a later minor; the client answers 0.2 and expects
        // a 0 acknowledgement.
        if (major != 0 || minor < 2) throw new CompatibleAuthenticationException("compatible.authFailed");
        await WriteAsync([0, 2], ct).ConfigureAwait(false);
        if (await _wire.ByteAsync(ct).ConfigureAwait(false) != 0) throw new CompatibleAuthenticationException("compatible.authFailed");
        var count = await _wire.ByteAsync(ct).ConfigureAwait(false);
        var subtypes = new int[count];
        for (var i = 0; i < count; i++)
            subtypes[i] = (int)await _wire.U32Async(ct).ConfigureAwait(false);
        // Certificate-checked TLS first; anonymous TLS is not offered by the platform's TLS, so
        // without a certificate the plain subtypes follow.
        var chosen = new[] { X509Plain, X509Vnc, X509None, Plain, SecurityVnc, SecurityNone }.FirstOrDefault(subtypes.Contains);
        if (chosen == 0) throw new CompatibleAuthenticationException("compatible.authFailed");
        var reply = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(reply, (uint)chosen);
        await WriteAsync(reply, ct).ConfigureAwait(false);
        // Non-TLS subtypes return here and the session continues on the plain stream.
        if (chosen is Plain or SecurityVnc or SecurityNone) return chosen;
        // The server sends 1 to accept the subtype before the TLS handshake begins.
        if (await _wire.ByteAsync(ct).ConfigureAwait(false) != 1) throw new CompatibleAuthenticationException("compatible.authFailed");
        // With leaveInnerStreamOpen false, disposing the TLS stream in Dispose also closes the
        // underlying stream.
        var tls = new SslStream(_stream, false, validation);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct).ConfigureAwait(false);
        _stream = tls;
        _wire = new CompatibleWire(tls);
        Encrypted = true;
        return chosen;
    }

    private static async Task<CompatibleCredentials> AskAsync(CompatiblePrompt prompt, bool userName, CancellationToken ct) =>
        await prompt(userName, false, ct).ConfigureAwait(false) ?? throw new OperationCanceledException(ct);

    /// <summary>The challenge encrypted with DES, the key being the first 8 password bytes, each bit-reversed.</summary>
    internal static byte[] VncResponse(string password, byte[] challenge)
    {
        // The key starts zeroed, so passwords shorter than 8 bytes are padded with zeros and
        // longer ones are cut after 8.
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        for (var i = 0; i < Math.Min(8, bytes.Length); i++)
        {
            var value = bytes[i];
            byte reversed = 0;
            for (var bit = 0; bit < 8; bit++)
                if ((value & (1 << bit)) != 0) reversed |= (byte)(0x80 >> bit);
            key[i] = reversed;
        }
        using var des = DES.Create();
        des.Key = key;
        // The 16-byte challenge is two independent DES blocks in ECB; no padding keeps the
        // response exactly 16 bytes.
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    private async Task<Exception> FailureAsync()
    {
        // A reason string follows; it is read so the server's close is orderly, then replaced by
        // the localized text.
        try
        {
            // At most 4096 reason bytes are discarded; read errors are swallowed because an
            // authentication error is returned either way.
            var length = await _wire.U32Async(CancellationToken.None).ConfigureAwait(false);
            await _wire.DiscardAsync((int)Math.Min(length, 4096u), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
        }
        return new CompatibleAuthenticationException("compatible.authFailed");
    }

    /// <summary>
    /// Reads server messages until the stream ends or ct is cancelled, handing a snapshot of the
    /// screen to frame after every framebuffer update.
    /// </summary>
    public async Task RunAsync(Action<PixelSnapshot> frame, CancellationToken ct)
    {
        // The first request is for the whole screen; after each update RunAsync asks only for
        // changes.
        await RequestAsync(false, ct).ConfigureAwait(false);
        while (true)
        {
            var waiting = Stopwatch.GetTimestamp();
            _wire.ResetBudget();
            var type = await _wire.ByteAsync(ct).ConfigureAwait(false);
            // The time spent waiting for the next message is reported apart from decoding time.
            _performance?.WaitForMessage(Stopwatch.GetTimestamp() - waiting);
            switch (type)
            {
                case 0:
                    await UpdateAsync(frame, ct).ConfigureAwait(false);
                    await RequestAsync(true, ct).ConfigureAwait(false);
                    break;
                case 1:
                    // SetColourMapEntries: a padding byte and the first colour (3 bytes), then a
                    // U16 count of 6-byte entries, all discarded because the client uses true
                    // colour.
                    await _wire.DiscardAsync(3, ct).ConfigureAwait(false);
                    await _wire.DiscardAsync(6 * await _wire.U16Async(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                    break;
                // Bell carries no payload.
                case 2:
                    break;
                case 3:
                    // ServerCutText: three padding bytes and a U32 length, then the text, which is
                    // discarded.
                    await _wire.DiscardAsync(3, ct).ConfigureAwait(false);
                    await _wire.DiscardAsync((int)Math.Min(await _wire.U32Async(ct).ConfigureAwait(false), int.MaxValue), ct).ConfigureAwait(false);
                    break;
                default:
                    throw CompatibleFramebuffer.Invalid();
            }
        }
    }

    private async Task UpdateAsync(Action<PixelSnapshot> frame, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var readBefore = _performance?.ReadTicks ?? 0;
        // A padding byte precedes the U16 rectangle count.
        await _wire.DiscardAsync(1, ct).ConfigureAwait(false);
        var count = await _wire.U16Async(ct).ConfigureAwait(false);
        for (var i = 0; i < count; i++)
        {
            var x = await _wire.U16Async(ct).ConfigureAwait(false);
            var y = await _wire.U16Async(ct).ConfigureAwait(false);
            var width = await _wire.U16Async(ct).ConfigureAwait(false);
            var height = await _wire.U16Async(ct).ConfigureAwait(false);
            // Read unsigned and reinterpreted, so the pseudo-encoding -223 matches its case.
            var encoding = unchecked((int)await _wire.U32Async(ct).ConfigureAwait(false));
            _performance?.Rectangle(encoding);
            switch (encoding)
            {
                case 0:
                    await _framebuffer.ReadRawAsync(_wire, x, y, width, height, ct).ConfigureAwait(false);
                    break;
                case 1:
                    // The source position follows the header; the pixels are copied within the
                    // framebuffer.
                    var sourceX = await _wire.U16Async(ct).ConfigureAwait(false);
                    var sourceY = await _wire.U16Async(ct).ConfigureAwait(false);
                    _framebuffer.Copy(sourceX, sourceY, x, y, width, height);
                    break;
                case 5:
                    await _framebuffer.ReadHextileAsync(_wire, x, y, width, height, ct).ConfigureAwait(false);
                    break;
                case -223:
                    // A size change uses the rectangle's width and height; its position is not
                    // used.
                    _framebuffer.Resize(width, height);
                    break;
                default:
                    throw CompatibleFramebuffer.Invalid();
            }
        }
        _performance?.Update();
        // The second value is the read time accumulated during this update, letting decoding be
        // told apart from waiting on the stream.
        _performance?.Decode(Stopwatch.GetTimestamp() - started, (_performance?.ReadTicks ?? 0) - readBefore);
        var copying = Stopwatch.GetTimestamp();
        // A copy is handed out so the receiver can keep it while the next update writes into the
        // framebuffer.
        var snapshot = _framebuffer.Snapshot();
        _performance?.Snapshot(Stopwatch.GetTimestamp() - copying, snapshot.Pixels.LongLength);
        frame(snapshot);
    }

    /// <summary>Asks for the whole screen again.</summary>
    public Task RefreshAsync(CancellationToken ct) => RequestAsync(false, ct);

    private Task RequestAsync(bool incremental, CancellationToken ct)
    {
        // FramebufferUpdateRequest: type 3, the incremental flag, x and y left at 0, then width
        // and height.
        var message = new byte[10];
        message[0] = 3;
        message[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)_framebuffer.Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)_framebuffer.Height);
        return WriteAsync(message, ct);
    }

    /// <summary>Buttons is the button mask (1 left, 2 middle, 4 right, 8 and 16 the wheel).</summary>
    public Task SendPointerAsync(byte buttons, int x, int y, CancellationToken ct)
    {
        var message = new byte[6];
        message[0] = 5;
        message[1] = buttons;
        // Coordinates are clamped into the U16 range: -5 becomes 0 and 70000 becomes 65535.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)Math.Clamp(x, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)Math.Clamp(y, 0, ushort.MaxValue));
        return WriteAsync(message, ct);
    }

    /// <summary>Key is an X11 keysym.</summary>
    public Task SendKeyAsync(uint key, bool down, CancellationToken ct)
    {
        // KeyEvent: type 4, the down flag, two padding bytes, then the keysym in big-endian.
        var message = new byte[8];
        message[0] = 4;
        message[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), key);
        return WriteAsync(message, ct);
    }

    /// <summary>
    /// The file members always throw, matching FileAccess being false.
    /// </summary>
    public Task<FileSystemListResponse> ListFilesAsync(string path, int offset, int take, CancellationToken ct) =>
        throw new NotSupportedException(LanguageCatalog.Text("compatible.fileUnsupported"));

    public Task UploadFileAsync(string source, string target, FileConflictPolicy policy, IProgress<long>? progress, CancellationToken ct) =>
        throw new NotSupportedException(LanguageCatalog.Text("compatible.fileUnsupported"));

    public Task DownloadFileAsync(string source, string target, FileConflictPolicy policy, IProgress<long>? progress, CancellationToken ct) =>
        throw new NotSupportedException(LanguageCatalog.Text("compatible.fileUnsupported"));

    public Task OperateFileAsync(FileSystemOperationRequest request, CancellationToken ct) =>
        throw new NotSupportedException(LanguageCatalog.Text("compatible.fileUnsupported"));

    /// <summary>Messages go out one at a time: the reader's update requests and the viewer's input share the stream.</summary>
    private async Task WriteAsync(byte[] message, CancellationToken ct)
    {
        // Waiting for the permit observes ct; once acquired, the permit is released in finally
        // even if the write fails.
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // After a VeNCrypt upgrade this writes to the TLS stream.
            await _stream.WriteAsync(message, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _send.Release();
        }
    }

    public void Dispose()
    {
        _metrics?.Dispose();
        _metrics = null;
        // Closes the TLS stream when one is in use, and through it the connection.
        _stream.Dispose();
    }
}
