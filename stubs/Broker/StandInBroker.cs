// Stand-in for the outside SolvoVex broker, for tests and local runs on loopback only.
// It keeps host leases, operator requests and sessions in memory, answers the broker routes that
// BrokerApiClient calls for the rendezvous (leases, unattended challenges, requests, decisions, session
// status, stop, revocation and the commit of a session's direct path) and relays the view, control and data WebSockets of a session between its host and
// its operator; AccountRoutes adds company sign-in and the device directory. Standalone: dotnet run --project stubs/Broker -- --urls http://127.0.0.1:5080
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvoVex.Contracts;

namespace SolvoVex.Stubs.Broker;

public sealed class StandInBroker : IAsyncDisposable
{
    readonly WebApplication _app;

    StandInBroker(WebApplication app, Uri baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    /// <summary>Base address with a trailing slash, e.g. http://127.0.0.1:41234/.</summary>
    public Uri BaseAddress { get; }

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>The migration notice this broker publishes (and, as its target, confirms).</summary>
    public MigrationNotice Migration => _app.Services.GetRequiredService<MigrationNotice>();

    /// <summary>Starts the stand-in in-process on a free loopback port.</summary>
    public static Task<StandInBroker> StartAsync(CancellationToken ct = default) => StartAsync(["--urls", "http://127.0.0.1:0"], ct);

    /// <summary>Starts the stand-in in-process with these arguments (e.g. https with a Kestrel certificate).</summary>
    public static async Task<StandInBroker> StartAsync(string[] arguments, CancellationToken ct = default)
    {
        // No file watchers on appsettings: many in-process instances would use up inotify instances.
        var app = Build([.. arguments, "--hostBuilder:reloadConfigOnChange", "false"]);
        await app.StartAsync(ct).ConfigureAwait(false);
        return new StandInBroker(app, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                !IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) || !IPAddress.IsLoopback(address))
                throw new ArgumentException($"The stand-in broker binds to loopback addresses only, not {url}.", nameof(args));
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(5));
        var notice = new MigrationNotice();
        if (builder.Configuration["migration-notice"] is { Length: > 0 } noticeFile) notice.Envelope = File.ReadAllBytes(noticeFile);
        builder.Services.AddSingleton(notice);

        var app = builder.Build();
        var relay = new WebSocketRelay();
        var state = new BrokerState(relay);
        app.Lifetime.ApplicationStopping.Register(relay.AbortAll);
        app.UseWebSockets();
        app.MapRdpRoutes(state);
        app.MapAccountRoutes(state);
        app.MapMigrationRoutes(notice);

        var delegations = new ServiceDelegationRoutes(state);
        delegations.Map(app);
        app.MapPost("api/host-leases", (HttpRequest request, CreateHostLeaseRequest body) =>
            body.HasServiceDelegation ? delegations.CreateLease(request, body) : state.CreateHostLease(body));
        app.MapPost("api/leases/renew", (HttpRequest request) => state.RenewLease(request));
        app.MapPost("api/host-leases/release", (HttpRequest request) => state.ReleaseHostLease(request));
        app.MapPost("api/operator-leases/release", (HttpRequest request) => state.ReleaseOperatorLease(request));
        app.MapPost("api/unattended-authentication/wait-challenges", (UnattendedAuthenticationChallengeRequest body) => state.CreateUnattendedChallenge(body));
        app.MapPost("api/unattended-authentication/challenges", (UnattendedAuthenticationChallengeRequest body) => state.CreateUnattendedChallenge(body));
        app.MapPost("api/operator-requests", (CreateOperatorRequest body) => state.CreateOperatorRequest(body));
        app.MapGet("api/operator-requests/{id}", (HttpRequest request, string id) => state.GetOperatorDecision(request, id));
        app.MapGet("api/host-requests", (HttpRequest request) => state.GetHostRequests(request));
        app.MapPost("api/host-requests/{id}/decision",
            (HttpRequest request, string id, HostDecisionRequest body) => state.Decide(request, id, body));
        app.MapGet("api/sessions/{id}/status", (HttpRequest request, string id) => state.GetSessionStatus(request, id));
        app.MapPost("api/sessions/{id}/stop", (HttpRequest request, string id) => state.StopSessionAsync(request, id));
        app.MapPost("api/sessions/{id}/direct/commit",
            (HttpRequest request, string id, DirectTransportCommit body) => state.CommitDirect(request, id, body));
        app.MapPost("api/sessions/{id}/control/revoke",
            (HttpRequest request, string id) => state.RevokeAsync(request, id, "control"));
        app.MapPost("api/sessions/{id}/data/revoke",
            (HttpRequest request, string id) => state.RevokeAsync(request, id, "data"));
        app.Map("ws/{channel}/{role}/{sessionId}",
            (HttpContext context, string channel, string role, string sessionId) =>
                state.RelayAsync(context, channel, role, sessionId));
        app.MapManagedTransportRoutes(state);
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
