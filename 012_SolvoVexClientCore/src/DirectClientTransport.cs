using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SolvoVex.Contracts;

namespace SolvoVex.Client.Core;

/// <summary>
/// The viewer's end of the direct TLS channel to a host's listener (port 52755). The TLS
/// certificate must hash (SHA-256, upper-case hex) to the fingerprint the broker handed out; the
/// session token then admits one channel kind of one session. Messages are framed as
/// [message type][end flag][big-endian length][payload]. The host listener wraps each admitted
/// stream in the same framing.
/// </summary>
public sealed class DirectClientTransport : IDesktopWebSocketTransport
{
    internal const int MaxFrameBytes = 16 * 1024 * 1024;
    private const int HeaderBytes = 6;
    private readonly string? _fingerprint;
    private readonly DirectHandshake? _handshake;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly byte[] _header = new byte[HeaderBytes];
    private TcpClient? _client;
    private Stream? _stream;
    private WebSocketState _state = WebSocketState.None;
    private WebSocketMessageType _frameType;
    private bool _frameEnd;
    private int _frameRemaining;

    public DirectClientTransport(Uri endpoint, string hostCertificateFingerprint, string sessionId, string sessionToken, DirectChannelKind channel)
    {
        _fingerprint = hostCertificateFingerprint;
        _handshake = new DirectHandshake("channel", sessionId, sessionToken, channel);
    }

    /// <summary>
    /// An already authenticated stream (the host listener's side of an admitted channel).
    /// </summary>
    internal DirectClientTransport(Stream authenticated)
    {
        _stream = authenticated;
        _state = WebSocketState.Open;
    }

    public WebSocketState State => _state;

    /// <summary>
    /// The direct channel is admitted by its session token, not by a broker lease.
    /// </summary>
    public void Configure(Uri endpoint, LeaseCredentials lease, string? viewGrant = null) { }

    public async Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        // An open channel (admitted by the listener, or connected before it is handed to a socket
        // client, which connects again) has nothing left to do.
        if (_state == WebSocketState.Open) return;
        if (_handshake is null || _state != WebSocketState.None) throw new WebSocketException(WebSocketError.InvalidState);
        _state = WebSocketState.Connecting;
        _client = new TcpClient { NoDelay = true };
        await _client.ConnectAsync(endpoint.Host, endpoint.Port, cancellationToken).ConfigureAwait(false);
        var tls = new SslStream(_client.GetStream(), false);
        _stream = tls;
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = endpoint.Host,
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null && SecretValue.FixedTimeEquals(Fingerprint(certificate), _fingerprint),
        }, cancellationToken).ConfigureAwait(false);
        await WriteJsonAsync(tls, _handshake, cancellationToken).ConfigureAwait(false);
        // The listener answers an admitted channel with "accepted" and closes a refused one.
        var answer = await ReadJsonAsync<DirectHandshake>(tls, cancellationToken).ConfigureAwait(false);
        if (answer?.Mode != "accepted") throw new UnauthorizedAccessException("The host refused the direct channel.");
        _state = WebSocketState.Open;
    }

    /// <summary>
    /// Asks a silent dedicated listener on an already connected socket who it is. The certificate
    /// is not known yet, so any is accepted and its fingerprint returned; the caller later compares
    /// it with the one the broker names for the host.
    /// </summary>
    public static async Task<(DirectDiscoveryResponse Response, string Fingerprint)> DiscoverConnectedAsync(
        TcpClient client,
        CancellationToken cancellationToken)
    {
        string? fingerprint = null;
        await using var tls = new SslStream(client.GetStream(), true);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "solvovex-direct",
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                fingerprint = Fingerprint(certificate);
                return true;
            },
        }, cancellationToken).ConfigureAwait(false);
        await WriteJsonAsync(tls, new DirectHandshake("discover"), cancellationToken).ConfigureAwait(false);
        var response = await ReadJsonAsync<DirectDiscoveryResponse>(tls, cancellationToken).ConfigureAwait(false);
        if (response is null || string.IsNullOrWhiteSpace(response.HostLocator) || string.IsNullOrWhiteSpace(response.Proof))
            throw new InvalidDataException("Invalid direct discovery response.");
        return (response, fingerprint!);
    }

    internal static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    internal static async Task WriteJsonAsync<T>(Stream stream, T value, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        var header = new byte[HeaderBytes];
        WriteHeader(header, WebSocketMessageType.Text, true, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one whole text frame; null when the peer closed before sending one.
    /// </summary>
    internal static async Task<T?> ReadJsonAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderBytes];
        if (await stream.ReadAtLeastAsync(header, HeaderBytes, false, cancellationToken).ConfigureAwait(false) < HeaderBytes) return default;
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(2));
        if ((WebSocketMessageType)header[0] != WebSocketMessageType.Text || header[1] != 1 || length is < 0 or > 64 * 1024)
            throw new InvalidDataException("Invalid direct handshake frame.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload);
    }

    private static void WriteHeader(Span<byte> header, WebSocketMessageType type, bool endOfMessage, int length)
    {
        header[0] = (byte)type;
        header[1] = endOfMessage ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32BigEndian(header[2..], length);
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        var stream = _stream ?? throw new InvalidOperationException("The direct channel is not connected.");
        if (payload.Length > MaxFrameBytes) throw new ArgumentOutOfRangeException(nameof(payload));
        var header = new byte[HeaderBytes];
        WriteHeader(header, messageType, endOfMessage, payload.Length);
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            if (messageType == WebSocketMessageType.Close) _state = WebSocketState.CloseSent;
        }
        finally { _sendGate.Release(); }
    }

    public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var stream = _stream ?? throw new InvalidOperationException("The direct channel is not connected.");
        if (_frameRemaining == 0)
        {
            if (await stream.ReadAtLeastAsync(_header, HeaderBytes, false, cancellationToken).ConfigureAwait(false) < HeaderBytes)
                throw new IOException("The direct channel ended without a close.");
            _frameType = (WebSocketMessageType)_header[0];
            _frameEnd = _header[1] == 1;
            _frameRemaining = BinaryPrimitives.ReadInt32BigEndian(_header.AsSpan(2));
            if (!Enum.IsDefined(_frameType) || _frameRemaining is < 0 or > MaxFrameBytes)
                throw new InvalidDataException("Invalid direct channel frame.");
            if (_frameType == WebSocketMessageType.Close)
            {
                _state = WebSocketState.CloseReceived;
                return new ValueWebSocketReceiveResult(0, WebSocketMessageType.Close, true);
            }
        }
        var count = Math.Min(buffer.Length, _frameRemaining);
        await stream.ReadExactlyAsync(buffer[..count], cancellationToken).ConfigureAwait(false);
        _frameRemaining -= count;
        return new ValueWebSocketReceiveResult(count, _frameType, _frameEnd && _frameRemaining == 0);
    }

    public void Abort()
    {
        _state = WebSocketState.Aborted;
        _stream?.Dispose();
        _client?.Dispose();
    }

    public void Dispose()
    {
        if (_state != WebSocketState.Aborted) _state = WebSocketState.Closed;
        _stream?.Dispose();
        _client?.Dispose();
    }
}
