// Stand-in account and device-directory routes, on top of the broker stand-in.
// Company sign-in (connect/token) knows one development account, StandInEmail with StandInPassword,
// and hands out RdpStandIn.AdminToken with a refresh token; logout ends the refresh token.
// The key-protected device directory keeps what hosts publish with their lease
// (api/device-directory/update) and answers a query whose X-SolvoVex-Directory-Key hashes
// (SHA-256, hex) to an entry's ReadKeyHash. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

public static class AccountStandIn
{
    public const string StandInEmail = "admin@stand-in.invalid";
    public const string StandInPassword = "stand-in-password";

    /// <summary>The ReadKeyHash the stand-in matches a directory access key against.</summary>
    public static string ReadKeyHash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
}

static class AccountRoutes
{
    sealed record Published(DeviceDirectoryUpdate Update, DateTimeOffset UpdatedUtc);

    public static WebApplication MapAccountRoutes(this WebApplication app, BrokerState state)
    {
        var refreshTokens = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        var directory = new ConcurrentDictionary<string, Published>(StringComparer.Ordinal);

        IResult Tokens()
        {
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            refreshTokens[refresh] = true;
            return Results.Json(new { access_token = RdpStandIn.AdminToken, refresh_token = refresh, expires_in = 3600, token_type = "Bearer" });
        }

        app.MapPost("connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return form["grant_type"].ToString() switch
            {
                "urn:solvovex:params:oauth:grant-type:account" when form["username"] == AccountStandIn.StandInEmail
                    && form["password"] == AccountStandIn.StandInPassword => Tokens(),
                "refresh_token" when refreshTokens.TryRemove(form["refresh_token"].ToString(), out _) => Tokens(),
                "urn:solvovex:params:oauth:grant-type:account" or "refresh_token" => Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest),
                _ => Results.Json(new { error = "unsupported_grant_type" }, statusCode: StatusCodes.Status400BadRequest)
            };
        }).DisableAntiforgery();

        app.MapPost("api/management/logout", (HttpRequest request) =>
        {
            if (request.Headers.Authorization.ToString() != "Bearer " + RdpStandIn.AdminToken) return Results.Unauthorized();
            refreshTokens.Clear();
            return Results.Ok(true);
        });

        app.MapPost("api/device-directory/update", (HttpRequest request, DeviceDirectoryUpdate body) =>
        {
            if (state.HostLocatorOf(request) is not { } locator) return Results.Unauthorized();
            if (body.Remove) directory.TryRemove(locator, out _);
            else if (!DeviceDirectoryRules.IsNote(body.DeviceNote) || string.IsNullOrEmpty(body.ReadKeyHash)) return Results.BadRequest();
            else directory[locator] = new Published(body, DateTimeOffset.UtcNow);
            return Results.Ok(true);
        });

        IResult Query(HttpRequest request, DeviceDirectoryQuery query)
        {
            if (!DeviceDirectoryRules.TryNormalizeAccessKey(request.Headers["X-SolvoVex-Directory-Key"].ToString(), out var key))
                return Results.Unauthorized();
            if (query.Offset < 0 || query.Limit is < 1 or > 100) return Results.BadRequest();
            var hash = AccountStandIn.ReadKeyHash(key);
            var matches = directory
                .Where(x => string.Equals(x.Value.Update.ReadKeyHash, hash, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrEmpty(query.Search) || x.Value.Update.DeviceNote.Contains(query.Search, StringComparison.OrdinalIgnoreCase)
                    || x.Value.Update.ComputerName.Contains(query.Search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Value.Update.DeviceNote, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key, StringComparer.Ordinal)
                .ToArray();
            var page = matches.Skip(query.Offset).Take(query.Limit).Select(x => new DeviceDirectoryEntry(x.Key, x.Value.Update.DeviceNote,
                x.Value.Update.ComputerName, x.Value.Update.LocalAddresses, x.Value.Update.ClientVersion, state.IsOnline(x.Key), x.Value.UpdatedUtc));
            return Results.Ok(new DeviceDirectoryPage(page.ToArray(), query.Offset, matches.Length));
        }

        app.MapPost("api/device-directory/query", (HttpRequest request, DeviceDirectoryQuery query) => Query(request, query));
        app.MapPost("api/device-directory/devices", (HttpRequest request, DeviceDirectoryQuery query) => Query(request, query));
        return app;
    }
}
