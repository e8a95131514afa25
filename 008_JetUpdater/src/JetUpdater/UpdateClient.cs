/*
 * Downloads and verifies signed releases for one product, channel and platform from the trust's
 * source URL. LatestAsync fetches the branch envelope, capped at MaximumManifest bytes, and
 * verifies it against the trust and a minimum sequence. DownloadAsync fetches each listed file not
 * already present and matching into a destination folder. Both go through GetAsync, which accepts
 * only a 200 response for the exact requested URI, and CopyBoundedAsync, which stops a body
 * exceeding its limit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace JetUpdater;

public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly UpdateTrust _trust;

    public UpdateClient(UpdateTrust trust, HttpMessageHandler? handler = null)
    {
        ReleaseSecurity.ValidateTrust(trust);
        _trust = trust;
        // Redirects and automatic decompression are off, so the body read is exactly that of the
        // requested URL. A caller-supplied handler replaces this configuration entirely.
        _http = new HttpClient(handler ?? SolvoVex.Security.ServiceTlsTrust.Configure(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        }))
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    public async Task<(Release Release, byte[] Envelope)> LatestAsync(
        long minimumSequence,
        CancellationToken ct)
    {
        var path = $"api/updates/{_trust.Product}/{_trust.Channel}/{_trust.Platform}";
        using var response = await GetAsync(path, ct);
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        // Throws once more than MaximumManifest bytes arrive.
        await CopyBoundedAsync(stream, output, ReleaseSecurity.MaximumManifest, ct);
        var bytes = output.ToArray();
        // Returns the raw bytes with the release so the caller keeps the exact envelope that was
        // verified.
        return (ReleaseSecurity.Verify(
            bytes,
            _trust,
            DateTimeOffset.UtcNow,
            minimumSequence), bytes);
    }

    public async Task DownloadAsync(
        Release release,
        string destination,
        CancellationToken ct,
        IProgress<string>? progress = null)
    {
        // Any Release is accepted here, so it is validated again and must belong to this client's
        // branch.
        ReleaseSecurity.Validate(release);
        if (release.Product != _trust.Product ||
            release.Channel != _trust.Channel ||
            release.Platform != _trust.Platform)
            throw new InvalidDataException("Release identity rejected.");
        ReleaseSecurity.RejectLinks(destination);
        Directory.CreateDirectory(destination);
        // Free space must cover every listed file, even ones already present, plus 128 MiB.
        long required = release.Files.Sum(f => f.Size);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination))!);
        if (drive.AvailableFreeSpace < required + 128L * 1024 * 1024)
            throw new IOException("Not enough free space for update staging.");
        foreach (var file in release.Files)
        {
            var target = ReleaseSecurity.SafePath(destination, file.Path);
            // Files already matching are skipped, so a rerun after an interruption fetches only
            // missing or wrong files.
            if (ReleaseSecurity.Matches(target, file))
                continue;
            progress?.Report(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var partial = target + ".partial";
            ReleaseSecurity.RejectLinks(partial);
            try
            {
                // Each segment is escaped separately so slashes stay separators; "bin/a b.dll"
                // becomes "bin/a%20b.dll".
                var encoded = string.Join(
                    '/',
                    file.Path.Split('/').Select(Uri.EscapeDataString));
                var path = $"api/updates/{release.Product}/{release.Channel}/{release.Platform}/{release.Sequence}/files/{encoded}";
                using var response = await GetAsync(path, ct);
                // A declared Content-Length that differs from the signed size fails before
                // reading; without one, the byte count below decides.
                if (response.Content.Headers.ContentLength is { } length &&
                    length != file.Size)
                    throw new InvalidDataException("Download size mismatch.");
                using (var input = await response.Content.ReadAsStreamAsync(ct))
                using (var output = new FileStream(
                    partial,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    // The limit is the signed size, so a longer body throws inside the copy and a
                    // shorter one throws just below.
                    var copied = await CopyBoundedAsync(
                        input,
                        output,
                        file.Size,
                        ct);
                    if (copied != file.Size)
                        throw new InvalidDataException("Truncated download.");
                    output.Flush(true);
                }
                if (!ReleaseSecurity.Matches(partial, file))
                    throw new CryptographicException(
                        "Download checksum mismatch.");
                File.Move(partial, target, true);
            }
            finally
            {
                if (File.Exists(partial))
                    File.Delete(partial);
            }
        }
    }

    private async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
    {
        // The relative path is resolved against the trust's Source; comparing RequestUri with this
        // URI rejects a response whose request ended at another address.
        var expected = new Uri(new Uri(_trust.Source), path);
        var response = await _http.GetAsync(
            expected,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        if (response.StatusCode != HttpStatusCode.OK ||
            response.RequestMessage?.RequestUri != expected)
        {
            response.Dispose();
            throw new HttpRequestException(
                "Update source did not return the requested release.");
        }
        return response;
    }

    /// <summary>
    /// Copies in 64 KiB chunks and returns the byte count; checked addition throws
    /// OverflowException rather than wrapping.
    /// </summary>
    private static async Task<long> CopyBoundedAsync(
        Stream source,
        Stream destination,
        long limit,
        CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(), ct);
            if (read == 0)
                return total;
            total = checked(total + read);
            if (total > limit)
                throw new InvalidDataException(
                    "Download limit exceeded.");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    public void Dispose() => _http.Dispose();
}
