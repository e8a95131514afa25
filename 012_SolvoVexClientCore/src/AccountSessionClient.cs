/*
 * Signs in to a broker with a password-style token grant, keeps the resulting tokens in a shared
 * store, and sends JSON requests to the broker's management endpoints with a bearer token. Login
 * sends the credentials through Exchange and saves the reply under the store's lock. Authenticated
 * calls through Send get a token from AccessToken, which refreshes it when under 60 seconds
 * remain. Store reads and writes run under the lock from AcquireAsync, while token requests run
 * outside it, so a refresh is saved only if the stored access token is unchanged. Logout clears
 * the store even when the server call fails.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SolvoVex.Client.Core;

/// <summary>Authenticates at an Enterprise Broker with OIDC and uses its Management API.</summary>
public class AccountSessionClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly IAccountTokenStore _store;

    public AccountSessionClient(string broker, IAccountTokenStore store) : this(broker, store, null) { }

    internal AccountSessionClient(string broker, IAccountTokenStore store, HttpMessageHandler? handler)
    {
        // Trimming and then appending one slash makes relative paths such as "connect/token"
        // resolve beneath the broker's path; without it, a base ending in "/b" would have "b"
        // replaced.
        var baseUri = new Uri(broker.TrimEnd('/') + "/");
        // User info, query and fragment are rejected, and plain http is accepted only for a
        // loopback host; any other non-https scheme throws.
        if (baseUri.UserInfo.Length > 0 || baseUri.Query.Length > 0 || baseUri.Fragment.Length > 0
            || (baseUri.Scheme != "https" && (baseUri.Scheme != "http" || !baseUri.IsLoopback)))
            throw new InvalidOperationException("Für Firmenaccounts ist HTTPS mit gültigem Zertifikat erforderlich.");
        // The store is checked after the URI, so a bad broker address is reported before a null
        // store.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        LanTestCertificatePolicy.EnsureEndpointAllowed(baseUri, false);
        // Redirects are off, so token and management requests are not followed to another
        // location; an injected handler replaces the TLS-configured default entirely.
        _http = new HttpClient(handler ?? SolvoVex.Security.ServiceTlsTrust.Configure(new HttpClientHandler { AllowAutoRedirect = false }))
        { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(20) };
    }

    public Uri BrokerUri => _http.BaseAddress!;

    /// <summary>
    /// A fixed portal address is returned for the fixed test broker; otherwise "portal" is resolved
    /// under the broker base.
    /// </summary>
    public string PortalUrl =>
        BrokerUri == TestBroker ? "https://remote.test.solvovex.at/portal" : new Uri(BrokerUri, "portal").AbsoluteUri;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Uri TestBroker = new("https://remote.test.solvovex.at:8443/");
    private sealed record TokenReply(
        [property: System.Text.Json.Serialization.JsonPropertyName("access_token")] string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>
    /// Failures of the password grant become AccountLoginException with a short code; failures of
    /// other grants, such as refresh, surface from EnsureSuccessStatusCode instead.
    /// </summary>
    private async Task<AccountTokens> Exchange(Dictionary<string, string> fields, CancellationToken ct)
    {
        using var form = new FormUrlEncodedContent(fields);
        using var response = await _http.PostAsync("connect/token", form, ct);
        if (!response.IsSuccessStatusCode && fields.GetValueOrDefault("grant_type") == SolvoVex.Contracts.AccountLoginProtocol.GrantType)
        {
            // Status 400 starts as invalid_grant, 429 as rate_limited, any other failure as
            // unavailable; only a 400 body is read to refine the code.
            var code = response.StatusCode is System.Net.HttpStatusCode.BadRequest ? "invalid_grant"
                       : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "rate_limited" : "unavailable";
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                try
                {
                    var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct);
                    // A missing "error" member or an unknown value stays invalid_grant, and a body
                    // that is not JSON becomes unavailable.
                    if (body.TryGetProperty("error", out var error)) code = error.GetString() switch
                    {
                        "mfa_required" => "mfa_required",
                        "unsupported_grant_type" or "unauthorized_client" => "server_update_required",
                        _ => "invalid_grant"
                    };
                }
                catch (System.Text.Json.JsonException) { code = "unavailable"; }
            }
            throw new AccountLoginException(code);
        }
        response.EnsureSuccessStatusCode();
        var t = await response.Content.ReadFromJsonAsync<TokenReply>(Json, ct) ?? throw new InvalidDataException("Invalid token reply.");
        // Example: expires_in 3600 passes and gives an expiry one hour after the reply arrives by
        // the local clock, while 0 or 3601 is rejected; both tokens are capped at 16384
        // characters.
        if (string.IsNullOrEmpty(t.AccessToken) || t.AccessToken.Length > 16384 || t.RefreshToken?.Length > 16384 || t.ExpiresIn <= 0 || t.ExpiresIn > 3600)
            throw new InvalidDataException("Invalid token reply.");
        // A missing refresh token is stored as an empty string.
        return new AccountTokens(t.AccessToken, t.RefreshToken ?? "", DateTimeOffset.UtcNow.AddSeconds(t.ExpiresIn));
    }

    public async Task Login(string email, string password, string? code, CancellationToken ct)
    {
        // Bad input fails as invalid_grant without any request, so callers handle it like wrong
        // credentials.
        if (string.IsNullOrWhiteSpace(email) || email.Length > 256 || string.IsNullOrEmpty(password) || password.Length > 256 || code?.Length > 100) throw new AccountLoginException("invalid_grant");
        var fields = new Dictionary<string, string>
        {
            ["client_id"] = SolvoVex.Contracts.AccountLoginProtocol.ClientId, ["grant_type"] = SolvoVex.Contracts.AccountLoginProtocol.GrantType,
            ["scope"] = "openid offline_access management", ["username"] = email.Trim(), ["password"] = password, ["code"] = code ?? ""
        };
        AccountTokens tokens;
        // Clearing in finally removes the password from the dictionary whether the exchange
        // succeeds or throws.
        try { tokens = await Exchange(fields, ct); }
        finally { fields.Clear(); }
        using (await _store.AcquireAsync(TimeSpan.FromSeconds(25), ct))
        {
            // Checking after the lock is acquired keeps a cancelled login from overwriting the
            // stored tokens.
            ct.ThrowIfCancellationRequested();
            _store.Save(tokens);
        }
    }

    private async Task<string> AccessToken(CancellationToken ct)
    {
        // Two rounds at most: a second one runs only when another writer saved tokens that were
        // already near expiry.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            string snapshot;
            using (await _store.AcquireAsync(TimeSpan.FromSeconds(25), ct))
            {
                var t = _store.Load() ?? throw new InvalidOperationException("Nicht angemeldet.");
                // Tokens with more than 60 seconds left are reused; with 59 seconds left a refresh
                // starts.
                if (t.AccessExpiresAt > DateTimeOffset.UtcNow.AddSeconds(60)) return t.AccessToken;
                // The snapshot identifies which token this refresh is meant to replace.
                snapshot = t.AccessToken;
            }
            var fields = new Dictionary<string, string>
            {
                ["client_id"] = SolvoVex.Contracts.AccountLoginProtocol.ClientId, ["grant_type"] = "refresh_token", ["scope"] = "openid offline_access management",
                ["refresh_token"] = (_store.Load() ?? throw new InvalidOperationException("Nicht angemeldet.")).RefreshToken
            };
            AccountTokens tokens;
            try { tokens = await Exchange(fields, ct); }
            finally { fields.Clear(); }
            using (await _store.AcquireAsync(TimeSpan.FromSeconds(25), ct))
            {
                var current = _store.Load() ?? throw new InvalidOperationException("Nicht angemeldet.");
                // A different stored token means another writer refreshed meanwhile, so this reply
                // is discarded; their token is used if still fresh, otherwise the loop retries.
                if (current.AccessToken != snapshot)
                {
                    if (current.AccessExpiresAt > DateTimeOffset.UtcNow.AddSeconds(60)) return current.AccessToken;
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                _store.Save(tokens);
                return tokens.AccessToken;
            }
        }
        // Reached only after both rounds found a replaced token that was itself near expiry.
        throw new TimeoutException("Die Anmeldung wird gerade von einer anderen SolvoVex-Instanz erneuert.");
    }

    public async Task<T> Send<T>(HttpMethod method, string path, object? payload, bool authenticated, CancellationToken ct)
    {
        // An absolute URL or "//host" path would resolve elsewhere, so the scheme, host and port
        // must match the base and user info is rejected.
        var target = new Uri(_http.BaseAddress!, path);
        if (target.GetLeftPart(UriPartial.Authority) != _http.BaseAddress!.GetLeftPart(UriPartial.Authority) || target.UserInfo.Length != 0)
            throw new InvalidOperationException("Firmenanfragen müssen auf dem angemeldeten Server bleiben.");
        using var request = new HttpRequestMessage(method, target);
        if (payload is not null) request.Content = JsonContent.Create(payload, options: Json);
        // The bearer token is fetched only for authenticated calls and may trigger a refresh
        // first.
        if (authenticated) request.Headers.Authorization = new("Bearer", await AccessToken(ct));
        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        // A JSON null body throws rather than returning null.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidDataException("Invalid management response.");
    }

    public Task<SolvoVex.Contracts.ManagementProfile> Profile(CancellationToken ct) => Send<SolvoVex.Contracts.ManagementProfile>(HttpMethod.Get, "api/management/profile", null, true, ct);
    public Task<SolvoVex.Contracts.DeviceDirectoryPage> Directory(Guid company, SolvoVex.Contracts.DeviceDirectoryQuery query, CancellationToken ct) =>
        Send<SolvoVex.Contracts.DeviceDirectoryPage>(HttpMethod.Post, $"api/management/companies/{company}/devices", query, true, ct);
    public async Task<SolvoVex.Contracts.DeviceDirectoryPage> SolvoVexDirectory(Guid company, SolvoVex.Contracts.DeviceDirectoryQuery query, CancellationToken ct)
    {
        // The kind is forced whatever the caller set, and the page is checked against the caller's
        // original offset and limit.
        var page = await Directory(company, query with { Kind = "solvovex" }, ct);
        CompanyDirectoryPolicy.RequireSolvoVex(page, query.Offset, query.Limit);
        return page;
    }

    public async Task Logout(CancellationToken ct)
    {
        // An empty JSON object is posted and a bool reply is expected.
        try { await Send<bool>(HttpMethod.Post, "api/management/logout", new { }, true, ct); }
        finally
        {
            // CancellationToken.None lets the local sign-out wait for the lock even after the
            // caller cancelled; saving null clears the tokens.
            using (await _store.AcquireAsync(TimeSpan.FromSeconds(25), CancellationToken.None)) _store.Save(null);
        }
    }

    /// <summary>
    /// Only the HttpClient is disposed; the store is left to its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
