/*
 * Hosts an ASP.NET Core app over one repository folder: GET routes serve the current release
 * envelope and the files listed in a given release, and publish routes let a holder of a branch's
 * key push a new release. A publisher first asks /challenge for a nonce, then sends begin, one PUT
 * per listed file for the pending sequence, and commit. Each of these three requests costs its own
 * nonce, and GuardAsync checks it before the route's action runs. The NonceStore is the only state
 * shared between requests, and it lives in memory.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace JetUpdater.Server;

/// <summary>
/// Serves one repository folder: the public feed that UpdateClient reads, and the publish routes
/// that PublicationClient calls, each publish request checked with a single-use nonce and
/// PublicationProof against the branch's trust in the repository's trust.json.
/// </summary>
public static class UpdateServer
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>
    /// --repository names the folder; --urls and the Kestrel certificate settings are read by the
    /// host's own configuration.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The folder is resolved to a full path once at startup, and a missing --repository stops
        // the host before it is built.
        var root = Path.GetFullPath(builder.Configuration["repository"] ?? throw new ArgumentException("--repository is required."));
        var app = builder.Build();
        var repository = new UpdateRepository(root);
        var publication = new ReleasePublication(root);
        var nonces = new NonceStore();

        app.MapGet("/api/updates/{product}/{channel}/{platform}", (string product, string channel, string platform) =>
            repository.Read(product, channel, platform) is { } current
                ? Results.Bytes(current.Envelope, "application/json")
                : Results.NotFound());
        // A file is served only when its path is listed in that sequence's release. Any other path
        // gives 404 before SafePath resolves it inside the release folder.
        app.MapGet("/api/updates/{product}/{channel}/{platform}/{sequence:long}/files/{**path}",
            (string product, string channel, string platform, long sequence, string path) =>
                repository.Read(product, channel, platform, sequence) is { } release && release.Release.Files.Any(f => f.Path == path)
                    ? Results.File(ReleaseSecurity.SafePath(release.Files, path), "application/octet-stream")
                    : Results.NotFound());

        var publish = app.MapGroup("/api/update-publish/{product}/{channel}/{platform}");
        // A nonce is issued only for a branch that has a trust entry, so unknown branches get 404
        // and leave no entry in the store.
        publish.MapPost("/challenge", (string product, string channel, string platform) =>
            Trust(repository, product, channel, platform) is null ? Results.NotFound() : Results.Json(new { nonce = nonces.Issue() }));
        publish.MapPost("/begin", (HttpContext context, string product, string channel, string platform) =>
            GuardAsync(context, repository, nonces, product, channel, platform, true, (trust, envelope) =>
                Task.FromResult(Results.Json(publication.Begin(envelope!, trust), ReleaseSecurity.Json))));
        publish.MapPut("/{sequence:long}/files/{**path}", (HttpContext context, string product, string channel, string platform, long sequence, string path) =>
            GuardAsync(context, repository, nonces, product, channel, platform, false, async (trust, _) =>
            {
                // The pending envelope from begin is verified again at the current time. An
                // InvalidDataException thrown here happens inside the action, so GuardAsync
                // answers 409 rather than 403.
                var envelope = publication.Pending(trust, sequence);
                var file = ReleaseSecurity.Verify(envelope, trust, DateTimeOffset.UtcNow).Files.SingleOrDefault(f => f.Path == path);
                // The signed request names the hash it uploads; it must be the signed release's.
                if (file is null || !file.Sha256.Equals(context.Request.Headers["X-JetUpdater-Hash"], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unlisted upload.");
                // The body limit is raised to 1 GiB (1L << 30 = 1,073,741,824 bytes) for this
                // request only. It is set before UploadAsync starts reading the body.
                context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 1L << 30;
                await publication.UploadAsync(envelope, trust, path, context.Request.Body, context.RequestAborted);
                return Results.Ok();
            }));
        publish.MapPost("/commit", (HttpContext context, string product, string channel, string platform) =>
            GuardAsync(context, repository, nonces, product, channel, platform, true, (trust, envelope) =>
            {
                publication.Commit(envelope!, trust);
                return Task.FromResult(Results.Ok());
            }));
        return app;
    }

    private static UpdateTrust? Trust(UpdateRepository repository, string product, string channel, string platform) =>
        repository.Trusts().SingleOrDefault(t => t.Product == product && t.Channel == channel && t.Platform == platform);

    /// <summary>
    /// Spends the request's nonce, checks the signature over nonce, method, unescaped path and hash,
    /// and for the begin and commit routes that the hash is the body's. A refused proof gives 403, a
    /// refused publication step 409.
    /// </summary>
    private static async Task<IResult> GuardAsync(HttpContext context, UpdateRepository repository, NonceStore nonces,
        string product, string channel, string platform, bool envelopeBody, Func<UpdateTrust, byte[]?, Task<IResult>> action)
    {
        var trust = Trust(repository, product, channel, platform);
        if (trust is null) return Results.NotFound();
        var request = context.Request;
        string nonce = request.Headers["X-JetUpdater-Nonce"].ToString(), hash = request.Headers["X-JetUpdater-Hash"].ToString();
        byte[]? envelope = null;
        try
        {
            // The nonce is taken before the signature is checked, so a request with a bad proof
            // still spends it.
            if (!nonces.TryTake(nonce)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // PathBase is prepended so the signed path matches the full path the client addressed
            // when the app is mounted under a prefix. PathString.Value is the unescaped form.
            PublicationProof.Verify(trust, request.Headers["X-JetUpdater-Signature"].ToString(), nonce, request.Method,
                (request.PathBase + request.Path).Value!, hash);
            if (envelopeBody)
            {
                envelope = await ReadEnvelopeAsync(request, context.RequestAborted);
                // Convert.ToHexString yields uppercase, so the header hash is compared without
                // regard to case.
                if (!Convert.ToHexString(SHA256.HashData(envelope)).Equals(hash, StringComparison.OrdinalIgnoreCase))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or InvalidDataException)
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        try
        {
            return await action(trust, envelope);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException or IOException or FormatException or JsonException)
        {
            return Results.Conflict();
        }
    }

    private static async Task<byte[]> ReadEnvelopeAsync(HttpRequest request, CancellationToken ct)
    {
        using var output = new MemoryStream();
        // The body is read in 16 KiB chunks, and the size check runs before each write, so no more
        // than MaximumManifest bytes are ever buffered.
        var buffer = new byte[16384];
        int count;
        while ((count = await request.Body.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + count > ReleaseSecurity.MaximumManifest) throw new InvalidDataException("Release metadata too large.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Nonces live five minutes and are spent by their first use, good or bad, so a captured
    /// request cannot be replayed. Expired entries are dropped whenever a new one is issued.
    /// </summary>
    private sealed class NonceStore
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
        private readonly ConcurrentDictionary<string, DateTimeOffset> _issued = new(StringComparer.OrdinalIgnoreCase);

        public string Issue()
        {
            var now = DateTimeOffset.UtcNow;
            // Expired entries are swept only when a nonce is issued. The KeyValuePair overload
            // removes an entry only if its expiry is still the value that was read.
            foreach (var stale in _issued.Where(item => item.Value <= now)) _issued.TryRemove(stale);
            // 32 random bytes give 64 hex characters. The store compares keys case-insensitively,
            // so a client that lowercases the nonce still matches.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _issued[nonce] = now + Lifetime;
            return nonce;
        }

        /// <summary>
        /// The nonce is removed before its expiry is tested, so an expired nonce is also consumed
        /// and refused. A second use of any nonce finds nothing and fails.
        /// </summary>
        public bool TryTake(string nonce) => _issued.TryRemove(nonce, out var expires) && expires > DateTimeOffset.UtcNow;
    }
}
