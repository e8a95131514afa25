// Stand-in for the broker's migration documents (.well-known/solvovex/): the broker a desktop uses
// publishes one signed notice (a SignedBrokerMigration envelope, signed with the key of the
// desktop's trust anchor), and the notice's target confirms its readiness by echoing the notice's
// id, envelope hash and authority. No notice: both answer 404. The notice is set in-process
// (StandInBroker.Migration) or, standalone, read from the file named by --migration-notice.
using System.Text.Json;
using JetUpdater;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolvoVex.Stubs.Broker;

public sealed class MigrationNotice
{
    public byte[]? Envelope { get; set; }
}

static class MigrationRoutes
{
    public static WebApplication MapMigrationRoutes(this WebApplication app, MigrationNotice notice)
    {
        app.MapGet(BrokerMigrationSecurity.DiscoveryPath, () =>
            notice.Envelope is { } envelope ? Results.Bytes(envelope, "application/json") : Results.NotFound());
        // Ready only when this broker is the notice's target.
        app.MapGet(BrokerMigrationSecurity.ReadinessPath, (HttpRequest request) =>
        {
            if (notice.Envelope is not { } envelope) return Results.NotFound();
            var signed = JsonSerializer.Deserialize<SignedBrokerMigration>(envelope, ReleaseSecurity.Json)!;
            var migration = JsonSerializer.Deserialize<BrokerMigrationV1>(Convert.FromBase64String(signed.Payload), ReleaseSecurity.Json)!;
            if (migration.ToAuthority != BrokerMigrationSecurity.CanonicalAuthority($"{request.Scheme}://{request.Host}/")) return Results.NotFound();
            return Results.Bytes(BrokerMigrationSecurity.SerializeReadiness(new(BrokerMigrationSecurity.ProtocolVersion,
                migration.MigrationId, BrokerMigrationSecurity.EnvelopeHash(envelope), migration.ToAuthority)), "application/json");
        });
        return app;
    }
}
