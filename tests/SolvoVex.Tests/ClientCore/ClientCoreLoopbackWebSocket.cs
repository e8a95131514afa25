/*
 * Stands up one WebSocket connection over loopback for tests. The constructor opens a TCP listener
 * on a port the OS chooses and starts accepting at once, so Endpoint can be handed to a client
 * before the peer exists. AcceptAsync does the server half of the HTTP upgrade by hand and wraps
 * the accepted stream as a server-side WebSocket. PeerAsync waits for that socket and exposes it
 * through the same transport interface the product's client uses. Only one connection is ever
 * accepted.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using SolvoVex.Client.Core;

namespace SolvoVex.Tests;

/// <summary>
/// One WebSocket connection on 127.0.0.1: the client side is the product's own ClientWebSocket
/// transport, the server side a plain WebSocket over the accepted TCP stream, wrapped as the
/// peer's transport.
/// </summary>
sealed class ClientCoreLoopbackWebSocket : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Endpoint reads back from LocalEndpoint.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly Task<WebSocket> _accept;

    public ClientCoreLoopbackWebSocket()
    {
        _listener.Start();
        // The accept task is stored rather than awaited, so a handshake error surfaces later, when
        // PeerAsync awaits it.
        _accept = AcceptAsync();
    }

    public Uri Endpoint(string path) => new($"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{path}");

    /// <summary>
    /// Waits at most ten seconds and throws TimeoutException if no client has finished the
    /// handshake by then.
    /// </summary>
    public async Task<IDesktopWebSocketTransport> PeerAsync() =>
        new PeerTransport(await _accept.WaitAsync(TimeSpan.FromSeconds(10)));

    async Task<WebSocket> AcceptAsync()
    {
        var client = await _listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var request = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time so that nothing after the blank line ending the headers is
        // consumed. Bytes past that point belong to WebSocket frames.
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("Handshake ended early.");
            request.Append((char)one[0]);
        }
        // [18..] skips the 18 characters of "Sec-WebSocket-Key:". First throws if the client sent
        // no key header.
        var key = request.ToString().Split("\r\n")
            .First(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
        // The accept value is the Base64 of SHA-1 over the client key plus the fixed GUID that the
        // WebSocket handshake defines, and the client checks it.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
    }

    public void Dispose() => _listener.Stop();

    sealed class PeerTransport(WebSocket socket) : IDesktopWebSocketTransport
    {
        public WebSocketState State => socket.State;
        /// <summary>
        /// Configure and ConnectAsync do nothing, because the socket is already connected when the
        /// wrapper is built.
        /// </summary>
        public void Configure(Uri endpoint, LeaseCredentials lease, string? viewGrant = null) { }
        public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask SendAsync(ReadOnlyMemory<byte> payload, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            socket.SendAsync(payload, messageType, endOfMessage, cancellationToken);
        public ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(buffer, cancellationToken);
        public void Abort() => socket.Abort();
        public void Dispose() => socket.Dispose();
    }
}
