using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Localization;
using System.IO;

namespace SolvoVex.Desktop;

/// <summary>
/// Retains an independent broker lease with its own renewal and release lifecycle.
/// </summary>
internal sealed class AuxiliaryConnection : IAsyncDisposable
{
    private readonly BrokerApiClient _broker;
    private readonly CancellationTokenSource _lifetime;
    private Task? _renewal;

    /// <summary>Gets the active broker-provided lease.</summary>
    internal LeaseCredentials Lease { get; private set; } = null!;
    /// <summary>Gets the session identifier.</summary>
    internal string SessionId { get; private set; } = "";
    /// <summary>Gets the WAN registration.</summary>
    internal ManagedWanSession Transport { get; private set; } = null!;
    /// <summary>Gets the broker origin for this session.</summary>
    internal string BrokerUrl { get; }

    private AuxiliaryConnection(string broker, bool allowUntrusted, CancellationToken ct)
    {
        BrokerUrl = broker;
        _broker = new(broker, allowUntrusted);
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    /// <summary>
    /// Accepts a host locator as is; otherwise the target must be a direct IP endpoint.
    /// </summary>
    internal static async Task<string> ResolveAsync(string target, CancellationToken ct)
    {
        if (HostLocator.TryNormalize(target, out var locator)) return locator!;
        if (!ViewerConnectionTarget.TryParseDirectIpEndpoint(target, out var endpoint))
            throw new InvalidDataException(UiLanguage.Text("extended.invalidTarget"));

        var discovered = await CompatibleIpDiscovery.ResolveAsync(endpoint!, ct);
        // Discovery must both report a SolvoVex host and carry a locator that normalizes, or the
        // target is rejected.
        if (!discovered.IsSolvoVex || !HostLocator.TryNormalize(discovered.Discovery!.HostLocator, out locator))
            throw new InvalidDataException(UiLanguage.Text("extended.requiresHost"));
        return locator!;
    }

    /// <summary>Gets the WAN data socket URI for this session.</summary>
    internal Uri DataUri => new UriBuilder(BrokerUrl)
    {
        Scheme = new Uri(BrokerUrl).Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Path = "ws/data/operator/" + SessionId
    }.Uri;

    private async Task RenewAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // The delay comes first, so the first renewal is 30 seconds in; cancellation ends
                // the delay by throwing.
                await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
                _ = await _broker.RenewLeaseAsync(Lease, _lifetime.Token);
            }
        }
        catch
        {
            // Any failure, including cancellation on dispose, cancels the lifetime and revokes the
            // data channel.
            _lifetime.Cancel();
            Transport?.RevokeChannel(DirectChannelKind.Data);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (Transport is not null) await Transport.DisposeAsync();
        if (SessionId.Length > 0)
        {
            // Stopping the session gets at most 2 seconds and its failures are ignored, so
            // disposal always proceeds.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _broker.StopSessionAsync(Lease, SessionId, budget.Token); } catch { }
        }
        // The renewal loop uses the broker client and token source, so it is awaited before they
        // are disposed.
        if (_renewal is { } renewal) { try { await renewal; } catch { } }
        _broker.Dispose();
        _lifetime.Dispose();
    }
}
