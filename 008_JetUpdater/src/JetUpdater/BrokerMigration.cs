/*
 * Fetches a signed broker migration envelope from the current authority and later confirms that
 * the target authority reports it is ready for that same migration. DiscoverAsync reads the
 * envelope from the source's discovery path and verifies it against the trust material, the clock
 * and a sequence floor. It returns the parsed migration together with the raw bytes and their
 * hash. VerifyTargetAsync verifies that package again, then reads the target's readiness body and
 * requires its migration id, envelope hash and target authority to match. Both reads go through
 * ReadAsync, which limits time and size and refuses redirected or encoded responses.
 */
namespace JetUpdater;

public sealed class BrokerMigrationClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly UpdateTrust _trust;
    private readonly TimeProvider _clock;

    public BrokerMigrationClient(UpdateTrust trust, HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        // The trust is validated before any field is set, so a rejected trust throws out of the
        // constructor and no client is created.
        ReleaseSecurity.ValidateTrust(trust);
        _trust = trust;
        _clock = clock ?? TimeProvider.System;
        // Without a caller handler, redirects, cookies, credentials and decompression are all off,
        // and ServiceTlsTrust may attach pinned-root checks; passing true makes the HttpClient
        // dispose whichever handler it was given.
        _http = new HttpClient(handler ?? SolvoVex.Security.ServiceTlsTrust.Configure(new(){AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false,Credentials=null,AutomaticDecompression=System.Net.DecompressionMethods.None}),true){Timeout=TimeSpan.FromSeconds(15),MaxResponseContentBufferSize=65536};
    }

    public async Task<BrokerMigrationCandidate?> DiscoverAsync(string fromAuthority, long minimumSequence, CancellationToken ct)
    {
        string source = BrokerMigrationSecurity.CanonicalAuthority(fromAuthority);
        byte[]? bytes = await ReadAsync(new(new(source), BrokerMigrationSecurity.DiscoveryPath), BrokerMigrationSecurity.MaximumEnvelopeBytes, true, ct);
        // A 404 from the source gives null; otherwise the envelope must verify against
        // minimumSequence, and the hash is taken over the same bytes that were verified.
        return bytes is null ? null : new(BrokerMigrationSecurity.Verify(bytes,_trust,_clock.GetUtcNow(),minimumSequence,source), bytes, BrokerMigrationSecurity.EnvelopeHash(bytes));
    }

    public async Task VerifyTargetAsync(BrokerMigrationCandidate candidate, CancellationToken ct)
    {
        // Re-verification uses zero as the sequence floor, and the equality test below then
        // rejects a candidate whose migration or hash no longer matches its envelope bytes.
        var migration = BrokerMigrationSecurity.Verify(candidate.Envelope,_trust,_clock.GetUtcNow(),0,candidate.Migration.FromAuthority);
        if (migration != candidate.Migration || BrokerMigrationSecurity.EnvelopeHash(candidate.Envelope) != candidate.EnvelopeHash) throw BrokerMigrationSecurity.Invalid();
        byte[] body = await ReadAsync(new(new(migration.ToAuthority), BrokerMigrationSecurity.ReadinessPath), BrokerMigrationSecurity.MaximumReadinessBytes, false, ct) ?? throw BrokerMigrationSecurity.Invalid();
        var ready = BrokerMigrationSecurity.ParseReadiness(body);
        // Expiry is checked again after the network read, because the readiness fetch can take up
        // to 15 seconds and the migration may lapse in that time.
        if (ready.MigrationId != migration.MigrationId || ready.EnvelopeHash != candidate.EnvelopeHash || ready.ToAuthority != migration.ToAuthority || _clock.GetUtcNow() >= migration.ExpiresUtc) throw BrokerMigrationSecurity.Invalid();
    }

    private async Task<byte[]?> ReadAsync(Uri expected, int max, bool allowAbsent, CancellationToken ct)
    {
        // The linked source puts a 15-second limit on the body read as well, since with
        // ResponseHeadersRead the HttpClient timeout only covers the time until headers arrive.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(15)); ct = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Get, expected); request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Comparing the final request URI with the one requested rejects a redirect followed by a
        // caller-supplied handler; any Content-Encoding is refused because decompression is off
        // and the bytes would still be encoded.
        if (response.RequestMessage?.RequestUri != expected || response.Content.Headers.ContentEncoding.Count != 0) throw BrokerMigrationSecurity.Invalid();
        if (allowAbsent && response.StatusCode is System.Net.HttpStatusCode.NotFound) return null;
        // A declared length outside 1..max fails here; a missing Content-Length passes this check
        // and is bounded by the loop below.
        if (response.StatusCode is not System.Net.HttpStatusCode.OK || response.Content.Headers.ContentLength is < 1 || response.Content.Headers.ContentLength > max) throw BrokerMigrationSecurity.Invalid();
        using var stream = await response.Content.ReadAsStreamAsync(ct); using var memory = new MemoryStream(); var buffer = new byte[4096];
        // The running total is checked before each write, so a body even one byte over max throws
        // before the buffer grows past max.
        while (true) { int n = await stream.ReadAsync(buffer, ct); if (n == 0) break; if (memory.Length + n > max) throw BrokerMigrationSecurity.Invalid(); memory.Write(buffer,0,n); }
        // Example: the header declares 500 bytes but the stream ends after 480, so the length
        // mismatch throws; an empty body with no header also throws.
        if (memory.Length == 0 || response.Content.Headers.ContentLength is { } len && memory.Length != len) throw BrokerMigrationSecurity.Invalid();
        return memory.ToArray();
    }

    public void Dispose() => _http.Dispose();
}

public sealed record BrokerMigrationV1(
    int ProtocolVersion, string Product, string Channel, string Platform, Guid MigrationId, long Sequence,
    string FromAuthority, string ToAuthority, DateTimeOffset PublishedUtc, DateTimeOffset ExpiresUtc, int MinimumClientProtocol);
