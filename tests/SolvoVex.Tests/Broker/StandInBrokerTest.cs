using SolvoVex.Client.Core;
using SolvoVex.Stubs.Broker;

namespace SolvoVex.Tests;

/// <summary>
/// The stand-in broker started in-process for one test class, a broker client to it, and the
/// class's time budget; a class that holds more disposes it before calling the base.
/// </summary>
public abstract class StandInBrokerTest(int seconds) : IAsyncLifetime
{
    protected readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(seconds));
    protected StandInBroker _broker = null!;
    protected BrokerApiClient _client = null!;

    public async Task InitializeAsync()
    {
        _broker = await StandInBroker.StartAsync(_timeout.Token);
        _client = new BrokerApiClient(_broker.BaseAddress.ToString());
    }

    public virtual async Task DisposeAsync()
    {
        _client.Dispose();
        await _broker.DisposeAsync();
        _timeout.Dispose();
    }
}
