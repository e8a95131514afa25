/*
 * Serves one client connection as a strict request/response loop. Each pass takes a frame from
 * FilesFrameReader, reading from the stream as needed, and decodes it as a FilesRequest. It
 * enforces a hello handshake and strictly rising ids, revalidates the session, then answers
 * through UserFilesService. Three timeouts apply: an idle limit only while a transfer or shell is
 * active, a limit on finishing a partly received frame, and a per-request limit covering execution
 * and the write.
 */
namespace SolvoVex.RdpFiles;

public static class FilesAgentSession
{
    public static async Task RunAsync(
        Stream stream,
        Action validateSession,
        CancellationToken token,
        TimeSpan? transferIdleTimeout = null,
        TimeSpan? requestTimeout = null)
    {
        var idleLimit = transferIdleTimeout ?? TimeSpan.FromMinutes(1);
        var requestLimit = requestTimeout ?? TimeSpan.FromSeconds(30);
        // Either limit being non-positive is rejected, though the exception names only
        // requestTimeout.
        if (idleLimit <= TimeSpan.Zero || requestLimit <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        // The service is disposed however the loop exits, including a return, an exception or
        // cancellation.
        using var service = new UserFilesService(validateSession);
        var frames = new FilesFrameReader();
        var incoming = new byte[FilesProtocol.MaximumFrame + 4];
        bool hello = false;
        // Starting at zero means ids must be at least 1 and strictly increasing, so 1, 2, 5 passes
        // while 5 followed by 5 fails.
        long lastId = 0;
        while (!token.IsCancellationRequested)
        {
            // With no transfer or shell active, the read waits only on the caller's token and can
            // idle indefinitely.
            using var idleActivity = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (service.HasActiveTransfer || service.HasActiveShell)
                idleActivity.CancelAfter(idleLimit);
            // Frames left over from an earlier read are served before the stream is read again.
            if (!frames.TryRead(out var frame))
            {
                int count = await stream.ReadAsync(incoming, idleActivity.Token).ConfigureAwait(false);
                // End of stream between frames is a normal close; end of stream inside a frame
                // throws below.
                if (count == 0) return;
                frames.Append(incoming.AsSpan(0, count));
                using var assemblyDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                assemblyDeadline.CancelAfter(requestLimit);
                while (!frames.TryRead(out frame))
                {
                    count = await stream.ReadAsync(incoming, assemblyDeadline.Token).ConfigureAwait(false);
                    if (count == 0) throw new EndOfStreamException();
                    frames.Append(incoming.AsSpan(0, count));
                }
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(requestLimit);
            var request = FilesProtocol.Decode<FilesRequest>(frame);
            // A second hello is accepted, because hello is checked only until the first one has
            // been answered.
            if (request.Id <= lastId || (!hello && request.Operation != "hello")) throw new InvalidDataException("HandshakeRequired");
            lastId = request.Id;
            validateSession();
            await RespondAsync(stream, service, request, deadline.Token).ConfigureAwait(false);
            if (request.Operation == "hello") hello = true;
            frame = Array.Empty<byte>();
        }
    }

    private static async Task RespondAsync(Stream stream, UserFilesService service, FilesRequest request, CancellationToken token)
    {
        var response = await service.ExecuteAsync(request, token).ConfigureAwait(false);
        byte[] encoded;
        try { encoded = FilesProtocol.Encode(response); }
        catch (InvalidDataException) { encoded = FilesProtocol.Encode(new FilesResponse(request.Id, false, "ResponseLimit")); }
        await stream.WriteAsync(encoded, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
