/*
 * Builds a loopback TCP pair, runs FilesAgentSession on the accepted end and gives tests
 * request/response calls on the other end. SendAsync numbers each request, writes its frame and
 * reads until FilesFrameReader yields one whole response. One 30-second token bounds every read,
 * every write and the session itself. DisposeAsync closes the client end first so the session can
 * end, then removes the temporary root.
 */
using System.Net;
using System.Net.Sockets;
using SolvoVex.RdpFiles;

namespace SolvoVex.Tests;

/// <summary>
/// Speaks FilesProtocol frames to FilesAgentSession.RunAsync over a loopback socket pair, inside a
/// fresh temporary folder.
/// </summary>
internal sealed class RdpFilesTestClient : IAsyncDisposable
{
    private readonly TcpClient _client, _agent;
    private readonly NetworkStream _stream;
    /// <summary>
    /// Keeps bytes across reads, so data beyond one frame stays buffered for the next SendAsync.
    /// </summary>
    private readonly FilesFrameReader _frames = new();
    private readonly byte[] _buffer = new byte[64 * 1024];
    private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(30));
    private long _id;

    private RdpFilesTestClient(TcpClient client, TcpClient agent)
    {
        _client = client;
        _agent = agent;
        _stream = client.GetStream();
        Session = FilesAgentSession.RunAsync(agent.GetStream(), () => { }, _timeout.Token);
    }

    public Task Session { get; }

    public string Root { get; } = Directory.CreateTempSubdirectory("rdpfiles-").FullName;

    public static async Task<RdpFilesTestClient> StartAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return new RdpFilesTestClient(client, await listener.AcceptTcpClientAsync());
    }

    public async Task<FilesResponse> SendAsync(FilesRequest request)
    {
        // Ids start at 1 and replace whatever id the caller put in the request.
        await SendRawAsync(request with { Id = ++_id });
        byte[] body;
        while (!_frames.TryRead(out body))
        {
            var count = await _stream.ReadAsync(_buffer, _timeout.Token);
            // Reading zero bytes means the session closed its socket before replying.
            if (count == 0) throw new EndOfStreamException();
            _frames.Append(_buffer.AsSpan(0, count));
        }
        return FilesProtocol.Decode<FilesResponse>(body);
    }

    public async Task SendRawAsync(FilesRequest request) =>
        await _stream.WriteAsync(FilesProtocol.Encode(request), _timeout.Token);

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        // The session's own failure is ignored here; tests that care await Session themselves.
        try { await Session; } catch { }
        _agent.Dispose();
        _timeout.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
